/*
 * Makes the current site look wet by darkening lit materials and raising their smoothness in step
 * with its atmosphere's Wet value, and on HDRP fades in puddles. Update checks about every 0.15 s
 * of real time and calls Apply only when the site changes or the wetness moves enough, then
 * updates the puddles each check. Apply snapshots each material's settings the first time it gets
 * wet and always computes from that snapshot, so drying returns it to its original look. Puddles
 * are laid out once per site, from a seeded random generator, and then only scaled and faded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WelraTo
{
    /// <summary>Display-only wet look for the current site: as its atmosphere gets wet, the terrain and
    /// lit materials darken and gain gloss; on HDRP puddles also grow.</summary>
    public class Wetness : MonoBehaviour
    {
        readonly Dictionary<Material, Orig> orig = new Dictionary<Material, Orig>();
        /// <summary>
        /// Wetness last passed to Apply, compared against the new value to skip small changes.
        /// </summary>
        float applied;
        /// <summary>The site that applied belongs to; another site in view is always applied once.</summary>
        Site appliedSite;
        /// <summary>
        /// Starts at zero, so the first frame resolves at once.
        /// </summary>
        float timer;

        void Update()
        {
            // Re-resolve every 0.15 s of unscaled time.
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            timer = 0.15f;
            var gm = GameManager.I;
            if (!gm || !gm.CurrentSite) return;
            var s = gm.CurrentSite;
            var atmo = s.GetComponent<Atmosphere>();
            // A site without an Atmosphere counts as fully dry.
            float w = atmo ? atmo.Wet : 0f;
            // The third test forces a last dry pass: at applied 0.008 and w 0 the change is under
            // 0.01, yet the materials must still return to their snapshot.
            if (s != appliedSite || Mathf.Abs(w - applied) > 0.01f || (w == 0f && applied != 0f)) { Apply(w, s); applied = w; appliedSite = s; }
            UpdatePuddles(s, w);
        }

        // --- material response -------------------------------------------

        struct Orig
        {
            public Color col;
            public float smooth, sMin, sMax, metal;
            public bool mask, skip;
        }

        Orig Capture(Material m)
        {
            var o = default(Orig);
            // Treats late render queues and HDRP or URP transparent surface settings as
            // transparent, and those are left untouched.
            bool t = m.renderQueue >= 2900
                || (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f)
                || (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f);
            var n = m.name.ToLower();
            o.col = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor")
                : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
            o.smooth = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness") : 0.4f;
            o.metal = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            o.mask = HDRender.IsHD(m) && m.HasProperty("_MaskMap") && m.GetTexture("_MaskMap") != null;
            if (o.mask) { o.sMin = m.GetFloat("_SmoothnessRemapMin"); o.sMax = m.GetFloat("_SmoothnessRemapMax"); }
            // Also skips water-named materials and non-mask materials already at 0.9 smoothness or
            // more.
            o.skip = t || n.Contains("ocean") || n.Contains("water") || (!o.mask && o.smooth >= 0.9f);
            return o;
        }

        void Apply(float wet, Site site)
        {
            // The ground.
            TerrainKit.SetWet(site.terrain, wet);

            // Each material is snapshotted the first time it gets wet; drying lerps back to the snapshot.
            var all = Mats.AllLit;
            // Walks backward so removing destroyed materials does not skip entries.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var m = all[i];
                if (!m) { all.RemoveAt(i); continue; }
                if (!orig.TryGetValue(m, out var o))
                {
                    // A dry material is not snapshotted, so it stays unchanged until it first gets
                    // wet.
                    if (wet <= 1e-3f) continue;
                    o = Capture(m); orig[m] = o;
                }
                if (o.skip) continue;
                bool isGround = m == site.terrainMat, isPad = m == site.padMat;
                // Metals and already smooth surfaces darken less. Example: metal 0, smoothness 0.4
                // gives gloss 0.74; fully wet, a non-ground colour scales by 1 - 0.34·0.74, about
                // 0.75.
                float gloss = (1f - o.metal) * Mathf.Lerp(1f, 0.35f, o.mask ? o.sMax : o.smooth);
                float dim = Mathf.Lerp(1f, isGround ? 0.58f : 0.66f, wet * gloss);
                var col = new Color(o.col.r * dim, o.col.g * dim, o.col.b * dim, o.col.a);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                if (m.HasProperty("_Color")) m.SetColor("_Color", col);
                // Smoothness reached when fully wet: lowest for the ground, highest for other
                // materials.
                float target = isGround ? 0.55f : isPad ? 0.78f : 0.88f;
                if (o.mask)
                {
                    // HDRP mask-map materials: raise both ends of the smoothness remap.
                    m.SetFloat("_SmoothnessRemapMin", Mathf.Lerp(o.sMin, Mathf.Max(o.sMin, target - 0.12f), wet));
                    m.SetFloat("_SmoothnessRemapMax", Mathf.Lerp(o.sMax, Mathf.Max(o.sMax, target), wet));
                }
                else
                {
                    // At wet 0 this gives back the snapshot value exactly.
                    float sm = Mathf.Lerp(o.smooth, Mathf.Max(o.smooth, target), wet);
                    if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", sm);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", sm);
                }
            }
        }

        // --- puddles (HDRP) ------------------------------------------------

        class Puddle { public GameObject go; public Vector2 size; public float delay; }

        readonly Dictionary<Site, List<Puddle>> puddles = new Dictionary<Site, List<Puddle>>();

        void UpdatePuddles(Site site, float wet)
        {
            // Puddles exist only on HDRP.
            if (!RP.HD) return;
            if (!puddles.TryGetValue(site, out var list))
            {
                // No layout is made until the site is more than slightly wet; after that the list
                // is kept and reused.
                if (wet <= 0.02f) return;
                list = new List<Puddle>();
                puddles[site] = list;
                // Around the HQ: always on pads, elsewhere only now and then -
                // seeded per site, so the layout is the same every time.
                var rng = new System.Random(4321 + (int)site.id);
                var hq = site.HQ;
                var hqPos = hq ? hq.transform.position : site.Origin;
                // Places up to 26 puddles, giving up after 200 attempts.
                for (int placed = 0, attempt = 0; attempt < 200 && placed < 26; attempt++)
                {
                    float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Square root spreads points evenly over the ring area between 6 and 62 units
                    // from the HQ.
                    float rad = Mathf.Lerp(6f, 62f, Mathf.Sqrt((float)rng.NextDouble()));
                    var p = site.Ground(hqPos + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad));
                    var cell = Grid.ToCell(p - site.Origin);
                    // Off-pad spots are rejected 60% of the time, so pads collect most puddles.
                    if (!site.HasPad(cell.x, cell.y) && rng.NextDouble() < 0.6) continue;
                    placed++;
                    var go = HDRender.MakePuddle(site.root, p, (float)rng.NextDouble() * 360f);
                    // Leaves the list partly filled; the site's entry exists, so the layout is
                    // never retried.
                    if (!go) return; // no puddle could be made; stop
                    // Product of two uniform values favours small puddles between 2.2 and 7.5
                    // units.
                    float s = Mathf.Lerp(2.2f, 7.5f, (float)rng.NextDouble() * (float)rng.NextDouble());
                    list.Add(new Puddle { go = go, size = new Vector2(s, s * Mathf.Lerp(0.55f, 0.95f, (float)rng.NextDouble())), delay = (float)rng.NextDouble() * 0.45f });
                }
            }
            foreach (var pd in list)
            {
                // Each puddle appears after its delay and reaches full size over 0.4 more wetness.
                // Example: delay 0.2 at wet 0.4 gives visibility 0.5 and about 0.73 of full size.
                float vis = Mathf.Clamp01((wet - pd.delay) / 0.4f);
                HDRender.SetPuddle(pd.go, vis, pd.size * Mathf.Lerp(0.45f, 1f, vis));
            }
        }
    }
}
