/*
 * Static helpers that create and configure HDRP materials, lights, cameras and decal projectors
 * for the game. Shaders are looked up by name once and cached in static fields. Raw material
 * property writes are followed by HDMaterial.ValidateMaterial so HDRP's keywords and passes match
 * the new values. Detail maps and decal textures are generated on the CPU and cached in
 * dictionaries, so repeated requests with the same inputs share one texture or material. Decal
 * projectors here only hit RenderingLayer2 receivers, and MarkGround and Weather OR BuildingLayer
 * into renderers so they can receive them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace WelraTo
{
    public static class HDRender
    {
        // Rendering-layer bit that building and ground renderers opt into.
        public const uint BuildingLayer = 2;

        /// <summary>
        /// Cached shader lookups; a failed Shader.Find leaves the field null, so the next call
        /// searches again.
        /// </summary>
        private static Shader s_lit;
        private static Shader s_unlit;
        /// <summary>
        /// One decal material shared by every puddle, built on the first MakePuddle call.
        /// </summary>
        private static Material puddleMat;

        public static void MarkGround(Renderer r)
        {
            // OR keeps any rendering layers the renderer already had; a null renderer is ignored.
            if (r != null) r.renderingLayerMask |= BuildingLayer;
        }

        /// <summary>
        /// Constant true: HDRP is always assumed present.
        /// </summary>
        public static bool Available => true;

        /// <summary>
        /// Each call returns a new Material the caller owns, or null when the HDRP/Lit shader is
        /// not in the build.
        /// </summary>
        public static Material NewLit()
        {
            if (s_lit == null) s_lit = Shader.Find("HDRP/Lit");
            if (s_lit == null) return null;
            return new Material(s_lit);
        }

        public static Material NewUnlit()
        {
            if (s_unlit == null) s_unlit = Shader.Find("HDRP/Unlit");
            return s_unlit != null ? new Material(s_unlit) : null;
        }

        /// <summary>
        /// Matches by shader-name prefix, so any HDRP shader (Lit, Unlit, Decal) counts; a null
        /// material or shader gives false.
        /// </summary>
        public static bool IsHD(Material m) =>
            m != null && m.shader != null && m.shader.name.StartsWith("HDRP/");

        // Re-runs HDRP's keyword/pass setup after a material's properties were changed.
        public static void Validate(Material m)
        {
            if (IsHD(m))
                HDMaterial.ValidateMaterial(m);
        }

        // HDRP/Lit: transparent surface without depth write. BlendMode 1 = additive, 0 = alpha.
        public static void SetTransparent(Material m, bool additive)
        {
            // Non-HDRP materials are left untouched, so these helpers are no-ops on other shaders.
            if (!IsHD(m)) return;
            m.SetFloat("_SurfaceType", 1f);
            m.SetFloat("_BlendMode", additive ? 1f : 0f);
            // Specular preservation is turned on only for alpha blending, off for additive.
            m.SetFloat("_EnableBlendModePreserveSpecularLighting", additive ? 0f : 1f);
            m.SetFloat("_TransparentZWrite", 0f);
            // Validation is needed after the raw SetFloat calls so HDRP rebuilds keywords and
            // render state for the new surface type.
            HDMaterial.ValidateMaterial(m);
        }

        public static void SetAlphaClip(Material m, float cutoff, bool doubleSided)
        {
            if (!IsHD(m)) return;
            HDMaterial.SetAlphaClipping(m, true);
            HDMaterial.SetAlphaCutoff(m, cutoff);
            // The double-sided flag is written directly; the final ValidateMaterial applies it
            // along with the clipping settings.
            m.SetFloat("_DoubleSidedEnable", doubleSided ? 1f : 0f);
            m.SetFloat("_DoubleSidedNormalMode", 1f);
            HDMaterial.ValidateMaterial(m);
        }

        public static void SetEmission(Material m, Color hdr)
        {
            // Emission is set through the HDMaterial API only for HDRP materials; others keep
            // their colour.
            if (IsHD(m))
                HDMaterial.SetEmissiveColor(m, hdr);
        }

        // ---------------------------------------------- detail texture packing

        // Blits any texture into a square linear RGBA32 copy of the given size and reads it back.
        private static Color[] ReadBack(Texture src, int size)
        {
            // Linear read/write avoids an sRGB conversion, and Blit rescales the source to size x
            // size whatever its own dimensions.
            var rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(src, rt);
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tmp = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            tmp.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
            tmp.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = tmp.GetPixels();
            // Only the temporary Texture2D is destroyed; the returned pixel array is independent
            // of it.
            Object.Destroy(tmp);
            return px;
        }

        // Packs an albedo/normal pair into one HDRP detail map.
        public static Texture2D PackDetail(Texture albedo, Texture normal)
        {
            // With both inputs null there is nothing to pack; a single missing input falls back to
            // neutral values below.
            if (albedo == null && normal == null) return null;
            // The bundle is packed once and re-used wherever the same pair appears.
            long key = ((long)(albedo == null ? 0 : albedo.GetInstanceID()) << 32)
                     ^ (uint)(normal == null ? 0 : normal.GetInstanceID());
            // A cached texture that has since been destroyed compares equal to null and is
            // rebuilt.
            if (packed.TryGetValue(key, out Texture2D t) && t != null) return t;

            // Size follows the wider input, clamped to 64..1024; widths 2048 and 512 give 1024, a
            // single 32-wide texture gives 64. Heights are ignored and the output is square.
            int size = Mathf.Clamp(Mathf.Max(
                albedo == null ? 0 : albedo.width, normal == null ? 0 : normal.width), 64, 1024);
            var a = albedo == null ? null : ReadBack(albedo, size);
            var n = normal == null ? null : ReadBack(normal, size);
            // Only a Texture2D flagged as sRGB data gets its luminance re-encoded to gamma; any
            // other texture type is treated as linear.
            bool srgb = albedo is Texture2D t2d && t2d.isDataSRGB;

            var px = new Color[size * size];
            for (int i = 0; i < px.Length; i++)
            {
                // 0.5 is the neutral value used when a channel has no source texture.
                float y = 0.5f;
                if (a != null)
                {
                    var c = a[i];
                    // Rec. 601 luma weights turn the read-back albedo into one brightness value.
                    float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                    y = srgb ? Mathf.LinearToGammaSpace(lum) : lum;
                }
                float amt = 0.5f, up = 0.5f;
                if (n != null)
                {
                    var c = n[i];
                    // Amount is red times alpha: a pixel of (0.6, 0.4, -, 0.5) gives amount 0.3
                    // and up 0.4.
                    amt = c.r * c.a;
                    up = c.g;
                }
                px[i] = new Color(y, up, 0.5f, amt);   // R colour, G up, B neutral, A amount
            }
            // Linear with mip chain, matching the linear values computed above.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true, true);  // linear, mips
            tex.name = "HDDetail";
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 6;
            tex.SetPixels(px);
            // Generates mips and marks the texture non-readable, so its pixels cannot be read back
            // on the CPU later.
            tex.Apply(true, true);
            packed[key] = tex;
            return tex;
        }

        // Adds HDRP light data while keeping the light's current intensity.
        public static void SetupLight(Light l, bool interactsWithSky)
        {
            // No null check: a null light throws here.
            var d = l.GetComponent<HDAdditionalLightData>();
            if (d == null)
            {
                float v = l.intensity;
                d = l.gameObject.AddComponent<HDAdditionalLightData>();
                // Defaults are applied only to freshly added data; an existing
                // HDAdditionalLightData is left as configured.
                HDAdditionalLightData.InitDefaultHDAdditionalLightData(d);
                l.intensity = v;
            }
            if (l.type == LightType.Directional)
            {
                d.interactsWithSky = interactsWithSky;
                d.angularDiameter = 0.53f;      // real solar disc: finite soft shadow edge
                // Disables the custom shadow resolution so the scalable resolution level set on
                // the next line is used.
                d.SetShadowResolutionOverride(false);
                d.SetShadowResolutionLevel(2);
            }
            else
            {
                l.enableSpotReflector = false;
            }
        }

        /// <summary>
        /// Does nothing if the light is null or has no HD data yet, so SetupLight must run first.
        /// </summary>
        public static void SetSunSize(Light l, float degrees)
        {
            var d = l == null ? null : l.GetComponent<HDAdditionalLightData>();
            if (d != null) d.angularDiameter = degrees;
        }

        // ----------------------------------------------- cameras

        static HDAdditionalCameraData Data(Camera c)
        {
            // Returns existing camera data or adds it, so repeated setup calls never stack
            // components.
            var d = c.GetComponent<HDAdditionalCameraData>();
            if (d == null) return c.gameObject.AddComponent<HDAdditionalCameraData>();
            return d;
        }

        public static void SetupMainCamera(Camera cam, int quality)
        {
            if (cam == null) return;
            var d = Data(cam);
            // Quality 2 or more selects TAA, anything lower SMAA; both quality levels are set to
            // High either way.
            d.antialiasing = quality >= 2 ? HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing : HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            d.TAAQuality = HDAdditionalCameraData.TAAQualityLevel.High;
            d.SMAAQuality = HDAdditionalCameraData.SMAAQualityLevel.High;
            d.dithering = true;
            d.stopNaNs = true;
            d.clearColorMode = HDAdditionalCameraData.ClearColorMode.Sky;
            cam.allowHDR = true;
        }

        // Offscreen cameras clear to a flat colour and switch off fog, volumetrics, clouds,
        // screen-space reflections and motion vectors (and post-processing unless asked for)
        // through HDRP frame settings overrides.
        public static void SetupOffscreenCamera(Camera cam, Color background, bool post)
        {
            if (cam == null) return;
            var d = Data(cam);
            d.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            d.backgroundColorHDR = background;
            d.antialiasing = HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            // Custom rendering settings must be on or the frame-settings overrides below are
            // ignored.
            d.customRenderingSettings = true;
            // The mask is edited in a local and assigned back after the loop.
            var mask = d.renderingPathCustomFrameSettingsOverrideMask;
            var fields = new List<FrameSettingsField> { FrameSettingsField.AtmosphericScattering, FrameSettingsField.Volumetrics, FrameSettingsField.VolumetricClouds, FrameSettingsField.SSR, FrameSettingsField.MotionVectors, FrameSettingsField.ObjectMotionVectors };
            if (!post) fields.Add(FrameSettingsField.Postprocess);
            foreach (var f in fields)
            {
                // Each field needs both the override bit and the disabled value; without the bit
                // the camera keeps the default setting.
                mask.mask[(uint)f] = true;
                d.renderingPathCustomFrameSettings.SetEnabled(f, false);
            }
            d.renderingPathCustomFrameSettingsOverrideMask = mask;
        }

        // ----------------------------------------- puddle decals

        private static UnityEngine.Texture2D puddleTex;

        // Round, noisy-edged puddle mask in the alpha channel.
        private static UnityEngine.Texture2D PuddleTexture()
        {
            // Built once and reused by every puddle material request.
            if (puddleTex != null) return puddleTex;
            var tex = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGBA32, true, true);
            tex.name = "Puddle";
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            puddleTex = tex;
            var px = new UnityEngine.Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Maps pixel centres to -1..1; x = 0 gives -0.996, x = 255 gives 0.996.
                    float u = (x + 0.5f) / 256f * 2f - 1f, v = (y + 0.5f) / 256f * 2f - 1f;
                    float d = UnityEngine.Mathf.Sqrt(u * u + v * v);
                    float n = UnityEngine.Mathf.PerlinNoise(u * 2.6f + 7, v * 2.6f + 3) * .55f
                            + UnityEngine.Mathf.PerlinNoise(u * 7f + 1, v * 7f + 9) * .25f;
                    // The edge sits at radius 0.78 + n*0.5 and fades over 0.2. With n = 0.4 the
                    // edge is at 0.98; at d = 0.9, (0.98 - 0.9)*5 = 0.4 and SmoothStep gives
                    // 0.352. Corners, at d about 1.41, stay transparent.
                    float a = UnityEngine.Mathf.SmoothStep(0, 1, UnityEngine.Mathf.Clamp01((.78f + n * .5f - d) * 5f));
                    px[y * 256 + x] = new UnityEngine.Color(1, 1, 1, a);
                }
            puddleTex.SetPixels(px);
            puddleTex.Apply(true, true);
            return puddleTex;
        }

        // Spawns a hidden puddle decal on the ground; SetPuddle shows and sizes it.
        public static UnityEngine.GameObject MakePuddle(UnityEngine.Transform parent, UnityEngine.Vector3 groundPos, float yaw)
        {
            if (puddleMat == null)
            {
                var sh = Shader.Find("HDRP/Decal");
                // Without the HDRP/Decal shader no puddle is made and callers receive null.
                if (sh == null) return null;
                puddleMat = new UnityEngine.Material(sh);
                puddleMat.name = "Puddle";
                puddleMat.enableInstancing = true;
                puddleMat.SetTexture("_BaseColorMap", PuddleTexture());
                // The base colour's alpha of 0.3 scales the puddle's overall opacity.
                puddleMat.SetColor("_BaseColor", new Color(0.32f, 0.3f, 0.28f, 0.3f));
                puddleMat.SetFloat("_AffectAlbedo", 1f);
                puddleMat.SetFloat("_AffectNormal", 1f);
                puddleMat.SetFloat("_AffectSmoothness", 1f);
                puddleMat.SetFloat("_AffectMetal", 0f);
                puddleMat.SetFloat("_AffectAO", 0f);
                // Near-maximum smoothness is what the decal writes into the ground where the mask
                // is opaque.
                puddleMat.SetFloat("_Smoothness", 0.985f);
                puddleMat.SetFloat("_NormalBlendSrc", 1f);
                puddleMat.SetFloat("_MaskBlendSrc", 1f);
                puddleMat.SetFloat("_DecalBlend", 1f);
                HDMaterial.ValidateMaterial(puddleMat);
            }

            var go = new UnityEngine.GameObject("Puddle");
            // World position is kept; the next line places it in world space anyway.
            go.transform.SetParent(parent, true);
            go.transform.position = groundPos + UnityEngine.Vector3.up * 0.6f;
            // Pitching 90 degrees points the projector down; yaw spins the puddle shape on the
            // ground.
            go.transform.rotation = UnityEngine.Quaternion.Euler(90f, yaw, 0f);
            go.SetActive(false);
            var d = go.AddComponent<DecalProjector>();
            d.material = puddleMat;
            d.size = new UnityEngine.Vector3(1f, 1f, 1.6f);
            // Zero fade and a disabled projector keep the puddle invisible until SetPuddle gives
            // it an amount.
            d.fadeFactor = 0f;
            d.drawDistance = 450f;
            // Only receivers on RenderingLayer2 take the decal; BuildingLayer (value 2) is the bit
            // MarkGround and Weather set.
            d.decalLayerMask = UnityEngine.Rendering.HighDefinition.RenderingLayerMask.RenderingLayer2;
            d.enabled = false;
            go.SetActive(true);
            return go;
        }

        public static void SetPuddle(UnityEngine.GameObject go, float amount, UnityEngine.Vector2 size)
        {
            if (go == null) return;
            var d = go.GetComponent<DecalProjector>();
            if (d == null) return;
            // Amounts of 0.01 or less disable the projector; above 1 the fade clamps to 1, e.g.
            // 1.5 gives 1.
            d.enabled = amount > 0.01f;
            d.fadeFactor = UnityEngine.Mathf.Clamp01(amount);
            // Size sets the footprint only; projection depth stays 1.6.
            d.size = new UnityEngine.Vector3(size.x, size.y, 1.6f);
        }

        // ------------------ weathering decals ------------------

        private static Material DecalMat(string key, Texture2D tex, Color col, float smooth)
        {
            // The cache is keyed on key alone, so a hit returns the stored material even if tex,
            // col or smooth differ; callers must fold those into the key.
            if (decalMats.TryGetValue(key, out var m) && m != null) return m;
            var sh = Shader.Find("HDRP/Decal");
            if (sh == null) return null;
            m = new Material(sh);
            m.name = key;
            m.enableInstancing = true;
            m.SetTexture("_BaseColorMap", tex);
            m.SetColor("_BaseColor", col);
            m.SetFloat("_AffectAlbedo", 1f);
            // Decals change albedo, smoothness and metal (forced to 0), but leave normals
            // untouched.
            m.SetFloat("_AffectNormal", 0f);
            m.SetFloat("_AffectSmoothness", 1f);
            m.SetFloat("_AffectMetal", 1f);
            m.SetFloat("_AffectAO", 0f);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_MaskBlendSrc", 1f);
            m.SetFloat("_NormalBlendSrc", 1f);
            m.SetFloat("_DecalBlend", 1f);
            HDMaterial.ValidateMaterial(m);
            decalMats[key] = m;
            return m;
        }

        static float N(float x, float y) { return UnityEngine.Mathf.PerlinNoise(x, y); }

        // Ground stain: a dirty rim around the footprint, a lighter interior and blotches.
        private static Texture2D GroundGrime()
        {
            // Ground grime has no parameters, so one texture is shared by all sites.
            if (decalTex.TryGetValue("ground", out var t)) return t;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true, true);
            tex.name = "GroundGrime";
            tex.wrapMode = TextureWrapMode.Clamp;
            t = tex;
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float u = (x + 0.5f) / 256, v = (y + 0.5f) / 256;
                    // Chebyshev distance: 0 at the centre, 1 on the square's border, so the rim
                    // follows a rectangular footprint.
                    float r = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(u - .5f), UnityEngine.Mathf.Abs(v - .5f)) * 2f;
                    float noise = N(u * 9f, v * 9f) * 0.6f + N(u * 31f + 5f, v * 31f + 2f) * 0.4f;
                    // Gaussian band peaking at r = 0.8; at r = 0.9 it is exp(-1), about 0.37.
                    float rim = UnityEngine.Mathf.Exp(-UnityEngine.Mathf.Pow((r - 0.8f) / 0.1f, 2f));
                    float interior = r < 0.78f ? 0.32f : 0f;
                    // Blotches appear only where noise exceeds 0.62 and reach full strength at
                    // 0.87.
                    float blotch = UnityEngine.Mathf.Clamp01((N(u * 5f + 11f, v * 5f + 7f) - 0.62f) * 4f);
                    // Subtracting 0.12 clears faint noise so low values become fully transparent.
                    float a = UnityEngine.Mathf.Clamp01((rim * 0.95f + interior) * (0.35f + noise) + blotch * 0.5f - 0.12f);
                    a *= UnityEngine.Mathf.SmoothStep(1f, 0f, UnityEngine.Mathf.InverseLerp(0.9f, 1f, r));      // nothing out to the plate's lip
                    px[y * 256 + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px); t.Apply(true, true);
            decalTex["ground"] = t;
            return t;
        }

        // Wall stain for one decal plane (128w x 256h): a splash fading upwards plus
        // streaks hanging down from the top.
        private static Texture2D WallGrime(float splash, float streaks)
        {
            // The key rounds splash to two decimals and streaks to one; splash 0.15 with streaks 1
            // gives "wall0.15_1.0".
            string key = "wall" + splash.ToString("0.00") + "_" + streaks.ToString("0.0");
            if (decalTex.TryGetValue(key, out var t)) return t;
            var tex = new Texture2D(128, 256, TextureFormat.RGBA32, true, true);
            tex.name = "WallGrime";
            tex.wrapMode = TextureWrapMode.Clamp;
            t = tex;
            var px = new Color[128 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u runs across the wall and h from bottom (0) to top (1).
                    float u = (x + 0.5f) / 128f, h = (y + 0.5f) / 256f;
                    float noise = N(u * 10f, h * 5f) * 0.6f + N(u * 37f + 3f, h * 19f) * 0.4f;
                    // Full at the bottom, gone at h = splash; with splash 0.2 at h = 0.1 the ramp
                    // is 0.5. Weather's rounding keeps splash at 0.05 or more, so the division is
                    // safe.
                    float spl = (1f - UnityEngine.Mathf.SmoothStep(0f, 1f, h / splash)) * (0.45f + 0.75f * noise);
                    // Sampling noise at a fixed second coordinate makes each column either
                    // streaked or not along its whole height.
                    float on = UnityEngine.Mathf.Clamp01((N(u * 21f, 3.3f) - 0.42f) * 3f);
                    // Each column's streak hangs 0.25 to 0.8 of the wall height down from the top.
                    float len = 0.25f + 0.55f * N(u * 6f, 9.1f);
                    float hang = UnityEngine.Mathf.Clamp01((h - (1f - len)) / len);
                    float streak = streaks * on * UnityEngine.Mathf.Pow(hang, 1.6f) * (0.55f + 0.45f * N(u * 60f, h * 8f));
                    // A thin band in the top 5% marks the wall's upper lip, scaled by streaks so
                    // sites without streaks have none.
                    float lip = streaks * UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(0.95f, 1f, h)) * 0.35f;
                    float a = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Max(spl, streak) + lip);
                    a *= UnityEngine.Mathf.SmoothStep(0f, 1f, u / 0.04f) * UnityEngine.Mathf.SmoothStep(0f, 1f, (1f - u) / 0.04f);   // edge-safe
                    px[y * 128 + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px); t.Apply(true, true);
            decalTex[key] = t;
            return t;
        }

        private static void Decal(UnityEngine.Transform parent, string name, Material m,
            UnityEngine.Vector3 pos, UnityEngine.Quaternion rot, UnityEngine.Vector3 size,
            float angleStart, float angleEnd)
        {
            // DecalMat returns null without the decal shader, in which case no projector is
            // created.
            if (m == null) return;
            var go = new UnityEngine.GameObject(name);
            // Placed in holder-local space, so decals move and turn with the building.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.SetActive(false);                    // configure before the projector is enabled
            var d = go.AddComponent<DecalProjector>();
            d.material = m;
            d.size = size;
            // Pivot shifted by half the depth puts the box's near face at the transform, so it
            // projects size.z forward from there.
            d.pivot = new UnityEngine.Vector3(0f, 0f, size.z * 0.5f);
            // Scaling the building's hierarchy scales its decals too.
            d.scaleMode = DecalScaleMode.InheritFromHierarchy;
            d.drawDistance = 320f;
            d.fadeScale = 0.85f;
            // Surfaces whose normals lie between angleStart and angleEnd degrees from the
            // projection direction fade out; beyond angleEnd they get no decal.
            d.startAngleFade = angleStart;
            d.endAngleFade = angleEnd;
            d.decalLayerMask = UnityEngine.Rendering.HighDefinition.RenderingLayerMask.RenderingLayer2;
            go.SetActive(true);
        }

        // Marks every renderer under root for decals and wraps a W x L x H building in
        // site-coloured grime: one ground plate from above and four wall planes.
        public static void Weather(Transform root, float W, float L, float H, SiteId site, int seed)
        {
            // Includes inactive children, so renderers enabled later also receive decals.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                r.renderingLayerMask |= BuildingLayer;
            // Low objects only get the layer bit and no grime.
            if (H < 0.5f) return;

            Color groundCol, wallCol;
            float streaks, smooth;
            switch (site)
            {
                case SiteId.Earth:
                    groundCol = new Color(0.17f, 0.15f, 0.12f, 0.6f);
                    wallCol = new Color(0.2f, 0.17f, 0.13f, 0.55f);
                    streaks = 1f;
                    smooth = 0.12f;
                    break;
                case SiteId.Moon:
                    groundCol = new Color(0.46f, 0.46f, 0.47f, 0.5f);
                    wallCol = new Color(0.5f, 0.5f, 0.5f, 0.5f);
                    streaks = 0f;
                    smooth = 0.05f;
                    break;
                // Any site other than Earth and Moon uses this reddish palette.
                default:
                    groundCol = new Color(0.56f, 0.3f, 0.17f, 0.65f);
                    wallCol = new Color(0.6f, 0.33f, 0.19f, 0.6f);
                    streaks = 0.35f;
                    smooth = 0.08f;
                    break;
            }

            // splash height relative to the wall, rounded so textures are shared between buildings
            float splash = Mathf.Clamp(1.3f / (H + 0.6f), 0.06f, 0.4f);
            // Snaps to multiples of 0.05: H = 10 gives 1.3/10.6 = 0.123, rounded to 0.10; H = 2
            // clamps to 0.4; very tall buildings clamp to 0.06, which rounds to 0.05.
            splash = Mathf.Round(splash * 20f) / 20f;

            var groundMat = DecalMat("grime_ground_" + site.ToString(), GroundGrime(), groundCol, smooth);
            // The wall key includes splash because WallGrime produces a different texture per
            // splash height.
            var wallMat = DecalMat("grime_wall_" + site.ToString() + splash.ToString("0.00"), WallGrime(splash, streaks), wallCol, smooth);

            var holder = new GameObject("Weathering").transform;
            holder.SetParent(root, false);
            // The plate projects down from 1.5 above the roof, 0.8 past the base. The 0..55° fade
            // keeps it off walls, and seed & 3 picks one of four quarter turns. An odd turn swaps
            // the plate's width and length, so it still matches the footprint.
            bool turned = (seed & 1) == 1;
            // Example: W = 4, L = 6, seed = 5 turns 90 degrees, giving a 7.5 x 5 plate that is H +
            // 2.3 deep, reaching from H + 1.5 down to -0.8.
            Decal(holder, "grime_top", groundMat, new Vector3(0f, H + 1.5f, 0f), Quaternion.Euler(90f, (seed & 3) * 90f, 0f),
                new Vector3((turned ? L : W) * 1.25f, (turned ? W : L) * 1.25f, H + 2.3f), 0f, 55f);

            // Wall planes extend 0.6 past the building's width and height and are centred at
            // mid-height.
            float wallW = W + 0.6f, wallL = L + 0.6f, wallH = H + 0.6f, midY = H * 0.5f;
            // Each wall projector sits 0.8 outside its face and reaches back to the building's
            // centre. The 35-75 degree fade leaves surfaces facing the projector, not the ground
            // or roof.
            Decal(holder, "grime_n", wallMat, new Vector3(0f, midY, L * 0.5f + 0.8f), Quaternion.Euler(0f, 180f, 0f),
                new Vector3(wallW, wallH, L * 0.5f + 0.8f), 35f, 75f);
            Decal(holder, "grime_s", wallMat, new Vector3(0f, midY, -L * 0.5f - 0.8f), Quaternion.identity,
                new Vector3(wallW, wallH, L * 0.5f + 0.8f), 35f, 75f);
            // East and west planes span the length L and reach half the width inward.
            Decal(holder, "grime_e", wallMat, new Vector3(W * 0.5f + 0.8f, midY, 0f), Quaternion.Euler(0f, -90f, 0f),
                new Vector3(wallL, wallH, W * 0.5f + 0.8f), 35f, 75f);
            Decal(holder, "grime_w", wallMat, new Vector3(-W * 0.5f - 0.8f, midY, 0f), Quaternion.Euler(0f, 90f, 0f),
                new Vector3(wallL, wallH, W * 0.5f + 0.8f), 35f, 75f);
        }

        /// <summary>
        /// Detail maps keyed by the combined instance IDs of the albedo/normal pair.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, Texture2D> packed
            = new System.Collections.Generic.Dictionary<long, Texture2D>();
        /// <summary>
        /// Decal materials keyed by site and splash strings built in Weather.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Material> decalMats
            = new System.Collections.Generic.Dictionary<string, Material>();
        /// <summary>
        /// Generated grime textures; "ground" plus one entry per wall splash/streak key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> decalTex
            = new System.Collections.Generic.Dictionary<string, Texture2D>();
    }
}
