// Stands in for the Unity engine: textures, render textures, cubemaps, sprites and fonts (data holders; nothing is drawn).
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RGB9e5Float = 22 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Keeps its pixels (allocated on the first write) so reads return what was written.</summary>
    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            isDataSRGB = !linear;
        }

        public bool isDataSRGB { get; private set; }

        Color[] Store() => pixels ??= new Color[width * height];

        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Store()[y * width + x] = c;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, Store(), Math.Min(colors.Length, width * height));

        public void SetPixels32(Color32[] colors)
        {
            var p = Store();
            int n = Math.Min(colors.Length, p.Length);
            for (int i = 0; i < n; i++) p[i] = colors[i];
        }

        public Color[] GetPixels() => pixels != null ? (Color[])pixels.Clone() : new Color[width * height];

        /// <summary>There is no GPU image to copy, so the area stays as it was.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = width;
            height = width;
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            var f = faces[(int)face] ??= new Color[width * width];
            Array.Copy(colors, f, Math.Min(colors.Length, f.Length));
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>There is no GPU memory to free.</summary>
        public void Release() { }

        /// <summary>
        /// Always builds a new texture and ignores readWrite, whereas Unity hands back a pooled
        /// texture when a matching one was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, default);
        /// <summary>
        /// Only texture, rect and border are kept. pivot, pixelsPerUnit, extrude and meshType are
        /// dropped, so this Sprite has no pivot or pixelsPerUnit, while Unity's exposes both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, border = border };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
