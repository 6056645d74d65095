// Stands in for the Unity engine: ScriptableObject and UnityEngine.Rendering (built-in pipeline; volumes are inert holders).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Asset base class: made with CreateInstance, never attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>Always the built-in pipeline, so the game's URP and HDRP paths stay off.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    /// <summary>Ambient lighting as L2 spherical harmonics: the coefficients are kept, nothing is lit.</summary>
    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// Unity's struct holds its 27 coefficients as plain float fields, so every copy is
        /// independent. Here they live in a shared array, so copies taken after the first write see
        /// each other's changes. A copy taken before the first write gets an array of its own.
        /// </summary>
        float[] c;

        float[] C => c ??= new float[27];

        /// <summary>
        /// Read-only here, unlike Unity, whose indexer can also be set. Each channel owns a block
        /// of nine coefficients: green coefficient 4, for example, is c[13]. A probe that was never
        /// written reads 0.
        /// </summary>
        public float this[int rgb, int coefficient] => c == null ? 0f : c[rgb * 9 + coefficient];

        /// <summary>A constant term only: the colour adds to the DC coefficient of each channel.</summary>
        public void AddAmbientLight(Color color)
        {
            C[0] += color.r; C[9] += color.g; C[18] += color.b;
        }

        /// <summary>Adds a directional light projected onto the nine L2 basis functions (real SH, standard normalisation).</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            float x = direction.x, y = direction.y, z = direction.z;
            float[] basis =
            {
                0.282095f,
                -0.488603f * y, 0.488603f * z, -0.488603f * x,
                1.092548f * x * y, -1.092548f * y * z, 0.315392f * (3f * z * z - 1f), -1.092548f * x * z, 0.546274f * (x * x - y * y)
            };
            var cc = C;
            for (int i = 0; i < 9; i++)
            {
                cc[i] += color.r * intensity * basis[i];
                cc[9 + i] += color.g * intensity * basis[i];
                cc[18 + i] += color.b * intensity * basis[i];
            }
        }
    }

    // ---------------------------------------------------------------- volumes

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>In Unity reading profile makes an instance of the shared one; here both are the same asset.</summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var e in components)
                if (e.GetType() == typeof(T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>Sets overrideState on every parameter field of the component.</summary>
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public readonly float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public readonly float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class EnumParameter<T> : VolumeParameter<T>
    {
        public EnumParameter(T value, bool overrideState = false) : base(value, overrideState) { }
    }
}
