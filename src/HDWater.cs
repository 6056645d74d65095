/*
 * Builds HDRP water for a site and keeps one live set of water objects in static fields. Each
 * Build destroys the previous root and runtime profile, then creates a root under the site with a
 * global Volume carrying a WaterRendering override, an ocean surface and a pool surface.
 * ApplyQuality and SetVisible act on the latest build and do nothing before one exists. Build
 * returns false and changes nothing when HDRP is not the current pipeline or its water support is
 * off.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace WelraTo
{
    // HDRP water for the site: a gulf ocean surface and a lagoon pool surface under a global water rendering volume.
    public static class HDWater
    {
        static GameObject root;
        static WaterSurface gulf, lagoon;
        static WaterRendering rendering;
        static VolumeProfile profile;

        /// <summary>
        /// False when the current pipeline asset is not HDRP, or water is off for the current
        /// platform.
        /// </summary>
        public static bool Supported =>
            GraphicsSettings.currentRenderPipeline is HDRenderPipelineAsset asset &&
            asset.currentPlatformRenderPipelineSettings.supportWater;

        public static bool Build(Site s, float gulfLevel, float lagoonLevel)
        {
            if (!Supported) return false;
            // Object.Destroy is deferred to the end of the frame, so the old root briefly coexists
            // with the new one.
            if (root != null) Object.Destroy(root);
            // The runtime profile and its WaterRendering are not part of the root, so the previous
            // build's pair is released here, even when its site has already been destroyed.
            if (profile != null) { Object.Destroy(rendering); Object.Destroy(profile); }
            root = new GameObject("~HDWater");
            root.transform.SetParent(s.transform, false);

            var rend = new GameObject("WaterRendering");
            rend.transform.SetParent(root.transform, false);
            var vol = rend.AddComponent<Volume>();
            vol.isGlobal = true;
            // Priority 11 decides which global volume wins where several override water rendering.
            vol.priority = 11;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.sharedProfile = profile;
            // Passing true marks every parameter of the new override as overridden.
            rendering = profile.Add<WaterRendering>(true);
            rendering.enable.Override(true);
            rendering.triangleSize.Override(30f);
            rendering.ambientProbeDimmer.Override(1f);

            var g = new GameObject("Gulf");
            g.transform.SetParent(root.transform, false);
            // Position and scale are local to the site transform, since the root is parented to it
            // without keeping world position.
            g.transform.localPosition = new Vector3(0, gulfLevel, 3058f);
            g.transform.localScale = new Vector3(12000f, 1, 6000f);
            gulf = g.AddComponent<WaterSurface>();
            gulf.surfaceType = WaterSurfaceType.OceanSeaLake;
            gulf.geometryType = WaterGeometryType.InstancedQuads;
            // Wave pattern tiles every 320 m, and the band and ripple fade settings below cut
            // detail with distance.
            gulf.repetitionSize = 320;
            gulf.largeOrientationValue = 262;
            gulf.largeWindSpeed = 22;
            gulf.largeChaos = 0.72f;
            gulf.largeBand0Multiplier = 0.55f;
            gulf.largeBand0FadeMode = WaterSurface.FadeMode.Custom;
            gulf.largeBand0FadeStart = 1200; gulf.largeBand0FadeDistance = 2500;
            gulf.largeBand1Multiplier = 0.85f;
            gulf.largeBand1FadeMode = WaterSurface.FadeMode.Custom;
            gulf.largeBand1FadeStart = 250; gulf.largeBand1FadeDistance = 700;
            gulf.ripples = true;
            gulf.ripplesWindSpeed = 9;
            gulf.ripplesChaos = 0.85f;
            gulf.ripplesFadeMode = WaterSurface.FadeMode.Custom;
            gulf.ripplesFadeStart = 60; gulf.ripplesFadeDistance = 220;
            gulf.refractionColor = new Color(0.64f, 0.8f, 0.76f);
            gulf.maxRefractionDistance = 0.9f;
            gulf.absorptionDistance = 6;
            gulf.scatteringColor = new Color(0.4f, 0.62f, 0.6f);
            gulf.ambientScattering = 1;
            gulf.heightScattering = 0.6f;
            gulf.displacementScattering = 0.5f;
            gulf.directLightTipScattering = 0.9f;
            gulf.directLightBodyScattering = 0.7f;
            gulf.startSmoothness = 0.94f;
            gulf.endSmoothness = 0.82f;
            gulf.smoothnessFadeStart = 120; gulf.smoothnessFadeDistance = 900;
            gulf.caustics = false;
            gulf.underWater = false;
            gulf.scriptInteractions = false;
            gulf.tessellation = true;
            gulf.maxTessellationFactor = 3;
            gulf.tessellationFactorFadeStart = 120;
            gulf.tessellationFactorFadeRange = 900;

            var l = new GameObject("Lagoons");
            l.transform.SetParent(root.transform, false);
            l.transform.localPosition = new Vector3(0, lagoonLevel, -246f);
            l.transform.localScale = new Vector3(1100f, 1, 608f);
            lagoon = l.AddComponent<WaterSurface>();
            lagoon.surfaceType = WaterSurfaceType.Pool;
            lagoon.geometryType = WaterGeometryType.Quad;
            lagoon.ripples = true;
            lagoon.ripplesWindSpeed = 3.5f;
            lagoon.ripplesChaos = 0.7f;
            lagoon.ripplesFadeMode = WaterSurface.FadeMode.Custom;
            lagoon.ripplesFadeStart = 80; lagoon.ripplesFadeDistance = 250;
            lagoon.refractionColor = new Color(0.72f, 0.8f, 0.7f);
            lagoon.maxRefractionDistance = 0.8f;
            lagoon.absorptionDistance = 3;
            lagoon.scatteringColor = new Color(0.36f, 0.5f, 0.42f);
            lagoon.ambientScattering = 0.9f;
            lagoon.heightScattering = 0.5f;
            lagoon.directLightBodyScattering = 0.6f;
            lagoon.startSmoothness = 0.96f;
            lagoon.endSmoothness = 0.9f;
            lagoon.caustics = false;
            lagoon.underWater = false;
            lagoon.tessellation = false;

            // Applies the saved quality (default 2) so a fresh build matches the current setting.
            ApplyQuality(PlayerPrefs.GetInt("quality", 2));
            // Shown when there is no GameManager or the view is Earth; otherwise built hidden.
            SetVisible(GameManager.I == null || GameManager.I.View == SiteId.Earth);
            return true;
        }

        /// <summary>
        /// Quality 2 or more keeps tessellation and triangle size 30. Quality 1 drops tessellation
        /// and uses 40. Anything lower also shortens the ripple fade to 120 and uses 60.
        /// </summary>
        public static void ApplyQuality(int q)
        {
            if (gulf == null) return;
            gulf.tessellation = q >= 2;
            gulf.ripplesFadeDistance = q >= 1 ? 220 : 120;
            if (rendering != null) rendering.triangleSize.Override(q >= 2 ? 30f : q == 1 ? 40f : 60f);
        }

        /// <summary>
        /// True only when a built root exists and is itself active.
        /// </summary>
        public static bool Active => root != null && root.activeSelf;
        public static void SetVisible(bool on)
        {
            // Calls SetActive only when the state actually changes.
            if (root != null && root.activeSelf != on) root.SetActive(on);
        }
    }
}
