/*
 * Small scene behaviours tied to a site. ViewOnly shows its renderer only while GameManager.I
 * reports its site as the current view and the map is closed. Ocean must have Build called once;
 * Build makes a wave mesh and a shore foam strip, and Update then animates both from the stored
 * rest vertices and accumulated offsets, but only while its site is viewed. DustDevil.Spawn places
 * a particle column on a ring around the site, and its Update walks it across the ground until its
 * random life ends. ShipConvoy turns a single distance along a road into truck, trailer and cable
 * poses, recomputed each frame while it drives.
 */
using UnityEngine;

namespace WelraTo
{
    /// <summary>Shows this object only while its site is the active view.</summary>
    public class ViewOnly : MonoBehaviour
    {
        /// <summary>
        /// Compared each frame against GameManager.I.View, so changing it takes effect on the next
        /// LateUpdate.
        /// </summary>
        public SiteId site;
        /// <summary>
        /// Fetched on the first LateUpdate. If the object has no Renderer, the lookup is retried
        /// every frame and nothing is ever toggled.
        /// </summary>
        Renderer r;

        void LateUpdate()
        {
            if (r == null) r = GetComponent<Renderer>();
            // Hide while the map is open.
            bool on = GameManager.I != null && GameManager.I.View == site && !GameManager.I.mapOpen;
            // When GameManager.I is null, on is false and the renderer is hidden. Enabled is
            // written only when it changes.
            if (r != null && r.enabled != on) r.enabled = on;
        }
    }

    /// <summary>Slowly drifts a material's texture offset.</summary>
    public class CloudScroll : MonoBehaviour
    {
        public Material mat;
        /// <summary>
        /// Accumulates without wrapping: after 100 s it is (0.4, 0.15).
        /// </summary>
        Vector2 off;
        void Update()
        {
            if (mat == null) return;
            off += new Vector2(0.004f, 0.0015f) * Time.deltaTime;
            Mats.SetOffset(mat, off);
        }
    }

    /// <summary>A scrolling ocean: displaced grid mesh with layered waves, plus a foam line along the shore.</summary>
    public class Ocean : MonoBehaviour
    {
        public Material mat;
        /// <summary>
        /// dir is the horizontal travel direction, and its y pairs with world z. amp is the height
        /// amplitude, len the wavelength, speed a multiplier on the deep-water phase speed, and
        /// steep the steepness used to size the horizontal Gerstner shift.
        /// </summary>
        struct Wave { public Vector2 dir; public float amp, len, speed, steep; }

        Mesh mesh;
        /// <summary>
        /// baseV holds the rest positions. v is the displaced copy that is pushed to the mesh each
        /// frame.
        /// </summary>
        Vector3[] baseV, v;
        Material foamMat; Mesh foamMesh;
        Vector3[] foamBase;
        Site site;
        /// <summary>
        /// 110 x 60 quads give 111 x 61 = 6771 vertices and 13200 triangles.
        /// </summary>
        const int NX = 110, NZ = 60;     // grid resolution
        /// <summary>
        /// The sheet spans x from -210 to 210 and z from Z0 to Z0 + SZ, which is 50 to 290.
        /// </summary>
        const float SX = 420f, SZ = 240f, Z0 = 50f;
        readonly Wave[] waves = {
            new Wave{dir = new Vector2(0.2f,-1f).normalized, amp=0.55f, len=26f,  speed=1f, steep=0.6f},
            new Wave{dir = new Vector2(-0.5f,-1f).normalized,amp=0.32f, len=14f,  speed=1f, steep=0.55f},
            new Wave{dir = new Vector2(0.7f,-0.6f).normalized,amp=0.18f,len=8f,   speed=1f, steep=0.5f},
            new Wave{dir = new Vector2(-0.9f,-0.3f).normalized,amp=0.09f,len=4.5f,speed=1f, steep=0.45f},
        };

        // ── build ────────────────────────────────────────
        // When set, the waves no longer displace the mesh.
        public bool hdHidden;

        /// <summary>
        /// Update dereferences site and baseV, so this must run before the first frame in which the
        /// site is viewed.
        /// </summary>
        public void Build(Site s)
        {
            site = s;
            int w = NX + 1, h = NZ + 1;
            baseV = new Vector3[w * h];
            var uv = new Vector2[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    // j/NZ is raised to 1.6, so rows bunch near Z0. Halfway (j = 30) gives 0.5^1.6
                    // ≈ 0.33, so z ≈ 50 + 0.33·240 ≈ 129 rather than 170.
                    float fz = Mathf.Pow(j / (float)NZ, 1.6f);   // density toward the shore
                    var p = new Vector3(i / (float)NX * SX - SX * 0.5f, 0f, Z0 + fz * SZ);
                    baseV[j * w + i] = p;
                    // UVs are world metres divided by 12, so the normal map repeats every 12 m,
                    // and tiling is left at one below.
                    uv[j * w + i] = new Vector2(p.x, p.z) / 12f;
                }
            int[] tris = new int[NX * NZ * 6];
            int t = 0;
            for (int j = 0; j < NZ; j++)
                for (int i = 0; i < NX; i++)
                {
                    // a is the quad's corner on row j. The two triangles share the diagonal a+1 to
                    // a+w.
                    int a = j * w + i;
                    tris[t++] = a; tris[t++] = a + w; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = a + w; tris[t++] = a + w + 1;
                }
            // Displacement is always computed from baseV into this separate copy, so offsets never
            // accumulate across frames.
            v = (Vector3[])baseV.Clone();
            mesh = new Mesh { name = "ocean" }; mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.MarkDynamic();
            mesh.vertices = v; mesh.uv = uv; mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The bounds are fixed and never recomputed in Update. A height of 6 covers the
            // largest possible lift, the sum of the amplitudes 0.55+0.32+0.18+0.09 = 1.14 m.
            mesh.bounds = new Bounds(new Vector3(0, 0, Z0 + SZ * 0.5f), new Vector3(SX, 6, SZ));

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = gameObject.AddComponent<MeshRenderer>();
            // Replaces whatever was assigned to the public mat field.
            mat = Mats.Lit(new Color(0.09f, 0.24f, 0.29f), 0.05f, 0.92f);     // dark teal water, softly glossy
            // A tiled ripple normal map over the displaced surface.
            Mats.SetNormal(mat, RippleNormal(), 0.6f);
            Mats.SetTiling(mat, Vector2.one);
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Runs after site is set, because the foam search samples the site's terrain.
            BuildFoam();
        }

        // A whiteness line along the beach: a strip that follows the terrain where
        // it meets the water, with noise for bright patches and gaps so it reads as lapping foam.
        void BuildFoam()
        {
            // The ocean's local height serves as the waterline that the terrain is tested against.
            float yOff = transform.localPosition.y;
            // 140 columns give 141 spine points about 1.93 m apart, from x = -135 to 135.
            int cols = 140;
            var spine = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i <= cols; i++)
            {
                float x = -135f + i * 270f / cols;
                float z = Z0 - 10f;
                // Marches seaward in 0.5 m steps from Z0-10 and stops at the first point where the
                // terrain is below the water. If none is found, z ends at Z0+90, after at most 200
                // steps.
                for (; z < Z0 + 90f; z += 0.5f)
                    if (site.HeightAt(site.Origin + new Vector3(x, 0, z)) - site.Origin.y < yOff) break;
                spine.Add(new Vector3(x, yOff + 0.06f, z));
            }
            // width strip around the spine
            var V = new System.Collections.Generic.List<Vector3>();
            var U = new System.Collections.Generic.List<Vector2>();
            var T = new System.Collections.Generic.List<int>();
            for (int i = 0; i < spine.Count; i++)
            {
                // Each spine point yields two vertices, the even one 1.5 m landward and the odd
                // one 3.5 m seaward, making a 5 m wide strip.
                V.Add(spine[i] + new Vector3(0, 0, -1.5f));
                V.Add(spine[i] + new Vector3(0, 0, 3.5f));
                // u advances 0.25 per column, so the foam texture repeats every four columns
                // (about 7.7 m). v runs from 0 landward to 1 seaward.
                U.Add(new Vector2(i * 0.25f, 0f)); U.Add(new Vector2(i * 0.25f, 1f));
                if (i > 0)
                {
                    // a is the landward vertex of the current pair. The quad joins the previous
                    // pair (a-2, a-1) to the current pair (a, a+1).
                    int a = i * 2;
                    T.AddRange(new[] { a - 2, a - 1, a, a, a - 1, a + 1 });
                }
            }
            foamMesh = new Mesh { name = "foam" };
            foamMesh.SetVertices(V); foamMesh.SetUVs(0, U); foamMesh.SetTriangles(T, 0);
            foamMesh.RecalculateBounds();
            foamBase = V.ToArray();

            var go = new GameObject("ShoreFoam");
            // Parented beside the ocean, not under it, so spine heights built from the ocean's
            // local y line up with the water in the same parent space.
            go.transform.SetParent(transform.parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = foamMesh;
            var mr = go.AddComponent<MeshRenderer>();
            foamMat = Mats.Unlit(new Color(1, 1, 1, 0.75f), true, false, FoamTex());
            mr.sharedMaterial = foamMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Tileable alpha noise along the length, thin across its width.
        static Texture2D FoamTex()
        {
            int w = 256, hh = 64;
            var t = new Texture2D(w, hh, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < hh; y++)
                for (int x = 0; x < w; x++)
                {
                    float across = y / (float)hh;                              // 0 beach-side → 1 sea-side
                    float n = Mathf.PerlinNoise(x * 0.08f, y * 0.25f) * 0.6f + Mathf.PerlinNoise(x * 0.3f, y * 0.6f) * 0.4f;
                    float thin = Mathf.Sin(across * Mathf.PI);                 // strongest in the middle, patchy at edges
                    // Alpha is zero wherever n·thin ≤ 0.28 and full at about 0.61 or above. For
                    // example, n = 0.5 mid-strip (thin = 1) gives (0.5-0.28)·3 = 0.66.
                    float a = Mathf.Clamp01((n * thin - 0.28f) * 3f);
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            // Apply(true) also rebuilds the mip chain.
            t.Apply(true);
            return t;
        }

        // Tangent-space normal of interfering sine ripples (tileable).
        static Texture2D RippleNormal()
        {
            int size = 256;
            // The final true makes the texture linear, so the encoded normals are not
            // colour-converted.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true, true) { wrapMode = TextureWrapMode.Repeat };
            float[] h = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // interference of a few directional sine ripples with noise warp
                    float u = x / (float)size, vv = y / (float)size;
                    float hh = 0f;
                    // Frequencies 4, 8, 12 and 16 cycles per tile are weighted 1, 1/2, 1/3 and
                    // 1/4, so the low ripples dominate. Each term is warped by Perlin noise seeded
                    // on k.
                    for (int k = 1; k <= 4; k++)
                    {
                        float f = k * 4f;
                        hh += (Mathf.Sin((u * f + Mathf.PerlinNoise(vv * 4f, k) * 2f) * Mathf.PI * 2f) +
                               Mathf.Sin((vv * f + Mathf.PerlinNoise(u * 4f, k + 5) * 2f) * Mathf.PI * 2f)) / k;
                    }
                    h[y * size + x] = hh;
                }
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Central differences with wrapped indices, so edge pixels sample the opposite
                    // edge. The sign gives the downhill slope, scaled by 0.6 below.
                    float dx = h[y * size + (x - 1 + size) % size] - h[y * size + (x + 1) % size];
                    float dy = h[((y - 1 + size) % size) * size + x] - h[((y + 1) % size) * size + x];
                    var n = new Vector3(dx * 0.6f, dy * 0.6f, 1f).normalized;
                    // Maps -1..1 to bytes. A flat normal (0,0,1) becomes (127,127,255).
                    px[y * size + x] = new Color32((byte)((n.x * 0.5f + 0.5f) * 255), (byte)((n.y * 0.5f + 0.5f) * 255), (byte)((n.z * 0.5f + 0.5f) * 255), 255);
                }
            t.SetPixels32(px); t.Apply(true);
            return t;
        }

        // ── update ───────────────────────────────────────

        void Update()
        {
            // Nothing moves, including the ripple and foam offsets, while another site is viewed.
            if (GameManager.I == null || GameManager.I.View != site.id) return;
            float t = Time.time;
            // When hdHidden is set, the loop body never runs and v keeps its last positions.
            for (int i = 0; hdHidden ? false : i < baseV.Length; i++)
            {
                var p = baseV[i];
                // wave grows as the water shallows toward the shore
                float shoal = Mathf.Clamp01((p.z - Z0) / 40f) * 0.7f + 0.3f;
                Vector3 disp = Vector3.zero;
                for (int w = 0; w < waves.Length; w++)
                {
                    var wv = waves[w];
                    // k is the wavenumber, and c is the deep-water phase speed sqrt(g/k). The 26 m
                    // wave gives k ≈ 0.242 and c ≈ 6.4 m/s.
                    float k = 2f * Mathf.PI / wv.len;
                    float c = Mathf.Sqrt(9.8f / k) * wv.speed;
                    float ph = k * (wv.dir.x * p.x + wv.dir.y * p.z - c * t);
                    float a = wv.amp * shoal;
                    // This is the Gerstner steepness, shared across the waves and capped at 1 so
                    // crests do not fold into loops. The first wave at full shoal gives 0.6 /
                    // (0.242·0.55·4) ≈ 1.13, which is capped to 1. The 0.0001 keeps the divisor
                    // non-zero.
                    float aQ = wv.steep / (k * a * waves.Length + 0.0001f);
                    aQ = Mathf.Min(aQ, 1f);
                    // The horizontal shift follows the wave's own direction with cosine, while
                    // height uses sine. Together they bunch vertices at crests.
                    disp.x += aQ * a * wv.dir.x * Mathf.Cos(ph);
                    disp.z += aQ * a * wv.dir.y * Mathf.Cos(ph);
                    disp.y += a * Mathf.Sin(ph);
                }
                v[i] = p + disp;
            }
            // Normals are recalculated for lighting, but bounds stay fixed.
            if (!hdHidden) { mesh.vertices = v; mesh.RecalculateNormals(); }
            // Noise ripples drift over the surface.
            rip1 += new Vector2(0.020f, -0.035f) * Time.deltaTime;
            Mats.SetOffset(mat, rip1);

            // Foam line breathes: brightness + gap pattern slide up the shore.
            if (foamMat != null)
            {
                // pulse runs 0..1 with a period of about 7 s, so foam alpha swings between 0.35
                // and 0.85.
                float pulse = Mathf.Sin(t * 0.9f) * 0.5f + 0.5f;
                var c = new Color(1, 1, 1, 0.35f + pulse * 0.5f);
                // Both colour property names are set, so either shader convention picks up the
                // alpha.
                foamMat.SetColor("_BaseColor", c); foamMat.SetColor("_Color", c);
                rip2 += new Vector2(0.05f, 0) * Time.deltaTime;
                // The pattern slides along the shore at 0.05 UV/s while bobbing up to 0.15 across
                // the strip in step with the brightness.
                Mats.SetOffset(foamMat, rip2 + new Vector2(0, pulse * 0.15f));
            }
        }
        /// <summary>
        /// Unbounded scroll accumulators, advanced only while the site is viewed.
        /// </summary>
        Vector2 rip1, rip2;
    }

    /// <summary>A slim dust column that crosses the map and vanishes.</summary>
    public class DustDevil : MonoBehaviour
    {
        public Site site;
        ParticleSystem ps;
        /// <summary>
        /// Horizontal velocity in m/s, fixed at spawn.
        /// </summary>
        Vector3 vel;
        /// <summary>
        /// Seconds left before the emitter stops.
        /// </summary>
        float life;

        /// <summary>
        /// Starts 110 m from the site origin at a random angle, heading toward the origin but
        /// turned up to 40° either way, at 3–6 m/s for 40–70 s. It covers at least 120 m and up to
        /// 420 m, so it usually crosses past the centre.
        /// </summary>
        public static void Spawn(Site s)
        {
            var go = new GameObject("DustDevil");
            go.transform.SetParent(s.root, false);
            var d = go.AddComponent<DustDevil>();
            d.site = s;
            float a = Random.value * Mathf.PI * 2;
            go.transform.position = s.Ground(s.Origin + new Vector3(Mathf.Cos(a) * 110f, 0, Mathf.Sin(a) * 110f));
            d.vel = RH.Flat(s.Origin - go.transform.position).normalized * Random.Range(3f, 6f);
            d.vel = Quaternion.Euler(0, Random.Range(-40f, 40f), 0) * d.vel;
            d.life = Random.Range(40f, 70f);

            d.ps = FX.Make("devil", go.transform.position, new FX.P
            {
                rate = 60, life = 3f, lifeVar = .3f, speed = 2f, size = 3f, sizeVar = .4f, sizeEnd = 3f,
                duration = 5f, loop = true, gravity = -0.25f,
                c0 = new Color(0.78f, 0.48f, 0.30f, 0.35f), c1 = new Color(0.78f, 0.48f, 0.30f, 0f),
                tex = Mats.Smoke,
                shape = ParticleSystemShapeType.Circle, radius = 1.5f, worldSpace = true
            }, go.transform);
            // Rotating -90° about x turns the system's local +z to world up, so the local-space z
            // velocity below lifts particles.
            d.ps.transform.localRotation = Quaternion.Euler(-90, 0, 0);
            var v = d.ps.velocityOverLifetime;
            v.enabled = true; v.space = ParticleSystemSimulationSpace.Local;
            // All orbital axes are zeroed first, so only the vertical-axis spin remains.
            v.orbitalX = v.orbitalY = v.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            v.orbitalZ = new ParticleSystem.MinMaxCurve(3.0f);     // spin
            v.radial = new ParticleSystem.MinMaxCurve(0.4f);       // outward
            v.x = v.y = new ParticleSystem.MinMaxCurve(0f);
            v.z = new ParticleSystem.MinMaxCurve(4f);              // rises
        }

        /// <summary>
        /// Each frame moves along vel and snaps to the ground. Once life runs out, emission stops,
        /// and the object is destroyed 3.5 s later so live particles can fade. Disabling the
        /// component stops further movement.
        /// </summary>
        void Update()
        {
            life -= Time.deltaTime;
            var pos = transform.position + vel * Time.deltaTime;
            transform.position = site.Ground(pos);
            if (life <= 0)
            {
                if (ps != null) { var em = ps.emission; em.enabled = false; }
                Destroy(gameObject, 3.5f);
                enabled = false;
            }
        }
    }

    /// <summary>
    /// A low-bed transporter towed on cables by two Cybertrucks. The trucks lead along
    /// a road and the trailer follows a fixed distance behind them.
    /// </summary>
    public class ShipConvoy : MonoBehaviour
    {
        Site site;
        readonly Transform[] trucks = new Transform[2];
        readonly Transform[] cables = new Transform[2];
        readonly Vector3[] truckFwd = new Vector3[2];
        Transform lead;
        Transform trailer;
        ConvoyRoads.Road road;
        /// <summary>
        /// dist is the lead point's distance along the road. side blends from 0 (trucks in line) to
        /// 1 (side by side).
        /// </summary>
        float dist, speed, side, vmax = 3.2f;
        ParticleSystem[] dust = new ParticleSystem[2];
        /// <summary>
        /// centre is the trailer's road point, and its height is replaced by terrain sampling in
        /// PoseTrailer.
        /// </summary>
        Vector3 trailerFwd, centre;

        // geometry
        const float TruckHalf = 2.0f, TruckSide = 1.35f, Tow = 3.0f;
        const float DeckW = 2.6f;
        public const float DeckHalf = 1.8f;
        /// <summary>
        /// 5 m between the two trucks' road positions when they run in line.
        /// </summary>
        const float TruckGap = TruckHalf + Tow;
        public const float DeckTop = 0.8f;
        public const float StandH = 0.32f;
        /// <summary>
        /// The trailer trails the lead point by this many metres along the road.
        /// </summary>
        public const float Lag = 11.8f;

        public bool Arrived { get; private set; }
        public bool Moving => road != null && !Arrived;
        /// <summary>
        /// This is the road-derived centre, whose height may differ from trailer.position, which is
        /// terrain-averaged.
        /// </summary>
        public Vector3 TrailerPos => centre;
        public Quaternion TrailerRot => trailer.rotation;
        /// <summary>
        /// 1.12 equals DeckTop + StandH, the top of the deck standards.
        /// </summary>
        public Vector3 SeatTop => trailer.position + Vector3.up * 1.12f;

        /// <summary>
        /// Returns a convoy parked at trailerPos. A two-point road of length Lag is made along dir,
        /// with dist = Lag so the trailer sits at the road's start and the trucks ahead of it.
        /// Arrived is set and the pose is snapped with full ease. The wide array gets ceil(23.6)+1
        /// = 25 entries.
        /// </summary>
        public static ShipConvoy Create(Site s, Transform parent, Vector3 trailerPos, Vector3 dir)
        {
            var go = new GameObject("ShipConvoy");
            go.transform.SetParent(parent, true);
            var cv = go.AddComponent<ShipConvoy>();
            cv.site = s; cv.Build();

            dir = RH.Flat(dir).normalized;
            var o = RH.Flat(trailerPos);
            cv.road = new ConvoyRoads.Road { pts = new() { o, o + dir * Lag }, cum = new float[] { 0f, Lag }, wide = new bool[Mathf.CeilToInt(2f * Lag) + 1] };
            cv.dist = Lag; cv.Arrived = true; cv.side = 0;
            cv.truckFwd[0] = cv.truckFwd[1] = cv.trailerFwd = dir;
            cv.Place(1f);
            return cv;
        }

        // ── build ────────────────────────────────────────
        void Build()
        {
            var byellow = Mats.Lit(new Color(0.86f, 0.64f, 0.10f), 0.2f, 0.45f, null, "spmt_yellow");
            var tyre = Mats.Lit(new Color(0.05f, 0.05f, 0.055f), 0f, 0.35f, null, "spmt_tyre");

            // ── Transporter, in its own local space: +z forward, origin centre-deck.
            trailer = new GameObject("Transporter").transform;
            trailer.SetParent(transform, false);
            // The deck is centred at 0.66 and 0.28 thick, so its top is at 0.80, matching DeckTop.
            KitPro.Box(trailer, new Vector3(0, 0.66f, 0), new Vector3(DeckW, 0.28f, 3.6f), byellow, 0.04f);
            foreach (float sx in new[] { -1f, 1f })
                KitPro.Box(trailer, new Vector3(sx * DeckW * 0.47f, 0.38f, 0), new Vector3(0.16f, 0.30f, 3.5f), Surf.HullDark, 0.02f);
            KitPro.Box(trailer, new Vector3(0, 1.05f, 1.5f), new Vector3(DeckW - 0.5f, 0.5f, 0.45f), Surf.HullDark, 0.04f);
            // Five axles spaced 0.725 m from -1.45 to 1.45. The wheels are rotated 90° about z so
            // their axes lie across the deck.
            for (int i = 0; i < 5; i++)
                foreach (float sx in new[] { -1f, 1f })
                    KitPro.Cyl(trailer, new Vector3(sx * DeckW * 0.36f + 0.16f, 0.24f, Mathf.Lerp(-1.45f, 1.45f, i / 4f)),
                        0.24f, 0.32f, tyre, 0.03f, new Vector3(0, 0, 90));
            // raised deck standards in a ring on the deck
            for (int i = 0; i < 10; i++)
            {
                // Ten standards 36° apart on a 1.02 m ring, rising from DeckTop to DeckTop +
                // StandH.
                float a = i / 10f * Mathf.PI * 2f;
                KitPro.Box(trailer, new Vector3(Mathf.Cos(a) * 1.02f, DeckTop + StandH * 0.5f, Mathf.Sin(a) * 1.02f),
                    new Vector3(0.22f, StandH, 0.22f), Surf.Steel, 0.02f);
            }
            KitPro.Cyl(trailer, new Vector3(0, DeckTop, 0), 1.18f, 0.06f, Surf.Steel, 0.01f, default, 36);
            foreach (float sx in new[] { -1f, 1f }) Kit.Ball(trailer, new Vector3(sx * DeckW * 0.45f, 0.92f, 1.70f), 0.14f,
                Mats.Emissive(new Color(1f, 0.6f, 0.1f), new Color(1f, 0.55f, 0.1f), 2f)).AddComponent<Blinker>();

            // ── Towing pair. Each truck carries its own cable to a trailer bracket.
            lead = new GameObject("Tow").transform;
            lead.SetParent(transform, false);

            // Falls back to a fixed tan when GameManager.I is null.
            var dc = GameManager.I != null ? GameManager.I.DustColor(site.id) : new Color(.6f, .5f, .4f);
            for (int i = 0; i < 2; i++)
            {
                var t = new GameObject("Cybertruck").transform;
                t.SetParent(lead, false);
                Cybertruck.Body(t);
                trucks[i] = t;
                // A 1 m box along z, parented to the root so Cable can stretch it freely in world
                // space.
                var c = KitPro.Box(transform, Vector3.zero, new Vector3(0.05f, 0.05f, 1f), Surf.Trim, 0);
                c.name = "TowCable";
                cables[i] = c.transform;
                // Each truck carries its own dust trail, behind its wheels.
                dust[i] = FX.Make("convoydust", t.position, new FX.P
                {
                    rate = 0f, life = 1.6f, lifeVar = .3f, speed = 1f,
                    size = 1f, sizeVar = .3f, sizeEnd = 1.8f, duration = 2, loop = true,
                    c0 = new Color(dc.r, dc.g, dc.b, .35f), c1 = new Color(dc.r, dc.g, dc.b, 0),
                    tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere,
                    radius = .4f, worldSpace = true
                }, t);
                // Sits behind the truck at the same rear offset used for the tow hitch.
                dust[i].transform.localPosition = new Vector3(0, 0.35f, -1.9f);
            }
        }

        // ── drive ────────────────────────────────────────
        public void Drive(ConvoyRoads.Road r, float maxSpeed = 3.2f)
        {
            // When the road is at least Lag long, dist starts at Lag, which places the trailer
            // exactly at the road's start. A shorter road clamps dist to its end.
            road = r; dist = Mathf.Min(Lag, r.Length);
            Arrived = r.Length - dist < 0.05f;      // already at the destination: hold still
            vmax = maxSpeed;
        }

        void Update()
        {
            if (road == null || Arrived) { SetDust(0); return; }
            float dt = Time.deltaTime;
            float rem = road.Length - dist;
            // A braking curve v = sqrt(2·0.7·rem) plus 0.25 so the convoy never stalls short of
            // the end, capped at vmax. With 10 m left this gives 3.99, capped to 3.2. With 2 m
            // left it gives 1.92.
            float target = Mathf.Min(vmax, Mathf.Sqrt(2f * 0.7f * Mathf.Max(0, rem)) + 0.25f);
            // Accelerates at 0.8 m/s² but brakes at up to 2.5 m/s².
            speed = Mathf.MoveTowards(speed, target, (target > speed ? 0.8f : 2.5f) * dt);
            // Clamped to the remaining length, so dist never passes the road's end.
            float step = Mathf.Min(rem, speed * dt);
            dist += step;
            // Spread the trucks apart ahead of a wide stretch.
            float want = road.Wide(dist - 5f - 2f - 0.5f, dist + 6.5f) ? 1f : 0f;
            // Tied to distance travelled, not time: a full spread takes 4 m of driving and freezes
            // when stopped.
            side = Mathf.MoveTowards(side, want, step * 0.25f);
            if (dist >= road.Length - 0.01f) { Arrived = true; speed = 0; }
            // A frame-rate independent ease. At 60 fps it is about 0.11 per frame.
            Place(1f - Mathf.Exp(-dt * 7f));
            SetDust(speed);
        }

        // ── place ────────────────────────────────────────
        void Place(float ease)
        {
            for (int i = 0; i < 2; i++)
            {
                // As the trucks spread, the lead one drops back beside the other.
                float s = i == 0 ? dist - TruckGap * side : dist - TruckGap;
                var c = road.At(s);
                // Headings follow the road.
                var f = road.At(s + 1.5f) - road.At(s - 1.5f);
                // The heading is held when the ±1.5 m chord is under 1 cm, for example at a
                // degenerate road point.
                if (f.sqrMagnitude > 1e-4f) truckFwd[i] = Vector3.Slerp(truckFwd[i], f.normalized, ease);
                var fwd = RH.Flat(truckFwd[i]).normalized;
                // The right-hand perpendicular in Unity's y-up frame: forward (0,0,1) gives
                // (1,0,0).
                var right = new Vector3(fwd.z, 0, -fwd.x);
                // Straight out along the truck's own left/right, whatever it faces.
                c += right * ((i == 0 ? -1f : 1f) * TruckSide * side);
                c.y = site.Ground(c).y;
                trucks[i].SetPositionAndRotation(c, Quaternion.LookRotation(fwd, Vector3.up));
            }
            // With dist = 11.8 the trailer sits at distance 0 on the road.
            float a = dist - Lag;           // the trailer follows a fixed distance behind
            centre = road.At(a);
            var d = road.At(a + 1.2f) - road.At(a - 1.2f);
            // The trailer turns 1.3 times faster than the trucks, with the ease capped at 1.
            if (d.sqrMagnitude > 1e-4f) trailerFwd = Vector3.Slerp(trailerFwd, d.normalized, Mathf.Min(1f, ease * 1.3f));
            PoseTrailer();
        }

        void PoseTrailer()
        {
            var f = RH.Flat(trailerFwd);
            // The Normalize call runs whether or not the fallback was taken.
            if (f.sqrMagnitude < 1e-6f) f = Vector3.forward; f.Normalize();
            var pos = centre;
            // Height is the average ground at the front and rear deck ends. The rotation uses only
            // the flat heading, so the trailer stays level.
            pos.y = (site.Ground(centre + f * DeckHalf).y + site.Ground(centre - f * DeckHalf).y) * 0.5f;
            trailer.SetPositionAndRotation(pos, Quaternion.LookRotation(f, Vector3.up));
            PoseCables();
        }

        /// <summary>One cable per truck, from its rear hitch to a bracket on the trailer's
        /// front edge; as the trucks spread, the brackets move out to the corners.</summary>
        void PoseCables()
        {
            var hL = trucks[0].TransformPoint(new Vector3(0, 0.55f, -1.9f));
            var hR = trucks[1].TransformPoint(new Vector3(0, 0.55f, -1.9f));
            var bL = trailer.TransformPoint(new Vector3(-0.91f, 0.6f, DeckHalf));
            var bR = trailer.TransformPoint(new Vector3(0.91f, 0.6f, DeckHalf));
            var bC = trailer.TransformPoint(new Vector3(0f, 0.6f, DeckHalf));
            // The second truck's front point, used as the anchor while the trucks run in line.
            var near = trucks[1].TransformPoint(new Vector3(0, 0.55f, 1.9f));
            // In line, the first truck's cable runs to the truck behind it. Spread, it runs to the
            // trailer's left corner.
            Cable(0, hL, Vector3.Lerp(near, bL, side));
            // The second truck's cable slides from the front-centre bracket to the right corner as
            // side goes 0→1.
            Cable(1, hR, Vector3.Lerp(bC, bR, side));
        }

        void Cable(int i, Vector3 a, Vector3 b)
        {
            var d = b - a;
            cables[i].position = (a + b) * 0.5f;
            cables[i].rotation = Quaternion.LookRotation(d.sqrMagnitude > 1e-6f ? d : Vector3.forward, Vector3.up);
            // The box is 1 m long along z, so scaling z by the distance makes it span a to b
            // exactly.
            cables[i].localScale = new Vector3(1, 1, d.magnitude);
        }

        void SetDust(float v)
        {
            foreach (var d in dust)
                if (d != null) { var em = d.emission; em.rateOverTime = v * (site.id == SiteId.Earth ? 1.2f : 2.4f); }
        }

        /// <summary>Eases the trailer toward a resting pose.</summary>
        public void Settle(Vector3 pos, Quaternion rot, float k)
        {
            // Only x and z are eased by fraction k, and the current height is kept.
            trailer.position = Vector3.Lerp(trailer.position, new Vector3(pos.x, trailer.position.y, pos.z), k);
            trailer.rotation = Quaternion.Slerp(trailer.rotation, rot, k);
            // Syncs the state Place and PoseTrailer read, so later posing continues from the
            // settled pose.
            centre = trailer.position;
            trailerFwd = RH.Flat(trailer.forward).normalized;
            PoseCables();
        }

        /// <summary>Hides the cables and shrinks the trailer and trucks away.</summary>
        public void ShrinkAway()
        {
            // Clearing road makes Update idle and Moving report false.
            road = null;
            foreach (var c in cables) c.gameObject.SetActive(false);
            Tween.Scale(trailer, Vector3.one * 0.02f, 0.6f, Ease.InBack);
            foreach (var t in trucks) Tween.Scale(t, Vector3.one * 0.02f, 0.6f, Ease.InBack);
            // Destroyed 0.2 s after the 0.6 s shrink completes.
            Destroy(gameObject, 0.8f);
        }
    }
}
