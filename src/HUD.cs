/*
 * Builds and runs a screen-space overlay HUD. Create adds the component to a new GameObject and
 * calls Build, which makes sure an EventSystem exists, sets up a scaled canvas and stacks its
 * layers in sibling order: world markers and floating text at the back, then a vignette, the
 * gameplay root, a cinematic overlay with letterbox bars and a countdown, the menus, the tooltip
 * and cursor hint, and flash, wipe and fade on top. Transitions and per-frame work run on unscaled
 * time, so they keep moving when game time is paused. Each frame Update moves the pooled floating
 * labels and per-building markers and keeps the tooltip and hint beside the mouse. It ticks the
 * gameplay panels only while GameManager reports play, and it ticks the menus on every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace WelraTo
{
    /// Command console. Three dark-glass overlay columns - status chips on the
    /// left, objectives under them, build dock on the right - over a clean, uncluttered
    /// viewport. Every panel slides/fades; every number punches; in-world signals come
    /// from a texture-rendered radar, floating gains and world markers.
    public partial class HUD : MonoBehaviour
    {
        public Canvas canvas;
        RectTransform root;
        RectTransform gameRoot, overlay;
        RectTransform floatLayer, markerLayer;
        Image fade, flash, vignette, wipe, letterTop, letterBot;
        Text tooltip, cursorHint, countdown;
        RectTransform tooltipRT;
        const float TopH = 58f, SW = 316f, Pad = 14f;
        float sideX;
        /// <summary>
        /// Build shelf width shrinks as sideX grows and never goes below zero: sideX 100 gives 216,
        /// sideX 400 gives 0.
        /// </summary>
        float SideW => Mathf.Max(0f, SW - sideX);

        RectTransform chipRow;             // top bar: clock + colony chips
        Text clockText, colonyText;
        Image clockIcon;
        RectTransform objPanel;            // objectives under the chips
        Text objStage, objTitle, objHint, objNext, objReward;
        Image objFill, objCheck;
        Objective shownObj;
        Vector3 objTitleBase;
        bool objTitleBaseSet;
        // build shelf (right): colony + radar + power up top, tools beside the
        // object panel, and the building grid dropping from below it
        RectTransform side;                // aligned to the right edge, width SideW
        RectTransform gridContent;         // category rows + collapsible grid
        Radar radar;
        Text powerText;
        Image batteryFill;
        JuicyButton padBtn, sideHandle;    // build shelf tab / in-shelf return tab
        Text padCost;
        RectTransform info;
        Text infoTitle, infoStatus, infoStats, infoExtra;
        Image infoHp, infoBuild;
        JuicyButton infoToggle, infoDemolish, infoAction;
        Building infoB; Colonist infoC;
        bool infoShown;
        RectTransform notifRoot, hazard;
        Text hazardText, hazardKicker;
        Image hazardBg, hazardBorder, hazardDot;
        RectTransform banner, stageCard, siteTitle, toastRT;
        Text bannerTitle, bannerSub, stageNum, stageName, stageSub, siteTitleText, toastText;
        Image bannerLine;
        CanvasGroup stageCG, toastCG, siteTitleCG;
        int bannerSerial;

        RectTransform mainMenu, settings, credits, pause, tutorial, victory;
        CanvasGroup mainCG, settingsCG, creditsCG, pauseCG, victoryCG;
        Text titleText, subtitleText, tutText, tutStep, victoryStats;
        RectTransform titleRule;
        JuicyButton continueBtn;
        int tutIndex;
        public bool PauseOpen { get; private set; }

        RectTransform missions;
        CanvasGroup missionsCG;
        RawImage mapImage;
        Camera mapCam;
        RenderTexture mapRT;
        Transform mapRoot, mEarth, mMoon, mMars;
        RectTransform flightList, plannerRoot, mapLabels;
        Text planFrom, planFuel, planRisk, planCargo, planReason;
        Text planCrew, planKit;
        Image planCargoFill;
        JuicyButton launchBtn;
        int crew = 1;
        Text earthLbl, moonLbl, marsLbl;

        RectTransform visitPill;
        Image visitDot, visitBorder;

        public static HUD Create()
        {
            var go = new GameObject("HUD");
            var hud = go.AddComponent<HUD>();
            // Build runs straight after AddComponent, so every field is assigned before the caller
            // gets the instance back.
            hud.Build();
            return hud;
        }

        void Build()
        {
            // Without an EventSystem the GraphicRaycaster and buttons get no pointer input, so one
            // is made here, and only when the scene has none, so it never adds a duplicate.
            if (Object.FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // Sizes are scaled against a 1920x1080 reference, weighted 40% toward width and 60%
            // toward height, so the fixed pixel sizes used below keep their proportions at other
            // resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.6f;
            gameObject.AddComponent<GraphicRaycaster>();
            // Adding the Canvas turns this object's Transform into a RectTransform, so this cast
            // only works after that AddComponent.
            root = (RectTransform)transform;

            // Later siblings draw over earlier ones, so markers and floating text made first stay
            // behind every panel, menu and transition created after them.
            markerLayer = UI.Fill(UI.Rect(root, "Markers"), 0);
            floatLayer = UI.Fill(UI.Rect(root, "FloatText"), 0);

            vignette = UI.Panel(root, "Vignette", new Color(0, 0, 0, 0.35f), UI.Radius, false);
            vignette.sprite = Mats.Vignette(); vignette.type = Image.Type.Simple;
            UI.Fill((RectTransform)vignette.transform, 0);

            gameRoot = UI.Fill(UI.Rect(root, "Game"), 0);
            // Letterbox fades this CanvasGroup and toggles its raycast blocking, so it must exist
            // before that method is called.
            gameRoot.gameObject.AddComponent<CanvasGroup>();
            BuildTopBar();
            BuildObjectives();
            BuildBuildBar();
            BuildInfoPanel();
            BuildNotifications();
            BuildHazardBanner();
            BuildMissions();
            // The gameplay panels are built while active and then left inactive.
            gameRoot.gameObject.SetActive(false);

            overlay = UI.Fill(UI.Rect(root, "Overlay"), 0);
            letterTop = UI.Panel(overlay, "LetterTop", Color.black);
            // The top bar is anchored to the top edge and raised 120 while 110 tall, so it starts
            // fully off-screen; Letterbox slides both bars to 0 to show them.
            UI.Place((RectTransform)letterTop.transform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0.5f, 1), new Vector2(0, 120), new Vector2(0, 110));
            letterBot = UI.Panel(overlay, "LetterBot", Color.black);
            UI.Place((RectTransform)letterBot.transform, new Vector2(0, 0), new Vector2(1, 0),
                new Vector2(0.5f, 0), new Vector2(0, -120), new Vector2(0, 110));

            countdown = UI.Track(UI.Label(overlay, "", 180, RH.White, UI.Head, TextAnchor.MiddleCenter), 0.04f);
            UI.Place((RectTransform)countdown.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(1400, 260));

            BuildBannerAndCards();
            BuildMenus();
            BuildTutorial();

            // A bottom-left pivot lets Update place the tooltip's corner directly at an offset
            // from the mouse.
            tooltipRT = UI.Glass(root, "Tooltip", 4).rectTransform;
            tooltipRT.pivot = new Vector2(0, 0);
            tooltip = UI.Label(tooltipRT, "", 17, RH.W(0.85f));
            tooltip.lineSpacing = 1.1f;
            UI.Fill(tooltip.rectTransform, 12);
            tooltipRT.gameObject.SetActive(false);

            cursorHint = UI.Track(UI.Label(root, "", 14, RH.White, UI.MonoMed), 0.04f);
            UI.Place((RectTransform)cursorHint.transform, Vector2.zero, Vector2.zero,
                new Vector2(0, 1), Vector2.zero, new Vector2(400, 30));

            flash = UI.Panel(root, "Flash", new Color(1, 1, 1, 0), UI.Radius, false);
            UI.Fill((RectTransform)flash.transform, 0);
            wipe = UI.Panel(root, "Wipe", Color.black);
            // The wipe band starts far to the left, tilted 8 degrees, and stays disabled until
            // WipeRoutine sizes and moves it.
            UI.Place((RectTransform)wipe.transform, new Vector2(0, 0), new Vector2(1, 1),
                new Vector2(.5f, .5f), new Vector2(-2600, 0), new Vector2(400, 0));
            wipe.rectTransform.localRotation = Quaternion.Euler(0, 0, -8);
            wipe.enabled = false;
            fade = UI.Panel(root, "Fade", Color.black);
            UI.Fill((RectTransform)fade.transform, 0);
            // The fade starts fully opaque and fades to clear over 1.2 s, so the HUD opens from
            // black.
            fade.color = new Color(0, 0, 0, 1);
            StartCoroutine(FadeRoutine(0, 1.2f));
        }

        // ---------------------------------------------------------------
        //  Screen transitions
        // ---------------------------------------------------------------
        public IEnumerator FadeRoutine(float to, float dur)
        {
            // The tween starts from the current alpha, so a new fade started mid-way continues
            // smoothly instead of jumping.
            float from = fade.color.a, t = 0;
            // Input is blocked at once when fading toward dark and released at once when fading
            // toward clear, before the alpha has moved.
            fade.raycastTarget = to > 0.5f;
            while (t < dur)
            {
                t += Time.unscaledDeltaTime;
                fade.color = new Color(0, 0, 0, Mathf.Lerp(from, to, Tween.Evaluate(Ease.InOutCubic, t / dur)));
                yield return null;
            }
            // The loop can stop a little before or past the end, so the final alpha is set exactly
            // to the target.
            fade.color = new Color(0, 0, 0, to);
        }
        public IEnumerator WipeRoutine(bool cover)
        {
            // a dark band sweeps across the screen - covering it on the way in,
            // uncovering it on the way out
            var rt = wipe.rectTransform;
            // The band is resized from the current canvas width each run, so the sweep adapts to
            // the resolution.
            float w = root.rect.width;
            rt.sizeDelta = new Vector2(w * 0.5f, 600);
            // off is half the band's width plus half the canvas width plus a 400 margin, which
            // puts the band fully outside the screen at plus or minus off and over the centre at
            // zero.
            float off = (rt.rect.width + w) * 0.5f + 400;
            wipe.enabled = true;
            // Covering sweeps in from the left to the centre with OutCubic; uncovering carries on
            // from the centre off to the right with InCubic, so the band always travels left to
            // right.
            Vector2 from = cover ? new Vector2(-off, 0) : Vector2.zero;
            Vector2 to = cover ? Vector2.zero : new Vector2(off, 0);
            float t = 0, dur = 0.35f;
            while (t < dur)
            {
                t += Time.unscaledDeltaTime;
                rt.anchoredPosition = Vector2.Lerp(from, to, Tween.Evaluate(cover ? Ease.OutCubic : Ease.InCubic, t / dur));
                yield return null;
            }
            rt.anchoredPosition = to;
            // The band is disabled only after uncovering; after covering it stays on screen until
            // the matching uncover call.
            if (!cover) wipe.enabled = false;
        }
        public void Flash(Color c, float dur)
        {
            // Only the alpha is tweened after this; the RGB of c is kept as the flash fades.
            flash.color = c;
            Tween.Value(flash, 0, c.a, 0, dur, Ease.OutQuad,
                a => flash.color = new Color(c.r, c.g, c.b, a));
        }

        public void Letterbox(bool on)
        {
            // on slides both bars to 0, onto the screen; off moves them back to plus or minus 120,
            // just outside it.
            Tween.Anchored(letterTop.rectTransform, new Vector2(0, on ? 0 : 120), 0.5f);
            Tween.Anchored(letterBot.rectTransform, new Vector2(0, on ? 0 : -120), 0.5f);
            var g = gameRoot.GetComponent<CanvasGroup>();
            Tween.Fade(g, on ? 0 : 1, 0.4f);
            // blocksRaycasts flips at once, not when the fade ends, so clicks stop even while the
            // panels are still visible.
            g.blocksRaycasts = !on;                     // no build/dig during a cutscene
            markerLayer.gameObject.SetActive(!on);
        }

        public void Countdown(string s)
        {
            countdown.text = s;
            countdown.color = RH.White;
            // Each call resets the colour to opaque white and the scale to 1.15, so a new count
            // such as "2" restarts the punch from the top.
            countdown.transform.localScale = Vector3.one * 1.15f;
            Tween.Scale(countdown.transform, Vector3.one, 0.6f, Ease.OutExpo);
            // A second tween only changes the alpha and keeps the current RGB.
            Tween.Value(countdown, 1, 1, 0, 0.9f, Ease.InQuad,
                a => countdown.color = new Color(countdown.color.r, countdown.color.g, countdown.color.b, a), true, null, 0.3f);
        }

        public void ShowTooltip(string s)
        {
            // A null or empty string hides the tooltip instead of showing an empty box.
            if (string.IsNullOrEmpty(s)) { tooltipRT.gameObject.SetActive(false); return; }
            tooltip.text = s;
            tooltipRT.gameObject.SetActive(true);
            // The text is measured unwrapped to find its natural width, plus 32 of padding, capped
            // at 460: a 120-wide line gives 152, while an 800-wide one is capped at 460 and wraps.
            tooltip.horizontalOverflow = HorizontalWrapMode.Overflow;
            float want = Mathf.Min(460f, tooltip.preferredWidth + 32f);
            tooltip.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The 100 height is only temporary, so the label can be refitted at that width with a
            // 16 inset and its wrapped height read back.
            tooltipRT.sizeDelta = new Vector2(want, 100);
            UI.Fill(tooltip.rectTransform, 16);
            float want2 = tooltip.preferredHeight + 32f;
            // The height is the wrapped text plus 32, with 44 as the minimum.
            tooltipRT.sizeDelta = new Vector2(want, Mathf.Max(44, want2));
            tooltipRT.localScale = Vector3.one * 0.9f;
            Tween.Scale(tooltipRT, Vector3.one, 0.15f, Ease.OutBack);
        }

        /// <summary>
        /// Null becomes empty, which Update treats as having no hint, so it stops moving the label.
        /// </summary>
        public void SetCursorHint(string s) { cursorHint.text = s ?? ""; }

        // ---------------------------------------------------------------
        //  Floating UI text in a pool — region gains rise and fade without
        //  allocating a GameObject per pop.
        // ---------------------------------------------------------------
        class Floater { public Text t; public Vector3 world; public float age, life, scale; public Color c; }

        public void FloatText(Vector3 world, string text, Color c, float scale)
        {
            // With 10 labels alive, new pops are dropped instead of queued.
            if (floaters.Count >= 10) return;                       // never let a wave flood the screen
            foreach (var f in floaters)                             // skip a repeat of a still-fresh pop
                if (f.t.text == text && f.age < 0.5f) return;
            // Pooled labels are reused when there are any; a new one is made only when the pool is
            // empty.
            Text t = floatPool.Count > 0 ? floatPool.Pop() : null;
            if (t == null)
            {
                t = UI.Label(floatLayer, "", 26, Color.white, UI.Bold, TextAnchor.MiddleCenter);
                t.rectTransform.sizeDelta = new Vector2(600, 40);
                var sh = t.gameObject.AddComponent<Shadow>();
                sh.effectColor = new Color(0, 0, 0, 0.8f);
                sh.effectDistance = new Vector2(2, -2);
            }
            t.gameObject.SetActive(true);
            // The font scales from 26: scale 1.5 gives 39.
            t.text = text; t.color = c; t.fontSize = Mathf.RoundToInt(26 * scale);
            floaters.Add(new Floater { t = t, world = world, life = 1.8f, scale = scale, c = c });
        }

        void UpdateFloaters(float dt)
        {
            var cam = GameManager.I != null ? GameManager.I.rig.cam : null;
            // Looping backwards keeps the indices valid while RemoveAt takes out expired entries.
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                var f = floaters[i];
                f.age += dt;
                // Without a camera every label is returned to the pool at once, since none can be
                // placed.
                if (f.age >= f.life || cam == null)
                {
                    f.t.gameObject.SetActive(false);
                    floatPool.Push(f.t); floaters.RemoveAt(i); continue;
                }
                // Labels rise 2.2 world units per second of age from their spawn point.
                Vector3 sp = cam.WorldToScreenPoint(f.world + Vector3.up * f.age * 2.2f);
                // Behind the camera the label is hidden but keeps aging, so it can reappear or
                // expire normally.
                if (sp.z < 0) { f.t.enabled = false; continue; }
                f.t.enabled = true;
                f.t.rectTransform.position = sp;
                float t = f.age / f.life;
                // For the first 0.15 s the scale overshoots with OutBack, then stays at 1.
                float pop = f.age < 0.15f ? Tween.Evaluate(Ease.OutBack, f.age / 0.15f) : 1f;
                f.t.transform.localScale = Vector3.one * pop;
                // Alpha stays full for 70% of life (1.26 s of 1.8) and then drops linearly; at 85%
                // of life it is 0.5.
                f.t.color = new Color(f.c.r, f.c.g, f.c.b, t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f);
            }
        }

        // ---------------------------------------------------------------
        //  World markers — small floating chips over a building's top:
        //  build %, BROKEN, repair warning. One per building, pooled.
        // ---------------------------------------------------------------
        class Marker { public RectTransform rt; public Text txt; public Image icon; }

        Marker NewMarker()
        {
            var m = new Marker();
            // Each chip has a text label filling it and a 34x34 power icon; only one of the two is
            // enabled at a time.
            m.rt = UI.Rect(markerLayer, "Marker");
            m.rt.sizeDelta = new Vector2(300, 40);
            m.txt = UI.Label(m.rt, "", 16, Color.white, UI.Bold, TextAnchor.MiddleCenter);
            UI.Fill(m.txt.rectTransform, 0);
            m.txt.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);
            var iconRT = UI.Rect(m.rt, "PowerIcon");
            iconRT.sizeDelta = new Vector2(34, 34);
            m.icon = iconRT.gameObject.AddComponent<Image>();
            m.icon.sprite = Mats.PowerIcon(96);
            m.icon.preserveAspect = true;
            m.icon.raycastTarget = false;
            return m;
        }

        void UpdateMarkers()
        {
            var gm = GameManager.I;
            // Outside of play every marker is hidden but kept in the dictionary.
            if (gm == null || !gm.Playing) { foreach (var m in markers.Values) m.rt.gameObject.SetActive(false); return; }
            var site = gm.CurrentSite;
            var cam = gm.rig.cam;

            // prune markers for demolished / off-site buildings
            markerRemove.Clear();
            // Keys are collected first because removing from a Dictionary while looping over it
            // throws. A destroyed building compares equal to null, and buildings from another site
            // are pruned too.
            foreach (var kv in markers)
                if (kv.Key == null || kv.Key.site != site) markerRemove.Add(kv.Key);
            foreach (var b in markerRemove)
            {
                if (markers.TryGetValue(b, out var mm) && mm != null && mm.rt != null) Destroy(mm.rt.gameObject);
                markers.Remove(b);
            }

            foreach (var b in site.buildings)
            {
                string txt = null; Color col = Color.white;
                bool powerIcon = false;
                // The checks go in priority order: construction, broken, freezing, under half
                // health, then a power consumer on a site below 0.6 power. A null txt means no
                // marker; an empty one means the power icon only.
                if (!b.Built) { txt = Mathf.RoundToInt(b.BuildFrac * 100f) + "%"; col = RH.Gold; }
                else if (b.Broken) { txt = "! BROKEN"; col = RH.Red; }
                else if (b.freezing) { txt = "* FREEZING"; col = RH.Ice; }
                else if (b.HpFrac < 0.5f) { txt = "REPAIR " + Mathf.RoundToInt(b.HpFrac * 100f) + "%"; col = new Color(1f, 0.6f, 0.3f); }
                else if (b.def.power < 0 && site.powerFactor < 0.6f) { powerIcon = true; txt = ""; }

                if (!markers.TryGetValue(b, out var mk))
                {
                    // A chip is created only the first time a building needs one; after that it is
                    // hidden rather than destroyed when the building has nothing to show.
                    if (txt == null) continue;
                    mk = NewMarker();
                    markers[b] = mk;
                }
                if (txt == null) { mk.rt.gameObject.SetActive(false); continue; }

                Vector3 sp = cam.WorldToScreenPoint(b.Top);
                // Chips are hidden behind the camera and during cinematics.
                bool show = sp.z > 0 && !gm.inCinematic;
                mk.rt.gameObject.SetActive(show);
                if (!show) continue;
                mk.rt.position = sp;
                float dist = (cam.transform.position - b.Top).magnitude;
                // Broken buildings pulse their chip by plus or minus 8%.
                float pulse = b.Broken ? 1f + Mathf.Sin(Time.unscaledTime * 8f) * 0.08f : 1f;
                mk.txt.enabled = !powerIcon; mk.icon.enabled = powerIcon;
                if (powerIcon)
                {
                    // The power icon's alpha breathes between 0.45 and 1 and its scale grows by up
                    // to 6%.
                    float pp = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
                    mk.icon.color = new Color(1, 1, 1, Mathf.Lerp(0.45f, 1f, pp));
                    pulse = 1f + pp * 0.06f;
                }
                else { mk.txt.text = txt; mk.txt.color = col; }
                // Chips shrink with distance: at 55 units or nearer the scale is 1, and at 110 it
                // would be 0.5 but is clamped to 0.55.
                mk.rt.localScale = Vector3.one * pulse * Mathf.Clamp(55f / dist, 0.55f, 1f);
            }
        }

        void Update()
        {
            // Unscaled time keeps floaters, markers and panels animating while game time is
            // paused.
            float dt = Time.unscaledDeltaTime;
            UpdateFloaters(dt);
            UpdateMarkers();
            if (tooltipRT.gameObject.activeSelf)
            {
                var mp = (Vector2)Input.mousePosition;
                // sizeDelta is in canvas units, so it is multiplied by the scale factor to compare
                // with screen pixels.
                Vector2 sz = tooltipRT.sizeDelta * canvas.scaleFactor;
                float x = mp.x + 18, y = mp.y + 18;
                // Near the right or top edge the tooltip flips to the other side of the cursor: on
                // a 1920 screen with the mouse at x 1800 and a 300-pixel tooltip, 1818 + 300
                // overflows, so x becomes 1490.
                if (x + sz.x > Screen.width) x = mp.x - sz.x - 10;
                if (y + sz.y > Screen.height) y = mp.y - sz.y - 10;
                tooltipRT.position = new Vector3(x, y, 0);
            }
            if (!string.IsNullOrEmpty(cursorHint.text))
                cursorHint.rectTransform.position = (Vector2)Input.mousePosition + new Vector2(22, -14);

            if (GameManager.I != null && GameManager.I.Playing)
            {
                UpdateTopBar(dt);
                UpdateObjectives(dt);
                UpdateInfo(dt);
                UpdateBuildBar(dt);
                UpdateHazard(dt);
                UpdateNotifications(dt);
                // The missions map is only updated while it is open.
                if (GameManager.I.mapOpen) UpdateMissions(dt);
            }
            // Menus update on every frame, even outside play, so the title and pause screens keep
            // animating.
            UpdateMenus(dt);
        }
    }
}
