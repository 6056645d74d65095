/*
 * Builds Unity terrains for each site, plus the materials and meshes that dress them. Build
 * samples a height function into a normalised heightfield and creates one TerrainLayer per entry
 * of the site's LayerDef table. It then fills the splat map per pixel from the site's weight
 * function followed by Split, and normalises the weights so each pixel sums to one.
 * FarMacroMaterial reruns the same weight functions at a coarser resolution and bakes the averaged
 * colours into one texture. SetWet rewrites the layers that Build stored in the infos map, so it
 * only affects terrains made by Build; static caches hold loaded textures and created materials,
 * and the rest builds shrub quads and faceted rock meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace WelraTo
{
    /// <summary>
    /// Site terrain. The heightfield is sampled from the supplied height function; splat weights
    /// are computed per pixel from height, slope, coast distance and noise for each site.
    /// </summary>
    public static class TerrainKit
    {
        /// <summary>
        /// HeightRes is one more than SplatRes, giving 1024 height cells whose corners line up with
        /// the 1024 splat pixels; Build's bilinear lookups rely on that.
        /// </summary>
        public const int HeightRes = 1025, SplatRes = 1024;

        // Earth splat indices:
        const int ESand = 0, EWet = 1, EScrub = 2, EBrush = 3, ERubble = 4, EGrass = 5, EMud = 6, ESandL = 7;
        /// <summary>
        /// Order must match the ESand..ESandL constants; the eighth entry reuses the sand texture
        /// at a larger tile size and a slight tint so Split can blend two scales of the same
        /// surface.
        /// </summary>
        static readonly LayerDef[] earth = {
            new LayerDef("EarthSand",  9.3f,  Color.white, 0.8f),
            new LayerDef("EarthWet",   7.1f,  Color.white, 0.7f),
            new LayerDef("EarthScrub", 11.7f, Color.white),
            new LayerDef("EarthBrush", 15.3f, Color.white, 1.2f),
            new LayerDef("EarthRubble",6.4f,  Color.white),
            new LayerDef("EarthGrass", 4.7f,  Color.white),
            new LayerDef("EarthMud",   5.9f,  Color.white, 0.8f),
            new LayerDef("EarthSand", 23.7f,  new Color(0.93f,0.91f,0.87f), 0.9f),
        };
        // L = large-slot partner (weighted via Split).
        const int GDust = 0, GRocky = 1, GDark = 2, GGravel = 3, GDustL = 4, GRockyL = 5;
        /// <summary>
        /// Order must match the G constants; entries 4 and 5 repeat the dust and rocky textures at
        /// larger tiles as Split partners.
        /// </summary>
        static readonly LayerDef[] moon = {
            new LayerDef("GreyDust",   8.3f, new Color(0.56f,0.56f,0.57f), 0.9f),
            new LayerDef("GreyRocky",  6.1f, new Color(0.60f,0.60f,0.61f)),
            new LayerDef("GreyDark",  10.7f, new Color(0.42f,0.42f,0.44f), 0.6f),
            new LayerDef("GreyGravel", 5.3f, new Color(0.62f,0.62f,0.62f)),
            new LayerDef("GreyDust",  21.3f, new Color(0.53f,0.53f,0.535f)),
            new LayerDef("GreyRocky", 14.7f, new Color(0.57f,0.57f,0.58f)),
        };
        /// <summary>
        /// Same texture set and slot order as the moon table, so the same G constants index it;
        /// only tints and tile sizes differ, and the reddish look comes through the diffuse remap.
        /// </summary>
        static readonly LayerDef[] mars = {
            new LayerDef("GreyDust",   9.1f, new Color(0.90f,0.53f,0.33f), 0.9f),
            new LayerDef("GreyRocky",  6.3f, new Color(0.74f,0.44f,0.30f)),
            new LayerDef("GreyDark",  10.9f, new Color(0.50f,0.29f,0.20f), 0.8f),
            new LayerDef("GreyGravel", 5.2f, new Color(0.82f,0.50f,0.34f)),
            new LayerDef("GreyDust",  22.9f, new Color(0.86f,0.49f,0.30f)),
            new LayerDef("GreyRocky", 15.1f, new Color(0.70f,0.41f,0.28f)),
        };

        /// <summary>
        /// One layer description: a texture base name (the _A, _N and _M suffixes are appended on
        /// load), a tile size in world units, a tint and a normal strength that defaults to 1.
        /// </summary>
        struct LayerDef
        {
            public string tex;
            public float tile;
            public Color tint;
            public float normal;
            public LayerDef(string t, float tile, Color tint, float normal = 1f)
            {
                tex = t;
                this.tile = tile;
                this.tint = tint;
                this.normal = normal;
            }
        }

        /// <summary>
        /// Per-terrain state kept after Build so SetWet can rewrite the same TerrainLayer objects;
        /// tint keeps each layer's undarkened colour.
        /// </summary>
        class Info
        {
            public TerrainLayer[] layers;
            public Color[] tint;
            public Vector4[] maskMin;
            /// <summary>
            /// -1 lies outside the 0..1 range SetWet works with, so the first SetWet call on a
            /// terrain always applies.
            /// </summary>
            public float wet = -1f;
        }

        /// <summary>
        /// Stores null results as well as found textures, so a missing resource is only looked up
        /// once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by the Terrain component; Build adds entries and nothing here removes them.
        /// </summary>
        static readonly Dictionary<Terrain, Info> infos = new Dictionary<Terrain, Info>();
        static Texture2D Tex(string n)
        {
            if (texCache.TryGetValue(n, out var t)) return t;
            // Paths are relative to a Resources folder, under Terrain/.
            t = Resources.Load<Texture2D>("Terrain/" + n);
            texCache[n] = t; return t;
        }
        /// <summary>
        /// True when HDRP is active, a terrain shader or the template material exists, and both the
        /// Earth and the grey base diffuse textures load.
        /// </summary>
        public static bool Available
        {
            get
            {
                if (!RP.HD) return false;
                // The anti-tile shader is preferred; plain HDRP/TerrainLit is the fallback.
                bool shader = Shader.Find("WelraTo/TerrainLitAntiTile") != null
                              || Shader.Find("HDRP/TerrainLit") != null;
                // Either a shader or the eight-layer template material is enough for this part of
                // the check.
                return (shader || Resources.Load<Material>("Terrain/RH_TerrainLit8") != null)
                       && Tex("EarthSand_A") != null && Tex("GreyDust_A") != null;
            }
        }
        /// <summary>
        /// Reports each condition Available checks, so the failing one can be read off directly.
        /// </summary>
        public static string WhyUnavailable()
        {
            return $"HD={RP.HD} antiTile={Shader.Find("WelraTo/TerrainLitAntiTile") != null} " +
                   $"terrainLit={Shader.Find("HDRP/TerrainLit") != null} " +
                   $"template={Resources.Load<Material>("Terrain/RH_TerrainLit8") != null} " +
                   $"sand={Tex("EarthSand_A") != null} dust={Tex("GreyDust_A") != null}";
        }

        /// <summary>
        /// Returns the terrain and, through localHeights, the raw generator heights on the
        /// HeightRes grid, indexed [z, x] in world units; the terrain object is parented to the
        /// site and centred on the site origin.
        /// </summary>
        public static Terrain Build(Site s, float size, Func<float, float, float> gen, out float[,] localHeights)
        {
            // Any site that is neither Earth nor Moon gets the Mars table.
            var layers = s.id == SiteId.Earth ? earth : (s.id == SiteId.Moon ? moon : mars);
            float[,] hm = new float[HeightRes, HeightRes];
            float lo = float.MaxValue, hi = float.MinValue;
            float[,] local = new float[HeightRes, HeightRes];
            localHeights = local;
            for (int z = 0; z < HeightRes; z++)
                for (int x = 0; x < HeightRes; x++)
                {
                    // Index 0 maps to -size/2 and index 1024 to +size/2, so the grid spans the
                    // whole square centred on the origin.
                    float wx = (x / (float)(HeightRes - 1)) * size - size * 0.5f;
                    float wz = (z / (float)(HeightRes - 1)) * size - size * 0.5f;
                    float h = gen(wx, wz);
                    local[z, x] = h;
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                }
            // The half-unit padding keeps range above zero even when the generator is flat and lo
            // equals hi, which avoids a division by zero in the next loop.
            lo -= 0.5f; hi += 0.5f;
            float range = hi - lo;
            for (int z = 0; z < HeightRes; z++)
                for (int x = 0; x < HeightRes; x++)
                    hm[z, x] = (local[z, x] - lo) / range;

            var td = new TerrainData();
            td.heightmapResolution = HeightRes;
            td.alphamapResolution = SplatRes;
            td.baseMapResolution = SplatRes;
            // The y size equals range and the object sits at y = lo, so normalised heights scale
            // back to the generator's world heights.
            td.size = new Vector3(size, range, size);
            td.SetHeights(0, 0, hm);

            // maskMin starts at zero; SetWet only changes its w component.
            var info = new Info { layers = new TerrainLayer[layers.Length], tint = new Color[layers.Length], maskMin = new Vector4[layers.Length] };
            // The splat array is indexed [z, x, layer], the layout SetAlphamaps takes.
            float[,,] alpha = new float[SplatRes, SplatRes, layers.Length];

            for (int i = 0; i < layers.Length; i++)
            {
                var l = layers[i];
                var tl = new TerrainLayer();
                // Names combine the site id and the texture, so Earth's two sand layers share a
                // name.
                tl.name = s.id + "_" + l.tex;
                tl.diffuseTexture = Tex(l.tex + "_A");
                tl.normalMapTexture = Tex(l.tex + "_N");
                tl.maskMapTexture = Tex(l.tex + "_M");
                tl.tileSize = new Vector2(l.tile, l.tile);
                // Offsets are staggered by index: i = 2 gives (0.74, 0.22) times the tile size, so
                // layers that repeat a texture don't line up their tiling.
                tl.tileOffset = new Vector2((i * 0.37f) % 1f, (i * 0.61f) % 1f) * l.tile;
                tl.normalScale = l.normal;
                tl.metallic = 0f;
                tl.smoothness = 0.2f;
                // Same texture, different colour: the tint goes through the diffuse remap.
                tl.diffuseRemapMin = Vector4.zero;
                // Remap max scales the diffuse by the tint; SetWet later darkens this same value.
                tl.diffuseRemapMax = new Vector4(l.tint.r, l.tint.g, l.tint.b, 1f);
                tl.maskMapRemapMin = Vector4.zero;
                tl.maskMapRemapMax = Vector4.one;
                info.layers[i] = tl; info.tint[i] = l.tint; info.maskMin[i] = Vector4.zero;
            }
            td.terrainLayers = info.layers;

            // Splat weights: every pixel is a noise mix of surfaces chosen by height/slope.
            for (int z = 0; z < SplatRes; z++)
                for (int x = 0; x < SplatRes; x++)
                {
                    // World position of the splat pixel centre; x = 0 gives -size/2 + size/2048.
                    float wx = ((x + 0.5f) / SplatRes) * size - size * 0.5f;
                    float wz = ((z + 0.5f) / SplatRes) * size - size * 0.5f;
                    float hxz = ((x + 0.5f) / SplatRes) * (HeightRes - 1);         // pixel coords for slope
                    float hzz = ((z + 0.5f) / SplatRes) * (HeightRes - 1);
                    // Example: x = 0 gives hxz = 0.5, so bx = 0 and fx = 0.5; the clamp keeps bx +
                    // 1 within 1024, the last height index.
                    int bx = Mathf.Clamp((int)hxz, 0, SplatRes - 1), bz = Mathf.Clamp((int)hzz, 0, SplatRes - 1);
                    float fx = hxz - bx, fz = hzz - bz;
                    // Bilinear height at the pixel centre, taken from the four surrounding
                    // generator samples.
                    float h = Mathf.Lerp(Mathf.Lerp(local[bz, bx], local[bz, bx + 1], fx),
                                         Mathf.Lerp(local[bz + 1, bx], local[bz + 1, bx + 1], fx), fz);
                    // Central differences across two height cells, clamped at the borders.
                    float dydx = local[bz, Mathf.Min(bx + 1, SplatRes)] - local[bz, Mathf.Max(bx - 1, 0)];
                    float dydz = local[Mathf.Min(bz + 1, SplatRes), bx] - local[Mathf.Max(bz - 1, 0), bx];
                    // Height cells and splat pixels both measure size/1024, so dividing by twice
                    // that spacing gives rise over run.
                    float slope = new Vector2(dydx, dydz).magnitude / (2f * (size / SplatRes));

                    // A fresh zeroed array per pixel, because the weight functions both add to
                    // slots and overwrite them.
                    float[] w = new float[layers.Length];
                    if (s.id == SiteId.Earth) EarthWeights(w, wx, wz, h, slope);
                    else if (s.id == SiteId.Moon) MoonWeights(w, wx, wz, h, slope);
                    else MarsWeights(w, wx, wz, h, slope);

                    // Low-frequency splits into the large-slot partners BEFORE normalising.
                    if (s.id == SiteId.Earth) Split(w, ESand, ESandL, wx, wz);
                    else { Split(w, GDust, GDustL, wx, wz); Split(w, GRocky, GRockyL, wx + 57f, wz - 31f); }

                    // Negative weights are clamped to zero before they are summed.
                    float sum = 0; for (int k = 0; k < w.Length; k++) { w[k] = Mathf.Max(0, w[k]); sum += w[k]; }
                    // When every weight is zero, layer 0 takes the whole pixel.
                    if (sum < 1e-4f) { w[0] = 1; sum = 1; }            // guarded: never a black void
                    for (int k = 0; k < w.Length; k++) alpha[z, x, k] = w[k] / sum;
                }
            td.SetAlphamaps(0, 0, alpha);

            var go = new GameObject("Terrain");
            go.transform.SetParent(s.transform, true);
            // A terrain's origin is its corner, so it is shifted half the size in x and z and
            // lowered to lo.
            go.transform.position = s.Origin + new Vector3(-size * 0.5f, lo, -size * 0.5f);
            var t = go.AddComponent<Terrain>();
            t.terrainData = td;
            // Every layer table shown has more than four entries, so all three sites get the
            // eight-layer material.
            t.materialTemplate = Material(layers.Length > 4);
            // Instanced, pixel error 3, full-quality basemap to 2km, no shadow casting.
            t.drawInstanced = true;
            t.heightmapPixelError = 3f;
            t.basemapDistance = 2000f;
            t.shadowCastingMode = ShadowCastingMode.Off;
            // Turns off automatic connection to neighbouring terrains.
            t.allowAutoConnect = false;
            t.drawTreesAndFoliage = false;
            t.renderingLayerMask = 3u;
            // Registers the layers so SetWet can find them through the terrain.
            infos[t] = info;
            return t;
        }

        /// <summary>
        /// Two cached materials, keyed by whether eight layers are used; an entry that has been
        /// destroyed fails the null check and is rebuilt.
        /// </summary>
        static readonly Dictionary<bool, Material> mats = new Dictionary<bool, Material>();
        static Material Material(bool eight)
        {
            if (mats.TryGetValue(eight, out var m) && m != null) return m;
            // The template from Resources is copied, so the asset itself is not modified; without
            // a template a fresh HDRP/TerrainLit material is used.
            var src = Resources.Load<Material>("Terrain/RH_TerrainLit" + (eight ? "8" : "4"));
            m = src != null ? new Material(src) : new Material(Shader.Find("HDRP/TerrainLit"));
            // Anti-tile shader when available and supported; otherwise the template's shader stays.
            var fancy = Shader.Find("WelraTo/TerrainLitAntiTile");
            // The shader is swapped only when the anti-tile shader is found and is supported on
            // this hardware.
            if (fancy != null && fancy.isSupported && m.shader != fancy) m.shader = fancy;
            m.name = "RH_TerrainLit" + (eight ? "8" : "4");
            m.SetFloat("_EnableHeightBlend", 1);          // height-based layer blending
            m.SetFloat("_HeightTransition", 0.2f);
            m.SetFloat("_EnableInstancedPerPixelNormal", 1); // per-pixel normals with instancing
            HDRender.Validate(m);
            m.EnableKeyword("_NORMALMAP"); m.EnableKeyword("_MASKMAP");
            m.EnableKeyword("_TERRAIN_BLEND_HEIGHT");
            m.EnableKeyword("_TERRAIN_INSTANCED_PERPIXEL_NORMAL");
            // The eight-layer keyword is cleared explicitly for the four-layer variant, because a
            // copied template could carry it.
            if (eight) m.EnableKeyword("_TERRAIN_8_LAYERS"); else m.DisableKeyword("_TERRAIN_8_LAYERS");
            mats[eight] = m;
            return m;
        }

        /// <summary>Move a splat slice into its large-slot partner by a low-frequency keep mask.</summary>
        static void Split(float[] w, int small, int large, float x, float z)
        {
            // Keep mask: a coarse noise at frequency 0.0065, perturbed by up to ±0.15 of a finer
            // noise, ramped over 0.36..0.64; a value of 0.5 gives q = 0.5.
            float q = Ramp(N(x, z, 0.0065f, 13.7f) + (N(x, z, 0.031f, 2.9f) - 0.5f) * 0.30f, 0.36f, 0.64f);
            // Moves a fraction q of the small slot into the large one and leaves the total
            // unchanged, so normalisation still sees the same sum; w[small] = 1 with q = 0.5
            // leaves 0.5 in each.
            w[large] += w[small] * q; w[small] *= 1f - q;
        }
        /// <summary>
        /// Perlin noise at frequency f, shifted by o in x and -0.7·o in z, so each call site
        /// samples a different part of the noise field.
        /// </summary>
        static float N(float x, float z, float f, float o) { return Mathf.PerlinNoise(x * f + o, z * f - o * 0.7f); }
        /// <summary>
        /// Linear ramp from 0 at a to 1 at b, clamped; Ramp(60, 56, 72) = 0.25.
        /// </summary>
        static float Ramp(float v, float a, float b) { return Mathf.Clamp01((v - a) / (b - a)); }

        // EARTH: elevation, distance from the centre, coast distance and slope.
        static void EarthWeights(float[] w, float x, float z, float h, float slope)
        {
            // Heights are measured against a base level of -1; rel is the height above it.
            float baseY = -1f, rel = h - baseY;
            float rr = Mathf.Sqrt(x * x + z * z);
            float regN = N(x, z, 0.011f, 3.3f), neiN = N(x, z, 0.04f, 7.1f), colN = N(x, z, 0.13f, 1.9f), fineN = N(x, z, 0.022f, 5.5f);
            // shoreD is 0 within radius 56 of the origin and 1 beyond 72, so the centre stays sand
            // and rubble while scrub, brush and grass grow further out.
            float shoreD = Ramp(rr, 56f, 72f);

            // Below the base level: wet ground with mud and some sand.
            if (rel < -0.05f)
            {
                // Pixels more than 0.05 below the base level (h under -1.05) get only wet ground,
                // mud and sand, and return early.
                w[EWet] = 1f;
                w[EMud] = 0.7f * Ramp(colN, 0.35f, 0.80f);
                w[ESand] = Ramp(neiN, 0.55f, 0.80f) * 0.8f;
                return;
            }
            // low is 1 at the base level and 0 once rel reaches 0.45.
            float low = 1f - Ramp(rel, 0f, 0.45f);              // near the base level
            w[ESand] = 1f;
            float notShore = 1.0f - shoreD;
            // Inside the shore radius, sand always gets at least 0.35 rubble, plus noise-driven
            // patches.
            w[ERubble] += notShore * (0.35f + 0.65f * Ramp(neiN, 0.45f, 0.75f));
            w[EGrass] += notShore * Ramp(fineN, 0.7f, 0.9f) * 0.6f;
            w[EWet] += notShore * Ramp(colN, 0.7f, 0.95f) * 0.4f;

            float dust = Ramp(regN, 0.26f, 0.46f) * (0.6f + 0.4f * colN);
            float stone = Ramp(regN, 0.5f, 0.64f) * Ramp(neiN, 0.30f, 0.55f);
            float green = Ramp(fineN, 0.5f, 0.7f) * (0.4f + 0.6f * (1f - Ramp(rel, 0.2f, 1.2f)));
            // rim measures z against the coastline from Site.CoastZ shifted by 72; coast ramps
            // from 0 at rim 32 to 1 at rim 42 and suppresses dust, stone and green.
            float rim = z - (Site.CoastZ(x) - 72f);
            float coast = Mathf.Clamp01((rim - 32f) / 10f);
            dust *= 1f - 0.65f * coast; stone *= 1f - coast; green *= 1f - 0.8f * coast;
            w[EScrub] += shoreD * dust * 1.6f;
            w[EBrush] += shoreD * stone * 2.2f;
            w[EGrass] += shoreD * green;
            w[EScrub] += coast * Ramp(h, 0.6f, 1.6f) * Ramp(colN, 0.4f, 0.7f) * 0.9f;

            // beach ramps over rim 62..70 and adds wet ground where the terrain lies low.
            float beach = Mathf.Clamp01((rim - 62f) / 8f);
            w[EWet] += beach * (1f - Ramp(rel, 0.05f, 0.9f)) * 2f;
            w[EWet] += low * 2.2f;
            w[EMud] += low * Ramp(colN, 0.45f, 0.75f) * (1f - Ramp(rel, 0f, 0.2f)) * 2f;
            // Near the base level, scrub fades out fully and brush by up to 60 percent, after the
            // wet and mud boosts above.
            w[EScrub] *= 1f - low;
            w[EBrush] *= 1f - low * 0.6f;
            // Slopes steeper than 0.25 gain rubble, up to 1.5 extra at slope 0.6; this is added
            // last, so the low-level scaling does not reduce it.
            w[ERubble] += Ramp(slope, 0.25f, 0.6f) * 1.5f;
        }

        /// <summary>
        /// Dust is the base everywhere, with dark patches where coarse noise falls below 0.46,
        /// rocky on slopes from 0.18 and in fine-noise spots, and extra gravel within radius 54
        /// that fades out by 68.
        /// </summary>
        static void MoonWeights(float[] w, float x, float z, float h, float slope)
        {
            float rr = Mathf.Sqrt(x * x + z * z);
            float regN = N(x, z, 0.009f, 2.2f), neiN = N(x, z, 0.035f, 4.4f), colN = N(x, z, 0.14f, 8.8f);
            w[GDust] = 1f;
            w[GDark] += Ramp(0.46f - regN, 0f, 0.12f) * 1.4f;
            w[GRocky] += Ramp(slope, 0.18f, 0.50f) * 2f + Ramp(colN, 0.72f, 0.92f) * 0.6f;
            w[GGravel] += Ramp(neiN, 0.58f, 0.80f) * 0.7f + (1f - Ramp(rr, 54f, 68f)) * 0.35f;
        }
        /// <summary>
        /// Same structure as the moon weights, but with other noise offsets and thresholds, and
        /// rocky reaching full slope weight sooner (0.15..0.45).
        /// </summary>
        static void MarsWeights(float[] w, float x, float z, float h, float slope)
        {
            float rr = Mathf.Sqrt(x * x + z * z);
            float regN = N(x, z, 0.010f, 1.7f), neiN = N(x, z, 0.040f, 6.6f), colN = N(x, z, 0.150f, 3.9f);
            w[GDust] = 1f;
            w[GDark] += Ramp(0.44f - regN, 0f, 0.12f) * 1.3f;
            w[GRocky] += Ramp(slope, 0.15f, 0.45f) * 2.2f + Ramp(neiN, 0.66f, 0.85f) * 0.8f;
            w[GGravel] += Ramp(colN, 0.60f, 0.85f) * 0.6f + (1f - Ramp(rr, 54f, 68f)) * 0.3f;
        }

        /// <summary>
        /// wet runs from 0 to 1: it scales the tint down to 64 percent and raises the mask minimum
        /// alpha to 0.42; wet 0.5 gives 0.82 and 0.21.
        /// </summary>
        public static void SetWet(Terrain t, float wet)
        {
            // Terrains not built by Build are ignored.
            if (t == null || !infos.TryGetValue(t, out var info)) return;
            // Changes under 0.04 are skipped, except that a request for exactly 0 still applies
            // while the stored value is above 0, so drying always returns to the base look.
            if (Mathf.Abs(info.wet - wet) < 0.04f && (wet != 0 || info.wet <= 0f)) return;
            info.wet = wet;
            // Wet => darker diffuse and a raised mask minimum.
            for (int i = 0; i < info.layers.Length; i++)
            {
                var tl = info.layers[i];
                Color want = info.tint[i] * Mathf.Lerp(1f, 0.64f, wet);
                tl.diffuseRemapMax = new Vector4(want.r, want.g, want.b, 1f);
                // Only the w channel of the mask remap minimum changes; the other channels keep
                // the maskMin values.
                var mn = info.maskMin[i]; mn.w = Mathf.Lerp(0f, 0.42f, wet);
                tl.maskMapRemapMin = mn;
            }
            // Reassigning the array makes the terrain pick up the modified layers.
            t.terrainData.terrainLayers = info.layers;
        }

        /// <summary>
        /// Caches the rock, bush and shrub materials by key.
        /// </summary>
        static readonly Dictionary<string, Material> propMats = new Dictionary<string, Material>();
        // Average colours of the layer textures.
        static readonly Dictionary<string, Color> avgCol = new Dictionary<string, Color> {
            {"EarthSand", new Color(0.815f,0.758f,0.665f)}, {"EarthWet", new Color(0.553f,0.477f,0.376f)},
            {"EarthScrub", new Color(0.529f,0.489f,0.310f)}, {"EarthBrush", new Color(0.389f,0.403f,0.188f)},
            {"EarthRubble", new Color(0.624f,0.568f,0.489f)}, {"EarthGrass", new Color(0.357f,0.372f,0.160f)},
            {"EarthMud", new Color(0.253f,0.226f,0.188f)}, {"GreyDust", new Color(0.814f,0.814f,0.814f)},
            {"GreyRocky", new Color(0.620f,0.620f,0.620f)}, {"GreyDark", new Color(0.432f,0.432f,0.432f)},
            {"GreyGravel", new Color(0.554f,0.554f,0.554f)},
        };

        /// <summary>Far ground: a moderate-res pass with the same per-pixel mix as the gameplay
        /// terrain, coloured from avgCol.</summary>
        public static Material FarMacroMaterial(Site s, float R, Func<float, float, float> gen)
        {
            // Picks the layer table the same way Build does.
            var layers = s.id == SiteId.Earth ? earth : (s.id == SiteId.Moon ? moon : mars);
            // gN cells of 2R/gN each span -R..R; R = 1024 gives 4-unit cells.
            const int gN = 512; float cell = (2f * R) / gN;
            // Heights at the 513 × 513 corner points, shared by neighbouring cells.
            var hm = new float[gN + 1, gN + 1];
            for (int z = 0; z <= gN; z++)
                for (int x = 0; x <= gN; x++) hm[z, x] = gen(-R + x * cell, -R + z * cell);
            var px = new Color[gN * gN];
            var wbuf = new float[layers.Length];
            for (int z = 0; z < gN; z++)
                for (int x = 0; x < gN; x++)
                {
                    float wx = -R + (x + 0.5f) * cell, wz = -R + (z + 0.5f) * cell;
                    // Cell height is the mean of its four corners; slope uses forward differences
                    // along x and z, divided by the cell size.
                    float h = (hm[z, x] + hm[z, x+1] + hm[z+1, x] + hm[z+1, x+1]) * 0.25f;
                    float slope = new Vector2(hm[z, x+1] - hm[z, x], hm[z+1, x] - hm[z, x]).magnitude / cell;
                    // The buffer is reused across cells, so it is cleared before each weight call.
                    System.Array.Clear(wbuf, 0, wbuf.Length);
                    // Same weights and splits as Build, so the far ground matches the terrain mix.
                    if (s.id == SiteId.Earth) { EarthWeights(wbuf, wx, wz, h, slope); Split(wbuf, ESand, ESandL, wx, wz); }
                    else { if (s.id == SiteId.Moon) MoonWeights(wbuf, wx, wz, h, slope); else MarsWeights(wbuf, wx, wz, h, slope);
                           Split(wbuf, GDust, GDustL, wx, wz); Split(wbuf, GRocky, GRockyL, wx + 57f, wz - 31f); }
                    float sum = 0; Color c = Color.black;
                    for (int k = 0; k < wbuf.Length; k++)
                    {
                        float ww = Mathf.Max(0f, wbuf[k]);
                        sum += ww;
                        // Each layer adds its texture's average colour times its tint, weighted by
                        // the clamped weight; every layer name must be a key in avgCol.
                        var col = avgCol[layers[k].tex];
                        c += new Color(col.r * layers[k].tint.r, col.g * layers[k].tint.g, col.b * layers[k].tint.b) * ww;
                    }
                    // Weighted mean darkened to 86 percent; if no weight remains, layer 0's
                    // average colour is used without its tint.
                    px[z * gN + x] = (sum > 1e-4f ? c / sum : avgCol[layers[0].tex]) * 0.86f;
                }
            // One texel per cell, with mipmaps, clamped edges and anisotropic filtering.
            var tex = new Texture2D(gN, gN, TextureFormat.RGB24, true) { name = "FarGround" + s.id, wrapMode = TextureWrapMode.Clamp, anisoLevel = 8 };
            tex.SetPixels(px); tex.Apply(true);
            var m = HDRender.NewLit();
            // Falls back to Mats.Lit with the baked texture when HDRender.NewLit returns null.
            if (m == null) return Mats.Lit(Color.white, 0f, 0.1f, tex);
            m.name = "FarGround" + s.id;
            m.SetColor("_BaseColor", Color.white);
            m.SetTexture("_BaseColorMap", tex);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Smoothness", s.id == SiteId.Earth ? 0.12f : 0.05f);
            HDRender.Validate(m);
            Mats.AllLit.Add(m);
            return m;
        }

        /// <summary>Lit material with the layer's albedo, normal and mask maps at the given world scale.</summary>
        static Material Triplanar(string tex, Color tint, float worldScale, float smooth)
        {
            // Without an HDRP lit material, a Mats.Lit fallback carries only the tint and
            // smoothness.
            var m = HDRender.NewLit();
            if (m == null) return Mats.Lit(tint, 0f, smooth, null);
            m.SetColor("_BaseColor", tint);
            m.SetTexture("_BaseColorMap", Tex(tex + "_A"));
            m.SetTexture("_NormalMap", Tex(tex + "_N")); m.SetFloat("_NormalScale", 1f);
            m.SetTexture("_MaskMap", Tex(tex + "_M"));
            m.SetFloat("_Metallic", 0f);
            // Smoothness is remapped to 0..2×smooth, so 0.12 gives 0.24.
            m.SetFloat("_SmoothnessRemapMin", 0f); m.SetFloat("_SmoothnessRemapMax", smooth * 2f);
            m.SetFloat("_AORemapMin", 0.2f); m.SetFloat("_AORemapMax", 1f);
            m.SetFloat("_UVBase", 5f);
            // World texture scale comes from the caller: 0.6 for rocks and 0.45 for bushes.
            m.SetFloat("_TexWorldScale", worldScale);
            HDRender.Validate(m);
            Mats.AllLit.Add(m);
            return m;
        }

        /// <summary>
        /// One material per site, cached under "rock" plus the site id; every site other than Moon
        /// and Earth gets the reddish tint.
        /// </summary>
        public static Material RockMaterial(SiteId site)
        {
            string key = "rock" + site;
            if (propMats.TryGetValue(key, out var mm) && mm != null) return mm;
            // Per-site tint: Earth warm, Mars reddish, Moon silvery.
            Color tint;
            switch (site)
            {
                case SiteId.Moon:  tint = new Color(1.08f, 1.08f, 1.10f); break;
                case SiteId.Earth: tint = new Color(1.05f, 0.98f, 0.86f); break;
                default:           tint = new Color(1.05f, 0.66f, 0.48f); break;
            }
            // Tint components above 1 brighten the rocky texture.
            mm = Triplanar("GreyRocky", tint, 0.6f, 0.12f);
            propMats[key] = mm; return mm;
        }

        /// <summary>Matte bush material.</summary>
        public static Material BushMaterial()
        {
            // Built once and cached under "bush"; a destroyed material is rebuilt.
            if (propMats.TryGetValue("bush", out var bm) && bm != null) return bm;
            bm = Triplanar("EarthBrush", new Color(0.85f, 0.90f, 0.80f), 0.45f, 0.08f);
            propMats["bush"] = bm; return bm;
        }

        // ---------------------------------------------------------------- vegetation

        // Atlas rects of the three shrub species.
        static readonly Rect[] shrubUV = {
            new Rect(0.0039f, 0.4482f, 0.792f, 0.5479f),
            new Rect(0.0039f, 0.0645f, 0.3896f, 0.3828f),
            new Rect(0.3945f, 0.0576f, 0.4111f, 0.3896f),
        };
        /// <summary>
        /// Width-to-height ratios of the three atlas rects, used to size each quad's width.
        /// </summary>
        static readonly float[] shrubAspect = { 1.45f, 1.02f, 1.06f };

        /// <summary>
        /// Density from 0 to 1 for Earth shrubs; it reuses EarthWeights' noise frequencies and
        /// offsets, so shrubs follow the dust and stone patches there.
        /// </summary>
        public static float ShrubDensity(float x, float z, float h)
        {
            float rel = h - (-1f);   // same base level as the Earth weights
            // Nothing grows below 0.2 above the base level.
            if (rel < 0.2f) return 0f;
            float rr = Mathf.Sqrt(x * x + z * z);
            float regN = N(x, z, 0.011f, 3.3f), neiN = N(x, z, 0.04f, 7.1f), colN = N(x, z, 0.13f, 1.9f);
            float shoreD = Ramp(rr, 56f, 72f);
            float dust = Ramp(regN, 0.26f, 0.46f) * (0.6f + 0.4f * colN);
            float stone = Ramp(regN, 0.5f, 0.64f) * Ramp(neiN, 0.30f, 0.55f);
            // Vegetation stays off the coast band.
            float rim = z - (Site.CoastZ(x) - 72f);
            float coast = Mathf.Clamp01((rim - 32f) / 10f);
            dust *= 1f - 0.65f * coast; stone *= 1f - coast;
            // wet is 1 at rel 0.2 and 0 at rel 0.7, so density fades in across that band; rel 0.45
            // halves it.
            float wet = 1f - Ramp(rel, 0.2f, 0.7f);
            // shoreD keeps shrubs out of the inner 56-unit radius, and stone patches count more
            // than dust.
            return Mathf.Clamp01(shoreD * (dust * 0.6f + stone * 1.3f) * (1f - wet));
        }

        /// <summary>
        /// True only with HDRP active and the shrub atlas texture present.
        /// </summary>
        public static bool HasShrubs => RP.HD && Tex("Shrub_A") != null;

        /// <summary>Plant into pooled batch buffers: four crossed quads, SOFT-shaded (normals blend
        /// toward the plant centre so lighting reads the leaf volume instead of flat cardboard).</summary>
        public static void AddShrub(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 pos, float size, System.Random rnd)
        {
            // pick sets the base species; every random choice comes from rnd, so a Random with the
            // same seed reproduces the same shrub.
            int pick = rnd.Next(3);             // 3 species in the atlas
            // A yaw of 0..180 is enough, because the three upright quads are spread 60 degrees
            // apart.
            float yaw = (float)rnd.NextDouble() * 180f;
            // c is the centre the normals point away from, about a third of size above pos.
            Vector3 c = pos + Vector3.up * size * 0.32f;
            for (int cross = 0; cross < 4; cross++)
            {
                // Quads 0–2 stand upright with up to ±5° random tilt, at yaw, yaw + 60 and yaw +
                // 120; quad 3 is pitched 72° as a cap.
                bool vertical = cross == 3;
                // Quads 0 and 1 use pick, quad 2 shifts it by a random 0..2 (pick 1 plus 2 gives
                // species 0), and the cap takes any species.
                int leaf = vertical ? rnd.Next(3) : (pick + (cross == 2 ? rnd.Next(3) : 0)) % 3;
                var u = shrubUV[leaf];
                float w = size * shrubAspect[leaf] * (vertical ? 0.8f : 1f);
                float h = size * (vertical ? 0.8f : 1f);
                Quaternion rot = Quaternion.Euler(vertical ? 72f : (float)(rnd.NextDouble() - 0.5) * 10f, yaw + cross * 60f, 0f);
                Vector3 halfW = rot * Vector3.right * (w * 0.5f);
                Vector3 up = rot * Vector3.up * h;
                // Upright quads start slightly below pos; the cap is centred 0.12·size above c.
                Vector3 anchor = vertical ? c + Vector3.up * size * 0.12f - up * 0.5f : pos - Vector3.up * size * 0.06f;
                // Random horizontal jitter of up to ±7.5 percent of size.
                anchor += new Vector3((float)rnd.NextDouble() - 0.5f, 0, (float)rnd.NextDouble() - 0.5f) * size * 0.15f;
                // bi is this quad's first vertex index in the shared buffers, so the vertex,
                // normal and UV lists must stay the same length.
                int bi = v.Count;
                v.Add(anchor - halfW); v.Add(anchor + halfW);
                v.Add(anchor + halfW + up); v.Add(anchor - halfW + up);
                // The quad's corners map to the atlas rect's corners, with the bottom edge at
                // yMin.
                uv.Add(new Vector2(u.xMin, u.yMin)); uv.Add(new Vector2(u.xMax, u.yMin));
                uv.Add(new Vector2(u.xMax, u.yMax)); uv.Add(new Vector2(u.xMin, u.yMax));
                for (int k = 0; k < 4; k++)
                {
                    Vector3 d = v[bi + k] - c; d.y *= 1.4f;   // puffier cap
                    // Volume normal from the plant centre, tilted upwards.
                    n.Add((d.normalized + Vector3.up * 0.55f).normalized);
                }
                // Two triangles per quad, with corner orders 0-2-1 and 0-3-2.
                t.Add(bi); t.Add(bi + 2); t.Add(bi + 1); t.Add(bi); t.Add(bi + 3); t.Add(bi + 2);
            }
        }

        /// <summary>HDRP/Lit alpha-clipped foliage with flipped back-face normals.</summary>
        public static Material ShrubMaterial()
        {
            // Built once and cached under "shrub".
            if (propMats.TryGetValue("shrub", out var m) && m != null) return m;
            m = HDRender.NewLit();
            m.name = "Shrubs";
            // Matte, neutral-warm tint.
            m.SetColor("_BaseColor", new Color(1.10f, 1.10f, 1.02f));
            m.SetTexture("_BaseColorMap", Tex("Shrub_A"));
            var nrm = Tex("Shrub_N");
            if (nrm != null) { m.SetTexture("_NormalMap", nrm); m.SetFloat("_NormalScale", 0.6f); }
            m.SetFloat("_Metallic", 0f); m.SetFloat("_Smoothness", 0.22f);
            // Alpha clipping with a 0.42 cutoff, set through HDRender.SetAlphaClip.
            HDRender.SetAlphaClip(m, 0.42f, true);
            m.SetFloat("_DoubleSidedNormalMode", 2f); // Flip
            HDRender.Validate(m);
            Mats.AllLit.Add(m); propMats["shrub"] = m; return m;
        }

        /// <summary>Rock mesh: a noisy icosphere cut by random half-spaces, squashed and faceted.</summary>
        public static Mesh CutRock(int seed)
        {
            // The seed is scrambled with a prime multiplier, so each seed gives a reproducible
            // shape.
            var rnd = new System.Random(seed * 7919 + 13);
            var v = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            // A level-3 icosphere: 642 unit-length vertices and 1280 triangles.
            Icosphere(3, v, tris);
            // Squash factors relative to x: y from 0.55 to 0.9, z from 0.7 to 1.0.
            Vector3 flat = new Vector3(1.0f, 0.55f + (float)rnd.NextDouble() * 0.35f, 0.7f + (float)rnd.NextDouble() * 0.3f);
            // Between 5 and 9 cutting planes.
            int cutters = 5 + rnd.Next(5);
            var cut = new Vector4[cutters];
            for (int i = 0; i < cutters; i++)
            {
                // The y component is drawn from -0.3..1.1, so cut normals lean upward and planes
                // slice the top and sides more than the bottom.
                Vector3 dir = new Vector3((float)rnd.NextDouble() * 2 - 1, (float)rnd.NextDouble() * 1.4f - 0.3f, (float)rnd.NextDouble() * 2 - 1).normalized;
                // w is the plane's distance from the centre, 0.5..0.88, inside the unit radius so
                // each plane can cut.
                cut[i] = new Vector4(dir.x, dir.y, dir.z, 0.5f + (float)rnd.NextDouble() * 0.38f);
            }
            // The noise phase comes from the seed's low 8 bits.
            float phase = (seed & 255) * 1.37f;
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i];
                float n = Mathf.PerlinNoise(p.x * 1.7f + phase, p.z * 1.7f + p.y * 1.3f + phase) - 0.5f;
                // Radius varies by up to ±8 percent with the noise.
                p *= 1f + n * 0.16f;
                foreach (var c in cut)
                {
                    Vector3 d = new Vector3(c.x, c.y, c.z);
                    float over = Vector3.Dot(p, d) - c.w;
                    // A point beyond a plane is projected onto it, turning that cap into a flat
                    // facet; planes apply in order, so a later projection can move a point past an
                    // earlier plane.
                    if (over > 0) p -= d * over;
                }
                p = Vector3.Scale(p, flat);
                // Below -0.22 the depth is compressed to a quarter, so -0.5 becomes -0.29, which
                // flattens the base.
                if (p.y < -0.22f) p.y = -0.22f + (p.y + 0.22f) * 0.25f;
                v[i] = p;
            }
            // Face normals and the faces touching each vertex.
            int tCount = tris.Count / 3;
            var faceN = new Vector3[tCount];
            var vertFaces = new System.Collections.Generic.List<int>[v.Count];
            for (int t = 0; t < tCount; t++)
            {
                Vector3 a = v[tris[t * 3]], b = v[tris[t * 3 + 1]], c = v[tris[t * 3 + 2]];
                // Cross products stay unnormalised, so larger faces weigh more when normals are
                // summed.
                faceN[t] = Vector3.Cross(b - a, c - a);
                // Records, for each vertex, the triangles that use it; each list is created on
                // first use.
                for (int k = 0; k < 3; k++) (vertFaces[tris[t * 3 + k]] ?? (vertFaces[tris[t * 3 + k]] = new System.Collections.Generic.List<int>())).Add(t);
            }
            // Faceted: vertices are per-triangle; normals smooth only across folds under 38 degrees.
            float cosFold = Mathf.Cos(38f * Mathf.Deg2Rad);
            // Three unshared vertices per triangle (3840 at level 3), so each corner can carry its
            // own normal.
            var dupV = new Vector3[tCount * 3];
            var dupN = new Vector3[tCount * 3];
            var dupT = new int[tCount * 3];
            for (int t = 0; t < tCount; t++)
            {
                Vector3 fn = faceN[t].normalized;
                for (int k = 0; k < 3; k++)
                {
                    int vi = tris[t * 3 + k];
                    Vector3 acc = Vector3.zero;
                    // Neighbouring faces within 38° of this face contribute; steeper folds are
                    // left out, which gives hard edges.
                    foreach (int o in vertFaces[vi]) if (Vector3.Dot(faceN[o].normalized, fn) >= cosFold) acc += faceN[o];
                    dupV[t * 3 + k] = v[vi];
                    // Falls back to the face normal when the sum is almost zero.
                    dupN[t * 3 + k] = acc.sqrMagnitude > 1e-12f ? acc.normalized : fn;
                    // Indices run in sequence, because every corner has its own vertex.
                    dupT[t * 3 + k] = t * 3 + k;
                }
            }
            var mesh = new Mesh();
            mesh.name = "rock" + seed;
            mesh.vertices = dupV; mesh.normals = dupN; mesh.triangles = dupT;
            mesh.RecalculateBounds();
            return mesh;
        }

        static void Icosphere(int level, System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t)
        {
            // The golden ratio; the 12 points are the icosahedron's corners, normalised onto the
            // unit sphere.
            float ph = (1f + Mathf.Sqrt(5f)) / 2f;
            foreach (var p in new[] { new Vector3(-1, ph, 0), new Vector3(1, ph, 0), new Vector3(-1, -ph, 0), new Vector3(1, -ph, 0),
                new Vector3(0, -1, ph), new Vector3(0, 1, ph), new Vector3(0, -1, -ph), new Vector3(0, 1, -ph),
                new Vector3(ph, 0, -1), new Vector3(ph, 0, 1), new Vector3(-ph, 0, -1), new Vector3(-ph, 0, 1) })
                v.Add(p.normalized);
            // The icosahedron's 20 faces as index triples.
            t.AddRange(new[] { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 });
            // Each level splits every triangle into four, so level 3 gives 20·4³ = 1280 triangles.
            for (int l = 0; l < level; l++)
            {
                // A fresh midpoint cache per level, so an edge shared by two triangles gets a
                // single new vertex.
                var mid = new Dictionary<long, int>();
                int Mid(int a, int q)
                {
                    // The key packs the smaller index into the high 32 bits and the larger into
                    // the low, so (a, q) and (q, a) map to the same edge.
                    long key = a < q ? ((long)a << 32 | (uint)q) : ((long)q << 32 | (uint)a);
                    if (mid.TryGetValue(key, out int m)) return m;
                    // The midpoint is pushed back onto the unit sphere.
                    v.Add(((v[a] + v[q]) * 0.5f).normalized);
                    mid[key] = v.Count - 1;
                    return v.Count - 1;
                }
                var nt = new System.Collections.Generic.List<int>(t.Count * 4);
                for (int i = 0; i < t.Count; i += 3)
                {
                    int a = t[i], q = t[i + 1], c = t[i + 2];
                    int ab = Mid(a, q), bc = Mid(q, c), ca = Mid(c, a);
                    // Three corner triangles plus the centre one, each keeping the parent's
                    // winding.
                    nt.AddRange(new[] { a, ab, ca, q, bc, ab, c, ca, bc, ab, bc, ca });
                }
                // Replaces the list in place, ready for the next level.
                t.Clear(); t.AddRange(nt);
            }
        }
    }
}
