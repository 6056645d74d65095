// Stands in for the Unity engine: Resources. No assets ship, so loads find nothing; only the built-in font and sphere exist.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        /// <summary>Nothing under Resources/: the game falls back to its procedural assets.</summary>
        public static Object Load(string path) => null;
        public static T Load<T>(string path) where T : Object => null;

        /// <summary>An empty array, never null: callers take its Length and iterate it.</summary>
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        /// <summary>
        /// Fonts come back as a holder named after the request; "New-Sphere.fbx" as the primitive
        /// sphere mesh. One object per name, as Unity hands out the same asset each time.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).Name + "/" + path;
            if (builtin.TryGetValue(key, out var o) && o != null) return o as T;
            if (typeof(T) == typeof(Font)) o = new Font(path);
            else if (typeof(T) == typeof(Mesh) && path == "New-Sphere.fbx") o = PrimitiveMeshes.Sphere();
            else return null;
            builtin[key] = o;
            return (T)o;
        }
    }
}
