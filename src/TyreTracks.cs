using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>Tyre tracks on every world: a world-space ribbon laid at the
    /// two rear wheels while a vehicle drives, fading over time. Each point
    /// takes its colour from the ground it is laid on (pad or bare surface,
    /// per world, darker when wet). Storms bury it fast.</summary>
    public class TyreTracks : MonoBehaviour
    {
        /// <summary>
        /// One ribbon per rear wheel; lateral is its signed offset from the car's centre line.
        /// </summary>
        class Strip
        {
            public Mesh mesh;
            public float lateral;
            public readonly List<Pt> pts = new List<Pt>();
        }
        /// <summary>
        /// alpha is the stamp strength when laid; at rebuild, col.a is replaced by the faded value.
        /// </summary>
        struct Pt { public Vector3 pos, right; public float alpha, born; public Color col; }

        readonly Strip[] strips = new Strip[2];
        Site site;
        Transform car;
        Vector3 lastDrop;
        bool hasLast;
        Atmosphere atmo;
        float rebuildT;
        float k = 1f; // scale multiplier — smaller vehicles lay narrower, closer tracks
        const float Spacing = 0.35f, Width = 0.42f, RearOffset = -1.7f, Track = 0.86f;
        /// <summary>
        /// At 0.35 spacing, 360 points keep about 126 of track per strip, and the oldest drops
        /// first.
        /// </summary>
        const int MaxPts = 360;
        /// <summary>
        /// Shared by all emitters; instances never destroy them.
        /// </summary>
        static Material mat;
        static Texture2D treadTex;

        /// <summary>Create a two-strip tread emitter for the car's rear wheels;
        /// the strips live in world coordinates under the site root.</summary>
        public static TyreTracks For(Transform car, Site s, float scale = 1f)
        {
            var go = new GameObject("TyreTracks");
            go.transform.SetParent(s.root, false);
            // Vertices are in world space, so the holder sits at the origin with identity
            // rotation.
            go.transform.position = Vector3.zero; // strips are world coords
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var tt = go.AddComponent<TyreTracks>();
            tt.site = s; tt.car = car; tt.k = scale;
            // One shared material whose _BaseMap is the tread texture; the
            // tint comes per vertex.
            if (mat == null)
            {
                var fx = Shader.Find("WelraTo/FxMul");
                // Falls back to the particle material when the custom shader is absent.
                mat = fx != null ? new Material(fx) : new Material(Mats.Particle(Mats.White, false));
                mat.name = "TyreTrack";
                mat.SetTexture("_BaseMap", TreadTexture());
                mat.SetColor("_BaseColor", Color.white);
                mat.SetFloat("_VC", 1f);
            }
            for (int i = 0; i < 2; i++)
            {
                var child = new GameObject("Track" + i);
                child.transform.SetParent(go.transform, false);
                var mf = child.AddComponent<MeshFilter>();
                var mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                tt.strips[i] = new Strip { mesh = new Mesh { name = "tyretrack" },
                                           lateral = (i == 0 ? -Track : Track) * scale };
                // Rebuilt on every drop, so it is flagged dynamic.
                tt.strips[i].mesh.MarkDynamic();
                mf.sharedMesh = tt.strips[i].mesh;
            }
            return tt;
        }

        /// <summary>The tread as a 32×64 RGBA texture: U runs across the
        /// strip (0.5 at the centre), V along it. Alpha fades at both edges,
        /// with repeating tread blocks, a darker centre seam and a little
        /// noise.</summary>
        static Texture2D TreadTexture()
        {
            // Built once and cached for every emitter.
            if (treadTex != null) return treadTex;
            treadTex = new Texture2D(32, 64, TextureFormat.RGBA32, true) { name = "TyreTread",
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            var C = new Color[32 * 64];
            for (int y = 0; y < 64; y++)      // v = (y+0.5)/64
                for (int x = 0; x < 32; x++)  // u = (x+0.5)/32 — 0.5 at the seam
                {
                    float au = (x + 0.5f) / 32f, av = (y + 0.5f) / 64f;
                    float fall = Mathf.Min(au, 1f - au); // both rims at 0
                    // Alpha rises from 0 at either rim to full at 12% of the width in.
                    float across = Mathf.SmoothStep(0f, 1f, fall / 0.12f);
                    // Four blocks per V repeat, shifted by distance from the centre so they form a
                    // chevron. 55% of each block is full and the rest is 0.62.
                    float block = Mathf.Repeat(av * 4f + Mathf.Abs(au - 0.5f) * 1.3f, 1f) < 0.55f ? 1f : 0.62f;
                    // Darker centre seam.
                    float seam = Mathf.Abs(au - 0.5f) < 0.04f ? 0.7f : 1f;
                    float grit = 0.9f + 0.1f * Mathf.PerlinNoise(au * 9f, av * 9f);
                    C[y * 32 + x] = new Color(1, 1, 1, across * block * seam * grit);
                }
            treadTex.SetPixels(C);
            // Generates mipmaps and releases the CPU copy, so the pixels can't be rewritten later.
            treadTex.Apply(true, true);
            return treadTex;
        }

        /// <summary>Track colour and strength for the ground at p: pads versus
        /// bare ground, per world, darkened when the surface is wet.</summary>
        Color SurfaceColour(Vector3 p)
        {
            var cell = Grid.ToCell(p - site.Origin);
            bool pad = site.HasPad(cell.x, cell.y);
            Color c;
            switch (site.id)
            {
                case SiteId.Earth: c = pad ? new Color(0.42f, 0.42f, 0.42f, 0.30f) : new Color(0.56f, 0.47f, 0.37f, 0.85f); break;
                case SiteId.Moon:  c = pad ? new Color(0.50f, 0.50f, 0.52f, 0.25f) : new Color(0.42f, 0.42f, 0.44f, 0.9f); break;
                default:           c = pad ? new Color(0.50f, 0.45f, 0.42f, 0.30f) : new Color(0.55f, 0.38f, 0.30f, 0.85f); break;
            }
            // Looked up lazily; while absent, the lookup repeats on every call.
            if (atmo == null) atmo = site.GetComponent<Atmosphere>();
            // Pads never darken. At Wet 1 on Earth bare ground, red goes 0.56 → 0.42 and alpha
            // 0.85 → 1.
            if (atmo != null && atmo.Wet > 0.05f && !pad)
            {
                // A damp surface darkens and the new print holds that colour.
                float wet = atmo.Wet;
                c = new Color(c.r * (1f - 0.25f * wet), c.g * (1f - 0.27f * wet), c.b * (1f - 0.30f * wet), Mathf.Min(1f, c.a + 0.15f * wet));
            }
            return c;
        }

        float Lifetime(bool storm)
        {
            // Tracks last longest on the Moon; storms bury them faster.
            if (site.id == SiteId.Moon) return 600f;
            if (site.id == SiteId.Mars) return storm ? 25f : 120f;
            return storm ? 30f : 90f;
        }

        /// <summary>Called by the car each frame with its forward speed.</summary>
        public void Tick(float speed, float steer)
        {
            if (car == null) return;
            Vector3 p = car.position;
            // The first drop always goes down. After that, one drop every 0.35 of travel, and only
            // above 0.3 speed.
            if (speed > 0.3f && (!hasLast || (p - lastDrop).sqrMagnitude > Spacing * Spacing))
            {
                hasLast = true; lastDrop = p;
                Vector3 fwd = car.forward; fwd.y = 0; fwd.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // On a pad the track sits at the cell's height; elsewhere it
                // follows the terrain.
                foreach (var st in strips)
                {
                    Vector3 pos = p + fwd * RearOffset * k + right * st.lateral;
                    var c = Grid.ToCell(pos - site.Origin);
                    bool pad = site.HasPad(c.x, c.y);
                    // Lifted above the ground so the ribbon draws over it; on a pad the whole cell
                    // shares one height.
                    pos.y = pad ? site.HeightAt(site.Origin + Grid.CellCentre(c.x, c.y)) + 0.09f : site.HeightAt(pos) + 0.04f;
                    Color stamp = SurfaceColour(pos);
                    st.pts.Add(new Pt { pos = pos, right = right, alpha = stamp.a, born = Time.time, col = stamp });
                    if (st.pts.Count > MaxPts) st.pts.RemoveAt(0);
                }
                Rebuild();
            }
            // The timed rebuild keeps the fade going while the car stands still.
            rebuildT -= Time.deltaTime;
            if (rebuildT <= 0f)
            {
                rebuildT = 0.75f; // fade is smooth enough between rebuilds
                Rebuild();
            }
        }

        void Rebuild()
        {
            bool storm = site.weather != null && site.weather.StormActive;
            float life = Lifetime(storm);
            float now = Time.time;
            foreach (var st in strips)
            {
                while (st.pts.Count > 0 && now - st.pts[0].born > life) st.pts.RemoveAt(0);
                int n = st.pts.Count;
                // Clear first: assigning fewer vertices while old triangles still index them would
                // fail.
                st.mesh.Clear();
                if (n < 2) continue;
                var V = new Vector3[n * 2]; var C = new Color[n * 2];
                var U = new Vector2[n * 2];
                var T = new int[(n - 1) * 6];
                for (int i = 0; i < n; i++)
                {
                    var q = st.pts[i];
                    float f = (now - q.born) / life;
                    // 1 − f² fades slowly, then faster, e.g. 0.75 at half life. The first three
                    // points ramp in (0, 1/3, 2/3), so the old end tapers.
                    float a = q.alpha * Mathf.Clamp01(1f - f * f) * Mathf.Clamp01(i / 3f);
                    var col = q.col; col.a = a;
                    V[i * 2] = q.pos - q.right * (Width * k) * 0.5f;
                    V[i * 2 + 1] = q.pos + q.right * (Width * k) * 0.5f;
                    C[i * 2] = col; C[i * 2 + 1] = col;
                    // UV.y along the strip — the tread repeats every two points.
                    U[i * 2]     = new Vector2(0f, i * 0.5f);
                    U[i * 2 + 1] = new Vector2(1f, i * 0.5f);
                    if (i < n - 1)
                    {
                        int ti = i * 6, vi = i * 2;
                        // A wrap-around gap (car teleported) splits the strip.
                        bool gap = (st.pts[i + 1].pos - q.pos).sqrMagnitude > 4f;
                        // Skipped quads keep zero indices, which form degenerate triangles that
                        // draw nothing.
                        if (!gap)
                        {
                            T[ti] = vi; T[ti + 1] = vi + 2; T[ti + 2] = vi + 1;
                            T[ti + 3] = vi + 1; T[ti + 4] = vi + 2; T[ti + 5] = vi + 3;
                        }
                    }
                }
                st.mesh.vertices = V; st.mesh.colors = C; st.mesh.uv = U; st.mesh.triangles = T;
                st.mesh.RecalculateBounds();
            }
        }

        void Update()
        {
            if (car == null) // car destroyed — let the last prints fade out
            {
                rebuildT -= Time.deltaTime;
                if (rebuildT <= 0f)
                {
                    rebuildT = 1f;
                    Rebuild();
                    // Removes the emitter once both strips have faded below two points.
                    if (strips[0].pts.Count < 2 && strips[1].pts.Count < 2) Destroy(gameObject);
                }
            }
        }

        void OnDestroy()
        {
            // The meshes were made in code, so they are destroyed here; the shared material and
            // texture stay.
            foreach (var st in strips) if (st != null && st.mesh != null) Destroy(st.mesh);
        }
    }
}
