using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    // Loads the variant materials and effect shaders from Resources before the first scene loads
    // and holds references to them for the session. Report lists which pipeline and effect shaders
    // were found and whether they are supported.
    internal static class ShaderPreload
    {
        /// <summary>
        /// Holding references keeps these assets from being freed by unused-asset unloads.
        /// </summary>
        static Object[] keep;

        /// <summary>
        /// Runs before the first scene's objects awake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Load()
        {
            var mats = Resources.LoadAll<Material>("ShaderKeep");
            var shaders = Resources.LoadAll<Shader>("Shaders");
            // Materials fill the start of the array and shaders follow them.
            keep = new Object[mats.Length + shaders.Length];
            mats.CopyTo(keep, 0);
            shaders.CopyTo(keep, mats.Length);
            // Logged in player builds only.
            if (!Application.isEditor)
                Debug.Log("[WelraTo] preloaded " + mats.Length + " variant materials, "
                    + shaders.Length + " effect shaders; " + Report());
        }

        public static string Report()
        {
            var sb = new StringBuilder();
            string[] names = { "HDRP/Lit", "HDRP/Unlit", "HDRP/Decal", "HDRP/TerrainLit",
                "WelraTo/TerrainLitAntiTile", "WelraTo/FxAdd", "WelraTo/FxAlpha", "WelraTo/FxMul" };
            foreach (var n in names)
            {
                var sh = Shader.Find(n);
                // "missing" when Shader.Find returns null, "unsupported" when the shader is found
                // but cannot run on this device.
                sb.Append(n).Append(sh == null ? "=missing " : (sh.isSupported ? "=ok " : "=unsupported "));
            }
            return sb.ToString();
        }
    }
}
