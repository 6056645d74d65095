/*
 * Builds uGUI pieces from code: the static UI methods create RectTransform children, size them by
 * anchors, add Images or Texts and return them for chaining. Button composes Panel, Outline, Label
 * and Track, then hands the pieces to a JuicyButton, whose Update recolors them each frame from a
 * smoothed hover value. Track attaches the Tracking mesh effect, which spreads glyphs line by
 * line. Fonts load lazily into static fields, and Hoverable and RollingNumber are small helpers
 * for tooltips and counters that ease toward a target.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WelraTo
{
    /// <summary>UI primitives. Everything is a RectTransform; layout is anchor-driven.</summary>
    public static class UI
    {
        // fonts: D-DIN for text, Roboto Mono for numbers. Loaded from Resources.
        static Font _head, _body, _bold, _mono, _monoMed;
        /// <summary>
        /// Each property loads on first access and then caches; the Unity null test means a
        /// destroyed font is loaded again. Head and Bold load the same path into separate fields.
        /// </summary>
        public static Font Head => _head ? _head : _head = Load("Fonts/D-DIN-Bold");
        public static Font Body => _body ? _body : _body = Load("Fonts/D-DIN");
        public static Font Bold => _bold ? _bold : _bold = Load("Fonts/D-DIN-Bold");
        public static Font Mono => _mono ? _mono : _mono = Load("Fonts/RobotoMono-Regular");
        public static Font MonoMed => _monoMed ? _monoMed : _monoMed = Load("Fonts/RobotoMono-Medium");
        /// <summary>
        /// A path that loads nothing falls back to the built-in legacy runtime font.
        /// </summary>
        static Font Load(string p) { var f = Resources.Load<Font>(p); return f != null ? f : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }

        public const int Radius = 4; // largest corner rounding used

        public static RectTransform Rect(Transform parent, string name)
        {
            // Created with a RectTransform so the cast below holds; SetParent with false keeps
            // default local values instead of the world pose.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// sizeDelta is added to the span between the anchors, so it is an absolute size only when
        /// both anchors coincide.
        /// </summary>
        public static RectTransform Place(this RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot;
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// Stretches to the parent, inset by pad on every side; pad 8 leaves a rect 16 units
        /// smaller on each axis.
        /// </summary>
        public static RectTransform Fill(this RectTransform rt, float pad = 0)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(.5f, .5f);
            rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
            return rt;
        }

        public static Image Panel(Transform parent, string name, Color c, int radius = Radius, bool raycast = true)
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            int r = Mathf.Min(radius, Radius); // cap rounding at Radius; 0 means square corners
            img.sprite = r > 0 ? Mats.Rounded(r, 0) : null;
            img.type = Image.Type.Sliced;
            img.color = c; img.raycastTarget = raycast;
            return img;
        }

        /// <summary>Rounded ring sitting exactly on the panel.</summary>
        public static Image Outline(Transform parent, Color c, int radius = Radius)
        {
            var b = Panel(parent, "Border", c, radius, false);
            // At least 1, so a ring sprite is used even when radius is 0; the ring ignores
            // raycasts and fills its parent.
            b.sprite = Mats.Rounded(Mathf.Max(1, Mathf.Min(radius, Radius)), 1);
            Fill(b.rectTransform);
            return b;
        }

        /// <summary>A black panel with a crisp rounded ring.</summary>
        public static Image Glass(Transform parent, string name, int radius = Radius)
        {
            var p = Panel(parent, name, RH.Ink, radius);
            Outline(p.transform, RH.W(0.18f), radius);
            return p;
        }

        public static Image Rule(Transform parent, float y, float inset = 0, float alpha = 0.3f)
        {
            var img = Panel(parent, "Rule", RH.W(alpha), 0, false);
            // Pinned to the top edge and stretched across: a negative y moves it down from the
            // top, the width loses inset on each side and the height is 1. Inset 10 in a 300 wide
            // parent gives a 280 wide rule.
            Place(img.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, y), new Vector2(-inset * 2, 1));
            return img;
        }

        public static Text Label(Transform parent, string text, int size, Color c, Font font = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<Text>();
            t.font = font ?? Body; t.text = text; t.fontSize = size; t.color = c; t.alignment = align;
            t.supportRichText = true; t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow; t.raycastTarget = false;
            return t;
        }

        /// <summary>Adds letter tracking (em-fractions).</summary>
        public static Text Track(Text t, float em)
        {
            // Reuses an existing Tracking, so a second call only changes em. The == test, unlike
            // ??, also takes the editor's placeholder for a missing component as none.
            var tr = t.GetComponent<Tracking>();
            if (tr == null) tr = t.gameObject.AddComponent<Tracking>();
            tr.em = em;
            return t;
        }

        /// <summary>Stencil caps with wide tracking.</summary>
        public static Text Kicker(Transform parent, string text, int size = 13, float alpha = 0.55f)
        {
            var t = Label(parent, text.ToUpper(), size, RH.W(alpha), Mono);
            return Track(t, 0.08f);
        }

        public static Image Bar(Transform parent, Color bg, Color fill, out Image fillImg, int radius = 0)
        {
            var track = Panel(parent, "Bar", bg, radius, false);
            // The fill is a child stretched over the track; as a horizontal Filled image starting
            // at the left, its fillAmount sets how much of the bar shows, which is why it is
            // handed back through fillImg.
            fillImg = Panel(track.transform, "Fill", fill, 0, false);
            Fill(fillImg.rectTransform);
            fillImg.type = Image.Type.Filled; fillImg.fillMethod = Image.FillMethod.Horizontal; fillImg.fillOrigin = 0;
            fillImg.sprite = Mats.Rounded(1, 0);
            return track;
        }

        public static JuicyButton Button(Transform parent, string label, Action onClick, Color accent, int fontSize = 22, Font font = null)
        {
            // The color is replaced by black at half alpha, the same as JuicyButton.idle, so the
            // hover blend starts from the idle color.
            var bg = Panel(parent, "Btn_" + label, RH.W(0f), Radius);
            bg.color = new Color(0, 0, 0, 0.5f);
            var b = bg.gameObject.AddComponent<JuicyButton>();
            b.bg = bg; b.accent = accent; b.onClick = onClick;
            b.border = Outline(bg.transform, RH.W(0.35f));
            // Label size is 74 percent of fontSize with a floor of 12: 22 gives 16, and 14 gives
            // 10, which is raised to 12.
            int num = Mathf.Max(12, Mathf.RoundToInt(fontSize * 0.74f));
            var txt = Label(bg.transform, label != null ? label.ToUpper() : "", num, RH.TextHi, font ?? Bold, TextAnchor.MiddleCenter);
            Fill(txt.rectTransform);
            Track(txt, 0.09f);
            b.label = txt;
            return b;
        }

        public static Shadow Glow(Graphic g, Color c, float dist = 2f)
        {
            // Outline here is the UnityEngine.UI effect component, not the UI.Outline method, and
            // it is returned as its Shadow base.
            var o = g.gameObject.AddComponent<Outline>();
            o.effectColor = c; o.effectDistance = new Vector2(dist, -dist);
            return o;
        }

        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
        /// <summary>
        /// Wraps s in a rich text color tag using the RGB hex of c, so alpha is dropped; labels
        /// made here have rich text on.
        /// </summary>
        public static string Col(string s, Color c) => $"<color=#{Hex(c)}>{s}</color>";
    }

    /// <summary>Button with hover tint, press squash and click sounds.</summary>
    public class JuicyButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public Image bg, border;
        public Text label;
        public RectTransform bar;
        public Action onClick;
        public Color accent = RH.Accent;
        public Action onHover, onExit;
        public bool interactable = true;
        public bool invert = true;   // true: hover tints panel; false: hover brightens border
        public bool filled;          // solid white fill
        public bool tintLabel = true;
        public bool selected;
        public bool pulse;
        public Color idle = new Color(0, 0, 0, .5f);
        Vector3 baseScale = Vector3.one;
        /// <summary>
        /// Smoothed highlight amount from 0 to 1, driven in Update.
        /// </summary>
        float h;
        bool hover;

        void Start() => baseScale = transform.localScale;
        /// <summary>
        /// Hover is recorded even when the button is not interactable, so it lights if it becomes
        /// interactable under the pointer; the sound and onHover happen only when it is
        /// interactable.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { hover = true; if (!interactable) return; Audio.Play(Sfx.Hover, .4f, 1f, .15f); onHover?.Invoke(); }
        public void OnPointerExit(PointerEventData e) { hover = false; Tween.Scale(transform, baseScale, .2f, Ease.OutCubic); onExit?.Invoke(); }
        public void OnPointerDown(PointerEventData e) { if (interactable) Tween.Scale(transform, baseScale * .97f, .08f, Ease.OutQuad); }
        public void OnPointerUp(PointerEventData e) { Tween.Scale(transform, baseScale, .25f, Ease.OutExpo); }
        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button counts; a disabled button answers with an error sound and a
            // shake instead of calling onClick.
            if (e.button != PointerEventData.InputButton.Left) return;
            if (!interactable) { Audio.Play(Sfx.Error, .5f, 1f, .06f); Tween.ShakePos(transform, 5f, .25f); return; }
            Audio.Play(Sfx.Click, .8f, 1f, .06f); onClick?.Invoke();
        }

        void Update()
        {
            float dt = Time.unscaledDeltaTime;
            bool lit = (hover || selected) && interactable;
            // Frame-rate independent easing on unscaled time, so it keeps running when timeScale
            // is 0: each frame closes 1 - e^(-14 dt) of the gap, about 21 percent at 60 fps.
            h = Mathf.Lerp(h, lit ? 1f : 0f, 1f - Mathf.Exp(-dt * 14f));
            // red means destructive; everything else lights white
            bool destructive = accent.r > 0.9f && accent.g < 0.4f && accent.b < 0.4f;
            var acc = destructive ? RH.Red : RH.White;
            Color panelTint, bdr, lab;
            // Checked in order: disabled, then filled, then invert, then the border-brightening
            // style.
            if (!interactable) { panelTint = new Color(0, 0, 0, .35f); bdr = RH.W(.1f); lab = RH.W(.3f); }
            else if (filled) { panelTint = Color.Lerp(RH.White, RH.W(.8f), h); bdr = RH.White; lab = Color.black; }
            else if (invert) { panelTint = Color.Lerp(idle, acc, h); bdr = Color.Lerp(RH.W(.35f), acc, h); lab = Color.Lerp(RH.TextHi, destructive ? Color.white : Color.black, h); }
            else { panelTint = Color.Lerp(idle, RH.W(.1f), h); bdr = Color.Lerp(RH.W(.15f), RH.White, h); lab = RH.TextHi; }
            // Pulse swings the border between its color and white, with a period of 2π / 5 ≈ 1.26
            // s.
            if (pulse && interactable) bdr = Color.Lerp(bdr, RH.White, .5f + .5f * Mathf.Sin(Time.unscaledTime * 5f));
            if (bg) bg.color = Color.Lerp(bg.color, panelTint, 1f - Mathf.Exp(-dt * 20f));
            if (border) border.color = bdr;
            if (label && tintLabel && invert) label.color = lab;
            else if (label && tintLabel) label.color = interactable ? RH.TextHi : RH.W(.3f);
        }
    }

    /// <summary>Shifts glyph advances to add letter-spacing.</summary>
    [RequireComponent(typeof(Text))]
    public class Tracking : BaseMeshEffect
    {
        public float em = 0.08f;
        /// <summary>
        /// Shared by every Tracking; each ModifyMesh clears and refills them before use.
        /// </summary>
        static readonly System.Collections.Generic.List<UIVertex> stream = new System.Collections.Generic.List<UIVertex>();
        static readonly System.Collections.Generic.List<int> lineStarts = new System.Collections.Generic.List<int>();

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh.currentVertCount == 0 || Mathf.Approximately(em, 0)) return;
            var t = GetComponent<Text>();
            // Extra advance per glyph in pixels: em 0.08 at size 13 gives 1.04.
            float adv = em * t.fontSize;
            stream.Clear(); vh.GetUIVertexStream(stream);
            // The stream holds six vertices, two triangles, per glyph quad.
            int q = stream.Count / 6;
            if (q == 0) return;
            lineStarts.Clear(); lineStarts.Add(0);
            for (int i = 1; i < q; i++)
            {
                float left = Left(i), prevLeft = Left(i - 1);
                float top = Top(i), prevTop = Top(i - 1);
                // A new line starts where a quad's left edge jumps back left, or where its top
                // drops by more than 0.6 of the font size.
                if (left < prevLeft - .01f || top < prevTop - t.fontSize * .6f) lineStarts.Add(i);
            }
            lineStarts.Add(q);
            float pivot = t.alignment == TextAnchor.UpperCenter || t.alignment == TextAnchor.MiddleCenter || t.alignment == TextAnchor.LowerCenter ? .5f
                        : t.alignment == TextAnchor.UpperRight || t.alignment == TextAnchor.MiddleRight || t.alignment == TextAnchor.LowerRight ? 1f : 0f;
            for (int l = 0; l + 1 < lineStarts.Count; l++)
            {
                int a = lineStarts[l], b = lineStarts[l + 1];
                // A line of n glyphs gains (n - 1) × adv in width, and x0 moves it back by pivot
                // times that, so the aligned point stays put. Five centered glyphs with adv 2 give
                // x0 = -4 and shifts of -4, -2, 0, 2 and 4.
                float x0 = -(b - a - 1) * adv * pivot;
                for (int i = a; i < b; i++)
                {
                    float shift = (i - a) * adv + x0;
                    for (int k = 0; k < 6; k++) { var v = stream[i * 6 + k]; v.position.x += shift; stream[i * 6 + k] = v; }
                }
            }
            vh.Clear(); vh.AddUIVertexTriangleStream(stream);
        }

        /// <summary>
        /// Left and Top return a quad's smallest x and largest y, read from the shared stream.
        /// </summary>
        static float Left(int q) { float m = float.MaxValue; for (int i = 0; i < 6; i++) m = Mathf.Min(m, stream[q * 6 + i].position.x); return m; }
        static float Top(int q) { float m = float.MinValue; for (int i = 0; i < 6; i++) m = Mathf.Max(m, stream[q * 6 + i].position.y); return m; }
    }

    /// <summary>Tooltip on hover on an arbitrary target. The HUD shows the text.</summary>
    public class Hoverable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Func<string> text;
        /// <summary>
        /// The text is fetched at hover time; a null func sends null, the same as on exit.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) => GameManager.I?.hud?.ShowTooltip(text?.Invoke());
        public void OnPointerExit(PointerEventData e) => GameManager.I?.hud?.ShowTooltip(null);
        /// <summary>
        /// Disabling the target also clears the tooltip, so one shown while it was hovered doesn't
        /// outlast it.
        /// </summary>
        void OnDisable() { if (GameManager.I != null && GameManager.I.hud != null) GameManager.I.hud.ShowTooltip(null); }
    }

    /// <summary>Counter that rolls up/down, for money, hp, earnings.</summary>
    public class RollingNumber
    {
        public float shown, target;
        public float Step(float dt)
        {
            float d = target - shown;
            // Within 0.5 it snaps to target; otherwise it closes 1 - e^(-8 dt) of the gap. Going
            // from 0 to 100 with dt 0.1, the first step reaches about 55.
            if (Mathf.Abs(d) < .5f) shown = target;
            else shown += d * (1f - Mathf.Exp(-dt * 8f));
            return shown;
        }
    }
}
