// Stands in for the Unity engine: uGUI auto layout (layout groups, ContentSizeFitter, LayoutElement, RectOffset).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [System.Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Overrides the sizes a layout group or fitter reads for this object (-1 = not set).</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public int layoutPriority { get; set; } = 1;
    }

    /// <summary>
    /// Places its active children. Unity lays out once per frame before drawing; here every live
    /// group and fitter runs at the start of each EventSystem frame and before world corners are
    /// read, so cards are where the pointer finds them.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        static readonly List<LayoutGroup> groups = new List<LayoutGroup>();
        internal static readonly List<ContentSizeFitter> fitters = new List<ContentSizeFitter>();
        static bool running;

        protected LayoutGroup() { groups.Add(this); }

        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>This group's preferred and minimum content size along an axis (0 x, 1 y).</summary>
        internal abstract float PreferredSize(int axis);
        internal virtual float MinSize(int axis) { return PreferredSize(axis); }
        /// <summary>Sets the children's anchors, sizes and positions.</summary>
        internal abstract void Place();

        /// <summary>Fitters deepest first (sizes come from below), then groups outermost first.</summary>
        internal static void RunAll()
        {
            if (running) return;
            running = true;
            try
            {
                groups.RemoveAll(g => g == null);
                fitters.RemoveAll(f => f == null);
                var fs = new List<ContentSizeFitter>();
                foreach (var f in fitters) if (f.isActiveAndEnabled) fs.Add(f);
                fs.Sort((a, b) => Depth(b.transform).CompareTo(Depth(a.transform)));
                foreach (var f in fs) f.Fit();
                var gs = new List<LayoutGroup>();
                foreach (var g in groups) if (g.isActiveAndEnabled) gs.Add(g);
                gs.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
                foreach (var g in gs) g.Place();
            }
            finally { running = false; }
        }

        static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parent) d++; return d; }

        /// <summary>Active children that take part in layout.</summary>
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                var c = transform.GetChild(i) as RectTransform;
                if (c == null || !c.gameObject.activeSelf) continue;
                var le = c.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                list.Add(c);
            }
            return list;
        }

        protected float AlignOn(int axis) { return axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f; }
        protected float PadStart(int axis) { return axis == 0 ? padding.left : padding.top; }
        protected float PadTotal(int axis) { return axis == 0 ? padding.horizontal : padding.vertical; }

        /// <summary>Pins a child to the left (x) or top (y) edge at pos with size; writes only when something differs.</summary>
        protected static void SetChild(RectTransform c, int axis, float pos, float size)
        {
            var amin = c.anchorMin; var amax = c.anchorMax; var sd = c.sizeDelta; var ap = c.anchoredPosition; var pv = c.pivot;
            if (axis == 0)
            {
                float want = pos + size * pv.x;
                if (amin.x == 0 && amax.x == 0 && sd.x == size && ap.x == want) return;
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, pos, size);
            }
            else
            {
                float want = -pos - size * (1 - pv.y);
                if (amin.y == 1 && amax.y == 1 && sd.y == size && ap.y == want) return;
                c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, pos, size);
            }
        }

        /// <summary>Min, preferred and flexible size of a child as a layout input.</summary>
        internal static void Sizes(RectTransform rt, int axis, out float min, out float pref, out float flex)
        {
            min = 0; pref = 0; flex = 0;
            // Only an enabled layout group or Text supplies sizes in this stub, so an Image or any
            // other layout element reports 0 min and preferred size. Unity asks every
            // ILayoutElement on the object, where an Image with a sprite gives the sprite's size,
            // and chooses among them by layoutPriority, which nothing here reads.
            var g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.enabled) { min = g.MinSize(axis); pref = g.PreferredSize(axis); }
            else
            {
                var t = rt.GetComponent<Text>();
                if (t != null && t.enabled) pref = axis == 0 ? t.preferredWidth : t.preferredHeight;
            }
            var le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
            {
                float m = axis == 0 ? le.minWidth : le.minHeight, p = axis == 0 ? le.preferredWidth : le.preferredHeight;
                float f = axis == 0 ? le.flexibleWidth : le.flexibleHeight;
                if (m >= 0) min = m;
                if (p >= 0) pref = p;
                if (f >= 0) flex = f;
            }
            pref = Mathf.Max(min, pref);
        }
    }

    /// <summary>Cells of one size in rows (startAxis Horizontal) or columns, from the start corner.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        public Corner startCorner { get; set; } = Corner.UpperLeft;
        public Axis startAxis { get; set; } = Axis.Horizontal;
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; } = Vector2.zero;
        public Constraint constraint { get; set; } = Constraint.Flexible;
        public int constraintCount { get; set; } = 2;

        void Grid(int n, out int cols, out int rows)
        {
            int k = Mathf.Max(1, constraintCount);
            if (constraint == Constraint.FixedColumnCount) { cols = k; rows = Mathf.Max(1, (n + k - 1) / k); }
            else if (constraint == Constraint.FixedRowCount) { rows = k; cols = Mathf.Max(1, (n + k - 1) / k); }
            else
            {
                float w = rectTransform.rect.width - padding.horizontal + spacing.x + 0.001f;
                cols = Mathf.Max(1, Mathf.FloorToInt(w / (cellSize.x + spacing.x)));
                rows = Mathf.Max(1, (n + cols - 1) / cols);
            }
        }

        /// <summary>
        /// The grid's minimum size comes from the inherited MinSize, which returns this preferred
        /// size. Unity's grid reports a minimum of one column in Flexible mode, so a fitter set to
        /// MinSize gets a wider rect here than in Unity whenever there is more than one child.
        /// </summary>
        internal override float PreferredSize(int axis)
        {
            int n = Children().Count;
            Grid(n, out int cols, out int rows);
            if (axis == 0 && constraint == Constraint.Flexible) cols = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(n)));
            int cells = axis == 0 ? cols : rows;
            float cell = axis == 0 ? cellSize.x : cellSize.y, gap = axis == 0 ? spacing.x : spacing.y;
            return PadTotal(axis) + cells * (cell + gap) - gap;
        }

        internal override void Place()
        {
            var kids = Children();
            int n = kids.Count;
            if (n == 0) return;
            Grid(n, out int cols, out int rows);
            if (startAxis == Axis.Horizontal) { cols = Mathf.Clamp(cols, 1, n); rows = Mathf.Clamp(rows, 1, (n + cols - 1) / cols); }
            else { rows = Mathf.Clamp(rows, 1, n); cols = Mathf.Clamp(cols, 1, (n + rows - 1) / rows); }
            var r = rectTransform.rect;
            float needW = cols * (cellSize.x + spacing.x) - spacing.x, needH = rows * (cellSize.y + spacing.y) - spacing.y;
            float x0 = padding.left + (r.width - padding.horizontal - needW) * AlignOn(0);
            float y0 = padding.top + (r.height - padding.vertical - needH) * AlignOn(1);
            bool flipX = startCorner == Corner.UpperRight || startCorner == Corner.LowerRight;
            bool flipY = startCorner == Corner.LowerLeft || startCorner == Corner.LowerRight;
            for (int i = 0; i < n; i++)
            {
                int col = startAxis == Axis.Horizontal ? i % cols : i / rows;
                int row = startAxis == Axis.Horizontal ? i / cols : i % rows;
                if (flipX) col = cols - 1 - col;
                if (flipY) row = rows - 1 - row;
                SetChild(kids[i], 0, x0 + col * (cellSize.x + spacing.x), cellSize.x);
                SetChild(kids[i], 1, y0 + row * (cellSize.y + spacing.y), cellSize.y);
            }
        }
    }

    /// <summary>
    /// Children in a row or column with spacing. With childControl the group sets the children's
    /// sizes (min, then preferred, then flexible share of what is left); childForceExpand makes
    /// every child take a share of the spare room.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        protected abstract int MainAxis { get; }

        bool Control(int axis) { return axis == 0 ? childControlWidth : childControlHeight; }
        bool Expand(int axis) { return axis == 0 ? childForceExpandWidth : childForceExpandHeight; }

        void ChildSizes(RectTransform c, int axis, out float min, out float pref, out float flex)
        {
            if (Control(axis)) Sizes(c, axis, out min, out pref, out flex);
            else { min = pref = axis == 0 ? c.sizeDelta.x : c.sizeDelta.y; flex = 0; }
            if (Expand(axis)) flex = Mathf.Max(flex, 1);
        }

        void Totals(List<RectTransform> kids, int axis, out float min, out float pref, out float flex)
        {
            min = pref = flex = 0;
            bool main = axis == MainAxis;
            foreach (var c in kids)
            {
                ChildSizes(c, axis, out float m, out float p, out float f);
                if (main) { min += m; pref += p; flex += f; }
                else { min = Mathf.Max(min, m); pref = Mathf.Max(pref, p); flex = Mathf.Max(flex, f); }
            }
            if (main && kids.Count > 1) { min += spacing * (kids.Count - 1); pref += spacing * (kids.Count - 1); }
            min += PadTotal(axis); pref += PadTotal(axis);
        }

        internal override float PreferredSize(int axis) { Totals(Children(), axis, out _, out float p, out _); return p; }
        internal override float MinSize(int axis) { Totals(Children(), axis, out float m, out _, out _); return m; }

        internal override void Place()
        {
            var kids = Children();
            if (kids.Count == 0) return;
            if (reverseArrangement) kids.Reverse();
            var r = rectTransform.rect;
            for (int axis = 0; axis < 2; axis++)
            {
                float size = axis == 0 ? r.width : r.height;
                float inner = size - PadTotal(axis);
                if (axis == MainAxis)
                {
                    Totals(kids, axis, out float tmin, out float tpref, out float tflex);
                    float pos = PadStart(axis), spare = size - tpref, perFlex = 0;
                    if (spare > 0) { if (tflex == 0) pos += spare * AlignOn(axis); else perFlex = spare / tflex; }
                    float lerp = tpref != tmin ? Mathf.Clamp01((size - tmin) / (tpref - tmin)) : 1;
                    foreach (var c in kids)
                    {
                        ChildSizes(c, axis, out float m, out float p, out float f);
                        float cell = Mathf.Lerp(m, p, lerp) + f * perFlex;
                        if (Control(axis)) SetChild(c, axis, pos, cell);
                        else
                        {
                            float own = axis == 0 ? c.sizeDelta.x : c.sizeDelta.y;
                            SetChild(c, axis, pos + (cell - own) * AlignOn(axis), own);
                        }
                        pos += cell + spacing;
                    }
                }
                else
                {
                    foreach (var c in kids)
                    {
                        ChildSizes(c, axis, out float m, out float p, out float f);
                        float cell = Mathf.Clamp(inner, m, f > 0 ? size : p);
                        float start = PadStart(axis) + (inner - cell) * AlignOn(axis);
                        if (Control(axis)) SetChild(c, axis, start, cell);
                        else
                        {
                            float own = axis == 0 ? c.sizeDelta.x : c.sizeDelta.y;
                            SetChild(c, axis, start + (cell - own) * AlignOn(axis), own);
                        }
                    }
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 0; } }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 1; } }
    }

    /// <summary>Sizes its own rect to its layout's minimum or preferred size.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public ContentSizeFitter() { LayoutGroup.fitters.Add(this); }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        internal void Fit()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            for (int axis = 0; axis < 2; axis++)
            {
                var mode = axis == 0 ? horizontalFit : verticalFit;
                if (mode == FitMode.Unconstrained) continue;
                LayoutGroup.Sizes(rt, axis, out float min, out float pref, out _);
                float want = mode == FitMode.MinSize ? min : pref;
                var r = rt.rect;
                if ((axis == 0 ? r.width : r.height) != want)
                    rt.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, want);
            }
        }
    }
}
