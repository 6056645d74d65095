// Stands in for the Unity engine: uGUI graphics (Graphic, Image, RawImage, Text), mesh effects and RectMask2D.
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the state of uGUI graphics (colours, sprites, fill settings, text settings and
    /// mesh-effect parameters) without building or drawing any mesh. Text estimates its preferred
    /// size from its visible characters after stripping rich-text tags. VertexHelper keeps plain
    /// vertex and index lists.
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    /// <summary>One vertex of a UI mesh; nothing is drawn, so it only carries data.</summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { normal = new Vector3(0, 0, -1), tangent = new Vector4(1, 0, 0, -1), color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.UI
{
    /// <summary>Base of everything drawn on a canvas. Only its state matters here; the pointer walk reads it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Color col = Color.white;

        public virtual Color color { get { return col; } set { col = value; } }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        /// <summary>The nearest enabled canvas up the hierarchy.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
        public int depth { get; internal set; } = -1;
        /// <summary>
        /// Graphic and Image give null here, unlike Unity, where they give the sprite's texture or
        /// a white default texture.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// This stays empty for every class below, Image included, unlike Unity, where Image
        /// resizes its rect to the sprite's pixel size.
        /// </summary>
        public virtual void SetNativeSize() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        float fill = 1;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>Clamped to 0..1 as in Unity.</summary>
        public float fillAmount { get { return fill; } set { fill = Mathf.Clamp01(value); } }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public float alphaHitTestMinimumThreshold { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture { get { return texture; } }
    }

    /// <summary>Legacy text. Nothing is rendered; preferredWidth/Height are estimates from the text.</summary>
    public class Text : MaskableGraphic
    {
        string txt = "";

        public string text { get { return txt; } set { txt = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool alignByGeometry { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>Width of one glyph, as a fraction of the font size.</summary>
        const float Advance = 0.55f;
        /// <summary>Line height, as a multiple of the font size, before lineSpacing.</summary>
        const float LineHeight = 1.15f;

        /// <summary>Widest line on one line each (no wrapping), about 0.55 × fontSize per visible character.</summary>
        public float preferredWidth
        {
            get
            {
                int widest = 0;
                foreach (var line in Visible().Split('\n')) widest = Mathf.Max(widest, line.Length);
                return widest * Advance * fontSize;
            }
        }

        /// <summary>Lines × fontSize × 1.15 × lineSpacing, wrapping words at the rect width when horizontalOverflow is Wrap.</summary>
        public float preferredHeight
        {
            get
            {
                int perLine = int.MaxValue;
                if (horizontalOverflow == HorizontalWrapMode.Wrap && fontSize > 0)
                    perLine = Mathf.Max(1, (int)(rectTransform.rect.width / (Advance * fontSize)));
                int lines = 0;
                foreach (var line in Visible().Split('\n')) lines += WrappedLines(line, perLine);
                return lines * fontSize * LineHeight * lineSpacing;
            }
        }

        public float minWidth { get { return 0; } }
        public float minHeight { get { return 0; } }
        public float flexibleWidth { get { return -1; } }
        public float flexibleHeight { get { return -1; } }

        /// <summary>Greedy word wrap by character count.</summary>
        static int WrappedLines(string line, int perLine)
        {
            if (line.Length <= perLine) return 1;
            int lines = 1, used = 0;
            foreach (var word in line.Split(' '))
            {
                int w = word.Length;
                int need = used == 0 ? w : used + 1 + w;
                if (need <= perLine) { used = need; continue; }
                if (used > 0) lines++;
                // A word longer than a line breaks across lines.
                while (w > perLine) { w -= perLine; lines++; }
                used = w;
            }
            return lines;
        }

        /// <summary>The text as shown: rich-text tags removed when supportRichText is on.</summary>
        internal string Visible()
        {
            if (!supportRichText || txt.IndexOf('<') < 0) return txt;
            var sb = new StringBuilder(txt.Length);
            int i = 0;
            while (i < txt.Length)
            {
                if (txt[i] == '<')
                {
                    int end = txt.IndexOf('>', i);
                    if (end > i && IsTag(txt.Substring(i + 1, end - i - 1))) { i = end + 1; continue; }
                }
                sb.Append(txt[i++]);
            }
            return sb.ToString();
        }

        static bool IsTag(string inner)
        {
            string s = inner.StartsWith("/") ? inner.Substring(1) : inner;
            foreach (var tag in new[] { "b", "i", "size", "color", "material", "quad" })
                if (s == tag || s.StartsWith(tag + "=")) return true;
            return false;
        }
    }

    /// <summary>Clips the raycasts (and, in Unity, the drawing) of its children to its rect.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    /// <summary>Mesh effect base. ModifyMesh is never called here: no meshes are built.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public abstract void ModifyMesh(VertexHelper vh);
        public virtual void ModifyMesh(Mesh mesh) { }
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// This leaves the mesh unchanged, unlike Unity, where Shadow adds a tinted copy of the
        /// vertices offset by effectDistance, and Outline adds four such copies.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public class PositionAsUV1 : BaseMeshEffect
    {
        public override void ModifyMesh(VertexHelper vh) { }
    }

    /// <summary>Vertex and index lists, kept so effects written against it work if someone calls them.</summary>
    public class VertexHelper : System.IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount { get { return verts.Count; } }
        public int currentIndexCount { get { return indices.Count; } }

        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) { verts.Add(v); }
        public void AddTriangle(int i0, int i1, int i2) { indices.Add(i0); indices.Add(i1); indices.Add(i2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { verts[i] = vertex; }

        /// <summary>One vertex per triangle corner.</summary>
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in indices) stream.Add(verts[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            foreach (var v in stream) { indices.Add(verts.Count); verts.Add(v); }
        }

        public void Dispose() { Clear(); }
    }
}
