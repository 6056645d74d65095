// Stands in for the Unity engine: Time, Application, Debug and the script attributes.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Frames step 1/60 s of unscaled time; deltaTime is that times timeScale.</summary>
    public static class Time
    {
        internal const float Step = 1f / 60f;
        static double s_Time, s_Unscaled;
        static float s_Scale = 1f;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        /// <summary>
        /// This follows the simulated unscaled clock, which moves exactly 1/60 s per frame, whereas
        /// Unity's realtimeSinceStartup reads the wall clock regardless of how frames are stepped.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static int frameCount { get; private set; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float timeScale
        {
            get { return s_Scale; }
            set { s_Scale = Math.Max(0f, value); }
        }

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            // deltaTime here is always the fixed step times timeScale (the maximumDeltaTime clamp
            // only matters if it is set below 1/60), unlike Unity, which measures the real frame
            // time and clamps that.
            deltaTime = Math.Min(Step, maximumDeltaTime) * s_Scale;
            s_Time += deltaTime;
            s_Unscaled += Step;
        }
    }

    public static class Application
    {
        internal static bool quitRequested;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>UNITY_PERSISTENT_DATA_PATH when set, else where the Linux player keeps its data.</summary>
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "WelraTo");
            }
        }

        /// <summary>Ends the player loop after the current frame.</summary>
        public static void Quit() { quitRequested = true; }
    }

    /// <summary>Prints to standard output; warnings and errors carry a prefix.</summary>
    public static class Debug
    {
        static string Text(object m) => m == null ? "Null" : m.ToString();

        public static void Log(object message) => Console.WriteLine(Text(message));
        /// <summary>
        /// The context object is ignored in all these overloads, while Unity uses it to link the
        /// log entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + Text(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + Text(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => LogError(exception);
        public static void LogException(Exception exception, Object context) => LogError(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    // Unity's numeric values.
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; private set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
