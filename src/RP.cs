using UnityEngine;
using Object = UnityEngine.Object;

namespace WelraTo
{
    // Detects the active Scriptable Render Pipeline and converts light intensities so the same
    // visuals read correctly whether the scene is rendered by URP or HDRP. Gameplay code never
    // needs to know which one is running.
    public static class RP
    {
        public enum Kind { BuiltIn, URP, HDRP }

        static int frame = -1;
        static Kind cached;

        public static Kind Active
        {
            get
            {
                // Cached for one frame in play mode; outside play mode the pipeline is queried on
                // every call.
                if (frame == Time.frameCount && Application.isPlaying) return cached;
                frame = Time.frameCount;
                var asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
                if (asset == null) cached = Kind.BuiltIn;
                else cached = asset.GetType().Name.StartsWith("HDRenderPipeline") ? Kind.HDRP : Kind.URP;
                return cached;
            }
        }

        /// <summary>
        /// True only if HDRP is active and HDRender reports it is available.
        /// </summary>
        public static bool HD => Active == Kind.HDRP && HDRender.Available;
        public static bool URP => Active == Kind.URP;

        // Scales a legacy intensity for HDRP: directionals by pi, other lights by their range squared.
        // Outside HDRP the value is returned unchanged.
        public static float Native(Light l, float legacy)
        {
            if (!HD || l == null) return legacy;
            // Example: legacy 1 becomes about 3.14.
            if (l.type == LightType.Directional) return legacy * Mathf.PI;
            // Range is clamped to at least 1. Example: range 10 and legacy 2 give 2 * 100 * 0.0628
            // = 12.56.
            float r = Mathf.Max(1f, l.range);
            return legacy * r * r * 0.0628f;
        }

        public static void SetIntensity(Light l, float legacy)
        {
            if (l != null) l.intensity = Native(l, legacy);
        }

        public static Light Setup(Light l, bool interactsWithSky = false)
        {
            if (l != null && HD) HDRender.SetupLight(l, interactsWithSky);
            return l;
        }
    }
}
