// Stands in for the Unity engine: UnityEngine.Rendering.HighDefinition (the HDRP types the game names; all inert, never active on the built-in pipeline).
using System;

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static = 0, Dynamic = 1 }
    public enum PhysicallyBasedSkyModel { EarthSimple = 0, EarthAdvanced = 1, Custom = 2 }
    public enum FogColorMode { ConstantColor = 0, SkyColor = 1 }
    public enum ExposureMode { Fixed = 0, Automatic = 1, UsePhysicalCamera = 3, CurveMapping = 4 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2, Custom = 3, External = 4 }
    public enum FilmGrainLookup { Thin1 = 0, Thin2 = 1, Custom = 10 }
    public enum DepthOfFieldMode { Off = 0, UsePhysicalCamera = 1, Manual = 2 }
    public enum DecalScaleMode { ScaleInvariant = 0, InheritFromHierarchy = 1 }
    public enum WaterSurfaceType { OceanSeaLake = 0, River = 1, Pool = 2 }
    public enum WaterGeometryType { Quad = 0, InstancedQuads = 1, Custom = 2 }

    [Flags]
    public enum RenderingLayerMask { Nothing = 0, RenderingLayer1 = 1, RenderingLayer2 = 2 }

    /// <summary>
    /// These indices are this stub's own and differ from HDRP's, so bits set through them do not
    /// line up with HDRP frame settings.
    /// </summary>
    public enum FrameSettingsField { AtmosphericScattering = 0, Volumetrics = 1, VolumetricClouds = 2, SSR = 3, MotionVectors = 4, ObjectMotionVectors = 5, Postprocess = 6 }

    // ---------------------------------------------------------------- pipeline asset and frame settings

    public struct RenderPipelineSettings
    {
        public bool supportWater;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings { get; set; }
    }

    /// <summary>128 flags, indexed by a FrameSettingsField.</summary>
    public struct BitArray128
    {
        ulong lo, hi;

        public bool this[uint index]
        {
            get => index < 64 ? (lo & (1UL << (int)index)) != 0 : (hi & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) lo = value ? lo | (1UL << (int)index) : lo & ~(1UL << (int)index);
                else hi = value ? hi | (1UL << (int)(index - 64)) : hi & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        BitArray128 bits;

        public void SetEnabled(FrameSettingsField field, bool value) => bits[(uint)field] = value;
    }

    // ---------------------------------------------------------------- components

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, TemporalAntialiasing = 2, SubpixelMorphologicalAntiAliasing = 3 }
        public enum TAAQualityLevel { Low = 0, Medium = 1, High = 2 }
        public enum SMAAQualityLevel { Low = 0, Medium = 1, High = 2 }
        public enum ClearColorMode { Sky = 0, Color = 1, None = 2 }

        public AntialiasingMode antialiasing;
        public TAAQualityLevel TAAQuality = TAAQualityLevel.Medium;
        public SMAAQualityLevel SMAAQuality = SMAAQualityLevel.High;
        public bool dithering;
        public bool stopNaNs;
        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        int shadowResolutionLevel;
        bool shadowResolutionOverride;

        public bool interactsWithSky { get; set; } = true;
        public float angularDiameter { get; set; }

        /// <summary>
        /// The body is empty, so the light data keeps its field initializers; HDRP's version sets
        /// defaults that depend on the attached light's type.
        /// </summary>
        public static void InitDefaultHDAdditionalLightData(HDAdditionalLightData lightData) { }
        public void SetShadowResolutionOverride(bool useOverride) => shadowResolutionOverride = useOverride;
        public void SetShadowResolutionLevel(int level) => shadowResolutionLevel = level;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; }
        public DecalScaleMode scaleMode { get; set; }
        public float fadeFactor { get; set; } = 1f;
        public float drawDistance { get; set; } = 1000f;
        public float fadeScale { get; set; } = 0.9f;
        public float startAngleFade { get; set; } = 180f;
        public float endAngleFade { get; set; } = 180f;
        public RenderingLayerMask decalLayerMask { get; set; } = RenderingLayerMask.RenderingLayer1;
    }

    public class WaterSurface : MonoBehaviour
    {
        public enum FadeMode { None = 0, Automatic = 1, Custom = 2 }

        public WaterSurfaceType surfaceType;
        public WaterGeometryType geometryType;
        public float repetitionSize;
        public float largeOrientationValue, largeWindSpeed, largeChaos;
        public float largeBand0Multiplier, largeBand0FadeStart, largeBand0FadeDistance;
        public FadeMode largeBand0FadeMode;
        public float largeBand1Multiplier, largeBand1FadeStart, largeBand1FadeDistance;
        public FadeMode largeBand1FadeMode;
        public bool ripples;
        public float ripplesWindSpeed, ripplesChaos, ripplesFadeStart, ripplesFadeDistance;
        public FadeMode ripplesFadeMode;
        public Color refractionColor, scatteringColor;
        public float maxRefractionDistance, absorptionDistance;
        public float ambientScattering, heightScattering, displacementScattering, directLightTipScattering, directLightBodyScattering;
        public float startSmoothness, endSmoothness, smoothnessFadeStart, smoothnessFadeDistance;
        public bool caustics, underWater, scriptInteractions, tessellation;
        public float maxTessellationFactor, tessellationFactorFadeStart, tessellationFactorFadeRange;
    }

    /// <summary>HDRP material helpers: they write the properties they are named after.</summary>
    public static class HDMaterial
    {
        /// <summary>
        /// The body is empty, so no shader keywords or passes change; HDRP's version rebuilds the
        /// material's keywords and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
        public static void SetAlphaClipping(Material material, bool value) => material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        /// <summary>
        /// Only _EmissiveColor is written here, while HDRP's version also takes the material's
        /// separate emissive intensity setting into account.
        /// </summary>
        public static void SetEmissiveColor(Material material, Color value) => material.SetColor("_EmissiveColor", value);
    }

    // ---------------------------------------------------------------- volume components

    public sealed class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public IntParameter cloudType = new IntParameter(0);
        public EnumParameter<SkyAmbientMode> skyAmbientMode = new EnumParameter<SkyAmbientMode>(SkyAmbientMode.Static);
    }

    public sealed class PhysicallyBasedSky : VolumeComponent
    {
        public EnumParameter<PhysicallyBasedSkyModel> type = new EnumParameter<PhysicallyBasedSkyModel>(PhysicallyBasedSkyModel.EarthAdvanced);
        public BoolParameter atmosphericScattering = new BoolParameter(true);
        public FloatParameter airDensityR = new FloatParameter(0f), airDensityG = new FloatParameter(0f), airDensityB = new FloatParameter(0f);
        public FloatParameter airMaximumAltitude = new FloatParameter(0f);
        public ColorParameter airTint = new ColorParameter(Color.white);
        public FloatParameter aerosolDensity = new FloatParameter(0f), aerosolMaximumAltitude = new FloatParameter(0f), aerosolAnisotropy = new FloatParameter(0f);
        public ColorParameter aerosolTint = new ColorParameter(Color.white);
        public FloatParameter ozoneDensityDimmer = new FloatParameter(0f);
        public TextureParameter spaceEmissionTexture = new TextureParameter(null);
        public FloatParameter spaceEmissionMultiplier = new FloatParameter(1f);
        public ColorParameter groundTint = new ColorParameter(Color.white);
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public EnumParameter<FogColorMode> colorMode = new EnumParameter<FogColorMode>(FogColorMode.SkyColor);
        public ColorParameter tint = new ColorParameter(Color.white);
        public ColorParameter albedo = new ColorParameter(Color.white);
        public FloatParameter maxFogDistance = new FloatParameter(0f), meanFreePath = new FloatParameter(0f);
        public FloatParameter baseHeight = new FloatParameter(0f), maximumHeight = new FloatParameter(0f);
        public FloatParameter anisotropy = new FloatParameter(0f), depthExtent = new FloatParameter(0f);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
    }

    public sealed class Exposure : VolumeComponent
    {
        public EnumParameter<ExposureMode> mode = new EnumParameter<ExposureMode>(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public EnumParameter<TonemappingMode> mode = new EnumParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class Bloom : VolumeComponent
    {
        /// <summary>
        /// Scatter starts at 0 here, while HDRP's Bloom defaults it to 0.7.
        /// </summary>
        public FloatParameter threshold = new FloatParameter(0f), intensity = new FloatParameter(0f), scatter = new FloatParameter(0f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        /// <summary>
        /// Smoothness starts at 0 here, while HDRP's Vignette defaults it to 0.2.
        /// </summary>
        public FloatParameter intensity = new FloatParameter(0f), smoothness = new FloatParameter(0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f), contrast = new FloatParameter(0f), saturation = new FloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public FloatParameter temperature = new FloatParameter(0f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public EnumParameter<FilmGrainLookup> type = new EnumParameter<FilmGrainLookup>(FilmGrainLookup.Thin1);
        public FloatParameter intensity = new FloatParameter(0f);
    }

    public sealed class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public IntParameter quality = new IntParameter(0);
        public FloatParameter intensity = new FloatParameter(0f), radius = new FloatParameter(0f), directLightingStrength = new FloatParameter(0f);
    }

    public sealed class ScreenSpaceReflection : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public IntParameter quality = new IntParameter(0);
    }

    public sealed class ContactShadows : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        /// <summary>
        /// Length and opacity start at 0 here, while HDRP defaults them to 0.15 and 1.
        /// </summary>
        public FloatParameter length = new FloatParameter(0f), opacity = new FloatParameter(0f), maxDistance = new FloatParameter(0f);
    }

    public sealed class MicroShadowing : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        /// <summary>
        /// Opacity starts at 0 here, while HDRP's MicroShadowing defaults it to 1.
        /// </summary>
        public FloatParameter opacity = new FloatParameter(0f);
    }

    public sealed class HDShadowSettings : VolumeComponent
    {
        /// <summary>
        /// Both parameters start at 0 here, while HDRP defaults to a maximum shadow distance of 500
        /// and 4 cascades.
        /// </summary>
        public FloatParameter maxShadowDistance = new FloatParameter(0f);
        public IntParameter cascadeShadowSplitCount = new IntParameter(0);
    }

    public sealed class VolumetricClouds : VolumeComponent
    {
        public enum CloudPresets { Sparse = 0, Cloudy = 1, Overcast = 2, Stormy = 3, Custom = 4 }

        public BoolParameter enable = new BoolParameter(false);
        /// <summary>
        /// A plain property here, so setting a preset changes no other cloud parameter; in HDRP the
        /// setter applies the preset's values to the cloud settings.
        /// </summary>
        public CloudPresets cloudPreset { get; set; } = CloudPresets.Cloudy;
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public FloatParameter indirectDiffuseLightingMultiplier = new FloatParameter(1f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public EnumParameter<DepthOfFieldMode> focusMode = new EnumParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
        public FloatParameter nearFocusStart = new FloatParameter(0f), nearFocusEnd = new FloatParameter(0f);
        public FloatParameter farFocusStart = new FloatParameter(0f), farFocusEnd = new FloatParameter(0f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f);
    }

    public sealed class WaterRendering : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public FloatParameter triangleSize = new FloatParameter(0f), ambientProbeDimmer = new FloatParameter(0f);
    }
}
