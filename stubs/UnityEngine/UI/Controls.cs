// Stands in for the Unity engine: uGUI controls (Selectable, Slider, ScrollRect).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of the interactive controls: interactable, and off when a CanvasGroup above says so.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        /// <summary>
        /// These handlers are empty in this stub, so pressing or hovering changes no look and no
        /// selection. Unity's Selectable tracks pressed and highlighted state here, runs its colour
        /// or sprite transition and selects the object on press.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
    }

    /// <summary>A value between min and max, set by code or by pressing/dragging along the slider.</summary>
    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [System.Serializable] public class SliderEvent : UnityEvent<float> { }

        float min, max = 1, val;
        bool whole;
        Direction dir = Direction.LeftToRight;
        RectTransform fill, handle;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get { return fill; } set { fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get { return handle; } set { handle = value; UpdateVisuals(); } }
        public Direction direction { get { return dir; } set { dir = value; UpdateVisuals(); } }
        public float minValue { get { return min; } set { min = value; Set(val, true); UpdateVisuals(); } }
        public float maxValue { get { return max; } set { max = value; Set(val, true); UpdateVisuals(); } }
        public bool wholeNumbers { get { return whole; } set { whole = value; Set(val, true); UpdateVisuals(); } }

        public virtual float value { get { return whole ? Mathf.Round(val) : val; } set { Set(value, true); } }

        public float normalizedValue
        {
            get { return Mathf.Approximately(min, max) ? 0 : Mathf.InverseLerp(min, max, value); }
            set { this.value = Mathf.Lerp(min, max, value); }
        }

        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

        /// <summary>Clamps (and rounds when wholeNumbers); listeners hear only real changes.</summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (whole) v = Mathf.Round(v);
            if (v == val) return;
            val = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        int Axis { get { return dir == Direction.LeftToRight || dir == Direction.RightToLeft ? 0 : 1; } }
        bool Reversed { get { return dir == Direction.RightToLeft || dir == Direction.TopToBottom; } }

        /// <summary>The fill stretches from its start edge to the value; the handle sits at the value.</summary>
        void UpdateVisuals()
        {
            float n = normalizedValue;
            // The fill is always sized by its anchors here. Unity's Slider sets fillAmount instead
            // when the fill graphic is an Image of type Filled.
            if (fill != null)
            {
                Vector2 lo = Vector2.zero, hi = Vector2.one;
                if (Axis == 0) { if (Reversed) lo.x = 1 - n; else hi.x = n; }
                else { if (Reversed) lo.y = 1 - n; else hi.y = n; }
                fill.anchorMin = lo; fill.anchorMax = hi;
            }
            if (handle != null)
            {
                float p = Reversed ? 1 - n : n;
                Vector2 lo = Vector2.zero, hi = Vector2.one;
                if (Axis == 0) { lo.x = hi.x = p; } else { lo.y = hi.y = p; }
                handle.anchorMin = lo; handle.anchorMax = hi;
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // Every press moves the value to the pointer, even a press on the handle. Unity keeps
            // the offset between the pointer and a pressed handle, so the handle does not jump.
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) UpdateDrag(eventData);
        }

        /// <summary>The value follows the pointer along the handle's (or else the fill's) container rect.</summary>
        void UpdateDrag(PointerEventData e)
        {
            var area = (handle != null ? handle.parent : fill != null ? fill.parent : null) as RectTransform;
            if (area == null) area = transform as RectTransform;
            var r = area.rect;
            float span = Axis == 0 ? r.width : r.height;
            if (span <= 0) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out var lp)) return;
            float t = Mathf.Clamp01(Axis == 0 ? (lp.x - r.xMin) / span : (lp.y - r.yMin) / span);
            normalizedValue = Reversed ? 1 - t : t;
        }
    }

    /// <summary>Scrolls its content inside the viewport with the wheel or by dragging.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [System.Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        Vector2 dragStartLocal, dragStartContent;
        bool dragging;

        RectTransform View { get { return viewport != null ? viewport : transform as RectTransform; } }

        /// <summary>Wheel up (positive y) moves the content down, showing what is above.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 d = data.scrollDelta;
            d.y *= -1;
            if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0; }
            Move(content.anchoredPosition + d * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            dragging = RectTransformUtility.ScreenPointToLocalPointInRectangle(View, e.position, e.pressEventCamera, out dragStartLocal);
            dragStartContent = content.anchoredPosition;
        }

        public virtual void OnDrag(PointerEventData e)
        {
            if (!dragging || e.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(View, e.position, e.pressEventCamera, out var lp)) return;
            Move(dragStartContent + (lp - dragStartLocal));
        }

        public virtual void OnEndDrag(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) dragging = false;
        }

        /// <summary>0 shows the bottom of the content, 1 the top.</summary>
        public float verticalNormalizedPosition { get { return Normalized(1); } set { SetNormalized(1, value); } }
        public float horizontalNormalizedPosition { get { return Normalized(0); } set { SetNormalized(0, value); } }

        float Normalized(int axis)
        {
            Extents(axis, out float lo, out float hi, out float vlo, out float vhi);
            float span = (hi - lo) - (vhi - vlo);
            return span <= 0 ? (vlo > lo ? 1 : 0) : (vlo - lo) / span;
        }

        void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            Extents(axis, out float lo, out float hi, out float vlo, out float vhi);
            float shift = vlo - value * ((hi - lo) - (vhi - vlo)) - lo;
            content.anchoredPosition += axis == 0 ? new Vector2(shift, 0) : new Vector2(0, shift);
        }

        /// <summary>Applies a new content position, keeping the content over the viewport when clamped.</summary>
        void Move(Vector2 pos)
        {
            var cur = content.anchoredPosition;
            if (!horizontal) pos.x = cur.x;
            if (!vertical) pos.y = cur.y;
            content.anchoredPosition = pos;
            // Elastic acts like Clamped here: content snaps back at once with no overshoot.
            // Velocity, inertia, elasticity and decelerationRate are never used. Unity's
            // ScrollRect lets elastic content stretch past the edge and ease back, and keeps
            // content moving with inertia after a drag.
            if (movementType != MovementType.Unrestricted)
            {
                Extents(1, out float lo, out float hi, out float vlo, out float vhi);
                float dy = hi < vhi ? vhi - hi : lo > vlo ? vlo - lo : 0;
                Extents(0, out float l, out float r, out float vl, out float vr);
                float dx = r < vr ? vr - r : l > vl ? vl - l : 0;
                if (dx != 0 || dy != 0) content.anchoredPosition += new Vector2(horizontal ? dx : 0, vertical ? dy : 0);
            }
            // onValueChanged fires at once on each move in this stub. Unity's ScrollRect raises it
            // from LateUpdate, once per frame, when the position has changed.
            if (content.anchoredPosition != cur) onValueChanged.Invoke(new Vector2(Normalized(0), Normalized(1)));
        }

        /// <summary>
        /// Content and view extents along an axis, in the view's space (content is a child of the
        /// view). Content smaller than the view is grown around its pivot, so it clamps to its
        /// pivot edge.
        /// </summary>
        void Extents(int axis, out float lo, out float hi, out float vlo, out float vhi)
        {
            var view = View; var vr = view.rect;
            vlo = axis == 0 ? vr.xMin : vr.yMin; vhi = axis == 0 ? vr.xMax : vr.yMax;
            if (content == null) { lo = vlo; hi = vhi; return; }
            content.Sync();
            var cr = content.rect;
            var p = content.localPosition;
            float c = axis == 0 ? p.x : p.y, s = axis == 0 ? content.localScale.x : content.localScale.y;
            lo = c + (axis == 0 ? cr.xMin : cr.yMin) * s; hi = c + (axis == 0 ? cr.xMax : cr.yMax) * s;
            float excess = (vhi - vlo) - (hi - lo);
            if (excess > 0)
            {
                float pv = axis == 0 ? content.pivot.x : content.pivot.y;
                lo -= excess * pv; hi += excess * (1 - pv);
            }
        }
    }
}
