/*
 * Builds the procedural scenery for a site: a baked terrain material, vegetation meshes, a
 * drifting cloud plane, a lagoon sheet with optional far sand sheets, a far terrain ring out to
 * the horizon, and the ocean with its extension planes. Each public method creates GameObjects
 * under the given parent, through Kit.MeshObj or Unity primitives, with materials from Mats. The
 * grass and cloud textures are built lazily and cached in static fields, so every later caller
 * shares them. Random placement uses fixed seeds, so the layout repeats for the same site and
 * filters. Lagoon copies the material of a child named "Ocean", so calling Ocean first on the same
 * parent changes how the lagoon looks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public static class Scenery
    {
        // Per-site ground material: hand-painted macro-variation albedo
        // plus a world-space detail normal so slopes carry fine relief
        // instead of reading as flat slabs.
        public static Material TerrainMaterial(SiteId id, float[,] h, int res, float size,
                                               System.Func<float, float, float> heightFn)
        {
            // The macro texture covers the whole map once with Clamp wrapping, so each texel maps
            // to a fixed patch of ground about size/1024 across.
            int n = 1024;
            var tex = new Texture2D(n, n, TextureFormat.RGB24, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 8;
            tex.name = "terrainMacro" + id;
            var cols = new Color32[n * n];
            // The per-site noise offset is the enum value times 31.7. For example, an id whose
            // value is 2 shifts every noise lookup by 63.4.
            float seed = (int)id * 31.7f;
            // slope at grid-native resolution (matches the mesh triangulation so the
            // blend lines line up).
            float[,] slope01 = new float[res + 1, res + 1];
            for (int z = 0; z <= res; z++)
                for (int x = 0; x <= res; x++)
                {
                    // Central differences, clamped at the borders. At x = 0 the difference spans
                    // only one cell but is still divided by two cells, so edge slopes come out
                    // halved.
                    float dx = h[Mathf.Min(res, x + 1), z] - h[Mathf.Max(0, x - 1), z];
                    float dz = h[x, Mathf.Min(res, z + 1)] - h[x, Mathf.Max(0, z - 1)];
                    // size/res is the cell spacing, so this is the height gradient per unit,
                    // scaled by 1.3 and clamped. A gradient of about 0.77 already saturates to 1.
                    // h must be (res+1) by (res+1).
                    slope01[x, z] = Mathf.Clamp01(new Vector2(dx, dz).magnitude / (2f * size / res) * 1.3f);
                }
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // Dividing by n-1 makes the first and last texels land exactly on the grid
                    // borders.
                    float u = x / (float)(n - 1), v = z / (float)(n - 1);
                    float gx = u * res, gz = v * res;
                    // Clamping to res-1 keeps ix+1 in range at u = 1. For example, with res = 256,
                    // gx = 256 gives ix = 255 and a fraction of 1, which reads h[256].
                    int ix = Mathf.Min(res - 1, (int)gx), iz = Mathf.Min(res - 1, (int)gz);
                    float elev = Mathf.Lerp(Mathf.Lerp(h[ix, iz], h[ix + 1, iz], gx - ix), Mathf.Lerp(h[ix, iz + 1], h[ix + 1, iz + 1], gx - ix), gz - iz);
                    float slope = Mathf.Lerp(Mathf.Lerp(slope01[ix, iz], slope01[ix + 1, iz], gx - ix), Mathf.Lerp(slope01[ix, iz + 1], slope01[ix + 1, iz + 1], gx - ix), gz - iz);
                    // Coordinates in the units of size, centred on the map middle, so rr below is
                    // the distance from the centre.
                    float x0 = (u - 0.5f) * size, z0 = (v - 0.5f) * size;
                    // Three noise frequencies give feature scales of roughly 50, 12.5 and 3.3
                    // units. The seed shifts each one differently per axis so they don't line up.
                    float macro = Mathf.PerlinNoise(x0 * 0.02f + seed, z0 * 0.02f + seed);
                    float mid = Mathf.PerlinNoise(x0 * 0.08f + seed, z0 * 0.08f - seed);
                    float micro = Mathf.PerlinNoise(x0 * 0.3f - seed, z0 * 0.3f + seed);
                    Color c;
                    if (id == SiteId.Earth)
                    {
                        var sand      = Color.Lerp(new Color(0.80f, 0.76f, 0.66f), new Color(0.72f, 0.68f, 0.58f), mid * 0.7f + micro * 0.3f);
                        var damp      = Color.Lerp(new Color(0.42f, 0.40f, 0.34f), new Color(0.36f, 0.36f, 0.31f), micro);
                        var grass     = Color.Lerp(new Color(0.34f, 0.42f, 0.27f), new Color(0.44f, 0.50f, 0.33f), mid * 0.6f + micro * 0.4f);
                        var wet       = new Color(0.27f, 0.30f, 0.27f);
                        float rr     = new Vector2(x0, z0).magnitude;
                        // wash is a fixed reference elevation of -1. The grade, damp and wet masks
                        // below all measure from it.
                        float wash = -1f;
                        // 0 inside radius 62, ramping to 1 at 80. For example, rr = 71 gives 0.5.
                        // Grass only appears beyond this ring, and scrub (through 1 - charG) only
                        // inside it.
                        float charG = Mathf.Clamp01((rr - 62f) / 18f);
                        // 1 at elevations up to -0.9, falling to 0 at 0.3. Lower ground therefore
                        // gets up to full grass strength, while high ground keeps 55 %.
                        float gradeSand = Mathf.Clamp01(1f - (elev - wash - 0.10f) / 1.2f);
                        // Grass needs macro noise above 0.36 (full at about 0.67) and elevation
                        // above -0.97 (full at -0.845), multiplied by the grade factor and the
                        // outer ring.
                        float grassM = Mathf.Clamp01((macro - 0.36f) * 3.2f) * (0.55f + 0.45f * gradeSand)
                                     * Mathf.Clamp01((elev - wash - 0.03f) * 8f) * charG;
                        // Full damp at or below the reference elevation, fading out by -0.68. Wet
                        // starts only below -1.05 and is full at -1.3.
                        float dampM  = Mathf.Clamp01(1f - (elev - wash) / 0.32f);
                        float wetM   = Mathf.Clamp01((wash - 0.05f - elev) * 4f);
                        // Scrub is capped at 0.25. It needs macro above 0.55 (full at 0.8), flat
                        // ground, and the inner radius.
                        float scrubM = Mathf.Clamp01((macro - 0.55f) * 4f) * (1f - slope) * (1f - charG) * 0.25f;
                        // The order sets priority: vegetation first, then damp, then wet over
                        // both, then a pale tint of up to 40 % on steep ground that applies at
                        // every height.
                        c = Color.Lerp(sand, grass, Mathf.Max(grassM, scrubM) * 0.9f);
                        c = Color.Lerp(c, damp, dampM * 0.85f);
                        c = Color.Lerp(c, wet, wetM);
                        c = Color.Lerp(c, new Color(0.62f, 0.58f, 0.50f), slope * 0.4f);
                    }
                    else if (id == SiteId.Moon)
                    {
                        // lighter highlands / darker lowland basalt seas, slightly tinted
                        var hi = Color.Lerp(new Color(0.50f, 0.50f, 0.51f), new Color(0.60f, 0.60f, 0.60f), mid);
                        var lo = new Color(0.32f, 0.32f, 0.34f);
                        // Macro noise above 0.55 pulls toward the dark tone, reaching its cap of
                        // 60 % at about 0.88.
                        c = Color.Lerp(hi, lo, Mathf.Clamp01((macro - 0.55f) * 3f) * 0.6f);
                        // Steep faces brighten, reaching the full 40 % lift at slope 0.67. Micro
                        // noise then scales brightness between 0.9 and 1.05.
                        c = Color.Lerp(c, new Color(0.70f, 0.70f, 0.70f), Mathf.Clamp01(slope * 1.5f) * 0.4f);
                        c *= 0.9f + micro * 0.15f;
                    }
                    else
                    {
                        var ar = Color.Lerp(new Color(0.76f, 0.42f, 0.24f), new Color(0.68f, 0.36f, 0.20f), mid);
                        var sa = Color.Lerp(new Color(0.36f, 0.20f, 0.14f), new Color(0.45f, 0.26f, 0.17f), micro);
                        // Either steepness or macro noise above 0.6 pushes toward the darker
                        // colour. Slope 0.5 alone is enough to saturate it.
                        float saltMask = Mathf.Clamp01(slope * 2f + (macro - 0.6f) * 2f);
                        c = Color.Lerp(ar, sa, saltMask);
                        // Sparse light specks where micro noise exceeds 0.7, at full 40 % strength
                        // from 0.95 up.
                        c = Color.Lerp(c, new Color(0.82f, 0.55f, 0.36f), Mathf.Clamp01((micro - 0.7f) * 4f) * 0.4f);
                        c *= 0.92f + micro * 0.12f;
                    }
                    // The implicit Color to Color32 conversion clamps each channel to 0..1, so
                    // brightness multipliers above 1 cannot overflow.
                    cols[z * n + x] = c;
                }
            tex.SetPixels32(cols);
            // Apply(true) rebuilds the mip chain that the texture was created with, which the
            // anisotropic filtering samples at distance.
            tex.Apply(true);

            // ---- world-space detail normal, tiled over the map
            int m = 512;
            var dt = new Texture2D(m, m, TextureFormat.RGB24, true);
            dt.wrapMode = TextureWrapMode.Repeat;
            dt.anisoLevel = 8;
            dt.name = "terrainDetail";
            var dh = new float[m * m];
            var dc = new Color32[m * m];
            for (int z = 0; z < m; z++)
                for (int x = 0; x < m; x++)
                {
                    // Dividing by m rather than m-1 leaves texel m equal to texel 0, so the
                    // Repeat-wrapped detail texture has no seam.
                    float u = x / (float)m, v = z / (float)m;
                    // Octave weights sum to 1, keeping hn roughly in 0..1.
                    float hn = TileN(u, v, 8f, 1f) * 0.45f + TileN(u, v, 32f, 2f) * 0.35f + TileN(u, v, 96f, 3f) * 0.2f;
                    // Sparse spots where the noise tops 0.68, full at 0.88. They raise both the
                    // albedo and the height used for normals.
                    float cand = Mathf.Clamp01((TileN(u, v, 48f, 5f) - 0.68f) * 5f);
                    // A mid grey between about 0.42 and 0.70 keeps the detail albedo near neutral,
                    // since it is layered over the macro colour.
                    float gray = 0.42f + hn * 0.16f + cand * 0.12f;
                    // Height field kept only to derive the normal map below.
                    dh[z * m + x] = hn + cand * 0.8f;
                    dc[z * m + x] = new Color(gray, gray, gray);
                }
            dt.SetPixels32(dc);
            dt.Apply(true);

            // The final true marks the texture as linear, so normal vectors are not
            // sRGB-converted.
            var dn = new Texture2D(m, m, TextureFormat.RGBA32, true, true); // linear normal map
            dn.wrapMode = TextureWrapMode.Repeat;
            dn.name = "terrainDetailN";
            var nc = new Color32[m * m];
            for (int z = 0; z < m; z++)
                for (int x = 0; x < m; x++)
                {
                    // Neighbour reads wrap with modulo, so the normals tile as seamlessly as the
                    // height.
                    float l = dh[z * m + (x - 1 + m) % m], r = dh[z * m + (x + 1) % m];
                    float d = dh[((z - 1 + m) % m) * m + x], uu = dh[((z + 1) % m) * m + x];
                    // Scaling the height differences by 3 sets the bump strength. Keeping z at 1
                    // keeps every normal facing out of the surface.
                    var nr = new Vector3((l - r) * 3f, (d - uu) * 3f, 1f).normalized;
                    // Maps each component from -1..1 to 0..255, the usual tangent-space encoding.
                    nc[z * m + x] = new Color32((byte)((nr.x * 0.5f + 0.5f) * 255), (byte)((nr.y * 0.5f + 0.5f) * 255), (byte)((nr.z * 0.5f + 0.5f) * 255), 255);
                }
            dn.SetPixels32(nc);
            dn.Apply(true);

            var mat = Mats.Lit(Color.white, 0f, id == SiteId.Earth ? 0.18f : 0.06f, tex);
            // The last argument grows with map size. For example, size 970 gives 100.
            Mats.SetDetail(mat, dt, dn, 0.45f, 0.6f, size / 9.7f);
            return mat;
        }

        // quick seamless-ish 2-octave value noise from PerlinNoise
        private static float TileN(float u, float v, float f, float o)
        {
            // Four samples offset by one period in u and v are blended by u and v. The value at u
            // = 1 then equals the value at u = 0 (and likewise for v), so the result tiles with
            // period 1. Contrast drops toward the tile middle.
            float a = UnityEngine.Mathf.PerlinNoise(u * f + o, v * f + o);
            float b = UnityEngine.Mathf.PerlinNoise((u - 1) * f + o, v * f + o);
            float c = UnityEngine.Mathf.PerlinNoise(u * f + o, (v - 1) * f + o);
            float d = UnityEngine.Mathf.PerlinNoise((u - 1) * f + o, (v - 1) * f + o);
            return UnityEngine.Mathf.Lerp(UnityEngine.Mathf.Lerp(a, b, u), UnityEngine.Mathf.Lerp(c, d, u), v);
        }
        /// <summary>
        /// Shared caches. The first call of GrassTex or CloudTex fills them, and they are never
        /// rebuilt.
        /// </summary>
        static Texture2D grassTex, cloudTex;

        // Vegetation — the photo shrub kit when it is present, otherwise procedural
        // low-poly bushes and grass tufts combined into single meshes that cast no shadows.
        public static void Vegetation(Site s, Transform parent, System.Func<float, float, bool> allowed)
        {
            // With the shrub kit present, none of the procedural code below runs.
            if (TerrainKit.HasShrubs) { PhotoVegetation(s, parent, allowed); return; }
            // A fixed seed keeps the layout stable. Adding or removing any rnd call shifts every
            // placement after it.
            var rnd = new System.Random(77);
            var bushParts = new List<CombineInstance>();
            var grassParts = new List<CombineInstance>();
            var blobMesh = Resources.GetBuiltinResource<Mesh>("New-Sphere.fbx");
            var tuftMesh = TuftMesh();
            // 900 candidates on a ring 30 to 135 units out. The radius is drawn uniformly, so
            // points crowd toward the inner edge per unit area.
            for (int i = 0; i < 900; i++)
            {
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float dist = 30f + (float)rnd.NextDouble() * 105f;
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                if (!allowed(x, z)) continue;
                // The noise gate keeps only patches above 0.42, so vegetation forms clumps instead
                // of an even scatter.
                if (Mathf.PerlinNoise(x * 0.02f + 3f, z * 0.02f + 3f) < 0.42f) continue;
                // The ground point is made relative to s.Origin, because the combined mesh is
                // built in the parent's local space.
                var pos = s.Ground(s.Origin + new Vector3(x, 0f, z)) - s.Origin;
                if (rnd.NextDouble() < 0.3)
                {
                    // low-poly bush: a few flattened lobes
                    float w = 0.6f + (float)rnd.NextDouble() * 1.1f;
                    // Two to four lobes, each offset within half the bush width and lifted by 0.2
                    // of it.
                    int blobs = 2 + rnd.Next(3);
                    for (int b = 0; b < blobs; b++)
                    {
                        var off = new Vector3(((float)rnd.NextDouble() - 0.5f) * w, 0.2f * w, ((float)rnd.NextDouble() - 0.5f) * w);
                        bushParts.Add(new CombineInstance
                        {
                            mesh = blobMesh,
                            transform = Matrix4x4.TRS(pos + off, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f),
                                                      new Vector3(w, w * 0.6f, w) * (0.6f + (float)rnd.NextDouble() * 0.5f)),
                        });
                    }
                }
                else
                {
                    float w = 0.6f + (float)rnd.NextDouble() * 0.8f;
                    grassParts.Add(new CombineInstance
                    {
                        mesh = tuftMesh,
                        transform = Matrix4x4.TRS(pos, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), Vector3.one * w),
                    });
                }
            }
            // Mesh creation is skipped when no candidate of that type survived the filters.
            if (bushParts.Count > 0)
            {
                // UInt32 indices let the combined mesh exceed 65535 vertices. The merged result is
                // a single submesh.
                var bm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = "bushes" };
                bm.CombineMeshes(bushParts.ToArray(), true, true);
                var go = Kit.MeshObj("Bushes", parent, bm, Mats.Lit(new Color(0.30f, 0.36f, 0.18f), 0f, 0.15f, null, "bush"));
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (grassParts.Count > 0)
            {
                var gm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = "grass" };
                gm.CombineMeshes(grassParts.ToArray(), true, true);
                var gmat = Mats.Lit(Color.white, 0f, 0.2f, GrassTex());
                Mats.SetAlphaClip(gmat, 0.4f, true);
                var go = Kit.MeshObj("Grass", parent, gm, gmat);
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Photo shrub kit path: shrubs are binned per 120 m chunk into shared,
        // shadow-casting meshes; part of the gaps get grass tufts.
        private static void PhotoVegetation(Site s, Transform parent, System.Func<float, float, bool> allowed)
        {
            var rnd = new System.Random(77);
            var bins = new Dictionary<int, (List<Vector3> v, List<Vector3> n, List<Vector2> u, List<int> t)>();
            var grassParts = new List<CombineInstance>();
            var tuft = TuftMesh();
            // Half-width of the square the shrubs may occupy. Candidates landing in its corners
            // are dropped at the next check.
            float ext = 540f;
            for (int i = 0; i < 40000; i++)
            {
                // The first 16000 draws fill 30 to 140 units out, with a square-rooted radius for
                // an even spread per area. The remaining 24000 fall between 140 and 540, and only
                // 40 % of them are kept.
                bool pool = i < 16000; // high-density pool inside and around the platform
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float dist = pool ? 30f + Mathf.Sqrt((float)rnd.NextDouble()) * 110f
                                  : 140f + Mathf.Sqrt((float)rnd.NextDouble()) * (ext - 140f);
                float x = Mathf.Cos(ang) * dist, z = Mathf.Sin(ang) * dist;
                if (Mathf.Abs(x) > ext || Mathf.Abs(z) > ext) continue;
                if (!allowed(x, z)) continue;
                // The allowed test runs before this roll, so the number of rnd calls per candidate
                // depends on the filter.
                if (!pool && rnd.NextDouble() > 0.4) continue;
                var pos = s.Ground(s.Origin + new Vector3(x, 0f, z)) - s.Origin;
                float dens = TerrainKit.ShrubDensity(x, z, pos.y);
                float roll = (float)rnd.NextDouble();
                // Roll against density for a shrub, otherwise against 0.06 + 0.25·dens for a tuft.
                // Tufts can only appear where dens is below 0.08: dens 0 gives 6 % tufts, and dens
                // 0.04 gives 4 % shrubs and 3 % tufts.
                if (roll < dens)
                {
                    // Height ranges from 0.9 to 2.6 units, but sparse areas cap it. At dens 0 the
                    // tallest is about 1.5.
                    float h = Mathf.Lerp(0.9f, 2.6f, (float)rnd.NextDouble() * (0.35f + 0.65f * dens));
                    // Chunk key = column·100 + row. Offsetting by 600 keeps both indices
                    // non-negative across ±540 (0..9), so keys never collide. For example, x = 0,
                    // z = 130 gives column 5, row 6, key 506.
                    int ckey = Mathf.FloorToInt((x + 600f) / 120f) * 100 + Mathf.FloorToInt((z + 600f) / 120f);
                    if (!bins.TryGetValue(ckey, out var bin))
                        bins[ckey] = bin = (new List<Vector3>(), new List<Vector3>(), new List<Vector2>(), new List<int>());
                    // AddShrub appends geometry into the chunk's four lists, which later become
                    // one mesh per chunk.
                    TerrainKit.AddShrub(bin.v, bin.n, bin.u, bin.t, pos, h, rnd);
                }
                else if (roll < 0.06f + dens * 0.25f) // gap tuft "grass"
                {
                    float w = 0.7f + (float)rnd.NextDouble() * 0.9f;
                    grassParts.Add(new CombineInstance
                    {
                        mesh = tuft,
                        transform = Matrix4x4.TRS(pos, Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), Vector3.one * w),
                    });
                }
            }
            foreach (var b in bins.Values)
            {
                if (b.v.Count == 0) continue;
                var bm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = "shrubs" };
                bm.SetVertices(b.v);
                bm.SetNormals(b.n);
                bm.SetUVs(0, b.u);
                bm.SetTriangles(b.t, 0);
                // Tangents are computed from the normals and UVs set above, so those must be
                // assigned first.
                bm.RecalculateTangents();
                bm.RecalculateBounds();
                var go = Kit.MeshObj("Shrubs", parent, bm, TerrainKit.ShrubMaterial());
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            if (grassParts.Count > 0)
            {
                var gm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = "grass" };
                gm.CombineMeshes(grassParts.ToArray(), true, true);
                var gmat = Mats.Lit(new Color(0.95f, 0.92f, 0.85f), 0f, 0.2f, GrassTex()); // texture carries the tonal variation now
                Mats.SetAlphaClip(gmat, 0.4f, true);
                var go = Kit.MeshObj("Grass", parent, gm, gmat);
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private static Mesh TuftMesh()
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var norms = new List<Vector3>();
            for (int b = 0; b < 3; b++)
            {
                // Three 1 × 0.8 quads rotated 0°, 60° and 120° form a star that reads from any
                // direction.
                var rot = Quaternion.Euler(0f, b * 60f, 0f);
                int s0 = verts.Count;
                verts.Add(rot * new Vector3(-0.5f, 0f, 0f));
                verts.Add(rot * new Vector3(0.5f, 0f, 0f));
                verts.Add(rot * new Vector3(0.5f, 0.8f, 0f));
                verts.Add(rot * new Vector3(-0.5f, 0.8f, 0f));
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                // Every normal points up, so the tufts shade like the ground beneath them rather
                // than by card orientation.
                for (int k = 0; k < 4; k++) norms.Add(Vector3.up);
                tris.AddRange(new[] { s0, s0 + 2, s0 + 1, s0, s0 + 3, s0 + 2 });
            }
            var m = new Mesh();
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetNormals(norms); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // Procedural grass-blade card texture: 26 tapered, leaning strands in
        // olive-to-tan tones on a transparent background.
        static Texture2D GrassTex()
        {
            // Built once and shared by both vegetation paths.
            if (grassTex != null) return grassTex;
            int n = 128;
            grassTex = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            var rnd = new System.Random(3);
            // Start fully transparent, so only blade texels survive the alpha clip.
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0, 0, 0, 0);
            for (int c = 0; c < 26; c++)
            {
                // Each blade starts at a random column and leans up to ±20 pixels at its tip. The
                // lean grows with height squared, so blades bend mostly near the top.
                float cx = (float)rnd.NextDouble() * n, lean = ((float)rnd.NextDouble() - 0.5f) * 40f;
                // Heights are 64 to 128 pixels, rising from row 0. That row is the bottom of the
                // texture, matching the tuft quads' v = 0 at their base.
                float h = n * (0.5f + (float)rnd.NextDouble() * 0.5f);
                var color = Color.Lerp(new Color(0.45f, 0.50f, 0.25f), new Color(0.72f, 0.68f, 0.42f), (float)rnd.NextDouble());
                for (int t = 0; t < h; t++)
                {
                    float f = t / h;
                    int x = Mathf.RoundToInt(cx + lean * f * f);
                    // Half-width 3 at the base, tapering to 1. Full width is 7 pixels at the root
                    // and 3 near the tip.
                    int w = Mathf.Max(1, Mathf.RoundToInt(3f * (1f - f)));
                    for (int d = -w; d <= w; d++)
                    {
                        int xx = x + d;
                        if (xx < 0 || xx >= n) continue;
                        // Brightens from 70 % at the root to 100 % at the tip. The added alpha
                        // makes blade texels opaque, and later blades overwrite earlier ones.
                        px[t * n + xx] = color * (0.70f + 0.30f * f) + new Color(0, 0, 0, 1f);
                    }
                }
            }
            grassTex.SetPixels(px);
            grassTex.Apply(true);
            return grassTex;
        }

        // Low wispy cloud deck: a huge textured plane that drifts (CloudScroll).
        public static void Clouds(Transform parent, Vector3 origin, Color tint, float opacity, float height)
        {
            // The plane primitive is 10 units across, so a scale of 160 gives a 1600-unit deck.
            var go = GameObject.CreatePrimitive(PrimitiveType.Plane);
            // Destroy is deferred to the end of the frame, so the collider still exists during
            // this call.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = "Clouds";
            go.transform.SetParent(parent, false);
            go.transform.position = origin + Vector3.up * height;
            go.transform.localScale = new Vector3(160f, 1f, 160f);
            // Flipping 180° about X makes the plane face downward, toward viewers beneath it.
            go.transform.rotation = Quaternion.Euler(180f, 0f, 0f); // up = -Y: faces the island from below
            var tex = CloudTex();
            var mat = Mats.Unlit(new Color(tint.r, tint.g, tint.b, opacity), true, false, tex);
            // Six repeats put one texture tile about every 267 units.
            Mats.SetTiling(mat, new Vector2(6f, 6f));
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // CloudScroll receives the same material instance the renderer uses.
            var scroll = go.AddComponent<CloudScroll>();
            scroll.mat = mat;
        }

        static Texture2D CloudTex()
        {
            if (cloudTex != null) return cloudTex;
            int n = 256;
            cloudTex = new Texture2D(n, n, TextureFormat.RGBA32, true);
            cloudTex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color[n * n];
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    float u = x / (float)n, v = z / (float)n;
                    // Three octaves weighted to about 0..1, shifted down by 0.5 and stretched by
                    // 3.2. Only above-average noise becomes cloud: a sum of 0.5 gives 0 and 0.81
                    // gives full.
                    float w = (TileN(u, v, 3f, 11f) * 0.5f + TileN(u, v, 7f, 12f) * 0.3f + TileN(u, v, 15f, 13f) * 0.2f - 0.5f) * 3.2f;
                    float a = Mathf.Clamp01(w);
                    // Squaring the alpha softens the fade at cloud edges.
                    px[z * n + x] = new Color(1f, 1f, 1f, a * a); // soft alpha edges
                }
            cloudTex.SetPixels(px);
            cloudTex.Apply(true);
            return cloudTex;
        }

        // Shallow lagoon sheet between the basin islets.
        public static void Lagoon(Site s, Transform parent, float level)
        {
            // Relies on a child named "Ocean" carrying an Ocean component, which the Ocean method
            // creates. Without it the lagoon uses a plain lit material.
            var existingOcean = parent.Find("Ocean");
            Material ocean = existingOcean != null ? existingOcean.GetComponent<Ocean>()?.mat : null;
            var lagoonColor = new Color(0.26f, 0.40f, 0.45f); // flat teal-grey
            // Copying the ocean material lets the colour and tiling changes below leave the ocean
            // untouched.
            var mat = ocean != null ? new Material(ocean) : Mats.Lit(lagoonColor, 0.05f, 0.9f);
            mat.name = "Lagoon";
            // Both colour property names are set, so whichever one the shader exposes gets the
            // lagoon tint.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", lagoonColor);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", lagoonColor);
            // coarse texture tiling on a sheet this wide would read as a few huge
            // swirls — much finer tiling so the read is subtle shimmer
            Mats.SetTiling(mat, new Vector2(18f, 14f));
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.88f);
            // The sheet spans x ±550 and z from -550 to 58 in the parent's local space.
            float x0 = -550f, x1 = 550f, z0 = -550f, zCap = 58f; // pushed toward the horizon so the lagoon fills the visible window
            var m = new Mesh { name = "lagoon" };
            m.SetVertices(new List<Vector3> { new Vector3(x0, 0f, z0), new Vector3(x0, 0f, zCap), new Vector3(x1, 0f, zCap), new Vector3(x1, 0f, z0) });
            m.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
            m.SetUVs(0, new List<Vector2> {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f) });
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            // The sheet is raised to level through localPosition, not through its vertices.
            var go = Kit.MeshObj("Lagoon", parent, m, mat);
            go.transform.localPosition = new Vector3(0f, level, 0f);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // the procedural far sheets are only needed without the photo terrain kit
            if (!TerrainKit.Available) FarFlats(parent, level);
        }

        private static void FarFlats(Transform parent, float level)
        {
            // Beyond the lagoon the planet keeps going: broad sand sheets
            // with fine variation, so the visible world doesn't end at the walking bounds.
            var tex = new Texture2D(1024, 1024, TextureFormat.RGB24, true) { name = "FarFlats", wrapMode = TextureWrapMode.Repeat, anisoLevel = 8 };
            var px = new Color32[1024 * 1024];
            for (int z = 0; z < 1024; z++)
                for (int x = 0; x < 1024; x++)
                {
                    // Dividing by 1024 keeps the Repeat-wrapped texture seamless, as with the
                    // detail texture.
                    float u = x / 1024f, v = z / 1024f;
                    // domain-warped closed basins (below 0.38) and thin veins
                    float qx = u + (TileN(u, v, 3f, 4f) - 0.5f) * 0.12f;
                    float qz = v + (TileN(u, v, 3f, 9f) - 0.5f) * 0.12f;
                    float basin = TileN(qx, qz, 4f, 1f);
                    float veinDist = Mathf.Abs(TileN(qx, qz, 8f, 2f) - 0.5f);
                    float fine = TileN(u, v, 12f, 3f);
                    float major  = TileN(u, v, 48f, 5f);
                    var sand = Color.Lerp(new Color(0.78f, 0.74f, 0.64f), new Color(0.70f, 0.66f, 0.56f), major);
                    var grass = Color.Lerp(new Color(0.33f, 0.41f, 0.27f), new Color(0.43f, 0.49f, 0.32f), major);
                    var scrub = Color.Lerp(new Color(0.20f, 0.32f, 0.36f), new Color(0.26f, 0.37f, 0.40f), major);
                    // Grass starts where fine noise passes 0.42 and is capped at 85 %.
                    float gr = Mathf.Clamp01((fine - 0.42f) * 3f) * 0.85f;
                    var c = Color.Lerp(sand, grass, gr);
                    // Vein weight is 1 in closed basins (basin below 0.34, ramping to 0 at 0.38) and
                    // along thin lines where veinDist is within 0.03 of the mid value.
                    float vein = Mathf.Max(Mathf.Clamp01((0.38f - basin) / 0.04f), Mathf.Clamp01(1f - veinDist / 0.03f));
                    // A darker tint is applied first, then the scrub colour, both driven by the
                    // vein weight.
                    c = Color.Lerp(c, new Color(0.42f, 0.40f, 0.34f), Mathf.Clamp01(vein * 1.6f) * 0.7f);
                    c = Color.Lerp(c, scrub, vein);
                    px[z * 1024 + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply(true);
            var m = Mats.Lit(Color.white, 0f, 0.35f, tex, "farflats");

            // 548 sits just inside the lagoon's 550 edge, so the sheets overlap it slightly.
            // Together they cover the left, right and far-negative-z sides out to 3200 units.
            float extent = 548f;
            Sheet(parent, m, -3200f, -extent, -3200f, 72f, level);
            Sheet(parent, m,  extent,  3200f, -3200f, 72f, level);
            Sheet(parent, m, -extent,  extent, -3200f, -extent, level);
        }

        private static void Sheet(Transform parent, Material m, float x0, float x1, float z0, float z1, float level)
        {
            var msh = new Mesh { name = "farflats" };
            msh.SetVertices(new List<Vector3> { new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), new Vector3(x1, 0f, z0) });
            msh.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
            // UVs come from world position divided by 900, so the texture repeats every 900 units
            // whatever a sheet's size.
            msh.SetUVs(0, new List<Vector2> {
                new Vector2(x0, z0) / 900f, new Vector2(x0, z1) / 900f,
                new Vector2(x1, z1) / 900f, new Vector2(x1, z0) / 900f });
            msh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            msh.RecalculateBounds();
            var go = Kit.MeshObj("FarFlats", parent, msh, m);
            // Sheets sit 0.6 above level, higher than the lagoon, which lies exactly at level.
            go.transform.localPosition = new Vector3(0f, level + 0.6f, 0f);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // The macro world past the playable area: concentric bands to ~5.6 km out,
        // sampled from the terrain generator and rounded toward a circle with distance,
        // so there is terrain to the horizon.
        public static void FarRing(Site s, Transform parent, float inner, System.Func<float, float, float> gen)
        {
            // Offsets of each ring beyond inner: 13 rings forming 12 bands that widen with
            // distance.
            var levels = new[] { 0f, 8f, 25f, 60f, 120f, 220f, 380f, 650f, 1050f, 1700f, 2700f, 4000f, 5600f };
            // UV half-extent is just past the outermost ring at inner + 5600, so all UVs stay
            // inside 0..1.
            float N1 = inner + 5650f;
            var verts = new List<Vector3>(); var tris = new List<int>(); var uvs = new List<Vector2>();
            for (int li = 0; li < levels.Length; li++)
            {
                float r = inner + levels[li];
                // 192 vertices per ring, 48 on each side of the square perimeter, traced side by
                // side as f runs from 0 to 4.
                for (int k = 0; k < 192; k++)
                {
                    float f = k / 192f * 4f;
                    int side = (int)f; float t2 = f - side;
                    Vector2 p = side switch { 0 => new Vector2(-r + 2f * r * t2, -r), 1 => new Vector2(r, -r + 2f * r * t2), 2 => new Vector2(r - 2f * r * t2, r), _ => new Vector2(-r, r - 2f * r * t2) };
                    // 0 at the inner ring, so it matches a square boundary. It reaches 1 at 1500
                    // units out, and from there the rings are full circles.
                    float rr = Mathf.Clamp01(levels[li] / 1500f);             // roundness bias
                    p = Vector2.Lerp(p, p.normalized * r, rr);
                    // At 650 m rr is about 0.43, so non-Earth sites drop roughly 5.6 m; at 1500 m
                    // and beyond the full 30 m.
                    float hgt = gen(p.x, p.y) - 0.06f - (s.id == SiteId.Earth ? 0f : rr * rr * 30f); // other sites sink toward the horizon
                    verts.Add(new Vector3(p.x, hgt, p.y));
                    // Maps ±N1 to 0..1, the range the far macro material is built for.
                    uvs.Add(new Vector2(p.x / (2 * N1) + 0.5f, p.y / (2 * N1) + 0.5f));
                }
            }
            for (int li = 0; li < levels.Length - 1; li++)
                for (int k = 0; k < 192; k++)
                {
                    // Each pair of neighbouring rings is stitched with two triangles per step. The
                    // modulo wraps the last column back to the first, closing the ring.
                    int a = li * 192 + k, b = li * 192 + (k + 1) % 192, c = (li + 1) * 192 + k, d = (li + 1) * 192 + (k + 1) % 192;
                    tris.AddRange(new[] { a, b, c, b, d, c });
                }
            var msh = new Mesh { name = "farRing", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            msh.SetVertices(verts); msh.SetUVs(0, uvs); msh.SetTriangles(tris, 0);
            msh.RecalculateNormals(); msh.RecalculateBounds();
            var mat = TerrainKit.FarMacroMaterial(s, N1, gen);
            var go = Kit.MeshObj("FarRing", parent, msh, mat);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            HDRender.MarkGround(go.GetComponent<MeshRenderer>());
            // ViewOnly receives the site id.
            go.AddComponent<ViewOnly>().site = s.id;
        }

        // The open ocean plus flat far and side planes that extend it toward the horizon.
        public static void Ocean(Site s, Transform parent, float level)
        {
            // The name "Ocean" is what Lagoon looks up to borrow this material.
            var o = new GameObject("Ocean");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = new Vector3(0f, level, 0f);
            var ocean = o.AddComponent<Ocean>();
            // Build must run before ocean.mat is read for the far planes.
            ocean.Build(s);

            var far = GameObject.CreatePrimitive(PrimitiveType.Plane);
            Object.Destroy(far.GetComponent<Collider>());
            far.name = "OceanFar";
            far.transform.SetParent(parent, false);
            // A 3000 × 2000 plane centred 1250 out, spanning z from 250 to 2250, set 0.15 below
            // level.
            far.transform.localPosition = new Vector3(0f, level - 0.15f, 1250f);
            far.transform.localScale = new Vector3(300f, 1f, 200f);
            var fmr = far.GetComponent<MeshRenderer>();
            var fm = new Material(ocean.mat);
            // Tiling 240 × 160 against a 300 × 200 scale keeps the same texel density along both
            // axes.
            Mats.SetTiling(fm, new Vector2(240f, 160f));
            fm.SetFloat("_Smoothness", 0.86f);
            fmr.sharedMaterial = fm;
            fmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fmr.receiveShadows = false;

            foreach (var zoff in new[] { -1f, 1f })
            {
                var side = GameObject.CreatePrimitive(PrimitiveType.Plane);
                Object.Destroy(side.GetComponent<Collider>());
                side.name = "OceanSide";
                side.transform.SetParent(parent, false);
                // Two 2340 × 200 side planes at x ±1380 cover z from 58 to 258 and share the far
                // material.
                side.transform.localPosition = new Vector3(zoff * 1380f, level - 0.15f, 158f);
                side.transform.localScale = new Vector3(234f, 1f, 20f);
                var smr = side.GetComponent<MeshRenderer>();
                smr.sharedMaterial = fm;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                smr.receiveShadows = false;
            }
        }
    }
}
