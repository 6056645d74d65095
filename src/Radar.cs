/*
 * Renders a 200 by 200 pixel top-down map of the current site and lets the pointer steer the
 * camera. SetSite paints a hill-shaded base layer once per site. While the game is playing, Update
 * calls SetSite when the current site changes and otherwise calls Redraw every 0.2 unscaled
 * seconds. Redraw copies the base layer into px, stamps pads, building footprints, unit dots and
 * the camera's ground trapezoid, then uploads px to the texture. WorldAt and ToPx convert between
 * map fractions or pixels and world positions in a Span-metre square centred on the site origin.
 * Create must run first, since it builds the image, caption and texture that the rest relies on.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WelraTo
{
    /// <summary>A small map of the site. The base layer (terrain shading, dark water) is painted
    /// once per site; the dynamic pixels (graded pads, buildings with live colour, ships, vehicles,
    /// and a trapezoid for the camera view) are redrawn on a cheap timer and reset from the base
    /// layer each time. Clicking or dragging the mouse over it moves the camera.</summary>
    public class Radar : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        /// <summary>Tapping anywhere jumps the camera there; dragging scrubs it.</summary>
        public void OnPointerDown(PointerEventData e) { Jump(e); }
        public void OnDrag(PointerEventData e) { Jump(e); }

        /// <summary>
        /// Maps the pointer into the image's local rectangle and normalises it to 0..1, clamped so
        /// presses on the frame land on the map edge. A press at the centre gives u = v = 0.5,
        /// which is the site origin. The point is then dropped to ground height and the camera
        /// flies there.
        /// </summary>
        private void Jump(PointerEventData e)
        {
            if (site == null || GameManager.I == null) return;
            RectTransform rt = img.rectTransform;
            // A pointer that cannot be projected into the rectangle is ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 lp)) return;
            Rect r = rt.rect;
            float u = Mathf.Clamp01((lp.x - r.xMin) / r.width);
            float v = Mathf.Clamp01((lp.y - r.yMin) / r.height);
            Vector3 w = site.Ground(WorldAt(u, v));
            GameManager.I.rig.FlyTo(w, -1f);
        }

        public RawImage img;
        public Text caption;
        /// <summary>
        /// At this resolution one pixel covers Span / S = 176 / 200 = 0.88 metres.
        /// </summary>
        private const int S = 200;
        private const float Span = 176f; // metres across the map
        private Texture2D tex;
        private Color32[] baseLayer, px;
        private Site site;
        private float timer;

        /// <summary>
        /// Anchors the radar to the top-left corner at pos. A black Image sits behind the RawImage,
        /// which is inset by one unit, and the caption runs along the bottom edge.
        /// </summary>
        public static Radar Create(Transform parent, Vector2 pos, Vector2 size)
        {
            RectTransform rt = UI.Rect(parent, "Radar");
            UI.Place(rt, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), pos, size);
            rt.gameObject.AddComponent<Image>().color = Color.black;
            RawImage img = UI.Fill(UI.Rect(rt, "Map"), 1f).gameObject.AddComponent<RawImage>();
            Radar r = rt.gameObject.AddComponent<Radar>();
            r.img = img;
            UI.Outline(rt, RH.W(0.25f), 4); // the frame border
            r.caption = UI.Kicker(rt, "", 11);
            UI.Place(r.caption.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(8, 4), new Vector2(-16, 18));
            r.tex = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "Radar"
            };
            img.texture = r.tex;
            return r;
        }

        private Vector3 WorldAt(float u, float v)
        {
            // u, v in 0..1 across the map
            return site.Origin + new Vector3((u - 0.5f) * Span, 0f, (v - 0.5f) * Span);
        }
        /// <summary>
        /// This is the inverse of WorldAt, measured in pixels, with world z becoming pixel y. A
        /// point 88 m east of the origin gives x = 200, one past the last index, so every drawing
        /// helper clips.
        /// </summary>
        private Vector2 ToPx(Vector3 w)
        {
            Vector3 d = w - site.Origin;
            return new Vector2((d.x / Span + 0.5f) * S, (d.z / Span + 0.5f) * S);
        }

        /// <summary>
        /// Builds a per-pixel grey from a forward-difference normal lit by a fixed light, plus a
        /// small height tint. Flat ground gives n = (0, 1, 0), lit ≈ 0.741 and g ≈ 0.166.
        /// </summary>
        public void SetSite(Site s)
        {
            site = s;
            caption.text = RH.SiteSubtitle(s.id);
            UI.Track(caption, 0.08f);
            baseLayer = new Color32[S * S];
            px = new Color32[S * S];
            float step = Span / S;
            // Only Earth uses a water level, 1.2 m below the origin. The -999 used elsewhere
            // leaves every pixel as land.
            float water = s.id == SiteId.Earth ? -1.2f : -999f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Vector3 w = WorldAt((x + 0.5f) / S, (y + 0.5f) / S);
                    float h = s.HeightAt(w) - s.Origin.y;
                    float hr = s.HeightAt(w + Vector3.right * step) - s.Origin.y;
                    float hf = s.HeightAt(w + Vector3.forward * step) - s.Origin.y;
                    Vector3 n = new Vector3(h - hr, step, h - hf).normalized;
                    float lit = Mathf.Clamp01(Vector3.Dot(n, new Vector3(-0.55f, 0.75f, 0.4f).normalized));
                    float g = 0.07f + lit * 0.13f + Mathf.Clamp(h * 0.004f, -0.03f, 0.05f);
                    Color col = new Color(g, g, g * 1.04f);
                    if (h < water) col = new Color(0.02f, 0.03f, 0.05f);
                    baseLayer[y * S + x] = col;
                }
            // Zeroing the timer makes the same Update redraw the map at once.
            timer = 0f;
        }

        private void Update()
        {
            GameManager gm = GameManager.I;
            if (gm == null || !gm.Playing) return;
            if (site != gm.CurrentSite) SetSite(gm.CurrentSite);
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f) return;
            // Five redraws a second, counted in unscaled time, so the map still updates while the
            // game is paused.
            timer = 0.2f;
            Redraw(gm);
        }

        private void Redraw(GameManager gm)
        {
            // Resetting from the base layer clears last redraw's dots and footprints.
            System.Array.Copy(baseLayer, px, px.Length);
            var padC = new Color32(52, 53, 57, 255);
            var bld = new Color32(205, 205, 214, 255);
            var unbuilt = new Color32(120, 120, 126, 255);
            var brk = new Color32(255, 70, 60, 255);
            var hq = new Color32(255, 255, 255, 255);
            var shipC = new Color32(255, 255, 255, 255);
            var trk = new Color32(140, 210, 245, 255);
            var bot = new Color32(255, 255, 255, 255);
            var cre = new Color32(120, 230, 150, 255);
            // The graded pads, under the buildings that stand on them.
            for (int i = 0; i < Grid.N; i++) for (int j = 0; j < Grid.N; j++)
                    if (site.HasPad(i, j)) { Vector2 p = ToPx(site.Origin + Grid.CellCentre(i, j)); float h = S / Span; FillRect(p.x - h, p.y - h, p.x + h, p.y + h, padC); }

            // buildings
            foreach (var b in site.buildings)
            {
                if (b == null) continue;
                Vector3 sz = b.def.WorldSize;
                // rotation is a Y rotation in 90 degree steps, so the footprint is all we need
                float yaw = b.transform.eulerAngles.y;
                // A yaw within 45 degrees of 90 or 270 swaps the footprint axes. A 10 by 4 m
                // building at yaw 90 gets hw = 4 × 0.5 / 176 × 200 ≈ 2.27 px.
                bool turned = Mathf.Abs(Mathf.DeltaAngle(yaw, 90f)) < 45f || Mathf.Abs(Mathf.DeltaAngle(yaw, 270f)) < 45f;
                float hw = (turned ? sz.z : sz.x) * 0.5f / Span * S, hh = (turned ? sz.x : sz.z) * 0.5f / Span * S;
                Vector2 p = ToPx(b.transform.position);
                // The colour priority is broken, then unbuilt, then HQ, then ordinary built.
                Color32 c = b.Broken ? brk : (!b.Built ? unbuilt : (b.def.hq ? hq : bld));
                FillRect(p.x - hw, p.y - hh, p.x + hw, p.y + hh, c);
            }
            // parked ships
            foreach (var s in site.parkedShips)
            {
                if (s == null) continue;
                // With radius 3, a ship is a 7 by 7 square. Trucks and bots are 3 by 3, and
                // colonists with radius 0 are single pixels.
                Dot(ToPx(s.position), 3, shipC);
            }
            // trucks / bots / colonists
            foreach (var t in site.trucks) if (t != null) Dot(ToPx(t.transform.position), 1, trk);
            foreach (var bb in site.bots) if (bb != null) Dot(ToPx(bb.transform.position), 1, bot);
            foreach (var c in site.colonists) if (c != null) Dot(ToPx(c.transform.position), 0, cre);

            // camera view trapezoid: ray-cast its four corners onto the ground
            Camera cam = gm.rig.cam;
            if (cam != null)
            {
                Vector2[] corners = new Vector2[4];
                Vector2[] vp = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                // The ground plane is horizontal through the site origin, so terrain relief is
                // ignored.
                Plane g = new Plane(Vector3.up, site.Origin);
                bool ok = true;
                for (int i = 0; i < 4; i++)
                {
                    Ray ray = cam.ViewportPointToRay(new Vector3(vp[i].x, vp[i].y, 0f));
                    // A corner ray that misses the plane or hits beyond 2000 m, such as one aimed
                    // above the horizon, cancels the whole outline. Hits farther than 600 m are
                    // pulled in to 600 m.
                    if (g.Raycast(ray, out float dist) && dist < 2000f) corners[i] = ToPx(ray.GetPoint(Mathf.Min(dist, 600f)));
                    else { ok = false; break; }
                }
                if (ok)
                {
                    var white = new Color32(240, 240, 250, 255);
                    for (int i = 0; i < 4; i++) Line(corners[i], corners[(i + 1) % 4], white);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false);
        }

        /// <summary>
        /// Turns a float rectangle into an inclusive pixel range clipped to the texture. For x0 =
        /// 10.3 and x1 = 12.7 it fills columns 10 to 12.
        /// </summary>
        private void FillRect(float x0, float y0, float x1, float y1, Color32 c)
        {
            int xa = Mathf.Max(0, Mathf.FloorToInt(x0)), ya = Mathf.Max(0, Mathf.FloorToInt(y0));
            int xb = Mathf.Min(S - 1, Mathf.CeilToInt(x1) - 1), yb = Mathf.Min(S - 1, Mathf.CeilToInt(y1) - 1);
            for (int y = ya; y <= yb; y++) for (int x = xa; x <= xb; x++) px[y * S + x] = c;
        }
        /// <summary>
        /// Fills a square of side 2r + 1 around the rounded point, clipping each pixel.
        /// </summary>
        private void Dot(Vector2 p, int r, Color32 c)
        {
            int px0 = Mathf.RoundToInt(p.x), py0 = Mathf.RoundToInt(p.y);
            for (int y = py0 - r; y <= py0 + r; y++)
                for (int x = px0 - r; x <= px0 + r; x++)
                    if (x >= 0 && y >= 0 && x < S && y < S) px[y * S + x] = c;
        }
        private void Line(Vector2 a, Vector2 b, Color32 c)
        {
            // Stepping along the longer axis leaves no gaps between plotted pixels. The clamp to
            // at least 1 avoids dividing by zero for coincident ends, and the cap of S × 10 bounds
            // the work when corners lie far off the map.
            int steps = Mathf.CeilToInt(Mathf.Max(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)));
            steps = Mathf.Clamp(steps, 1, S * 10);
            for (int i = 0; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                if (x >= 0 && y >= 0 && x < S && y < S) px[y * S + x] = c;
            }
        }
    }
}
