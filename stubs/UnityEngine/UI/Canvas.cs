// Stands in for the Unity engine: Canvas, RenderMode, CanvasGroup, CanvasScaler and GraphicRaycaster.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>
    /// A UI root. A root canvas in overlay mode drives its RectTransform to cover the screen
    /// (see RectTransform); its scaleFactor comes from a CanvasScaler beside it.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>Every canvas made, so the screen-size pass can find them without a scene search.</summary>
        static readonly List<Canvas> all = new List<Canvas>();
        /// <summary>Bumped per new canvas, so RectTransforms know to look for one again.</summary>
        internal static int version;
        internal UnityEngine.UI.CanvasScaler scaler;

        RenderMode mode = RenderMode.ScreenSpaceOverlay;
        int order;
        float ownScale = 1;

        public Canvas() { all.Add(this); version++; }

        public RenderMode renderMode { get { return mode; } set { mode = value; Resync(); } }
        public int sortingOrder { get { return order; } set { order = value; } }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100;
        public float referencePixelsPerUnit { get; set; } = 100;

        /// <summary>The root canvas's scale: the CanvasScaler's result when there is one.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) { var r = rootCanvas; return r != null && r != this ? r.scaleFactor : ownScale; }
                return scaler != null && scaler.enabled ? scaler.Compute(ownScale) : ownScale;
            }
            set { ownScale = value; Resync(); }
        }

        /// <summary>No enabled canvas above this one.</summary>
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return false;
                }
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) top = c;
                }
                return top;
            }
        }

        internal bool DrivesRect { get { return enabled && mode == RenderMode.ScreenSpaceOverlay && isRootCanvas; } }

        internal void Resync()
        {
            var rt = transform as RectTransform;
            if (rt != null && DrivesRect) rt.SyncTree();
        }

        /// <summary>Screen size changed: re-place every live root canvas.</summary>
        internal static void SyncAll()
        {
            all.RemoveAll(c => c == null);
            foreach (var c in all.ToArray()) c.Resync();
        }
    }

    /// <summary>Alpha and raycast blocking for a subtree.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets its canvas's scaleFactor from the screen size.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        ScaleMode mode = ScaleMode.ConstantPixelSize;
        Vector2 reference = new Vector2(800, 600);
        ScreenMatchMode match = ScreenMatchMode.MatchWidthOrHeight;
        float matchWH;
        float constant = 1;

        public ScaleMode uiScaleMode { get { return mode; } set { mode = value; Apply(); } }
        public Vector2 referenceResolution { get { return reference; } set { reference = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get { return match; } set { match = value; Apply(); } }
        public float matchWidthOrHeight { get { return matchWH; } set { matchWH = value; Apply(); } }
        public float scaleFactor { get { return constant; } set { constant = value; Apply(); } }
        public float referencePixelsPerUnit { get; set; } = 100;

        protected override void OnEnable() { Apply(); }

        /// <summary>
        /// ScaleWithScreenSize + MatchWidthOrHeight blends in log space:
        /// exp(lerp(log(w/refW), log(h/refH), match)); 1 at the reference size.
        /// </summary>
        internal float Compute(float canvasOwn)
        {
            if (mode == ScaleMode.ConstantPixelSize) return constant;
            if (mode == ScaleMode.ConstantPhysicalSize) return 1;
            float rw = reference.x > 0 ? reference.x : 1, rh = reference.y > 0 ? reference.y : 1;
            float sx = Screen.width / rw, sy = Screen.height / rh;
            switch (match)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(sx, sy);
                case ScreenMatchMode.Shrink: return Mathf.Max(sx, sy);
                default:
                    float m = Mathf.Clamp01(matchWH);
                    return (float)System.Math.Exp((1 - m) * System.Math.Log(sx) + m * System.Math.Log(sy));
            }
        }

        void Apply()
        {
            var cv = GetComponent<Canvas>();
            if (cv == null) return;
            cv.scaler = this;
            cv.Resync();
        }
    }

    /// <summary>Makes its canvas's graphics hittable by the pointer (the EventSystem does the walk).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;
        public override Camera eventCamera { get { return null; } }
    }
}
