/*
 * Builds Unity materials that work whether the active surface shaders are HDRP graphs, URP
 * Lit/Unlit or Built-in Standard, and generates procedural textures and UI sprites in code. The
 * material factories (Lit, Emissive, Glass, Unlit, Fx, Particle) choose a shader path at call
 * time. The setters then route each property write per material through HDRender.IsHD, so HDRP
 * graph materials get HDRP property names and every other material gets both the URP and the
 * Built-in names. Keyed materials and sprites are held in static dictionaries shared by every
 * caller, and AllLit gathers each material Lit creates. The particle and icon textures are built
 * lazily once and kept in static fields, while Ground, MarsSky, StarSky, Planet and Gradient make
 * a new texture on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public static class Mats
    {
        // ---- tiny material cache ----
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        // Every lit material created here, so theme repaints re-colour exactly our materials.
        public static readonly List<Material> AllLit = new List<Material>();

        // =========================================================================
        //  RENDER PIPELINE ABSTRACTION + SURFACE PROPERTY ROUTING
        //
        //  The surface families have different property NAMES:
        //      Built-in Standard : _MainTex                 _BumpMap
        //      URP Lit           : _BaseMap                 _BumpMap
        //      HDRP Lit / Unlit  : _BaseColorMap  _UnlitColorMap  _NormalMap
        // =========================================================================
        public static bool URP => RP.URP;
        /// <summary>
        /// Both backend flags are expression-bodied, so they are re-read on every access and the
        /// factories below pick their path when they are called, not when the class loads.
        /// </summary>
        public static bool HD => RP.HD;

        // Diffuse / normal slot names for the ACTIVE backend.
        public static string BaseMapProp => HD ? "_BaseColorMap" : "_BaseMap";
        /// <summary>
        /// Non-HD backends report the URP slot names; SetBaseMap and SetTiling handle the Built-in
        /// _MainTex name separately.
        /// </summary>
        public static string NormalMapProp => HD ? "_NormalMap" : "_BumpMap";

        // Load a material template, duplicate it, fall back to a shader on failure.
        static Material Template(string res, string urpShader, string builtinShader)
        {
            // A template found under Resources/Materials is copied with new Material, so later
            // property writes change only the copy and never the shared asset.
            var m = Resources.Load<Material>("Materials/" + res);
            // A template whose shader exists but cannot run on the current pipeline or hardware is
            // skipped, and the code falls through to the Shader.Find chain.
            if (m != null && m.shader != null && m.shader.isSupported)
                return new Material(m);
            var sh = Shader.Find(URP ? urpShader : builtinShader);
            // Fall back through the stock shaders.
            if (sh == null) sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Standard");
            // The lookup order is the backend-specific shader, then URP Lit, then Standard, then
            // Sprites/Default; the first one found wins.
            if (sh == null) sh = Shader.Find("Sprites/Default");
            return new Material(sh);
        }

        // =========================================================================
        //  SURFACE SPINE
        //  On an HDRP install every call routes through HDRender, otherwise
        //  through the stock shader.
        // =========================================================================

        // (1) OPAQUE LIT.
        public static Material Lit(Color c, float metallic = 0f, float smooth = 0.4f,
                                   Texture tex = null, string key = null)
        {
            // Caching happens only when a key is given. A hit returns the existing instance and
            // ignores every colour and texture argument, so later setter calls on it affect every
            // user of that key.
            Material cached; if (key != null && cache.TryGetValue(key, out cached)) return cached;

            Material m;
            if (HD)
            {
                // NewLit can return null; in that case this branch is skipped and the stock
                // template path below builds the material instead.
                m = HDRender.NewLit();
                if (m != null)
                {
                    m.SetColor("_BaseColor", c);
                    m.SetFloat("_Metallic", metallic);
                    m.SetFloat("_Smoothness", smooth);
                    if (tex != null) m.SetTexture("_BaseColorMap", tex);
                    // Every HDRP property change in this class is followed by HDRender.Validate,
                    // so new HDRP writes should keep that pairing.
                    HDRender.Validate(m);
                    if (key != null) cache[key] = m;
                    // Only materials made here, including those made through Emissive and Glass,
                    // join AllLit; cache hits return before this line, so each instance is listed
                    // once.
                    AllLit.Add(m);
                    return m;
                }
                // fall through to the stock lit shader if the graph failed to load
            }

            m = Template("RH_Lit", "Universal Render Pipeline/Lit", "Standard");
            // Both the URP name (_BaseColor, _Smoothness, _BaseMap) and the Built-in name (_Color,
            // _Glossiness, _MainTex) are written, because Template may return either shader
            // family. Setting a name the shader does not declare is not an error.
            m.SetColor("_BaseColor", c); m.SetColor("_Color", c);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Glossiness", smooth);
            if (tex != null) { m.SetTexture("_BaseMap", tex); m.SetTexture("_MainTex", tex); }
            if (key != null) cache[key] = m;
            AllLit.Add(m);
            return m;
        }

        // (2) OPAQUE LIT + EMISSION.
        public static Material Emissive(Color baseC, Color emit, float intensity = 2f, string key = null)
        {
            Material cached; if (key != null && cache.TryGetValue(key, out cached)) return cached;
            // The inner Lit call gets a null key, so the key is stored only once emission is set.
            // The material still joins AllLit through Lit.
            var m = Lit(baseC, 0f, 0.6f, null, null);
            // RealtimeEmissive lets the emission contribute to realtime global illumination, not
            // only to the surface's own colour.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // The colour is pre-multiplied into HDR, e.g. emit (1, 0.5, 0) at intensity 2 becomes
            // (2, 1, 0).
            SetEmission(m, emit * intensity);
            if (key != null) { m.name = key; cache[key] = m; }
            return m;
        }

        // (3) EMISSION, colour only.
        public static void SetEmission(Material m, Color hdr)
        {
            if (m == null) return;
            // The test is per material rather than the global HD flag, because on an HDRP install
            // Lit can still fall back to a stock shader when the graph fails to load.
            if (HDRender.IsHD(m)) { HDRender.SetEmission(m, hdr); return; }
            m.EnableKeyword("_EMISSION");  // built-in shader only needs the keyword
            m.SetColor("_EmissionColor", hdr);
        }

        // (4) EMISSION, colour + map.
        public static void SetEmissionMap(Material m, Texture t, Color hdr)
        {
            if (m == null) return;
            if (HDRender.IsHD(m))
            {
                m.SetTexture("_EmissiveColorMap", t);
                HDRender.SetEmission(m, hdr);
                HDRender.Validate(m);
                return;
            }
            m.SetTexture("_EmissionMap", t);
            // Routing through SetEmission after the map is assigned also enables _EMISSION,
            // without which the Built-in shader ignores both the map and the colour.
            SetEmission(m, hdr);
        }

        // (5) DIFFUSE MAP into the correct slot for this shader family.
        public static void SetBaseMap(Material m, Texture t)
        {
            if (m == null) return;
            if (HDRender.IsHD(m))
            {
                // _UnlitColorMap for unlit graphs, _BaseColorMap for hd lit graphs
                m.SetTexture(m.HasProperty("_UnlitColorMap") ? "_UnlitColorMap" : "_BaseColorMap", t);
                HDRender.Validate(m);
                return;
            }
            m.SetTexture("_BaseMap", t);
            // Both names are set because a non-HDRP material may be URP (_BaseMap) or Built-in
            // (_MainTex).
            m.SetTexture("_MainTex", t);
        }

        // (6) TEXTURE TILING, on every texture slot the material actually exposes.
        static readonly string[] stHD    = { "_BaseColorMap", "_UnlitColorMap" };
        static readonly string[] stOther = { "_BaseMap", "_MainTex", "_BumpMap" };
        /// <summary>
        /// A single scratch list is reused to avoid allocating on each tiling or offset call.
        /// </summary>
        static readonly List<string> stTmp = new List<string>();

        /// <summary>
        /// Only slots the material declares are returned. The returned list is the shared scratch
        /// list, so its contents hold only until the next STProps call.
        /// </summary>
        static List<string> STProps(Material m)
        {
            stTmp.Clear();
            foreach (var p in HDRender.IsHD(m) ? stHD : stOther)
                if (m.HasProperty(p)) stTmp.Add(p);
            return stTmp;
        }

        public static void SetTiling(Material m, Vector2 scale)
        {
            if (m == null) return;
            // The same scale goes to every listed slot, e.g. (4, 4) repeats the diffuse and, off
            // HDRP, the normal map four times across the UVs. On HDRP the normal map is not in the
            // list and keeps its own tiling.
            foreach (var p in STProps(m)) m.SetTextureScale(p, scale);
        }

        // (7) OFFSET
        public static void SetOffset(Material m, Vector2 offset)
        {
            if (m == null) return;
            // Offset follows the same slot list as SetTiling, so diffuse and normal stay aligned
            // on non-HDRP materials.
            foreach (var p in STProps(m)) m.SetTextureOffset(p, offset);
        }

        // (8) NORMAL MAP
        public static void SetNormal(Material m, Texture2D n, float scale = 1f)
        {
            // A null normal map leaves the material untouched instead of clearing an existing one.
            if (n == null || m == null) return;
            if (HDRender.IsHD(m))
            {
                m.SetTexture("_NormalMap", n);
                m.SetFloat("_NormalScale", scale);
                HDRender.Validate(m);
                return;
            }
            m.SetTexture("_BumpMap", n);
            m.SetFloat("_BumpScale", scale);
            // The Standard and URP shaders only sample the bump map when _NORMALMAP is enabled.
            m.EnableKeyword("_NORMALMAP");
        }

        // (9) MASK MAP (packed metal / smooth).
        public static void SetMask(Material m, Texture2D mask)
        {
            if (mask == null || m == null) return;
            if (HDRender.IsHD(m))
            {
                m.SetTexture("_MaskMap", mask);
                // The remap ranges are reset to the full 0..1 span, so a later SetMaskRemap call
                // must come after SetMask, or this line overwrites it.
                m.SetFloat("_MetallicRemapMin", 0f); m.SetFloat("_MetallicRemapMax", 1f);
                m.SetFloat("_SmoothnessRemapMin", 0f); m.SetFloat("_SmoothnessRemapMax", 1f);
                m.SetFloat("_AORemapMin", 0f); m.SetFloat("_AORemapMax", 1f);
                HDRender.Validate(m);
                return;
            }
            m.SetTexture("_MetallicGlossMap", mask);
            // Both keyword spellings are enabled so either shader family's metal-gloss variant is
            // compiled in.
            m.EnableKeyword("_METALLICSPECGLOSSMAP");
            m.EnableKeyword("_METALLICGLOSSMAP");
            // Smoothness and gloss scale are forced to 1 so the packed map alone sets smoothness,
            // unscaled.
            m.SetFloat("_Smoothness", 1f);
            m.SetFloat("_GlossMapScale", 1f);
        }

        // Metal-gloss REMAP for mask maps whose channels need rescaling.
        // URP / Built-in do not honour these properties.
        public static void SetMaskRemap(Material m, float metallicMax,
                float smoothMin, float smoothMax)
        {
            if (!HDRender.IsHD(m)) return;     // only HDRP reads the remap properties
            // Metallic always starts at 0 and only its upper bound moves, e.g. metallicMax 0.5
            // turns a fully white metal channel into half-metal.
            m.SetFloat("_MetallicRemapMin", 0f);
            m.SetFloat("_MetallicRemapMax", metallicMax);
            m.SetFloat("_SmoothnessRemapMin", smoothMin);
            m.SetFloat("_SmoothnessRemapMax", smoothMax);
        }

        // (10) DETAIL MAP
        public static void SetDetail(Material m, Texture albedo, Texture normal,
                                     float albedoScale, float normalScale, float tiling)
        {
            // At least one texture must be given; with both null nothing is changed.
            if (m == null || (albedo == null && normal == null)) return;
            if (HDRender.IsHD(m))
            {
                // HDRP detail is a single packed texture.
                var packed = HDRender.PackDetail(albedo, normal);
                // If the two inputs cannot be packed the material is left as it was, with no
                // partial detail setup.
                if (packed == null) return;
                m.SetTexture("_DetailMap", packed);
                m.SetTextureScale("_DetailMap", Vector2.one * tiling);
                // The albedo strength is boosted by 1.4 and capped at 2, e.g. 1.0 becomes 1.4 and
                // 1.5 becomes 2.0 rather than 2.1.
                m.SetFloat("_DetailAlbedoScale", Mathf.Clamp(albedoScale * 1.4f, 0f, 2f));
                m.SetFloat("_DetailNormalScale", Mathf.Clamp(normalScale, 0f, 2f));
                m.SetFloat("_DetailSmoothnessScale", 1f);
                HDRender.Validate(m);
                return;
            }
            // Off HDRP, tiling is applied through the _DetailAlbedoMap scale only when an albedo
            // texture is given.
            if (albedo != null) { m.SetTexture("_DetailAlbedoMap", albedo); m.SetFloat("_DetailAlbedoMapScale", albedoScale); m.SetTextureScale("_DetailAlbedoMap", Vector2.one * tiling); }
            if (normal != null) { m.SetTexture("_DetailNormalMap", normal); m.SetFloat("_DetailNormalMapScale", normalScale); }
            // _DETAIL_MULX2 selects the shader's detail variant; without it the detail textures
            // are not sampled.
            m.EnableKeyword("_DETAIL_MULX2");
        }

        // (11) ALPHA CLIP
        public static void SetAlphaClip(Material m, float cutoff, bool doubleSided)
        {
            if (m == null) return;
            if (HDRender.IsHD(m)) { HDRender.SetAlphaClip(m, cutoff, doubleSided); return; }
            // _AlphaClip drives URP Lit while _Cutoff with _ALPHATEST_ON drives Standard, so both
            // are set.
            m.SetFloat("_AlphaClip", 1);
            m.SetFloat("_Cutoff", cutoff);
            m.EnableKeyword("_ALPHATEST_ON");
            // CullMode.Off draws back faces, which clipped foliage or cards need to be visible
            // from both sides.
            if (doubleSided) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            // 2450 places the material after opaque geometry (2000) and before transparent (3000).
            m.renderQueue = 2450; // AlphaTest
        }

        // Convenience: a transparent tinted material (glass)
        public static Material Glass(Color c, float smooth = 0.95f, string key = null)
        {
            Material cached; if (key != null && cache.TryGetValue(key, out cached)) return cached;
            // The inner Lit call uses no key, so the glass material joins AllLit and theme
            // repaints can re-colour it.
            var m = Lit(c, 0.1f, smooth);
            MakeTransparent(m, false);
            if (key != null) cache[key] = m;
            return m;
        }

        // Flip a surface into the alpha pass, writing both the _Surface/_Blend
        // property set and the _Mode/keyword style.
        public static void MakeTransparent(Material m, bool additive)
        {
            if (HDRender.IsHD(m)) { HDRender.SetTransparent(m, additive); return; }
            // _Surface 1 is the URP transparent switch; the lines after it set the matching blend
            // factors for whichever shader family is present.
            m.SetFloat("_Surface", 1f);
            // Additive sets _Blend to 2 and the destination factor to One, so the result is
            // src*alpha + dst; its shader premultiplies alpha, so the source factor is One.
            // Otherwise dst is scaled by 1 - alpha.
            m.SetFloat("_Blend", additive ? 2f : 0f);
            m.SetFloat("_SrcBlend", (float)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.SrcAlpha));
            m.SetFloat("_DstBlend", additive ? 1f : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes are off so transparent surfaces do not hide geometry drawn after them.
            m.SetFloat("_ZWrite", 0);
            m.SetFloat("_Mode", 3);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_ALPHABLEND_ON");
            // The alpha channel always blends as source-over, whatever the colour blend mode.
            m.SetFloat("_SrcBlendAlpha", 1f);
            m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (additive) m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            // 3000 is the Transparent queue, so these draw after opaque and alpha-tested surfaces.
            m.renderQueue = 3000;
        }

        // (12) FX -- the project's own alpha/additive shaders.
        static Shader fxAlpha, fxAdd;
        /// <summary>
        /// The shader lookups are cached in static fields, but a failed Find stores null, so lookup
        /// is retried on the next call. A null return tells callers to use their own fallback.
        /// </summary>
        public static Material Fx(Color c, Texture tex, bool additive, float vertexColour)
        {
            Shader sh;
            if (!additive)
            {
                if (fxAlpha != null) sh = fxAlpha; else { sh = Shader.Find("WelraTo/FxAlpha"); fxAlpha = sh; }
            }
            else if (fxAdd != null) sh = fxAdd; else { sh = Shader.Find("WelraTo/FxAdd"); fxAdd = sh; }
            if (sh == null) return null;
            // Each call makes a new material; Fx itself caches nothing, and Particle does the
            // caching for its own calls.
            var m = new Material(sh);
            // The 4x4 White texture stands in when no texture is given, so the shader always
            // samples a valid map.
            m.SetTexture("_BaseMap", tex != null ? tex : White);
            m.SetColor("_BaseColor", c);
            // _VC receives the caller's value unchanged; Unlit passes 0 and Particle passes 1.
            m.SetFloat("_VC", vertexColour);
            m.renderQueue = 3000;
            return m;
        }

        // --- unlit ---
        public static Material Unlit(Color c, bool transparent = false, bool additive = false, Texture tex = null)
        {
            // Transparent unlit surfaces use the project's own Fx shader first.
            if (transparent)
            {
                // Opaque unlit requests skip Fx entirely; only transparent ones try it first.
                var fx = Fx(c, tex, additive, 0f);
                if (fx != null) return fx;
            }
            if (HD)
            {
                var mh = HDRender.NewUnlit();
                if (mh != null)
                {
                    mh.SetColor("_UnlitColor", c);
                    if (tex != null) mh.SetTexture("_UnlitColorMap", tex);
                    if (transparent) MakeTransparent(mh, additive);
                    HDRender.Validate(mh);
                    return mh;
                }
            }
            // Unlit results are neither cached nor added to AllLit, so every call returns a new
            // material and theme repaints leave it alone.
            var m = Template(transparent ? "RH_UnlitTransparent" : "RH_Unlit",
                             "Universal Render Pipeline/Unlit", "Unlit/Color");
            m.SetColor("_BaseColor", c); m.SetColor("_Color", c);
            if (tex != null) { m.SetTexture("_BaseMap", tex); m.SetTexture("_MainTex", tex); }
            if (transparent) MakeTransparent(m, additive);
            return m;
        }

        // =========================================================================
        //  PARTICLE MATERIALS
        // =========================================================================
        public static Material Particle(Texture tex, bool additive)
        {
            // one material per texture + blend pair
            string pk = "p_" + (tex != null ? tex.name : "none") + additive;
            // The key joins texture name and blend flag, e.g. "p_softTrue"; textures sharing a
            // name share one material. A cached entry that Unity reports as null is rebuilt.
            if (cache.TryGetValue(pk, out var hit) && hit != null) return hit;

            // Our shaders first
            var own = Fx(Color.white, tex, additive, 1f);
            if (own != null) { cache[pk] = own; return own; }

            var m = Template(additive ? "RH_ParticleAdd" : "RH_ParticleAlpha",
                "Universal Render Pipeline/Particles/Unlit", "Legacy Shaders/Particles/Alpha Blended");
            // Off URP, the additive case swaps in the legacy additive particle shader when it
            // exists; otherwise it keeps the alpha-blended one and relies on MakeTransparent's
            // additive blend factors.
            if (!URP & additive)
            {
                var add = Shader.Find("Legacy Shaders/Particles/Additive");
                if (add != null) m.shader = add;
            }
            m.SetTexture("_BaseMap", tex); m.SetTexture("_MainTex", tex);
            m.SetColor("_BaseColor", Color.white);
            // MakeTransparent runs even on the template path so blend state matches the additive
            // flag whatever the template held.
            MakeTransparent(m, additive);
            cache[pk] = m;
            return m;
        }

        // =========================================================================
        //  PROCEDURAL TEXTURES  (cached)
        // =========================================================================
        public static Texture2D SoftDot => _soft != null ? _soft : (_soft = Radial("soft", 64, 2.2f));
        /// <summary>
        /// SoftDot and Spark differ in size and falloff. Halfway to the edge SoftDot's alpha is
        /// 0.5^2.2 ≈ 0.22 and Spark's is 0.5^6 ≈ 0.016, giving Spark a tight bright core.
        /// </summary>
        public static Texture2D Spark => _spark != null ? _spark : (_spark = Radial("spark", 32, 6f));

        // --- a 4x4 white texture for materials that are colour-only ---
        public static Texture2D White
        {
            get
            {
                if (_white == null) {
                    // Built on first access and reused; Fx samples it when given no texture.
                    _white = new Texture2D(4, 4);
                    var p = new Color[16]; for (int i = 0; i < 16; i++) p[i] = Color.white;
                    _white.SetPixels(p); _white.Apply();
                }
                return _white;
            }
        }
        /// <summary>
        /// Lazily built textures; each getter checks its own field, so a destroyed texture is
        /// rebuilt on the next access.
        /// </summary>
        static Texture2D _soft, _smoke, _spark, _ring, _white;

        /// <summary>
        /// Texel centres are mapped to -1..1, and alpha is (1 - distance)^pow clamped at 0, so the
        /// corners and the inscribed circle's edge are fully transparent. Mipmaps are on and wrap
        /// is clamped so edges never bleed.
        /// </summary>
        static Texture2D Radial(string name, int size, float pow)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                float d = 1f - Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Pow(Mathf.Clamp01(d), pow);
                px[y * size + x] = new Color(1, 1, 1, a);
            }
            t.SetPixels(px); t.Apply(); return t;
        }

        // --- smoke puff: noise inside a soft round mask ---
        public static Texture2D Smoke
        {
            get
            {
                if (_smoke != null) return _smoke;
                int S = 128;
                _smoke = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "smoke", wrapMode = TextureWrapMode.Clamp };
                var px = new Color[S * S];
                for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Two Perlin octaves, weighted 0.6 and 0.4, are read at fixed coordinates, so
                    // the puff looks the same every time it is built.
                    float n = Mathf.PerlinNoise(x * 0.06f, y * 0.06f) * 0.6f + Mathf.PerlinNoise(x * 0.15f + 10f, y * 0.15f) * 0.4f;
                    // The radial mask and the noise gate are multiplied, e.g. r 0.5 gives mask
                    // 0.8, and n 0.5 gives gate 0.55, for a = 0.44.
                    float a = Mathf.Clamp01((1f - r) * 1.6f) * Mathf.Clamp01(n * 1.6f - 0.25f);
                    // Squaring the alpha (0.44 becomes about 0.19) thins the wispy parts and keeps
                    // the dense core.
                    px[y * S + x] = new Color(1, 1, 1, a * a);
                }
                _smoke.SetPixels(px); _smoke.Apply();
                return _smoke;
            }
        }

        // --- impact ring ---
        public static Texture2D Ring
        {
            get
            {
                if (_ring != null) return _ring;
                int S = 128;
                _ring = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = "ring", wrapMode = TextureWrapMode.Clamp };
                var px = new Color[S * S];
                for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
                {
                    float u = (x + 0.5f) / S * 2f - 1f, v = (y + 0.5f) / S * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // The band peaks at radius 0.85 and falls to zero 1/9 away on either side, so
                    // the visible ring runs from about r 0.74 to r 0.96.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.85f) * 9f);
                    px[y * S + x] = new Color(1, 1, 1, band);
                }
                _ring.SetPixels(px); _ring.Apply();
                return _ring;
            }
        }

        // --- ground texture ----------------------------------------------------
        // Layered tileable noise: low frequency for the terrain, higher
        // frequencies for detail and speckle, optional crater darkening.
        public static Texture2D Ground(int size, Color a, Color b, Color c, float scale, int seed, bool craters)
        {
            // Repeat wrap with mipmaps and anisotropy suits a tiled ground texture; the seed
            // appears in the name so different grounds are told apart.
            var t = new Texture2D(size, size, TextureFormat.RGB24, true) { name = "ground" + seed, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            var px = new Color[size * size];
            // The seed shifts every noise sample, e.g. seed 2 offsets all octaves by 27.4.
            float off = seed * 13.7f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // sample on a normalized grid so opposite edges agree
                    float u = (float)x / size, v = (float)y / size;
                    float nl = TileNoise(u, v, scale,         off);
                    float nm = TileNoise(u, v, scale * 4f,    off + 50f);
                    float nh = TileNoise(u, v, scale * 16f,   off + 90f);
                    // The octaves are weighted 55/30/15 percent, so the low-frequency terrain
                    // dominates and the sum stays in 0..1.
                    float n = nl * 0.55f + nm * 0.3f + nh * 0.15f;
                    // SmoothStep keeps pure colour a below 0.3 and pure b above 0.7, with a soft
                    // blend between.
                    var col = Color.Lerp(a, b, Mathf.SmoothStep(0.3f, 0.7f, n));
                    // Speckle starts where the high octave passes 0.62 and is full colour c at
                    // 0.87.
                    col = Color.Lerp(col, c, Mathf.Clamp01((nh - 0.62f) * 4f)); // speckle
                    // Craters come from a fourth, finer layer: noise above 0.7 ramps to full at
                    // about 0.87 and darkens the texel by up to 25 percent.
                    float crater = craters ? Mathf.Clamp01((TileNoise(u, v, scale * 28f, off + 7f) - 0.7f) * 6f) : 0f;
                    col *= 1f - crater * 0.25f;
                    px[y * size + x] = col;
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // Tileable Perlin on [0..1]^2: the frequency is snapped to a whole number
        // and four shifted samples are blended so the edges wrap.
        static float TileNoise(float u, float v, float freq, float off)
        {
            // The frequency is rounded to a whole number, at least 1, e.g. 6.3 becomes 6. A whole
            // period is what makes the shifted samples below line up.
            float f = Mathf.Max(1f, Mathf.Round(freq));
            float px = u * f;
            float py = v * f;
            float nw = Mathf.PerlinNoise(px + off,     py + off);
            float ne = Mathf.PerlinNoise(px - f + off, py + off);
            float sw = Mathf.PerlinNoise(px + off,     py - f + off);
            float se = Mathf.PerlinNoise(px - f + off, py - f + off);
            // At u 0 the result is nw at x = off, and at u 1 it is ne at 6 - 6 + off, the same
            // point, so left and right edges match; v does the same for top and bottom.
            return Mathf.Lerp(Mathf.Lerp(nw, ne, u), Mathf.Lerp(sw, se, u), v);
        }

        // --- Mars sky: gradient (horizon to zenith) -----------
        public static Texture2D MarsSky(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGB24, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "MarsSky";
            var px = new Color32[w * h];
            var amber = new Color(0.38f, 0.22f, 0.15f);
            var pink = new Color(0.86f, 0.64f, 0.47f);
            var orange = new Color(0.74f, 0.5f, 0.36f);
            var dark = new Color(0.40f, 0.26f, 0.22f);
            for (int row = 0; row < h; row++)
            {
                // Rows are sampled at texel centres, so t2 runs from 0.5/h to 1 - 0.5/h, and y
                // maps the horizon to the middle row.
                float t2 = (row + 0.5f) / h;   // 0..1 bottom->top
                float y = t2 * 2 - 1;
                for (int col = 0; col < w; col++)
                {
                    float u = col / (float)w;
                    Color c;
                    // Below the horizon the colour goes from pink to amber and is fully amber by y
                    // -1/6. Above it, pink eases to orange up to y 0.35, then to dark at the
                    // zenith.
                    if (y < 0) c = Color.Lerp(pink, amber, Mathf.Clamp01(-y * 6));
                    else if (y < 0.35f) c = Color.Lerp(pink, orange, Mathf.SmoothStep(0, 1, y / 0.35f));
                    else c = Color.Lerp(orange, dark, Mathf.SmoothStep(0, 1, (y - 0.35f) / 0.65f));
                    // slow cloud band
                    float band = Mathf.PerlinNoise(u * 9f, y * 3f) * 0.06f - 0.03f;
                    // The cloud band changes brightness by at most ±3 percent, weighted to full at
                    // the horizon and to none where |y| reaches 0.5.
                    c *= 1f + band * Mathf.Clamp01(1f - Mathf.Abs(y) * 2f);
                    px[row * w + col] = c;
                }
            }
            // The Color values were stored into a Color32 array, so each channel is converted to a
            // byte. No mipmaps are generated, matching the texture's creation.
            t.SetPixels32(px); t.Apply(false);
            return t;
        }

        // --- star field on a dark sky (earth / moon) --------------------------
        public static Texture2D StarSky(int w, int h, Color baseC, Color horizon, float density, int seed)
        {
            var t = new Texture2D(w, h, TextureFormat.RGB24, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "sky" + seed;
            var px = new Color[w * h];
            // A seeded generator gives the same star layout for the same seed.
            var rng = new System.Random(seed);
            // Atmosphere gradient towards the horizon plus a sine-modulated glow band.
            for (int row = 0; row < h; row++)
            {
                float y = (row / (float)h) * 2 - 1;
                // The horizon colour fades into the base colour within a quarter of the
                // half-height, so past |y| 0.25 the sky is pure baseC.
                var col0 = Color.Lerp(horizon, baseC, Mathf.Clamp01(Mathf.Abs(y) * 4));
                for (int col = 0; col < w; col++)
                {
                    // The glow band follows one sine period across the width, y = 0.25 sin(2πu),
                    // with a Gaussian falloff, e.g. 0.2 away from the centre it is exp(-1) ≈ 0.37.
                    float band = Mathf.Exp(-Mathf.Pow((y - 0.25f * Mathf.Sin(col / (float)w * Mathf.PI * 2)) * 5f, 2));
                    float n = Mathf.PerlinNoise(col * 0.01f + seed, row * 0.02f) * band;
                    px[row * w + col] = col0 + new Color(0.22f, 0.18f, 0.30f) * n * 0.5f;
                }
            }
            { // stars: seeded, so the same stars every time
                // The star count is the pixel count times density, e.g. 1024 x 512 at 0.002 gives
                // 1048 stars. Stars can land on the same texel and then add up.
                int i = (int)(w * h * density);
                for (int s = 0; s < i; s++)
                {
                    int x = rng.Next(w), y = rng.Next(h);
                    float bright = (float)rng.NextDouble();
                    // Cubing skews brightness low, so most stars are dim and only about a quarter
                    // of them pass 0.6.
                    bright = bright * bright * bright;
                    // temperature variation
                    Color tint = Color.Lerp(new Color(0.7f, 0.8f, 1f), new Color(1f, 0.9f, 0.75f), (float)rng.NextDouble());
                    px[y * w + x] += tint * (0.3f + bright * 2.2f);
                    // Bright stars also bleed into the texel to the right and the one in the next
                    // row, with bounds checks so edge stars do not index past the row or image.
                    if (bright > 0.6f && x + 1 < w) px[y * w + x + 1] += tint * bright * 0.5f;
                    if (bright > 0.6f && y + 1 < h) px[(y + 1) * w + x] += tint * bright * 0.5f;
                }
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // --- body surface texture: Earth continents, Moon maria, Mars dust and polar caps
        public static Texture2D Planet(SiteId s, int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGB24, true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.name = "planet" + s;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)w, v = y / (float)h;
                    // Latitude is 0 at the middle row (equator) and 1 at the top and bottom rows
                    // (poles).
                    float lat = Mathf.Abs(v * 2 - 1);
                    // The site's enum value offsets the noise by 30 per site, so each body gets a
                    // different but repeatable pattern.
                    float n = TileNoise(u, v, 6, (int)s * 30f) * 0.6f + TileNoise(u, v, 20, (int)s * 30f + 9f) * 0.4f;
                    Color col;
                    if (s == SiteId.Earth)
                    {
                        // Noise above 0.53 is land; the green-to-tan blend starts at 0.55 and is
                        // tan by about 0.72, while lower values shade from deep to shallow ocean.
                        col = n > 0.53f
                            ? Color.Lerp(new Color(0.20f, 0.42f, 0.16f), new Color(0.62f, 0.52f, 0.34f), Mathf.Clamp01((n - 0.55f) * 6))
                            : Color.Lerp(new Color(0.02f, 0.10f, 0.30f), new Color(0.05f, 0.28f, 0.55f), n);
                        float cloud = Mathf.Clamp01((TileNoise(u, v, 12, 77) - 0.55f) * 4);
                        col = Color.Lerp(col, Color.white, cloud * 0.85f);
                        // Ice starts at latitude 0.82 and is fully white by 0.945.
                        if (lat > 0.82f) col = Color.Lerp(col, Color.white, (lat - 0.82f) * 8); // ice
                    }
                    else if (s == SiteId.Moon)
                    {
                        col = Color.Lerp(new Color(0.32f, 0.32f, 0.34f), new Color(0.75f, 0.75f, 0.74f), n);
                        // Low-frequency noise above 0.55 marks the darker maria, full strength by
                        // 0.75, and darkens the surface by up to 70 percent.
                        float maria = Mathf.Clamp01((TileNoise(u, v, 3, 5) - 0.55f) * 5);
                        col = Color.Lerp(col, new Color(0.22f, 0.22f, 0.24f), maria * 0.7f);
                    }
                    else // Mars
                    {
                        col = Color.Lerp(new Color(0.45f, 0.16f, 0.07f), new Color(0.85f, 0.45f, 0.22f), n);
                        float spot = Mathf.Clamp01((TileNoise(u, v, 4, 11) - 0.58f) * 5);
                        col = Color.Lerp(col, new Color(0.25f, 0.12f, 0.08f), spot * 0.6f);
                        // Polar caps start at latitude 0.88 and are fully pale by 0.98.
                        if (lat > 0.88f) col = Color.Lerp(col, new Color(0.95f, 0.92f, 0.90f), (lat - 0.88f) * 10);
                    }
                    px[y * w + x] = col;
                }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // --- 9-slice rounded panel sprite ------------------------------------
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by radius and border, e.g. "r8_2", so each shape is built once. The texture is
        /// radius*2 + 4 texels wide.
        /// </summary>
        public static Sprite Rounded(int radius, int border = 0)
        {
            string k = "r" + radius + "_" + border;
            if (sprites.TryGetValue(k, out var s)) return s;
            int size = radius * 2 + 4;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {   // Unity bottom-left origin; sample at texel center
                    // Clamping the texel centre into the inner square finds the nearest point of
                    // that square. The distance is 0 inside it and grows only in the corner and
                    // edge margins, which produces the rounded corners.
                    float ix = Mathf.Clamp(x + 0.5f, radius, size - radius);
                    float iy = Mathf.Clamp(y + 0.5f, radius, size - radius);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(ix, iy));
                    // The edge is anti-aliased over about one texel, e.g. radius 8 gives alpha 1
                    // at the centre and 0 at the corner texel, where d ≈ 10.6.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    // With a border, a second rounded shape radius - border smaller is cut out,
                    // leaving a hollow outline border texels thick; border 0 gives a filled panel.
                    if (border > 0) a *= 1f - Mathf.Clamp01(radius - border - d + 0.5f);
                    px[y * size + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px); t.Apply();
            // The nine-slice borders are radius + 1 on every side, so the corners stay unscaled
            // when the sprite is stretched.
            int m = radius + 1;
            s = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(m, m, m, m));
            sprites[k] = s;
            return s;
        }

        public static Sprite Circle(int size = 64)
        {
            string k = "c" + size;
            if (sprites.TryGetValue(k, out var s)) return s;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[size * size];
            float r = size / 2f;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r));
                    // Alpha falls from 1 to 0 over the last texel before radius r, which gives a
                    // one-texel anti-aliased edge.
                    px[y * size + x] = new Color(1, 1, 1, Mathf.Clamp01(r - d));
                }
            t.SetPixels(px); t.Apply();
            s = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprites[k] = s;
            return s;
        }

        // vertical gradient sprite (wall top->bottom)
        public static Sprite Gradient(Color top, Color bottom)
        {
            // Gradient is not cached, so every call creates a new texture and sprite.
            var t = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Dividing by 63 makes row 0 exactly bottom and row 63 exactly top.
            for (int y = 0; y < 64; y++) t.SetPixel(0, y, Color.Lerp(bottom, top, y / 63f));
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 1, 64), new Vector2(0.5f, 0.5f));
        }

        // radial vignette overlay sprite
        public static Sprite Vignette()
        {
            if (sprites.TryGetValue("vig", out var s)) return s;
            int S = 128;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[S * S];
            for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
                {
                    float dx = (x + 0.5f) / S * 2f - 1, dy = (y + 0.5f) / S * 2f - 1;
                    // The distance is normalised by √2, so the corners reach about 1.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.414f;
                    // Alpha is 0 inside 0.45 of the normalised radius and eases to 1 at the
                    // corners, darkening only the outer area.
                    px[y * S + x] = new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, d)));
                }
            t.SetPixels(px); t.Apply();
            s = Sprite.Create(t, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
            sprites["vig"] = s;
            return s;
        }

        // Power icon: dark disc with a bronze outline ring and lightning bolt,
        // supersampled 4x4 per pixel.
        public static Sprite PowerIcon(int size = 96)
        {
            string k = "power" + size;
            if (sprites.TryGetValue(k, out var s)) return s;
            var bronze = new Color(0.98f, 0.78f, 0.36f);
            // The bolt polygon is in 0..1 texture space with the origin at the bottom left.
            var bolt = new[] { new Vector2(0.56f, 0.90f), new Vector2(0.70f, 0.90f), new Vector2(0.56f, 0.56f), new Vector2(0.70f, 0.56f), new Vector2(0.42f, 0.10f), new Vector2(0.48f, 0.44f), new Vector2(0.32f, 0.44f) };
            // centre and shrink the bolt slightly
            for (int i = 0; i < bolt.Length; i++)
                bolt[i] = new Vector2(0.5f, 0.5f) + (bolt[i] - new Vector2(0.51f, 0.5f)) * 0.95f;
            // Each pixel is supersampled 4x4 below, so edges come out anti-aliased without a
            // larger texture.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "PowerIcon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float ca = 0, oa = 0, ba = 0;
                    for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++)
                        {
                            var n = new Vector2((x + (sx + 0.5f) / 4f) / size, (y + (sy + 0.5f) / 4f) / size);
                            float r = Vector2.Distance(n, new Vector2(0.5f, 0.5f));
                            if (r <= 0.5f) ca++;                              // disc
                            if (r <= 0.5f && r >= 0.455f) oa++;               // outline ring
                            // Disc, ring and bolt coverage are counted separately per subsample.
                            if (InPoly(n, bolt)) ba++;                        // bolt
                        }
                    // 16 is the 4x4 subsample count, so each fraction is a coverage between 0 and
                    // 1.
                    float n2 = 16f;
                    float fc = ca / n2, fo = oa / n2, fb = ba / n2;
                    var o = new Color(0, 0, 0, 0.8f * fc);
                    float gloss = Mathf.Max(fo, fb);
                    // Bronze (ring or bolt) is composited over the black disc in premultiplied
                    // form; the black contributes no colour and only raises alpha.
                    o = new Color(bronze.r * gloss, bronze.g * gloss, bronze.b * gloss, o.a + (1f - o.a) * gloss);
                    // Dividing by alpha restores straight colour for texture storage, e.g. a fully
                    // covered bolt pixel ends up as bronze at alpha 1, and a plain disc pixel as
                    // black at 0.8.
                    if (o.a > 0) { o.r /= o.a; o.g /= o.a; o.b /= o.a; }     // un-premultiply
                    px[y * size + x] = o;
                }
            t.SetPixels(px); t.Apply();
            s = Sprite.Create(t, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            sprites[k] = s;
            return s;
        }
        // even-odd point-in-polygon test
        static bool InPoly(Vector2 p, Vector2[] poly)
        {
            // Casts a ray in +x from p and flips on each polygon edge it crosses; an odd crossing
            // count means inside.
            bool inside = false;
            // j trails i by one vertex, starting at the last one, so the closing edge from the
            // last vertex back to the first is included.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Wraps the whole texture as a centred sprite; unlike the cached sprites above, each call
        /// creates a new one.
        /// </summary>
        public static Sprite FromTex(Texture2D t) =>
            Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
    }
}
