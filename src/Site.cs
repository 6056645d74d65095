using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>One colony site: terrain, pad grid, storage, logistics, inhabitants.</summary>
    public class Site : MonoBehaviour
    {
        public SiteId id;
        public bool unlocked;

        /// <summary>
        /// Indexed by (int)Res, so every Res value must be below RH.ResCount.
        /// </summary>
        public readonly float[] stock = new float[RH.ResCount];
        public readonly float[] cap = new float[RH.ResCount];
        public readonly float[] rate = new float[RH.ResCount];   // per minute, smoothed
        private readonly float[] rateAcc = new float[RH.ResCount];
        private float rateTimer;

        public readonly List<Building> buildings = new List<Building>();
        public readonly List<TeslaBot> bots = new List<TeslaBot>();
        public readonly List<Cybertruck> trucks = new List<Cybertruck>();
        public readonly List<Colonist> colonists = new List<Colonist>();
        public readonly bool[,] pads = new bool[Grid.N, Grid.N];

        public float powerGen, powerUse, powerFactor = 1f;
        public float battery, batteryCap;
        public float dayLength = 240f;
        public float nightFrac = 0.3f;
        public float clock;
        public float morale = 70f;
        public int housing;
        public Transform root;
        public SiteWeather weather;

        public readonly List<Transform> parkedShips = new List<Transform>();
        public int shipsReady;
        public float shipFuel;
        /// <summary>
        /// Below 0 the bay is idle; from 0 it counts build seconds.
        /// </summary>
        public float shipBuild = -1f;
        float devilTimer = 10f;

        public const float LagoonLevel = -1f;
        public const float PadLift = 0.06f;

        public Vector3 Origin => transform.position;

        /// <summary>
        /// Ships built here but not yet parked, plus the parked ones.
        /// </summary>
        public int Fleet => shipsReady + parkedShips.Count;

        /// <summary>
        /// Runs the whole InitRoutine in one call, stepping past its frame yields.
        /// </summary>
        public void Init(SiteId s)
        {
            IEnumerator routine = InitRoutine(s, null);
            while (routine.MoveNext()) { }
        }

        /// <summary>
        /// Reports progress at 0, 0.6 and 1, and the yields let a caller draw between steps.
        /// Terrain must come first because scenery and pads read HeightAt.
        /// </summary>
        public IEnumerator InitRoutine(SiteId s, Action<float, string> report)
        {
            id = s;
            root = transform;
            transform.position = RH.SiteOrigin(s);
            switch (s)
            {
                case SiteId.Earth: dayLength = 260f; nightFrac = 0.30f; break;
                case SiteId.Moon:  dayLength = 320f; nightFrac = 0.42f; break;
                default:           dayLength = 280f; nightFrac = 0.36f; break;
            }
            // A morning start. On Earth, clock 0.08 gives Daylight ≈ 0.77 and NightAmount 0, with
            // about 161 s to nightfall.
            clock = 0.08f;
            report?.Invoke(0f, "terrain");
            yield return null;
            BuildTerrain();
            report?.Invoke(0.6f, "scenery");
            yield return null;
            BuildScenery();

            var padObj = new GameObject("Pads");
            padObj.transform.SetParent(transform, false);
            padObj.transform.localPosition = new Vector3(0, PadLift, 0);
            padMesh = padObj.AddComponent<MeshFilter>();
            var padRend = padObj.AddComponent<MeshRenderer>();
            padRend.sharedMaterial = padMat = Surf.AddDetail(
                Mats.Lit(id == SiteId.Earth ? new Color(.7f, .7f, .68f) : id == SiteId.Moon ? new Color(.55f, .55f, .57f) : new Color(.55f, .36f, .27f),
                         0.05f, 0.25f, PadTexture()), "Concrete012", 1f);
            padRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            HDRender.MarkGround(padRend);
            weather = gameObject.AddComponent<SiteWeather>();
            weather.site = this;
            gameObject.AddComponent<Atmosphere>().site = this;

            // Runs last so storage and battery reflect the buildings already in the list.
            RecalcCaps();
            report?.Invoke(1f, null);
        }

        Texture2D PadTexture()
        {
            int n = 64; var t = new Texture2D(n, n, TextureFormat.RGB24, true);
            t.wrapMode = TextureWrapMode.Repeat;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // A 2-pixel grey line on two edges. With UVs 0 to 1 per pad quad, neighbouring
                    // cells supply the other edges.
                    bool line = x < 2 || y < 2;
                    float n2 = Mathf.PerlinNoise(x * .2f, y * .2f) * 0.15f + 0.85f;
                    t.SetPixel(x, y, line ? new Color(.55f, .55f, .55f) : new Color(n2, n2, n2));
                }
            t.Apply(); return t;
        }

        // ---------- terrain ----------

        const float TerrainSize = 280f;       // slightly larger than plant flat
        const int TRes = 140;
        public const float Extent = 1100f;    // wider than TerrainSize — horizon out of the colony view
        float[,] heights;
        // --- full-detail terrain ---
        float[,] fine; int fineRes;
        public Terrain terrain;
        TerrainShape.Field shape;
        public float HeightAt(Vector3 world)
        {
            Vector3 local = world - Origin;
            float halfTerrain = TerrainSize * .5f;
            // The photo grid spans the whole Extent and is stored [z, x]. The coarse grid spans
            // only TerrainSize and is stored [x, z]. Outside either span the edge height is
            // returned.
            if (fine != null)
            {
                int fr = fineRes - 1;
                float gx = Mathf.Clamp((local.x + Extent * .5f) / Extent * fr, 0, fr);
                float gz = Mathf.Clamp((local.z + Extent * .5f) / Extent * fr, 0, fr);
                // Capping the cell at fr-1 keeps x0+1 in range. At the far edge, gx = fr gives x0
                // = fr-1 and fx = 1.
                int x0 = Mathf.Min((int)gx, fr - 1), z0 = Mathf.Min((int)gz, fr - 1);
                float fx = gx - x0, fz = gz - z0;
                float h0 = Mathf.Lerp(fine[z0, x0], fine[z0, x0 + 1], fx);
                float h1 = Mathf.Lerp(fine[z0 + 1, x0], fine[z0 + 1, x0 + 1], fx);
                return Origin.y + Mathf.Lerp(h0, h1, fz);
            }
            // At local x = 0 this is 140/280·140 = 70, the centre vertex.
            float gx2 = (local.x + halfTerrain) / TerrainSize * TRes;
            float gz2 = (local.z + halfTerrain) / TerrainSize * TRes;
            // Clamping to TRes-1 keeps x+1 within the TRes+1 samples.
            int x = Mathf.Clamp(Mathf.FloorToInt(gx2), 0, TRes - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt(gz2), 0, TRes - 1);
            float fx2 = Mathf.Clamp01(gx2 - x), fz2 = Mathf.Clamp01(gz2 - z);
            float hh0 = Mathf.Lerp(heights[x, z], heights[x + 1, z], fx2);
            float hh1 = Mathf.Lerp(heights[x, z + 1], heights[x + 1, z + 1], fx2);
            return Origin.y + Mathf.Lerp(hh0, hh1, fz2);
        }

        public Vector3 Ground(Vector3 world)
        {
            world.y = HeightAt(world); return world;
        }

        /// <summary>
        /// Earth's coastline as a function of world X — undulating single-valued curve, the
        /// same on every machine (deterministic Perlin), so the sea and the beach always agree.
        /// </summary>
        public static float CoastZ(float x)
        {
            return 72f + Mathf.PerlinNoise(x * 0.0032f + 4.1f, 1.7f) * 34f
                       + Mathf.PerlinNoise(x * 0.013f + 9.3f, 3.1f) * 9f;
        }

        /// <summary>The highest surface a build could sit on at this spot — pads sit proud.</summary>
        public float SurfaceTop(Vector3 world, bool anyPad = false)
        {
            float h = HeightAt(world);
            var cell = Grid.ToCell(world - Origin);
            // The pad top is the terrain height at the cell centre plus PadLift, the same height
            // RebuildPads gives the flat pad quad inside the lifted Pads object.
            if (Grid.InGrid(cell.x, cell.y) && (anyPad || pads[cell.x, cell.y]))
                h = Mathf.Max(h, HeightAt(Origin + Grid.CellCentre(cell.x, cell.y)) + PadLift);
            return h;
        }

        /// <summary>Highest point anywhere under a site footprint — a big building sitting on the
        /// mean of its corners can hang a wall in the air over a slope; it has to rest on the high
        /// side. When any pad is nearby the foundation slab belongs to the structure, so the highest
        /// pad counts as its floor.</summary>
        public float SurfaceTop(Vector3 centre, float radius, bool anyPad)
        {
            float top = SurfaceTop(centre, anyPad);
            // Samples a 1 m lattice inside the disc; the 0.01 absorbs float drift in the loop sum.
            // Radius 4 tests 49 points, and radius 0 tests only the centre.
            for (float dx = -radius; dx <= radius + 0.01f; dx += 1f)
                for (float dz = -radius; dz <= radius + 0.01f; dz += 1f)
                    if (dx * dx + dz * dz <= radius * radius)
                        top = Mathf.Max(top, SurfaceTop(centre + new Vector3(dx, 0, dz), anyPad));
            return top;
        }

        float Gen(float x, float z)
        {
            // Per-site offset into the noise, so each site gets its own relief.
            float s = (int)id * 97.3f;
            float dist = new Vector2(x, z).magnitude;
            // 0 inside 62 m and 1 beyond 110 m, so inside 62 m only 35% of the base noise is left.
            float flatR = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(62f, 110f, dist));
            float h = (Mathf.PerlinNoise(x * 0.03f + s, z * 0.03f + s) - 0.5f) * 1.2f;
            h += (Mathf.PerlinNoise(x * 0.12f + s, z * 0.12f) - 0.5f) * 0.25f;
            // cliffs: a noise field gone through sin — one-sided ridges and drops, never a hill
            float wn = Mathf.PerlinNoise(x * 0.012f + s, z * 0.012f - s) * 2f - 1f;      // crest, -1..1
            // At wn = 0 this is about 0.88, so crest² ≈ 0.77 gives a Mars ridge near 23 m. At |wn|
            // = 0.5, crest² is about 0.24.
            float crest = 1f - Mathf.Sqrt(wn * wn + 0.015f);     // tent: 1 on the line, gone within ~0.12
            // Earth gets no ridges, only up to 0.5 m of noise.
            float el = id == SiteId.Earth ? Mathf.PerlinNoise(x * 0.05f, z * 0.05f + s) * 0.5f
                       : crest * crest * (id == SiteId.Moon ? 18f : 30f) + Mathf.PerlinNoise(x * 0.05f, z * 0.05f + s) * 6f;
            // blend out the range toward the plant — the colony stays flat
            h = Mathf.Lerp(h * 0.35f, h + el, flatR);
            // Added before Earth's rescale below, so on Earth the shape counts at 40%.
            if (shape != null) h += shape.Add(x, z);
            if (id == SiteId.Earth)
            {
                // sz equals 72 on the CoastZ line and grows with z. The swell acts only for sz 30
                // to 80 and distance over 50 m, at full strength for sz 45 to 68 beyond 60 m. Past
                // sz 72 the floor drops up to 4 m, and past 140 up to 8 m more.
                h = h * 0.4f + 0.1f;
                // the plant sits at ~(0,72) on a bench 30-45m above the sea, which now lies
                // FORWARD of it (-z). The old profile belonged to plants on the south coast.
                // Read the profile off the same curve the sea meshes use — the water's edge is
                // exactly the 0 contour of this, so it is always in the water, from any angle.
                float sz = z - (CoastZ(x) - 72f);      // seaward distance from the plant's coast
                // the plant's own coast ramp is much shallower — measured: ~5 m of beach under the
                // foundation on most days, but the 0.75 m "at the hull" buffer used to leave 22 m
                // of it dry in a dip by the pads, which read as a gap between sea and land.
                float beach = Mathf.Clamp01((sz - 30f) / 15f) * Mathf.Clamp01((80f - sz) / 12f)
                              * Mathf.Clamp01((dist - 50f) / 10f);
                // a couple of metres of swell under the plant itself, fading to nothing at the base
                h += (Mathf.PerlinNoise(x * .045f + 7f, z * .09f) * 2.6f + Mathf.Sin(x * .11f + Mathf.PerlinNoise(x * .02f, z * .02f) * 6f) * .5f) * beach;
                // a shelf under the water, so the real sea floor is where it would stop
                if (sz > 72f) h -= Mathf.SmoothStep(0f, 1f, (sz - 72f) / 70f) * 4f
                                 + Mathf.SmoothStep(0f, 1f, (sz - 140f) / 300f) * 8f;
                // Applied last, so it also bounds the swell and the shelf.
                if (shape != null) h = Mathf.Min(h, shape.Cap(x, z));   // a flat floor — never below it
            }
            return h;
        }

        void BuildTerrain()
        {
            // Gen reads shape, so it is built before any height is sampled.
            shape = TerrainShape.Build(id, Extent);
            heights = new float[TRes + 1, TRes + 1];
            var verts = new Vector3[(TRes + 1) * (TRes + 1)];
            var uvs = new Vector2[verts.Length];
            // Two triangles per cell: 140² cells of 6 indices each, over 141² = 19,881 vertices.
            var tris = new int[TRes * TRes * 6];
            for (int z = 0; z <= TRes; z++)
                for (int x = 0; x <= TRes; x++)
                {
                    float lx = x / (float)TRes * TerrainSize - TerrainSize * .5f;
                    float lz = z / (float)TRes * TerrainSize - TerrainSize * .5f;
                    float h = Gen(lx, lz);
                    heights[x, z] = h;
                    verts[z * (TRes + 1) + x] = new Vector3(lx, h, lz);
                    uvs[z * (TRes + 1) + x] = new Vector2(x / (float)TRes, z / (float)TRes);
                }
            // the photo DEM renders the whole repaint terrain when we have it. Without it we keep
            // the procedural equivalent and say so — a site never goes back to a missing terrain.
            bool photo = TerrainKit.Available;
            if (!photo) Debug.LogWarning("[WelraTo] photo terrain unavailable for " + id + ": " + TerrainKit.WhyUnavailable());
            // Once fine is set, HeightAt switches to the photo grid, so scenery and pads read
            // photo heights.
            if (photo) { terrain = TerrainKit.Build(this, Extent, Gen, out fine); fineRes = fine.GetLength(0); }
            int ti = 0;
            for (int z = 0; z < TRes; z++)
                for (int x = 0; x < TRes; x++)
                {
                    int i = z * (TRes + 1) + x;
                    tris[ti++] = i; tris[ti++] = i + TRes + 1; tris[ti++] = i + 1;
                    tris[ti++] = i + 1; tris[ti++] = i + TRes + 1; tris[ti++] = i + TRes + 2;
                }
            var mesh = new Mesh { name = "Terrain" + id, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject(photo ? "TerrainPick" : "Terrain");
            go.transform.SetParent(transform, false);
            // With photo terrain this mesh only serves as the pick collider.
            if (photo)
            {
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                // With photo terrain, terrainMat is never assigned here.
                return;
            }
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = terrainMat = Scenery.TerrainMaterial(id, heights, TRes, TerrainSize, Gen);
            HDRender.MarkGround(mr);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            go.layer = 0;
        }

        void BuildScenery()
        {
            var sceneryRoot = new GameObject("Scenery").transform;
            sceneryRoot.SetParent(transform, false);
            // Seeded per site, so the field is the same every run. Every NextDouble and Next
            // below, the pebble loop included, comes from this one sequence in order, so adding or
            // reordering a draw moves the whole field.
            var prng = new System.Random(7 + (int)id);
            var rockCol = id == SiteId.Earth ? new Color(.55f, .5f, .42f) :
                          id == SiteId.Moon ? new Color(.45f, .45f, .46f) : new Color(.42f, .2f, .12f);
            bool photo = TerrainKit.Available;
            // Rock takes the same albedo maps as the cliffs — the proc material beside a Red
            // maps shader read as a different world.
            var rockMat = photo ? TerrainKit.RockMaterial(id) : Mats.Lit(rockCol);
            // Sharp angular shard clusters instead of egg stones — fresh fractured rock.
            var rockMeshes = new Mesh[5];
            for (int i = 0; i < 5; i++) rockMeshes[i] = photo ? TerrainKit.CutRock(i + (int)id * 10) : Kit.Rock(i + (int)id * 10);
            // With photo terrain the boulder field is larger and spreads much further out.
            int rocks = id == SiteId.Earth ? 70 : photo ? 560 : 160;
            float rockR = photo ? 480f : 134f;
            for (int i = 0; i < rocks; i++)
            {
                // uniform over the disc area — same seed, same positions as before
                float a = (float)prng.NextDouble() * Mathf.PI * 2f;
                // The 1.6 power crowds rocks toward the 64 m inner edge. A draw of 0.5 gives 0.33,
                // which at rockR 134 is about 87 m.
                float rr = 64f + Mathf.Pow((float)prng.NextDouble(), 1.6f) * (rockR - 64f);
                Vector3 p = new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                // A skipped rock returns before its mesh, size and rotation draws. Because the
                // skip test reads HeightAt, photo or coarse terrain changes which rocks are
                // skipped and so shifts every later rock and pebble.
                if (id == SiteId.Earth && (p.z > CoastZ(p.x) - 7f || HeightAt(Origin + p) - Origin.y < -0.7f)) continue;
                var t = Kit.MeshObj("rock", sceneryRoot, rockMeshes[prng.Next(5)], rockMat);
                // a real boulder field is mostly small stones with the odd big slab — the histogram is
                // steep, not flat.
                float s = 0.4f + (float)prng.NextDouble() * ((float)prng.NextDouble() < 0.1f ? 5f : 1.8f);
                // Sunk by 15% of its size so the base sits below the surface.
                t.transform.position = Ground(Origin + p) - Vector3.up * s * .15f;   // set in the pit, not lifted-and-hoped
                t.transform.localScale = new Vector3(s, s * (.6f + (float)prng.NextDouble() * .6f), s);
                t.transform.rotation = Quaternion.Euler(0, (float)prng.NextDouble() * 360, 0);
                // shadows only for the photo field, and only the large ones.
                t.GetComponent<MeshRenderer>().shadowCastingMode = photo && s > .7f ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // ground pebbles: a near ring of small static stones without shadows.
            for (int i = 0; i < 60; i++)
            {
                // Pebbles land 10 to 65 m out, drawn after all the rocks from the same sequence.
                float a = (float)prng.NextDouble() * Mathf.PI * 2, rr = 10f + (float)prng.NextDouble() * 55f;
                Vector3 p = new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                var t = Kit.MeshObj("pebble", sceneryRoot, rockMeshes[prng.Next(5)], rockMat);
                float s = 0.15f + (float)prng.NextDouble() * 0.3f;
                t.transform.position = Ground(Origin + p); t.transform.localScale = Vector3.one * s;
                t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (id == SiteId.Earth)
            {
                Scenery.Ocean(this, sceneryRoot, 0f);
                Scenery.Lagoon(this, sceneryRoot, LagoonLevel);
                // When HD builds its own sea, the legacy sea meshes are hidden under it.
                if (HDWater.Build(this, 0f, LagoonLevel))
                {
                    // Only direct children of sceneryRoot are matched by name.
                    foreach (var name in new[] { "Ocean", "OceanFar", "OceanSide", "Lagoon" })
                        foreach (Transform ch in sceneryRoot)
                            if (ch.name == name && ch.GetComponent<MeshRenderer>() != null) ch.GetComponent<MeshRenderer>().enabled = false;
                    var own = sceneryRoot.GetComponentInChildren<Ocean>();
                    if (own != null) own.hdHidden = true;
                    // the flat shore band is a terrain-height stack under the same surface — its
                    // normals and far fade lag the grid sea, which showed as a band at the beach.
                    var band = sceneryRoot.Find("ShoreFoam");
                    if (band != null) band.gameObject.SetActive(false);
                }
                // Vegetation keeps off the plant bench and follows land — no ground, no tree.
                Scenery.Vegetation(this, sceneryRoot, (x, z) =>
                {
                    if (z >= CoastZ(x) + 2f) return false;
                    // 62 m matches where Gen starts lifting terrain off the flat plant.
                    if (new Vector2(x, z).magnitude <= 62f) return false;   // plant bench
                    return HeightAt(Origin + new Vector3(x, 0, z)) - Origin.y > -0.75f;   // dry ground only
                });
                // cloud deck over the Earth photo sky is baked into it — only procedural skies need clouds
                if (Resources.Load<Texture>("Textures/Sky/EarthSky") == null)
                    Scenery.Clouds(sceneryRoot, Origin, Color.white, 0.55f, 260f);
            }
            if (id == SiteId.Mars)
            {
                Scenery.Clouds(sceneryRoot, Origin, new Color(1f, .85f, .75f), 0.22f, 320f);
            }
            // Distant ring of landmarks: procedural mountain ridges & small craters with the local
            // albedo — horizon mass around the site.
            if (photo) Scenery.FarRing(this, sceneryRoot, 547f, Gen);
            if (id == SiteId.Moon)
            {
                // Earth in the sky above the colony — polar sites get Earthrise
                var earth = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Removes the sphere's collider so it takes no part in physics queries.
                Destroy(earth.GetComponent<Collider>());
                earth.transform.SetParent(sceneryRoot, false);
                earth.transform.localPosition = new Vector3(-600, 260, 900);
                earth.transform.localScale = Vector3.one * 140f;
                // a precached texture beats generated
                var ear = Resources.Load<Texture2D>("Textures/Planets/Earth");
                if (ear == null) ear = Mats.Planet(SiteId.Earth, 512, 256);
                var earMat = Mats.Emissive(Color.white, Color.white, 1f);
                Mats.SetBaseMap(earMat, ear);
                Mats.SetEmissionMap(earMat, ear, Color.white * 0.75f);   // the planet lights every lunar night
                earth.transform.localRotation = Quaternion.Euler(23f, 0, 0);
                earth.GetComponent<MeshRenderer>().sharedMaterial = earMat;
                earth.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                earth.AddComponent<Spinner>().speed = 2f;
            }
        }

        // ---------- pads & footprints ----------

        bool padsDirty = true;

        public bool HasPad(int x, int y) => Grid.InGrid(x, y) && pads[x, y];

        public void SetPad(int x, int y, bool on)
        {
            if (!Grid.InGrid(x, y)) return;
            // Only a real change marks the mesh for a rebuild, which happens on the next Update.
            if (pads[x, y] == on) return;
            pads[x, y] = on;
            padsDirty = true;
        }

        /// <summary>Fraction of the footprint cells (centered at localCentre) that are on pads.</summary>
        public float PadCoverage(Vector3 localCentre, Vector2Int size)
        {
            int good = 0, total = 0;
            var min = FootprintMin(localCentre, size);
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                {
                    total++;
                    if (HasPad(min.x + x, min.y + y)) good++;
                }
            // An empty footprint counts as fully covered.
            return total == 0 ? 1f : (float)good / total;
        }

        public static Vector2Int FootprintMin(Vector3 localCentre, Vector2Int size)
        {
            // same snap as Nav.SnapCenter — cells STRADDLE the origin, footprints follow cell edges
            int x0 = Mathf.RoundToInt(localCentre.x / Grid.Cell - size.x / 2f) + Grid.N / 2;
            int y0 = Mathf.RoundToInt(localCentre.z / Grid.Cell - size.y / 2f) + Grid.N / 2;
            return new Vector2Int(x0, y0);
        }

        MeshFilter padMesh;
        public Material terrainMat, padMat;            // exposed so Earth can re-light the colony
        void RebuildPads()
        {
            padsDirty = false;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // The pads array is Grid.N by Grid.N.
            for (int x = 0; x < Grid.N; x++)
                for (int y = 0; y < Grid.N; y++)
                {
                    if (!pads[x, y]) continue;
                    Vector3 c = Grid.CellCentre(x, y);
                    // Each pad is flat at its centre's height, so on a slope its corners sit above
                    // or below the ground.
                    float h = HeightAt(Origin + c) - Origin.y;
                    float r = Grid.Cell * 0.5f;
                    int b = verts.Count;
                    verts.Add(new Vector3(c.x - r, h, c.z - r));
                    verts.Add(new Vector3(c.x - r, h, c.z + r));
                    verts.Add(new Vector3(c.x + r, h, c.z + r));
                    verts.Add(new Vector3(c.x + r, h, c.z - r));
                    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, 1));
                    uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(1, 0));
                    tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                    // thin skirt (one pour) instead of a tall dark wall, which read as an enclosing wall.
                    int s = verts.Count;
                    // The skirt is only on the -z edge, 0.5 m deep, with its own four vertices so
                    // its normals stay separate from the top.
                    verts.Add(new Vector3(c.x - r, h, c.z - r));
                    verts.Add(new Vector3(c.x + r, h, c.z - r));
                    verts.Add(new Vector3(c.x + r, h - .5f, c.z - r));
                    verts.Add(new Vector3(c.x - r, h - .5f, c.z - r));
                    uvs.Add(Vector2.zero); uvs.Add(Vector2.right); uvs.Add(Vector2.one); uvs.Add(Vector2.up);
                    tris.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
            var mesh = new Mesh { name = "pads", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // The previous rebuild's mesh is released, or each rebuild would leak one.
            if (padMesh.sharedMesh != null) Destroy(padMesh.sharedMesh);
            padMesh.sharedMesh = mesh;
        }

        // ---------- resources ----------

        /// <summary>Credits are a shared Earth wallet, stored in the manager; every other resource is per-site.</summary>
        public float Get(Res r) => r == Res.Credits ? GameManager.I.credits : stock[(int)r];
        public float Cap(Res r) => r == Res.Credits ? 9999999f : cap[(int)r];

        public bool CanAfford(float credits, float steel) => GameManager.I.credits >= credits && stock[(int)Res.Steel] >= steel;

        /// <summary>
        /// Nothing here checks or clamps, so callers check CanAfford first; otherwise steel drops
        /// below 0.
        /// </summary>
        public void Spend(float credits, float steel)
        {
            GameManager.I.credits -= credits;
            stock[(int)Res.Steel] -= steel;
            rateAcc[(int)Res.Credits] -= credits;
            rateAcc[(int)Res.Steel] -= steel;
        }

        /// <summary>Add (or remove) a resource; returns the amount actually stored/removed.</summary>
        public float Add(Res r, float amount)
        {
            // Credits are neither capped nor floored and may go negative.
            if (r == Res.Credits) { GameManager.I.credits += amount; rateAcc[(int)r] += amount; return amount; }
            int i = (int)r;
            float before = stock[i];
            // Growth is capped at the larger of cap and the current stock, so a stock left above a
            // lowered cap is kept but cannot grow. Removal only floors at 0. With cap 100 and
            // stock 90, +25 stores 10 and returns 10; with stock 20, -30 returns -20.
            float c = amount > 0f ? Mathf.Max(cap[i], before) : float.MaxValue;
            stock[i] = Mathf.Clamp(before + amount, 0f, c);
            float delta = stock[i] - before;
            // Only the amount actually moved feeds the rate, so clamped adds do not inflate it.
            rateAcc[i] += delta;
            return delta;
        }

        public void RecalcCaps()
        {
            // Every slot starts at 100, the Credits slot included, though Cap never reads it.
            // Stock is not trimmed to a lowered cap.
            for (int i = 0; i < RH.ResCount; i++) cap[i] = 100f;   // small personal buffer on every base
            batteryCap = 0; housing = 0;
            foreach (var b in buildings)
                if (b.Built)
                {
                    foreach (var kv in b.def.storage) cap[(int)kv.Key] += kv.Value;
                    batteryCap += b.def.battery;
                    housing += b.def.housing;
                }
            // Only the battery is trimmed.
            battery = Mathf.Min(battery, batteryCap);
        }

        public float Daylight
        {
            get
            {
                // sun up for most of the day; above the horizon from the first light to the last
                float day = 1f - nightFrac;
                // The clock is the fraction of the cycle, and daytime runs from 0 to 1-nightFrac.
                // The ×2.2 saturates once sin reaches 0.45, so with nightFrac 0.3 the light is
                // full from clock ≈ 0.106 to ≈ 0.594.
                if (clock < day) return Mathf.Clamp01(Mathf.Sin(clock / day * Mathf.PI) * 2.2f);
                return 0f;
            }
        }
        public float NightAmount
        {
            get
            {
                float day = 1f - nightFrac;
                // The ×3 makes this reach 0 once sin reaches 1/3, earlier than Daylight saturates.
                if (clock < day) return 1f - Mathf.Clamp01(Mathf.Sin(clock / day * Mathf.PI) * 3f);
                return 1f;
            }
        }
        public bool IsNight => clock >= 1f - nightFrac;
        public float TimeToNight => IsNight ? 0f : (1f - nightFrac - clock) * dayLength;
        public float TimeToDay => IsNight ? (1f - clock) * dayLength : 0f;

        // ---------- queries ----------

        public int CountBuilt(string defId)
        {
            int n = 0; foreach (var b in buildings) if (b.Built && b.def.id == defId) n++; return n;
        }

        public int CountAny(string defId)
        {
            int n = 0; foreach (var b in buildings) if (b.def.id == defId) n++; return n;
        }

        public Building Find(Predicate<Building> p)
        {
            foreach (var b in buildings) if (p(b)) return b;
            return null;
        }

        /// <summary>
        /// The first building flagged hq, built or not; null when there is none.
        /// </summary>
        public Building HQ => Find(b => b.def.hq);

        public bool InHeat(Vector3 world)
        {
            // Horizontal distance only, and only built, working heaters count.
            foreach (var b in buildings)
                if (b.Built && b.def.heatRadius > 0 && b.Working && RH.Flat(b.transform.position - world).magnitude <= b.def.heatRadius)
                    return true;
            return false;
        }

        /// <summary>Per-minute consumption per colonist.</summary>
        public float FoodPerMin => 2f;
        public float O2PerMin => 3f;
        public float WaterPerMin => 1.5f;

        // ---------- tick ----------

        void Update()
        {
            // Locked or paused sites freeze entirely, the clock included.
            if (!unlocked || GameManager.I == null || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            clock = Mathf.Repeat(clock + dt / dayLength, 1f);
            if (id == SiteId.Mars)
            {
                devilTimer -= dt;
                // Mars only: the first devil comes at 10 s, then one every 25 to 60 s.
                if (devilTimer <= 0f) { devilTimer = UnityEngine.Random.Range(25f, 60f); DustDevil.Spawn(this); }
            }
            if (padsDirty) RebuildPads();
            Simulate(dt);
            rateTimer += dt;
            if (rateTimer >= 3f)
            {
                for (int i = 0; i < RH.ResCount; i++)
                {
                    // Rate is per minute and eased 60% toward the latest window. 6 units in 3 s is
                    // 120/min, which moves a rate of 0 to 72.
                    rate[i] = Mathf.Lerp(rate[i], rateAcc[i] / rateTimer * 60f, 0.6f);
                    rateAcc[i] = 0f;
                }
                rateTimer = 0f;
            }
        }

        void Simulate(float dt)
        {
            float sun = Daylight * (weather != null ? weather.SolarFactor : 1f);
            powerGen = 0; powerUse = 0;
            foreach (var b in buildings)
            {
                if (!b.Built) continue;
                if (b.Broken) continue;
                // Generators count even when the player has switched them off, while consumers
                // count only when enabled. Broken buildings give and draw nothing.
                if (b.def.power > 0) powerGen += b.def.power * (b.def.solar ? sun : 1f);
                else if (b.def.power < 0 && b.enabledByPlayer) powerUse += -b.def.power;
            }
            float net = powerGen - powerUse;
            // The battery holds half of each power-second. A surplus of 10 for 2 s stores 10, and
            // a deficit drains at the same half rate.
            if (net >= 0) { battery = Mathf.Min(batteryCap, battery + net * dt * 0.5f); powerFactor = 1f; }
            else
            {
                float need = -net * dt * 0.5f;
                // If the battery cannot cover this frame, its remaining charge is turned back into
                // power over dt, and the shortfall scales consumers. With gen 20, use 50, battery
                // 1 and dt 0.2, avail is 10 and the factor is 0.6. With no consumers the factor
                // stays 1.
                if (battery >= need) { battery -= need; powerFactor = 1f; }
                else { float avail = battery / (dt * 0.5f); battery = 0; powerFactor = powerUse > 0 ? Mathf.Clamp01((powerGen + avail) / powerUse) : 1f; }
            }

            // Morale 0 gives 0.6, 100 gives 1.2, and the starting 70 about 1.02. With no colonists
            // the factor is 1.
            float moraleFactor = colonists.Count > 0 ? Mathf.Lerp(0.6f, 1.2f, morale / 100f) : 1f;
            foreach (var b in buildings)
            {
                if (!b.Built || !b.Working) { b.efficiency = 0; continue; }
                // A power shortage only slows consumers; generators run at full.
                float eff = (b.def.power < 0 ? powerFactor : 1f) * b.BoostFactor * moraleFactor;
                foreach (var kv in b.def.input)
                {
                    float need = kv.Value / 60f * dt * eff;
                    float have = Get(kv.Key);
                    // Each short input scales eff by have/need, and later inputs are measured
                    // against the already reduced eff. Stock is read before this building
                    // consumes, so buildings earlier in the list draw first.
                    if (have < need) eff *= need > 0 ? have / need : 1f;
                }
                bool outputSpace = b.def.output.Count == 0;
                // One output with room is enough to keep running. An output already at its cap is
                // clamped by Add, and the surplus is not stored. Credits never count as full, and
                // a building with no outputs always runs.
                foreach (var kv in b.def.output) if (kv.Key == Res.Credits || stock[(int)kv.Key] < cap[(int)kv.Key]) outputSpace = true;
                if (!outputSpace) eff = 0;
                b.efficiency = eff;
                if (eff <= 0) continue;
                foreach (var kv in b.def.input) Add(kv.Key, -kv.Value / 60f * dt * eff);
                foreach (var kv in b.def.output)
                {
                    float amt = kv.Value / 60f * dt * eff;
                    Add(kv.Key, amt);
                    b.AccumulateOutput(kv.Key, amt);
                }
            }

            // life support
            if (colonists.Count > 0)
            {
                int pop = colonists.Count;
                float o = O2PerMin * pop / 60f * dt, f = FoodPerMin * pop / 60f * dt, w = WaterPerMin * pop / 60f * dt;
                // Shortages are judged before consuming, against this frame's need. 10 colonists
                // over 1 s need 0.5 oxygen, 0.33 food and 0.25 water.
                bool lackO = stock[(int)Res.Oxygen] < o, lackF = stock[(int)Res.Food] < f, lackW = stock[(int)Res.Water] < w;
                Add(Res.Oxygen, -o); Add(Res.Food, -f); Add(Res.Water, -w);
                // morale target
                float target = 75f;
                if (lackF) target -= 35f;
                if (lackW) target -= 25f;
                if (lackO) target -= 60f;
                if (pop > housing) target -= 25f;   // crowding
                if (weather != null && weather.StormActive) target -= 10f;
                foreach (var b in buildings) if (b.Built && b.Working) target += b.def.morale;
                if (powerFactor < 0.7f) target -= 15f;
                target = Mathf.Clamp(target, 0f, 100f);
                // Moves 1.5 points a second, so falling from 70 to 40 takes 20 s.
                morale = Mathf.MoveTowards(morale, target, dt * 1.5f);
                GameManager.I.colony.Tick(this, dt, lackO, lackF, lackW);
            }

            // spacecraft bay
            if (shipBuild >= 0f)
            {
                // Slows with power: at factor 0.5 an Earth ship takes 80 s instead of 40.
                shipBuild += dt * powerFactor;
                float req = id == SiteId.Earth ? Defs.EarthShipBuild : Defs.MoonShipBuild;
                if (shipBuild >= req)
                {
                    shipBuild = -1f; shipsReady++;
                    GameManager.I.OnShipBuilt(this);
                }
            }
        }

        /// <summary>
        /// Must use the same build times as Simulate.
        /// </summary>
        public float ShipBuildProgress => shipBuild < 0 ? 0 : shipBuild / (id == SiteId.Earth ? Defs.EarthShipBuild : Defs.MoonShipBuild);

        // ---------- site launch site resolution ----------

        public Building LaunchSite() =>
            Find(b => b.Built && (b.def.tower || b.def.launchPad));

        /// <summary>A free open patch of land for an incoming lander.</summary>
        public Vector3 FreeLandingSpot()
        {
            var hq = HQ;
            Vector3 c0 = hq != null ? hq.transform.position : Origin;
            for (int tries = 0; tries < 80; tries++)
            {
                // Spirals out from 14 m by 0.45 m a try, to about 49.6 m on the last. The angle is
                // random, so results differ between calls.
                float r = 14f + tries * 0.45f;
                float a = UnityEngine.Random.value * Mathf.PI * 2;
                Vector3 p = Ground(c0 + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
                bool free = true;
                // A 3×3 probe at 3.5 m spacing covers a 7 m square. The break leaves the inner
                // loop, and free ends the outer one.
                for (int x = -1; x <= 1 && free; x++)
                    for (int z = -1; z <= 1; z++)
                        if (Nav.IsBlocked(this, p + new Vector3(x * 3.5f, 0, z * 3.5f), 0)) { free = false; break; }
                // Keeps 10 m of horizontal clearance from parked ships; null entries are skipped.
                foreach (var s in parkedShips) if (s != null && RH.Flat(s.position - p).magnitude < 10f) free = false;
                if (free) return p;
            }
            // The fallback after 80 misses is not checked for blockers.
            return Ground(c0 + new Vector3(26f, 0, 0));
        }

        /// <summary>Place a (previously in-flight) ship model as permanently parked.</summary>
        public Transform ParkShip(Transform ship, Vector3 spot)
        {
            if (ship == null)
            {
                // Built on this site: create a fresh ship model.
                ship = ModelLib.StarshipUpper(null, 10f).transform;
            }
            // Parents first, keeping the world pose, then resets scale so the ship sits at unit
            // scale under the site root.
            ship.SetParent(root, true);
            ship.position = spot;
            ship.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
            ship.localScale = Vector3.one;
            ship.name = "ParkedShip";
            parkedShips.Add(ship);
            // The scorch is raised to the higher of the spot plus PadLift and the highest ground
            // or pad within 4 m, so it is not buried on a slope.
            Kit.Flat("Scorch", ship, Vector3.up * PadLift, 9f, Kit.GlowMat(new Color(.05f, .05f, .06f, .6f)))
               .transform.position = new Vector3(spot.x, Mathf.Max(spot.y + PadLift, SurfaceTop(spot, 4f, false) + 0.05f), spot.z);
            return ship;
        }

        public Vector3 RandomBasePoint(float radius = 40f)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * radius;
            return Ground(Origin + new Vector3(r.x, 0, r.y));
        }
    }
}
