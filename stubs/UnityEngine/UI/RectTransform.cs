// Stands in for the Unity engine: RectTransform (anchored layout) and RectTransformUtility.
namespace UnityEngine
{
    /// <summary>
    /// Anchored layout on top of Transform. The anchored values (anchors, pivot, sizeDelta,
    /// anchoredPosition) are the truth, as in Unity; Transform.localPosition is written from them
    /// (x, y = anchor reference point in the parent rect + anchoredPosition; z is kept). A
    /// localPosition written from outside (position/localPosition setters, SetParent with
    /// worldPositionStays) is noticed on the next sync by comparing it with the value last written,
    /// and anchoredPosition is taken back from it. Setters push the new positions down to the
    /// children whose anchor reference moved. The root overlay canvas is driven: it covers the
    /// screen (size = Screen / scaleFactor, scale = scaleFactor, position = screen centre), so
    /// world space under it is screen pixels.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        Vector2 ap, size = new Vector2(100, 100);
        /// <summary>The localPosition this class last wrote or accepted; anything else was set from outside.</summary>
        Vector3 written;
        Canvas canvasHere;
        int canvasVersion = -1;

        public RectTransform() { }

        public Vector2 anchorMin { get { Drive(); return aMin; } set { Sync(); aMin = value; Changed(true); } }
        public Vector2 anchorMax { get { Drive(); return aMax; } set { Sync(); aMax = value; Changed(true); } }
        public Vector2 pivot { get { Drive(); return piv; } set { Sync(); piv = value; Changed(true); } }
        public Vector2 sizeDelta { get { Drive(); return size; } set { Sync(); size = value; Changed(true); } }
        public Vector2 anchoredPosition { get { Sync(); return ap; } set { Sync(); ap = value; Changed(false); } }

        public Vector3 anchoredPosition3D
        {
            get { Sync(); return new Vector3(ap.x, ap.y, localPosition.z); }
            set
            {
                Sync(); ap = new Vector2(value.x, value.y);
                var lp = localPosition; localPosition = new Vector3(lp.x, lp.y, value.z); written = localPosition;
                Changed(false);
            }
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { Sync(); return new Vector2(ap.x - size.x * piv.x, ap.y - size.y * piv.y); }
            set
            {
                Sync();
                float dx = value.x - (ap.x - size.x * piv.x), dy = value.y - (ap.y - size.y * piv.y);
                size = new Vector2(size.x - dx, size.y - dy);
                ap = new Vector2(ap.x + dx * (1 - piv.x), ap.y + dy * (1 - piv.y));
                Changed(true);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { Sync(); return new Vector2(ap.x + size.x * (1 - piv.x), ap.y + size.y * (1 - piv.y)); }
            set
            {
                Sync();
                float dx = value.x - (ap.x + size.x * (1 - piv.x)), dy = value.y - (ap.y + size.y * (1 - piv.y));
                size = new Vector2(size.x + dx, size.y + dy);
                ap = new Vector2(ap.x + dx * piv.x, ap.y + dy * piv.y);
                Changed(true);
            }
        }

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get { var s = Size(); Drive(); return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float newSize)
        {
            var ps = ParentSize();
            Sync();
            if (axis == Axis.Horizontal) size = new Vector2(newSize - ps.x * (aMax.x - aMin.x), size.y);
            else size = new Vector2(size.x, newSize - ps.y * (aMax.y - aMin.y));
            Changed(true);
        }

        /// <summary>Pins the rect to one parent edge at an inset, with the given size along that axis.</summary>
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float newSize)
        {
            Sync();
            int axis = edge == Edge.Left || edge == Edge.Right ? 0 : 1;
            bool far = edge == Edge.Right || edge == Edge.Top;
            float anchor = far ? 1 : 0;
            if (axis == 0)
            {
                aMin = new Vector2(anchor, aMin.y); aMax = new Vector2(anchor, aMax.y);
                size = new Vector2(newSize, size.y);
                ap = new Vector2(far ? -inset - newSize * (1 - piv.x) : inset + newSize * piv.x, ap.y);
            }
            else
            {
                aMin = new Vector2(aMin.x, anchor); aMax = new Vector2(aMax.x, anchor);
                size = new Vector2(size.x, newSize);
                ap = new Vector2(ap.x, far ? -inset - newSize * (1 - piv.y) : inset + newSize * piv.y);
            }
            Changed(true);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in local space.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        /// <summary>As GetLocalCorners, in world space: screen pixels under an overlay canvas. Layout is brought up to date first.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            UnityEngine.UI.LayoutGroup.RunAll();
            SyncChain();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        // ---------------------------------------------------------------- layout internals

        /// <summary>For the root overlay canvas, sets the driven values; true if driven.</summary>
        bool Drive()
        {
            if (canvasVersion != Canvas.version) { canvasHere = GetComponent<Canvas>(); canvasVersion = Canvas.version; }
            if (canvasHere == null || !canvasHere.DrivesRect) return false;
            float s = canvasHere.scaleFactor;
            if (s <= 0) s = 1;
            aMin = aMax = Vector2.zero; piv = new Vector2(0.5f, 0.5f);
            size = new Vector2(Screen.width / s, Screen.height / s);
            ap = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            return true;
        }

        internal Vector2 Size()
        {
            if (Drive()) return size;
            var ps = ParentSize();
            return new Vector2(ps.x * (aMax.x - aMin.x) + size.x, ps.y * (aMax.y - aMin.y) + size.y);
        }

        Vector2 ParentSize()
        {
            var pr = parent as RectTransform;
            return pr == null ? Vector2.zero : pr.Size();
        }

        internal void Sync()
        {
            var pr = parent as RectTransform;
            if (pr == null) SyncIn(Vector2.zero, Vector2.zero);
            else { var ps = pr.Size(); SyncIn(ps, pr.piv); }
        }

        /// <summary>Brings localPosition (and a driven canvas's scale) in line with the layout; returns this rect's size.</summary>
        internal Vector2 SyncIn(Vector2 ps, Vector2 pp)
        {
            if (Drive())
            {
                float s = canvasHere.scaleFactor;
                if (s <= 0) s = 1;
                var want = new Vector3(ap.x, ap.y, 0);
                if (!Same(localPosition, want)) localPosition = want;
                var sc = new Vector3(s, s, s);
                if (!Same(localScale, sc)) localScale = sc;
                written = localPosition;
                return size;
            }
            float rx = -pp.x * ps.x + ps.x * (aMin.x + (aMax.x - aMin.x) * piv.x);
            float ry = -pp.y * ps.y + ps.y * (aMin.y + (aMax.y - aMin.y) * piv.y);
            var lp = localPosition;
            if (!Same(lp, written)) ap = new Vector2(lp.x - rx, lp.y - ry);
            var w = new Vector3(rx + ap.x, ry + ap.y, lp.z);
            if (!Same(lp, w)) localPosition = w;
            written = localPosition;
            return new Vector2(ps.x * (aMax.x - aMin.x) + size.x, ps.y * (aMax.y - aMin.y) + size.y);
        }

        static bool Same(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }

        /// <summary>After a change: write own position, and re-place the children if this rect's size or pivot moved.</summary>
        void Changed(bool rectChanged)
        {
            Sync();
            if (rectChanged) SyncChildren(false, Size());
        }

        void SyncChildren(bool all, Vector2 mySize)
        {
            for (int i = 0; i < childCount; i++)
            {
                var c = GetChild(i) as RectTransform;
                if (c == null) continue;
                var cs = c.SyncIn(mySize, piv);
                if (all || c.aMin.x != c.aMax.x || c.aMin.y != c.aMax.y) c.SyncChildren(all, cs);
            }
        }

        /// <summary>Re-syncs this rect and everything under it (screen or scale changes).</summary>
        internal void SyncTree()
        {
            Sync();
            SyncChildren(true, Size());
        }

        /// <summary>Syncs the ancestors top-down, then this rect, so world-space reads are current.</summary>
        internal void SyncChain()
        {
            var pr = parent as RectTransform;
            if (pr != null) pr.SyncChain();
            Sync();
        }

        internal Vector2 PivotValue { get { return piv; } }
        internal bool Stretches { get { return aMin.x != aMax.x || aMin.y != aMax.y; } }
    }

    /// <summary>2-D affine map of the UI plane (x, y), enough for overlay canvases seen straight on.</summary>
    internal struct UIAffine
    {
        public float a, b, c, d, tx, ty;

        public static readonly UIAffine identity = new UIAffine { a = 1, d = 1 };

        /// <summary>The transform's local map, projected onto the screen plane.</summary>
        public static UIAffine Local(Transform t)
        {
            var q = t.localRotation; var s = t.localScale; var p = t.localPosition;
            if (q.x == 0 && q.y == 0 && q.z == 0) return new UIAffine { a = s.x, d = s.y, tx = p.x, ty = p.y };
            var ax = q * new Vector3(s.x, 0, 0);
            var ay = q * new Vector3(0, s.y, 0);
            return new UIAffine { a = ax.x, b = ax.y, c = ay.x, d = ay.y, tx = p.x, ty = p.y };
        }

        public static UIAffine operator *(UIAffine m, UIAffine n)
        {
            return new UIAffine
            {
                a = m.a * n.a + m.c * n.b, b = m.b * n.a + m.d * n.b,
                c = m.a * n.c + m.c * n.d, d = m.b * n.c + m.d * n.d,
                tx = m.a * n.tx + m.c * n.ty + m.tx, ty = m.b * n.tx + m.d * n.ty + m.ty
            };
        }

        public Vector2 Apply(Vector2 p) { return new Vector2(a * p.x + c * p.y + tx, b * p.x + d * p.y + ty); }

        /// <summary>Maps a world point back to local; false if the map is degenerate (zero scale).</summary>
        public bool Inverse(Vector2 p, out Vector2 local)
        {
            float det = a * d - b * c;
            if (det == 0 || float.IsNaN(det)) { local = Vector2.zero; return false; }
            float x = p.x - tx, y = p.y - ty;
            local = new Vector2((d * x - c * y) / det, (-b * x + a * y) / det);
            return true;
        }

        /// <summary>World map of t: the chain of local maps up to the root, a root overlay canvas standing on its own.</summary>
        public static UIAffine World(Transform t)
        {
            var m = Local(t);
            var rt = t as RectTransform;
            if (rt != null && IsDrivenRoot(rt)) return m;
            return t.parent == null ? m : World(t.parent) * m;
        }

        internal static bool IsDrivenRoot(RectTransform rt)
        {
            var cv = rt.GetComponent<Canvas>();
            return cv != null && cv.DrivesRect;
        }
    }

    /// <summary>Screen-point helpers for rects. Under an overlay canvas the camera is null and world space is screen pixels.</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            rect.SyncChain();
            return UIAffine.World(rect).Inverse(screenPoint, out localPoint);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp) && rect.rect.Contains(lp);
        }
    }
}
