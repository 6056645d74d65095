// Stands in for the Unity engine: Resources. Only PNG textures ship, copied beside the game; only the built-in font and sphere exist.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        /// <summary>Nothing else under Resources/: the game falls back to its procedural assets.</summary>
        public static Object Load(string path) => null;

        /// <summary>
        /// A texture is found as Resources/path.png beside the game and takes the image's size;
        /// its pixels are not read, since nothing is drawn.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (typeof(T) != typeof(Texture2D) || !File.Exists(file)) return null;
            // The PNG header's IHDR chunk holds width and height, big-endian, at bytes 16 and 20.
            var head = new byte[24];
            using (var f = File.OpenRead(file)) f.ReadExactly(head);
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20))) as T;
        }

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
