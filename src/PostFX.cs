using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace WelraTo
{
    // URP post stack: bloom, vignette, chromatic aberration, grain, cinematic grade.
    // Quality presets enable/disable heavier effects. Storm and damage can pulse the vignette.
    public class PostFX : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Create; the other game code reaches the stack through it.
        /// </summary>
        public static PostFX I;
        Volume vol;
        Bloom bloom;
        Vignette vig;
        ColorAdjustments color;
        ChromaticAberration chroma;
        FilmGrain grain;
        /// <summary>
        /// pulse decays in Update, while stormAmt holds until the next SetStorm call.
        /// </summary>
        float pulse;
        float stormAmt;
        HDEnvironment hd;
        public HDEnvironment HD => hd;

        public static void Create(Camera cam)
        {
            if (RP.HD)
            {
                var go0 = new GameObject("~PostFX");
                I = go0.AddComponent<PostFX>();
                I.hd = HDEnvironment.Create(cam);
                return;
            }
            if (!Mats.URP) return;
            var go = new GameObject("~PostFX");
            I = go.AddComponent<PostFX>();
            I.Build(cam);
        }

        void Build(Camera cam)
        {
            var u = cam.GetUniversalAdditionalCameraData();
            // Turns on post-processing and high-quality SMAA for this camera, and is skipped when
            // the camera has no URP data.
            if (u != null)
            {
                u.renderPostProcessing = true;
                u.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                u.antialiasingQuality = AntialiasingQuality.High;
            }

            vol = gameObject.AddComponent<Volume>();
            vol.isGlobal = true;
            vol.priority = 10;
            var prof = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.profile = prof;

            // Add with true marks every parameter as overridden, so Update's direct .value writes
            // take effect, including on vig.color, which gets no Override call here.
            var tm = prof.Add<Tonemapping>(true);
            tm.mode.Override(TonemappingMode.ACES);

            bloom = prof.Add<Bloom>(true);
            bloom.intensity.Override(0.9f);
            bloom.threshold.Override(0.95f);
            bloom.scatter.Override(0.72f);

            vig = prof.Add<Vignette>(true);
            vig.intensity.Override(baseVig);
            vig.smoothness.Override(0.45f);

            color = prof.Add<ColorAdjustments>(true);
            color.postExposure.Override(0.15f);
            color.contrast.Override(14f);
            color.saturation.Override(baseSat);
            color.colorFilter.Override(Color.white);

            chroma = prof.Add<ChromaticAberration>(true);
            chroma.intensity.Override(0.05f);

            grain = prof.Add<FilmGrain>(true);
            grain.intensity.Override(0.12f);
            grain.type.Override(FilmGrainLookup.Thin1);

            // Falls back to preset 2 when no quality key is stored.
            ApplyQuality(PlayerPrefs.GetInt("quality", 2));
        }


        public void ApplyQuality(int q)
        {
            if (hd != null) { hd.ApplyQuality(q); return; }
            // q: 0 low = minimal grade, 1 med = bloom only, 2 high = full stack
            if (vol == null) return;
            // Tonemapping, vignette and grading stay on at every level; values above 2 act as 2,
            // and values below 0 act as 0.
            bloom.active = q >= 1;
            chroma.active = q >= 2;
            grain.active = q >= 2;
        }

        float baseVig = 0.28f, baseSat = 10f;
        Color baseFilter = Color.white;
        Color stormFilter = Color.white;

        public void SetSite(SiteId s)
        {
            if (hd != null) { hd.SetSite(s); return; }
            switch (s)
            {
                case SiteId.Earth: baseFilter = new Color(1.0f, 0.98f, 0.95f); baseSat = 12; break;
                case SiteId.Moon:  baseFilter = new Color(0.95f, 0.97f, 1.02f); baseSat = -25; break;
                default:           baseFilter = new Color(1.03f, 0.93f, 0.85f); baseSat = 8; break;
            }
        }
        public void SetStorm(float amt, Color tint) { stormAmt = amt; stormFilter = tint; if (hd != null) hd.SetStorm(amt, tint); }
        /// <summary>
        /// The max means overlapping hits don't add up: Pulse(0.4) during a pulse at 0.7 leaves
        /// 0.7.
        /// </summary>
        public void Pulse(float amt) { pulse = Mathf.Max(pulse, amt); if (hd != null) hd.Pulse(amt); }

        void Update()
        {
            if (vol == null) return;
            // Unscaled time keeps the fade running while the game is paused, and a pulse of 1
            // reaches 0 after about 0.67 s.
            pulse = Mathf.MoveTowards(pulse, 0, Time.unscaledDeltaTime * 1.5f);
            // With stormAmt 1 and pulse 1: 0.28 + 0.18 + 0.25 = 0.71.
            vig.intensity.value = baseVig + stormAmt * 0.18f + pulse * 0.25f;
            vig.color.value = Color.Lerp(Color.black, new Color(0.6f, 0, 0), pulse);
            color.colorFilter.value = Color.Lerp(baseFilter, stormFilter, stormAmt * 0.6f);
            // Closes a fraction 2·dt of the gap each frame instead of jumping; on the Moon at full
            // storm the target is -25 - 20 = -45.
            color.saturation.value = Mathf.Lerp(color.saturation.value, baseSat - stormAmt * 20f, Time.unscaledDeltaTime * 2);
            chroma.intensity.value = 0.05f + pulse * 0.6f;
        }
    }
}
