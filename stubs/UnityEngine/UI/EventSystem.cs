// Stands in for the Unity engine: UnityEngine.EventSystems (EventSystem, input module, pointer events, handler interfaces).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    /// <summary>Base of the uGUI components. Lifecycle methods are virtual so subclasses can extend them.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
        public bool IsDestroyed() { return this == null; }
    }

    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public bool used { get; private set; }
        public void Use() { used = true; }
        public virtual void Reset() { used = false; }
        public BaseInputModule currentInputModule { get { return m_EventSystem != null ? m_EventSystem.currentInputModule : null; } }
        public GameObject selectedObject { get; set; }
    }

    /// <summary>One pointer's state (one per mouse button), as the input module fills it in.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; } = -1;
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public GameObject lastPress { get; internal set; }
        public readonly List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        /// <summary>Overlay canvases raycast without a camera.</summary>
        public Camera pressEventCamera { get { return null; } }
        /// <summary>
        /// Both cameras are always null in this stub, so screen-to-local conversions treat every
        /// canvas as overlay. Unity returns the camera of the raycaster behind the hit, which
        /// Screen Space - Camera and World Space canvases need.
        /// </summary>
        public Camera enterEventCamera { get { return null; } }
        public bool IsPointerMoving() { return delta.sqrMagnitude > 0; }
        public bool IsScrolling() { return scrollDelta.sqrMagnitude > 0; }
    }

    /// <summary>Sends an event to the handlers on one object, or the first object up the hierarchy that has one.</summary>
    internal static class ExecuteEvents
    {
        static bool Valid(Component c)
        {
            var b = c as Behaviour;
            return b == null ? c.gameObject.activeInHierarchy : b.isActiveAndEnabled;
        }

        public static bool CanHandle<T>(GameObject go) where T : class, IEventSystemHandler
        {
            foreach (var c in go.GetComponents<Component>()) if (c is T && Valid(c)) return true;
            return false;
        }

        /// <summary>Calls f on every live handler T on go. Exceptions are logged, as Unity does, and the rest still run.</summary>
        public static bool Execute<T>(GameObject go, PointerEventData data, Action<T, PointerEventData> f) where T : class, IEventSystemHandler
        {
            if (go == null) return false;
            bool any = false;
            foreach (var c in go.GetComponents<Component>())
            {
                if (!(c is T h) || !Valid(c)) continue;
                any = true;
                try { f(h, data); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            if (root == null) return null;
            for (var t = root.transform; t != null; t = t.parent)
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, PointerEventData data, Action<T, PointerEventData> f) where T : class, IEventSystemHandler
        {
            var go = GetEventHandler<T>(root);
            if (go != null) Execute(go, data, f);
            return go;
        }
    }

    /// <summary>Registers raycasters as they are made; the EventSystem walks their canvases.</summary>
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        /// <summary>
        /// A raycaster is registered on construction and stays in the list until destroyed;
        /// disabled ones are only skipped at raycast time. Unity registers a raycaster in OnEnable
        /// and drops it in OnDisable.
        /// </summary>
        protected BaseRaycaster() { all.Add(this); }
        public abstract Camera eventCamera { get; }
    }

    /// <summary>
    /// Routes the pointer to the UI. The player loop runs its Update before other Updates; it
    /// lays out the UI, finds the topmost graphic under the pointer and lets the input module
    /// send the events.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public EventSystem() { systems.Add(this); }

        /// <summary>The first live, enabled EventSystem.</summary>
        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                foreach (var s in systems) if (s.isActiveAndEnabled) return s;
                return null;
            }
            set
            {
                // An EventSystem that is not in the list is ignored silently here, while Unity
                // logs an error for it.
                if (value == null || !systems.Remove(value)) return;
                systems.Insert(0, value);
            }
        }

        public int pixelDragThreshold { get; set; } = 10;
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) return m;
                return null;
            }
        }

        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(-1); }
        public bool IsPointerOverGameObject(int pointerId)
        {
            var m = currentInputModule;
            return m != null && m.IsPointerOverGameObject(pointerId);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            var m = currentInputModule;
            if (m != null) m.Process();
        }

        // ------------------------------------------------------------ raycasting

        struct Hit { public Graphic g; public int order, depth; }
        static readonly List<Hit> hits = new List<Hit>();

        /// <summary>
        /// The topmost raycastable graphic under a screen point over every GraphicRaycaster's
        /// canvas: highest sortingOrder first, then the latest drawn (hierarchy order). Also brings
        /// the layout and the rects' positions up to date on the way.
        /// </summary>
        internal static GameObject RaycastTop(Vector2 screen)
        {
            LayoutGroup.RunAll();
            hits.Clear();
            BaseRaycaster.all.RemoveAll(r => r == null);
            foreach (var r in BaseRaycaster.all)
            {
                // Only GraphicRaycasters give hits here. In Unity, PhysicsRaycaster and
                // Physics2DRaycaster hits take part in the same sort.
                if (!(r is GraphicRaycaster) || !r.isActiveAndEnabled) continue;
                var cv = r.GetComponent<Canvas>();
                if (cv == null || !cv.isActiveAndEnabled) continue;
                var rt = cv.transform as RectTransform;
                if (rt == null) continue;
                int depth = 0;
                var parentSize = Vector2.zero; var parentPivot = Vector2.zero;
                var prt = rt.parent as RectTransform;
                if (prt != null && !cv.DrivesRect) { prt.SyncChain(); parentSize = prt.Size(); parentPivot = prt.PivotValue; }
                var start = cv.DrivesRect || rt.parent == null ? UIAffine.identity : UIAffine.World(rt.parent);
                Walk(rt, start, parentSize, parentPivot, screen, cv.sortingOrder, false, ref depth);
            }
            if (hits.Count == 0) return null;
            var best = hits[0];
            foreach (var h in hits)
                if (h.order > best.order || (h.order == best.order && h.depth > best.depth)) best = h;
            return best.g.gameObject;
        }

        /// <summary>
        /// Pre-order walk of active objects (later siblings draw on top). Carries CanvasGroup
        /// blocking; alpha, of a graphic or a group, does not keep the pointer out, as in Unity.
        /// A RectMask2D that excludes the point ends its subtree. Blocked subtrees are skipped;
        /// ignoreParentGroups below them is not looked for. Positions there are kept current by
        /// the RectTransform setters.
        /// </summary>
        static void Walk(Transform t, UIAffine parentMap, Vector2 ps, Vector2 pp, Vector2 screen, int order,
            bool blocked, ref int depth)
        {
            if (!t.gameObject.activeSelf) return;
            var g = t.GetComponent<CanvasGroup>();
            if (g != null && g.enabled)
            {
                if (g.ignoreParentGroups) blocked = !g.blocksRaycasts;
                else blocked |= !g.blocksRaycasts;
            }
            if (blocked) return;
            var rt = t as RectTransform;
            var gr = t.GetComponent<Graphic>();
            bool candidate = false;
            if (gr != null && gr.enabled)
            {
                gr.depth = depth++;
                candidate = rt != null && gr.raycastTarget;
            }
            int n = t.childCount;
            if (!candidate && n == 0) return;

            Vector2 size = Vector2.zero, pivot = Vector2.zero;
            if (rt != null) { size = rt.SyncIn(ps, pp); pivot = rt.PivotValue; }
            var map = parentMap * UIAffine.Local(t);
            bool inside = false, insideKnown = false;
            if (rt != null)
            {
                // RectMask2D is the only raycast filter consulted here. Unity also asks other
                // ICanvasRaycastFilter components, such as Mask and an Image's alpha hit test
                // threshold.
                var mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled)
                {
                    inside = Contains(map, size, pivot, screen); insideKnown = true;
                    if (!inside) return;
                }
            }
            if (candidate && (insideKnown ? inside : Contains(map, size, pivot, screen)))
                hits.Add(new Hit { g = gr, order = order, depth = gr.depth });
            for (int i = 0; i < n; i++)
                Walk(t.GetChild(i), map, size, pivot, screen, order, blocked, ref depth);
        }

        static bool Contains(UIAffine map, Vector2 size, Vector2 pivot, Vector2 screen)
        {
            if (!map.Inverse(screen, out var lp)) return false;
            float x0 = -pivot.x * size.x, y0 = -pivot.y * size.y;
            return lp.x >= x0 && lp.x < x0 + size.x && lp.y >= y0 && lp.y < y0 + size.y;
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem { get { return GetComponent<EventSystem>(); } }
        public abstract void Process();
        public virtual bool IsPointerOverGameObject(int pointerId) { return false; }
    }

    /// <summary>
    /// Mouse-driven module. Each frame: raycast; for each button (left, right, middle) press and
    /// release (click when released over the object that took the press), hover enter/exit along
    /// the hierarchy, drag past the threshold; then the wheel.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule
    {
        readonly PointerEventData[] data = new PointerEventData[3];
        bool hasPosition;

        public override bool IsPointerOverGameObject(int pointerId)
        {
            // pointerId is ignored: the left-button pointer answers for every id, touch ids
            // included. Unity looks up the pointer with that id and returns false when there is
            // none.
            return data[0] != null && data[0].pointerEnter != null;
        }

        /// <summary>
        /// Only the mouse is handled here. Unity's StandaloneInputModule also processes touches and
        /// sends move, submit and cancel navigation events.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            Vector2 pos = Input.mousePosition;
            for (int b = 0; b < 3; b++)
            {
                if (data[b] == null) data[b] = new PointerEventData(es) { button = (PointerEventData.InputButton)b, pointerId = -1 - b };
                var d = data[b];
                d.Reset();
                d.delta = hasPosition ? pos - d.position : Vector2.zero;
                d.position = pos;
                d.scrollDelta = b == 0 ? Input.mouseScrollDelta : Vector2.zero;
            }
            hasPosition = true;
            var hit = EventSystem.RaycastTop(pos);
            int threshold = es != null ? es.pixelDragThreshold : 10;

            for (int b = 0; b < 3; b++)
            {
                var d = data[b];
                Press(d, hit, b);
                if (b == 0) EnterExit(d, hit);
                else d.pointerEnter = data[0].pointerEnter;
                Drag(d, threshold);
            }
            var left = data[0];
            if (left.scrollDelta.sqrMagnitude > 0)
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hit, left, (h, e) => h.OnScroll(e));
        }

        void Press(PointerEventData d, GameObject hit, int b)
        {
            if (Input.GetMouseButtonDown(b))
            {
                d.eligibleForClick = true;
                d.delta = Vector2.zero;
                d.dragging = false;
                d.useDragThreshold = true;
                d.pressPosition = d.position;
                // Unlike Unity, a press sends no initialize-potential-drag event and leaves the
                // selected object unchanged.
                var press = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(hit, d, (h, e) => h.OnPointerDown(e));
                if (press == null) press = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                float now = Time.unscaledTime;
                d.clickCount = press != null && press == d.lastPress && now - d.clickTime < 0.3f ? d.clickCount + 1 : 1;
                d.clickTime = now;
                d.pointerPress = press;
                d.rawPointerPress = hit;
                d.pointerClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(hit);
            }
            if (Input.GetMouseButtonUp(b))
            {
                ExecuteEvents.Execute<IPointerUpHandler>(d.pointerPress, d, (h, e) => h.OnPointerUp(e));
                var release = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                if (d.eligibleForClick && d.pointerClick != null && d.pointerClick == release)
                    ExecuteEvents.Execute<IPointerClickHandler>(d.pointerClick, d, (h, e) => h.OnPointerClick(e));
                d.eligibleForClick = false;
                d.lastPress = d.pointerPress;
                d.pointerPress = null;
                d.rawPointerPress = null;
                d.pointerClick = null;
                // No drop event goes to the object under the pointer when a drag ends. Unity sends
                // IDropHandler there before the end-drag event.
                if (d.dragging && d.pointerDrag != null)
                    ExecuteEvents.Execute<IEndDragHandler>(d.pointerDrag, d, (h, e) => h.OnEndDrag(e));
                d.dragging = false;
                d.pointerDrag = null;
            }
        }

        /// <summary>Exit to the old chain and enter to the new one, each up to their common ancestor.</summary>
        static void EnterExit(PointerEventData d, GameObject target)
        {
            var old = d.pointerEnter;
            if (target == null || old == null)
            {
                foreach (var go in d.hovered.ToArray())
                    ExecuteEvents.Execute<IPointerExitHandler>(go, d, (h, e) => h.OnPointerExit(e));
                d.hovered.Clear();
                if (target == null) { d.pointerEnter = null; return; }
                old = null;
            }
            if (old == target) return;
            Transform common = null;
            if (old != null)
            {
                for (var a = old.transform; a != null && common == null; a = a.parent)
                    for (var b = target.transform; b != null; b = b.parent)
                        if (a == b) { common = a; break; }
                for (var t = old.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, d, (h, e) => h.OnPointerExit(e));
                    d.hovered.Remove(t.gameObject);
                }
            }
            d.pointerEnter = target;
            for (var t = target.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, d, (h, e) => h.OnPointerEnter(e));
                d.hovered.Add(t.gameObject);
            }
        }

        static void Drag(PointerEventData d, int threshold)
        {
            if (d.pointerDrag == null || !d.IsPointerMoving()) return;
            if (!d.dragging && (!d.useDragThreshold || (d.pressPosition - d.position).sqrMagnitude >= (float)threshold * threshold))
            {
                ExecuteEvents.Execute<IBeginDragHandler>(d.pointerDrag, d, (h, e) => h.OnBeginDrag(e));
                d.dragging = true;
            }
            if (!d.dragging) return;
            // A drag takes over from the press: the pressed object gets its up, and no click follows.
            if (d.pointerPress != d.pointerDrag)
            {
                ExecuteEvents.Execute<IPointerUpHandler>(d.pointerPress, d, (h, e) => h.OnPointerUp(e));
                d.eligibleForClick = false;
                d.pointerPress = null;
                d.rawPointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(d.pointerDrag, d, (h, e) => h.OnDrag(e));
        }
    }
}
