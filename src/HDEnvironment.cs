/*
 * Builds one global HDRP Volume with a runtime profile that holds sky, fog, exposure,
 * post-processing and lighting overrides, then retunes that profile as the site, map mode, quality
 * level and per-frame conditions change. Create must run first: it stores the camera, adds every
 * component in Build, applies the saved quality level and then the Earth site. SetSite, SetMap and
 * ApplyQuality set the mostly static overrides. SetStorm and Pulse only store values that Tick
 * reads each frame to ease exposure, fade stars, shape height fog, drive vignette, colour and
 * depth of field. Cloud enablement always passes through ApplyClouds, which combines site, quality
 * and map state.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace WelraTo
{
    // Rolls the whole scene’s look into one HDRP Volume; each site overrides the same profile.
    public class HDEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Static handle set by Create; each call to Create replaces it with the newest instance.
        /// </summary>
        public static HDEnvironment I;

        /// <summary>
        /// Components added to profile p in Build; later methods change their parameters in place,
        /// so every one is null until Build has run.
        /// </summary>
        Volume vol;
        VolumeProfile p;
        VisualEnvironment env;
        PhysicallyBasedSky sky;
        Fog fog;
        Exposure exposure;
        Bloom bloom;
        Vignette vig;
        ColorAdjustments color;
        WhiteBalance wb;
        ChromaticAberration chroma;
        FilmGrain grain;
        ScreenSpaceAmbientOcclusion ssao;
        ScreenSpaceReflection ssr;
        ContactShadows contact;
        MicroShadowing micro;
        HDShadowSettings shadows;
        VolumetricClouds clouds;
        IndirectLightingController indirect;
        DepthOfField dof;

        Camera cam;

        SiteId site;
        bool map;
        /// <summary>
        /// While true, the next Tick snaps exposure straight to its target instead of easing; Build
        /// and SetSite set it.
        /// </summary>
        bool first = true;
        /// <summary>
        /// Current exposure, eased toward the per-frame target in Tick.
        /// </summary>
        float ev;
        /// <summary>
        /// Stored by SetStorm and read by Tick for vignette, colour filter and saturation, and
        /// passed to ApplyClouds by SetMap and ApplyQuality.
        /// </summary>
        float stormAmt;
        Color stormTint = Color.white;
        /// <summary>
        /// Raised by Pulse, decayed toward zero in Tick; it drives the red vignette and chromatic
        /// aberration.
        /// </summary>
        float pulse;
        /// <summary>
        /// Per-site colour filter and saturation set in SetSite, which Tick blends with the storm
        /// values.
        /// </summary>
        Color baseFilter = Color.white;
        float baseSat;
        /// <summary>
        /// Quality level; the checks treat 0 and 1 specially and any value of 2 or more as the top
        /// level.
        /// </summary>
        int quality = 2;
        /// <summary>
        /// Last cloud preset written; starts as Custom so the first band ApplyClouds picks always
        /// differs from it.
        /// </summary>
        VolumetricClouds.CloudPresets cloudNow = VolumetricClouds.CloudPresets.Custom;

        public static HDEnvironment Create(Camera cam)
        {
            var go = new GameObject("~HDEnvironment");
            I = go.AddComponent<HDEnvironment>();
            I.cam = cam;
            I.Build();
            return I;
        }

        /// <summary>
        /// Sky defaults captured in Build before any override, so SetSite can restore Earth and
        /// scale Mars from them.
        /// </summary>
        float earthAirR, earthAirG, earthAirB, earthAerosol, earthAerosolAlt, earthOzone;
        Color earthAerosolTint;

        /// <summary>
        /// Adding with true marks every parameter of each component as overridden, which is why
        /// Tick can assign .value directly without calling Override.
        /// </summary>
        void Build()
        {
            vol = gameObject.AddComponent<Volume>();
            vol.isGlobal = true;
            vol.priority = 10;
            // The profile exists only in memory; it is never saved as an asset.
            p = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.sharedProfile = p;

            env = p.Add<VisualEnvironment>(true);
            env.skyType.Override((int)SkyType.PhysicallyBased);
            env.cloudType.Override(0);
            env.skyAmbientMode.Override(SkyAmbientMode.Dynamic);

            sky = p.Add<PhysicallyBasedSky>(true);
            sky.type.Override(PhysicallyBasedSkyModel.EarthSimple);
            sky.atmosphericScattering.Override(false);   // noticeably faster
            // Must run before SetSite, which overwrites these parameters for Mars and the Moon.
            earthAirR = sky.airDensityR.value; earthAirG = sky.airDensityG.value; earthAirB = sky.airDensityB.value;
            earthAerosol = sky.aerosolDensity.value; earthAerosolTint = sky.aerosolTint.value;
            earthAerosolAlt = sky.aerosolMaximumAltitude.value; earthOzone = sky.ozoneDensityDimmer.value;

            // An actual starfield behind the atmosphere
            sky.spaceEmissionTexture.Override(Stars());

            fog = p.Add<Fog>(true);
            fog.colorMode.Override(FogColorMode.SkyColor);
            fog.maxFogDistance.Override(4000f);
            fog.anisotropy.Override(0.65f);
            fog.depthExtent.Override(220f);

            exposure = p.Add<Exposure>(true);
            exposure.mode.Override(ExposureMode.Fixed);
            // Starting value only; Tick rewrites fixed exposure every frame.
            exposure.fixedExposure.Override(0f);

            var tone = p.Add<Tonemapping>(true);
            tone.mode.Override(TonemappingMode.ACES);

            bloom = p.Add<Bloom>(true);
            bloom.threshold.Override(0f);   // everything blooms slightly: dust, glass, optics
            bloom.intensity.Override(0.14f);
            bloom.scatter.Override(0.7f);

            vig = p.Add<Vignette>(true);
            vig.intensity.Override(0.22f);
            vig.smoothness.Override(0.45f);

            color = p.Add<ColorAdjustments>(true);
            color.contrast.Override(6f);
            color.saturation.Override(4f);
            color.colorFilter.Override(Color.white);
            color.postExposure.Override(0f);

            wb = p.Add<WhiteBalance>(true);

            chroma = p.Add<ChromaticAberration>(true);
            chroma.intensity.Override(0.03f);

            grain = p.Add<FilmGrain>(true);
            grain.type.Override(FilmGrainLookup.Thin1);
            grain.intensity.Override(0.08f);

            ssao = p.Add<ScreenSpaceAmbientOcclusion>(true);
            ssao.intensity.Override(1.15f);
            ssao.radius.Override(1.8f);
            ssao.directLightingStrength.Override(0.2f);

            ssr = p.Add<ScreenSpaceReflection>(true);

            contact = p.Add<ContactShadows>(true);
            contact.length.Override(0.3f);
            contact.opacity.Override(0.85f);
            contact.maxDistance.Override(120f);

            micro = p.Add<MicroShadowing>(true);
            micro.enable.Override(true);
            micro.opacity.Override(0.8f);

            shadows = p.Add<HDShadowSettings>(true);
            shadows.maxShadowDistance.Override(280f);
            shadows.cascadeShadowSplitCount.Override(3);

            clouds = p.Add<VolumetricClouds>(true);
            clouds.enable.Override(false);   // off until ApplyClouds

            indirect = p.Add<IndirectLightingController>(true);

            dof = p.Add<DepthOfField>(true);
            dof.focusMode.Override(DepthOfFieldMode.Off);

            var md = p.Add<MotionBlur>(true);
            md.intensity.Override(0f);

            // Quality is loaded before SetSite so the site's volumetric fog check sees the saved
            // level; the default is 2 when no preference exists.
            ApplyQuality(PlayerPrefs.GetInt("quality", 2));
            SetSite(SiteId.Earth);
        }

        /// <summary>
        /// Static cache: the cubemap is generated once and shared by every instance.
        /// </summary>
        static Cubemap stars;
        // A procedural star cubemap. Uses a float HDR format so stars can be brighter than white
        static Cubemap Stars()
        {
            if (stars != null) return stars;
            var fmt = SystemInfo.SupportsTextureFormat(TextureFormat.RGB9e5Float) ? TextureFormat.RGB9e5Float : TextureFormat.RGBAHalf;
            // 1024 pixels per face, no mipmaps.
            var cm = new Cubemap(1024, fmt, false) { name = "Stars", filterMode = FilterMode.Bilinear };
            stars = cm;
            var faces = new Color[6][];
            var space = new Color(0.0006f, 0.0007f, 0.0012f, 1);
            // Fills all six faces, 1,048,576 pixels each, with a faint blue-black base colour.
            for (int f = 0; f < 6; f++) { faces[f] = new Color[1024 * 1024]; for (int i = 0; i < faces[f].Length; i++) faces[f][i] = space; }
            // The fixed seed gives the same star layout on every run.
            var rng = new System.Random(11);
            for (int n = 0; n < 14000; n++)
            {
                // uniform direction on the sphere
                var theta = (float)rng.NextDouble() * 2 - 1;
                var phi = (float)rng.NextDouble() * Mathf.PI * 2;
                // Uniform y in [-1, 1] with uniform longitude gives equal density per unit area;
                // for example y = 0.6 gives a ring radius of 0.8.
                float sT = Mathf.Sqrt(1 - theta * theta);
                var d = new Vector3(sT * Mathf.Cos(phi), theta, sT * Mathf.Sin(phi));
                int face; float u; float v; float mA;
                float ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y), az = Mathf.Abs(d.z);
                // The dominant axis picks the face and mA projects onto it; d = (0.8, 0.6, 0)
                // lands on face 0 with u = 0, v = -0.6, giving px = 512 and py = (-0.375 + 0.5) ×
                // 1024 = 128.
                if (ax >= ay && ax >= az) { mA = ax; face = d.x > 0 ? 0 : 1; u = d.x > 0 ? -d.z : d.z; v = -d.y; }
                else if (ay >= az) { mA = ay; face = d.y > 0 ? 2 : 3; u = d.x; v = d.y > 0 ? d.z : -d.z; }
                else { mA = az; face = d.z > 0 ? 4 : 5; u = d.z > 0 ? d.x : -d.x; v = -d.y; }
                int S = 1024;
                // Clamping is needed because u/mA = 1 maps exactly to 1024, one past the last
                // pixel.
                int px = Mathf.Clamp((int)((u / mA * 0.5f + 0.5f) * S), 0, S - 1);
                int py = Mathf.Clamp((int)((v / mA * 0.5f + 0.5f) * S), 0, S - 1);
                float hB = (float)rng.NextDouble(); hB *= hB * hB * hB;       // a few bright, mostly dim
                var star = Color.Lerp(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.88f, 0.72f), (float)rng.NextDouble());
                // Brightness is 0.05 plus up to 3.5 from the fourth-power value, so a draw of 0.5
                // gives about 0.27; stars that hit the same pixel add up.
                faces[face][py * S + px] += star * (0.05f + hB * 3.5f);
            }
            for (int f = 0; f < 6; f++) cm.SetPixels(faces[f], (CubemapFace)f);
            // No mip update, and the CPU copy is released, so the pixels cannot be read or changed
            // after this.
            cm.Apply(false, true);
            return cm;
        }

        public void SetSite(SiteId s)
        {
            site = s;
            // Forces the next Tick to snap exposure to the new site's target.
            first = true;
            HDWater.SetVisible(s == SiteId.Earth && !map);

            // The default branch covers every site other than Earth and the Moon.
            switch (s)
            {
                case SiteId.Earth:
                {
                    sky.type.Override(PhysicallyBasedSkyModel.EarthSimple);
                    sky.airDensityR.Override(earthAirR); sky.airDensityG.Override(earthAirG); sky.airDensityB.Override(earthAirB);
                    // Earth uses 1.8 times the captured default aerosol density for a hazier sky.
                    sky.aerosolDensity.Override(earthAerosol * 1.8f);
                    sky.aerosolTint.Override(new Color(0.88f, 0.90f, 0.92f));
                    sky.aerosolMaximumAltitude.Override(earthAerosolAlt);
                    sky.aerosolAnisotropy.Override(0.7f);
                    sky.ozoneDensityDimmer.Override(earthOzone);
                    sky.spaceEmissionMultiplier.Override(1.0f);
                    sky.groundTint.Override(new Color(0.45f, 0.42f, 0.36f));
                    fog.albedo.Override(new Color(0.90f, 0.94f, 1f));
                    baseFilter = new Color(1.00f, 0.99f, 0.97f);
                    baseSat = 6f;
                    wb.temperature.Override(4f);
                    break;
                }
                case SiteId.Moon:
                    // Air, aerosol and ozone are zeroed, leaving only the star emission; fog
                    // albedo is left alone because fog is disabled on the Moon below.
                    sky.type.Override(PhysicallyBasedSkyModel.Custom);
                    sky.airDensityR.Override(0); sky.airDensityG.Override(0); sky.airDensityB.Override(0);
                    sky.aerosolDensity.Override(0);
                    sky.ozoneDensityDimmer.Override(0f);
                    sky.spaceEmissionMultiplier.Override(1.4f);
                    sky.groundTint.Override(new Color(0.30f, 0.30f, 0.31f));
                    baseFilter = new Color(0.97f, 0.98f, 1.02f);
                    baseSat = -20f;
                    wb.temperature.Override(-3f);
                    break;
                default: // Mars: thin air and salmon dust that clings to low ground
                    sky.type.Override(PhysicallyBasedSkyModel.Custom);
                    sky.airMaximumAltitude.Override(60000);
                    sky.airTint.Override(Color.white);
                    sky.airDensityR.Override(earthAirR * 0.12f); sky.airDensityG.Override(earthAirG * 0.12f); sky.airDensityB.Override(earthAirB * 0.12f);
                    sky.aerosolDensity.Override(0.16f);
                    sky.aerosolTint.Override(new Color(0.86f, 0.58f, 0.38f));
                    sky.aerosolMaximumAltitude.Override(11000);
                    sky.aerosolAnisotropy.Override(0.78f);
                    sky.ozoneDensityDimmer.Override(0f);
                    sky.spaceEmissionMultiplier.Override(1f);
                    sky.groundTint.Override(new Color(0.50f, 0.30f, 0.20f));
                    fog.albedo.Override(new Color(1f, 0.82f, 0.66f));
                    baseFilter = new Color(1.02f, 0.96f, 0.90f);
                    baseSat = 4f;
                    wb.temperature.Override(6f);
                    break;
            }

            fog.enabled.Override(s != SiteId.Moon && !map);
            fog.enableVolumetricFog.Override(quality >= 2 && s != SiteId.Moon);
            // Forcing with storm 0 writes the Sparse preset right away; the stored storm amount is
            // not reset here.
            ApplyClouds(0, true);
        }

        // Open map = clean, readable aerial picture: water, fog and clouds off, ambient light dimmed
        public void SetMap(bool open)
        {
            // Uses the new open value directly, because map is only assigned on the next line.
            HDWater.SetVisible(site == SiteId.Earth && !open);
            map = open;
            fog.enabled.Override(site != SiteId.Moon && !open);
            // Map view cuts indirect diffuse light to 6 percent; closing it restores 1.
            indirect.indirectDiffuseLightingMultiplier.Override(open ? 0.06f : 1f);
            // Closing the map goes through ApplyClouds with force, so the clouds come back only
            // where site and quality allow them.
            if (open) clouds.enable.Override(false); else ApplyClouds(stormAmt, true);
            dof.focusMode.Override(DepthOfFieldMode.Off);
        }

        /// <summary>
        /// Only stores the values; nothing visible changes until the next Tick, where an amount of
        /// 1 blends the tint into the colour filter at half strength.
        /// </summary>
        public void SetStorm(float amt, Color tint)
        {
            stormAmt = amt;
            stormTint = tint;
        }

        /// <summary>
        /// Keeps the larger value, so a weak pulse never cuts short a stronger one; at a decay of
        /// 1.5 per second a pulse of 1 fades out in about 0.67 s.
        /// </summary>
        public void Pulse(float amt)
        {
            pulse = Mathf.Max(pulse, amt);
        }

        /// <summary>
        /// Level 0 turns most effects off, level 1 enables SSAO, SSR, contact and micro shadows,
        /// and 2 or more adds grain, chroma, volumetric fog, depth of field and clouds.
        /// </summary>
        public void ApplyQuality(int q)
        {
            quality = q;
            ssao.active = q >= 1;
            ssao.quality.Override(q >= 2 ? 2 : 0);
            ssr.active = q >= 1;
            ssr.enabled.Override(q >= 1);
            ssr.quality.Override(q >= 2 ? 1 : 0);
            contact.enable.Override(q >= 1);
            micro.active = q >= 1;
            grain.active = q >= 2;
            chroma.active = q >= 2;
            // Shadows reach 160 m with 2 cascades at level 0, 220 m with 3 at level 1, and 280 m
            // with 4 at any other level.
            shadows.maxShadowDistance.Override(q == 1 ? 220f : q == 0 ? 160f : 280f);
            shadows.cascadeShadowSplitCount.Override(q == 1 ? 3 : q == 0 ? 2 : 4);

            fog.enableVolumetricFog.Override(q >= 2 && site != SiteId.Moon);
            dof.active = q >= 2;
            HDRender.SetupMainCamera(cam, q);
            HDWater.ApplyQuality(q);
            ApplyClouds(stormAmt, true);
        }

        /// <summary>
        /// Clouds appear only on Earth, at quality 2 or more, with the map closed; otherwise they
        /// are disabled and no preset is chosen.
        /// </summary>
        void ApplyClouds(float storm, bool force)
        {
            bool want = site == SiteId.Earth && quality >= 2 && !map;
            clouds.enable.Override(want);
            if (!want) return;

            // Presets are a discrete switch and only change when the storm crosses a band
            var pr = storm > 0.7f ? VolumetricClouds.CloudPresets.Stormy
                   : storm > 0.3f ? VolumetricClouds.CloudPresets.Overcast
                   : VolumetricClouds.CloudPresets.Sparse;
            // Without force, the preset is written only when the band changes; storm 0.5 gives
            // Overcast and 0.8 gives Stormy.
            if (pr != cloudNow || force)
            {
                clouds.cloudPreset = pr;
                cloudNow = pr;
            }
        }

        // Called once per frame with what is known about the current body
        public void Tick(float elev, float day, float stormFog, float groundY)
        {
            // Unscaled time keeps easing and decay running while the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // At 60 fps k is about 0.025 per frame, closing roughly 63 percent of the exposure gap
            // in 0.67 s.
            float k = first ? 1f : 1f - Mathf.Exp(-dt * 1.5f);   // exposure eased, snapped on the first frame
            first = false;

            float dayN = site == SiteId.Earth ? 0.35f : site == SiteId.Moon ? -0.55f : -0.75f;
            float nightN = site == SiteId.Moon ? -2.0f : -2.5f;
            // On Earth, full day with no storm fog targets 0.35 and night targets -2.5; full storm
            // fog subtracts 0.9. The open map holds a fixed 0.2.
            float target = map ? 0.2f : Mathf.Lerp(nightN, dayN, day) - stormFog * 0.9f;
            ev = Mathf.Lerp(ev, target, k);
            exposure.fixedExposure.value = ev;

            // Zero at elevation 6 or above, 1 at -4 or below; at elevation 1 it is 0.5, giving 0.3
            // star emission off the Moon and 0.875 on it.
            float nightAmt = 1f - Mathf.Clamp01((elev + 4f) / 10f);
            // Stars fade in as the sun drops below the horizon
            sky.spaceEmissionMultiplier.value = site == SiteId.Moon
                ? Mathf.Lerp(0.35f, 1.4f, nightAmt) : 1.2f * nightAmt * nightAmt;

            // Height fog hugs the ground; storms shorten the mean free path and tint the haze
            fog.baseHeight.Override(groundY - 4f);
            fog.maximumHeight.Override(groundY + (site == SiteId.Mars ? 120f : site == SiteId.Earth ? 170f : 110f));
            // On Earth the path falls from 1500 to 75 as storm fog rises; at 0.5 the curved factor
            // is about 0.66, so the path is about 560.
            fog.meanFreePath.Override(Mathf.Lerp(site == SiteId.Earth ? 1500 : 1700, site == SiteId.Earth ? 75 : 60, Mathf.Pow(Mathf.Clamp01(stormFog), 0.6f)));
            var hazeTint = site == SiteId.Mars ? new Color(1.25f, 0.8f, 0.55f) : new Color(0.72f, 0.76f, 0.82f);
            fog.tint.Override(Color.Lerp(Color.white, hazeTint, stormFog));

            // Cloud presets here follow the stormFog argument, not the stored storm amount, and
            // are not forced.
            ApplyClouds(stormFog, false);

            pulse = Mathf.MoveTowards(pulse, 0f, dt * 1.5f); // slow decay
            // With full storm and a full pulse the vignette reaches 0.22 + 0.18 + 0.25 = 0.65.
            vig.intensity.value = 0.22f + stormAmt * 0.18f + pulse * 0.25f; // pulse darkens the corners
            vig.color.value = Color.Lerp(Color.black, new Color(0.6f, 0, 0), pulse); // Just a deep red tint


            float tintAmt = stormAmt * 0.5f;
            color.colorFilter.value = Color.Lerp(baseFilter, stormTint, tintAmt);
            // Saturation eases toward the site base minus 20 per unit of storm; on Earth a full
            // storm targets -14.
            color.saturation.value = Mathf.Lerp(color.saturation.value, baseSat - stormAmt * 20f, dt * 2f);
            chroma.intensity.value = 0.03f + pulse * 0.6f;

            // Outside cinematic mode the far field blurs beyond the rig's focus point
            var rigFoc = cam != null ? cam.GetComponentInParent<CameraRig>() : null;
            // Depth of field stays off at low quality, in map view, without a rig, or in cinematic
            // mode.
            if (!dof.active || map || rigFoc == null || rigFoc.cinematic)
            {
                dof.focusMode.Override(DepthOfFieldMode.Off);
            }
            else
            {
                float focusD = Vector3.Distance(cam.transform.position, rigFoc.Focus);
                dof.focusMode.Override(DepthOfFieldMode.Manual);
                dof.nearFocusStart.Override(0f); dof.nearFocusEnd.Override(0f);
                // Near blur is zeroed; with focus 10 m away, the far field starts blurring at 17 m
                // and is fully blurred at 60 m.
                dof.farFocusStart.Override(focusD * 1.7f); dof.farFocusEnd.Override(focusD * 6f);
            }
        }
    }
}
