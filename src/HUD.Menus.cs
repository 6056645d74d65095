/*
 * Builds and drives the menu layer of the in-game interface: the main menu, settings and credits
 * windows, the pause screen, the victory screen and the step-by-step tutorial box. BuildMenus and
 * BuildTutorial create every element once, parent them under overlay, store references in shared
 * fields, and leave most screens inactive. The Show and Open methods later toggle those objects
 * and animate them in, while the Close methods fade or slide them out and then deactivate them.
 * Pause and victory also change game speed through GameManager, and ShowPause keeps the speed to
 * restore in prevSpeed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    // Entire in-game interface: buttons, panels with sliders/checkboxes, tooltips, toasts.
    public partial class HUD : MonoBehaviour
    {
        void BuildMenus()
        {
            // MAIN MENU
            mainMenu = UI.Fill(UI.Rect(overlay, "MainMenu"));
            mainCG = mainMenu.gameObject.AddComponent<CanvasGroup>();
            // The left-dark shade and the bottom gradient sit behind the text so light scenery
            // does not wash out the title and buttons.
            var shade = UI.Panel(mainMenu, "Shade", Color.white); shade.sprite = HorizontalShade(); shade.type = Image.Type.Simple;
            UI.Fill(shade.rectTransform);
            var bottom = UI.Panel(mainMenu, "Bottom", Color.white); bottom.sprite = Mats.Gradient(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0.8f)); bottom.type = Image.Type.Simple;
            UI.Place(bottom.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), Vector2.zero, new Vector2(0, 260));

            UI.Place(UI.Kicker(mainMenu, "SPACEX-INSPIRED COLONY STRATEGY", 15, .6f).rectTransform,
                new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(120, 300), new Vector2(900, 30));
            // Title, rule and subtitle are kept in fields because ShowMainMenu resets and
            // re-animates them on every entry.
            titleText = UI.Track(UI.Label(mainMenu, "WELRATO", 112, RH.White, UI.Head), 0.02f);
            UI.Place(titleText.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(112, 214), new Vector2(1300, 150));
            titleRule = UI.Panel(mainMenu, "Rule", RH.W(0.35f)).rectTransform;
            // The rule starts at width 0 and is grown to 620 by ShowMainMenu.
            UI.Place(titleRule, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(120, 140), new Vector2(0, 1));
            subtitleText = UI.Label(mainMenu, "From Starbase to the Moon to Mars. Make humanity multiplanetary.", 22, RH.W(0.85f), UI.Body);
            UI.Place(subtitleText.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(122, 108), new Vector2(1000, 36));

            // names and acts are matched by index, so reordering one array without the other gives
            // buttons the wrong actions.
            string[] names = { "CONTINUE", "NEW CAMPAIGN", "SETTINGS", "CREDITS", "QUIT" };
            System.Action[] acts = { () => GameManager.I.ContinueGame(),
                () => { if (SaveSystem.HasSave) SaveSystem.Delete(); GameManager.I.NewGame(); },
                () => OpenPanel(settings, settingsCG),
                () => OpenPanel(credits, creditsCG),
                () => Application.Quit() };
            for (int i = 0; i < names.Length; i++)
            {
                var b = UI.Button(mainMenu, names[i], acts[i], RH.Accent, 22, UI.Head);
                b.label.alignment = TextAnchor.MiddleLeft;
                b.label.rectTransform.offsetMin = new Vector2(22, 0);
                var rt = b.GetComponent<RectTransform>();
                // Buttons stack 60 units apart from y = 10, so i = 0..4 gives 10, -50, -110, -170,
                // -230. ShowMainMenu recomputes these same end positions, so both formulas must
                // change together.
                UI.Place(rt, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(120, 10 - i * 60), new Vector2(300, 48));
                menuButtons.Add(rt);
                // Only the reference is kept here; ShowMainMenu shows or hides it from
                // SaveSystem.HasSave.
                if (i == 0) continueBtn = b; // shown only when there is a save
            }

            UI.Place(UI.Kicker(mainMenu, "Music: WelraTo Dawn / Mission Control / Lunar Dawn / Red Dawn      Fan-made game, not affiliated with SpaceX or Tesla      v1.0", 11, .35f).rectTransform,
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(122, 28), new Vector2(-200, 24));
            UI.Place(UI.Kicker(mainMenu, "WASD pan  /  Right-drag pan  /  Middle-drag orbit  /  Wheel zoom  /  B build  /  F foundations  /  M missions  /  1-3 sites  /  Space pause", 11, .5f).rectTransform,
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(122, 56), new Vector2(-200, 24));

            // SETTINGS
            settings = PanelWindow("SETTINGS", out settingsCG, 640, 540);
            // y is the running vertical cursor from the window's top edge; each Slider call moves
            // it down, so later rows sit below earlier ones.
            float y = -100;
            Slider(settings, "Master volume", ref y, Audio.I.Master, v => { Audio.I.Master = v; Audio.I.ApplyVolumes(); });
            Slider(settings, "Music", ref y, Audio.I.MusicVol, v => { Audio.I.MusicVol = v; Audio.I.ApplyVolumes(); });
            // The effects slider plays a sound at the new volume so the player hears the level
            // while dragging.
            Slider(settings, "Effects", ref y, Audio.I.SfxVol, v => { Audio.I.SfxVol = v; Audio.I.ApplyVolumes(); Audio.Play(Sfx.Pop, .5f); });
            UI.Place(UI.Kicker(settings, "Graphics quality", 13, 0.6f).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(40, y), new Vector2(-80, 30));
            y -= 40;
            string[] qlabel = { "LOW", "MEDIUM", "HIGH" };
            var qBtns = new JuicyButton[3];
            for (int q = 0; q < 3; q++)
            {
                // The loop index is copied because a lambda in a C# for loop captures the single
                // shared q, which would be 3 once the loop ends. With the copy, each button
                // selects its own level.
                int qq = q;
                var qb = UI.Button(settings, qlabel[q], null, RH.Accent, 18, UI.Head);
                UI.Place(qb.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(40 + q * 186, y), new Vector2(176, 44));
                qBtns[q] = qb;
                // Clicking applies the level and marks only the clicked button as selected, so the
                // three act as a radio group.
                qb.onClick = () => { SetQuality(qq); for (int k = 0; k < 3; k++) qBtns[k].selected = k == qq; };
            }
            // With no stored value the default is 2, so HIGH is shown as selected.
            int curQ = PlayerPrefs.GetInt("quality", 2);
            for (int q = 0; q < 3; q++) qBtns[q].selected = q == curQ;
            y -= 64;
            var fs = UI.Button(settings, Screen.fullScreen ? "FULLSCREEN: ON" : "FULLSCREEN: OFF", null, RH.TextHi, 18, UI.Head);
            UI.Place(fs.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, y), new Vector2(300, 44));
            fs.onClick = () => { Screen.fullScreen = !Screen.fullScreen; fs.label.text = !Screen.fullScreen ? "FULLSCREEN: ON" : "FULLSCREEN: OFF"; };
            // The popup toggle flips Juice.PopupsOn and rewrites its own label from the new value.
            var popBtn = UI.Button(settings, Juice.PopupsOn ? "POPUPS: ON" : "POPUPS: OFF", null, RH.TextHi, 18, UI.Head);
            UI.Place(popBtn.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(360, y), new Vector2(240, 44));
            popBtn.onClick = () => { Juice.PopupsOn = !Juice.PopupsOn; popBtn.label.text = Juice.PopupsOn ? "POPUPS: ON" : "POPUPS: OFF"; };
            popBtn.gameObject.AddComponent<Hoverable>().text = () => "Production numbers over buildings when zoomed in close. Selected buildings always show them.";

            // CREDITS
            credits = PanelWindow("CREDITS", out creditsCG, 700, 520);
            // Rich-text tags give the section headings in the credits a grey colour.
            UI.Place(UI.Label(credits, "<b>WELRATO</b>\nA fan-made strategy game. Not affiliated with SpaceX or Tesla.\n\n" +
                "<color=#8F8F96>DESIGN, CODE & PROCEDURAL ART</color>\nBuilt in Unity 6 with HDRP\n\n" +
                "<color=#8F8F96>MODELS</color>\nCybertruck & Tesla Bot: community models (Sketchfab)\nStarship & Mechazilla tower: Rocket.blend\n\n" +
                "<color=#8F8F96>MUSIC</color>\nRed Horizon Dawn, Mission Control, Lunar Dawn, Red Dawn\n\n" +
                "<color=#8F8F96>FONTS</color>\nD-DIN by Datto, Roboto Mono by Google (SIL Open Font License)", 20, RH.TextHi, UI.Body, TextAnchor.UpperCenter).rectTransform,
                new Vector2(0, 0), new Vector2(1, 1), new Vector2(.5f, .5f), new Vector2(0, -30), new Vector2(-80, -150));

            // PAUSE
            pause = UI.Fill(UI.Rect(overlay, "Pause"));
            // The pause screen is a separate full overlay, not a PanelWindow, and ShowPause fades
            // it through pauseCG.
            pauseCG = pause.gameObject.AddComponent<CanvasGroup>();
            UI.Fill(UI.Panel(pause, "Bg", new Color(0, 0, 0, 0.8f), 0, true).rectTransform);
            UI.Place(UI.Track(UI.Label(pause, "PAUSED", 72, RH.White, UI.Head, TextAnchor.MiddleCenter), 0.04f).rectTransform,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 220), new Vector2(800, 100));
            string[] pn = { "RESUME", "SAVE GAME", "SETTINGS", "MAIN MENU", "QUIT TO DESKTOP" };
            // Like the main menu, pn and pa are matched by index.
            System.Action[] pa = { () => ShowPause(false),
                () => { SaveSystem.Save(GameManager.I); Toast("Game saved", RH.Green); Audio.Play(Sfx.Complete, .6f); },
                () => OpenPanel(settings, settingsCG),
                () => { ShowPause(false); GameManager.I.ReturnToMenu(); },
                () => { SaveSystem.Save(GameManager.I); Application.Quit(); } };
            for (int i = 0; i < pn.Length; i++)
            {
                var b = UI.Button(pause, pn[i], pa[i], RH.Accent, 22, UI.Head);
                UI.Place(b.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 100 - i * 60), new Vector2(320, 48));
            }
            pause.gameObject.SetActive(false);

            // VICTORY
            victory = UI.Fill(UI.Rect(overlay, "Victory"));
            victoryCG = victory.gameObject.AddComponent<CanvasGroup>();
            UI.Fill(UI.Panel(victory, "Bg", new Color(0.02f, 0.01f, 0.01f, 0.82f), 0, true).rectTransform);
            var vKicker = UI.Kicker(victory, "MISSION ACCOMPLISHED", 18, .7f);
            vKicker.alignment = TextAnchor.MiddleCenter;
            UI.Place(vKicker.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 260), new Vector2(1200, 40));
            UI.Place(UI.Label(victory, "HUMANITY IS\nMULTIPLANETARY", 96, Color.white, UI.Head, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 130), new Vector2(1600, 240));
            // Left empty here; the stats text is filled from outside this file.
            victoryStats = UI.Label(victory, "", 24, RH.TextLo, UI.Bold, TextAnchor.UpperCenter);
            UI.Place(victoryStats.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, -90), new Vector2(1000, 200));
            // Keeping on building fades the screen out, deactivates it when the fade ends, and
            // sets game speed back to 1.
            var cont = UI.Button(victory, "KEEP BUILDING", () => { Tween.Fade(victoryCG, 0, 0.4f, Ease.OutQuad, true, () => victory.gameObject.SetActive(false)); GameManager.I.SetSpeed(1); }, RH.Accent, 24, UI.Head);
            cont.filled = true;
            UI.Place(cont.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(-200, -280), new Vector2(360, 60));
            UI.Place(UI.Button(victory, "MAIN MENU", () => { victory.gameObject.SetActive(false); GameManager.I.ReturnToMenu(); }, RH.TextHi, 24, UI.Head)
                .GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(200, -280), new Vector2(360, 60));
            victory.gameObject.SetActive(false);
        }

        // Left-weighted gradient so the menu title sits over darkness.
        static Sprite HorizontalShade()
        {
            // A 64x1 texture is enough because the shade only varies from left to right. Clamp
            // wrapping stops filtering from blending the dark left edge into the clear right edge.
            var t = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 64; x++)
            {
                // Alpha eases from 0.88 at x = 0 to 0 by x = 50. At x = 25, SmoothStep(0.5) = 0.5
                // gives alpha 0.44, and pixels 50 to 63 are fully transparent.
                float k = Mathf.SmoothStep(0, 1, x / 50f);
                t.SetPixel(x, 0, new Color(0.01f, 0.012f, 0.02f, Mathf.Lerp(0.88f, 0f, k)));
            }
            // Apply uploads the pixels set above; the sprite would show stale texture data without
            // it.
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 64, 1), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Builds a full-screen dimmed backdrop with a centred w by h window on it. The CanvasGroup
        /// goes out on the backdrop, but the window is what is returned. OpenPanel gets the
        /// backdrop back through cg.transform, so callers must pass the matching pair.
        /// </summary>
        RectTransform PanelWindow(string title, out CanvasGroup cg, float w, float h)
        {
            var shade = UI.Panel(overlay, title + "Shade", new Color(0, 0, 0, 0.6f), 0, true);
            var root = shade.rectTransform;
            UI.Fill(root);
            cg = root.gameObject.AddComponent<CanvasGroup>();
            var win = UI.Glass(root, "Window", 4);
            UI.Place(win.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(w, h));
            UI.Place(UI.Track(UI.Label(win.transform, title, 34, RH.White, UI.Head), 0.04f).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(40, -26), new Vector2(-80, 46));
            // C# does not allow an out parameter inside a lambda, so the CanvasGroup is copied to
            // a local before the BACK button captures it.
            var closeWin = cg;
            UI.Place(UI.Button(win.transform, "BACK", () => ClosePanel(root, closeWin), RH.Accent, 18, UI.Head)
                .GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-30, 24), new Vector2(150, 44));
            // Windows start hidden and appear only through OpenPanel.
            root.gameObject.SetActive(false);
            return win.transform as RectTransform;
        }

        /// <summary>
        /// Adds a labelled 0 to 1 slider at the current y and moves y down by TopH for the next
        /// row.
        /// </summary>
        void Slider(RectTransform parent, string label, ref float y, float value, System.Action<float> onChange)
        {
            UI.Place(UI.Kicker(parent, label, 13, 0.75f).rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(40, y), new Vector2(220, 30));
            var bg = UI.Panel(parent, "Slider", RH.W(0.15f), 0, true);
            UI.Place(bg.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(270, y - Pad), new Vector2(-310, 2));
            var sl = bg.gameObject.AddComponent<Slider>();
            var fill = UI.Panel(UI.Fill(UI.Rect(bg.transform, "FillArea")), "Fill", RH.White);
            UI.Fill(fill.rectTransform);
            var handle = UI.Panel(UI.Fill(UI.Rect(bg.transform, "HandleArea")), "Handle", Color.white, 0, true);
            handle.sprite = Mats.Circle(64); handle.type = Image.Type.Simple;
            handle.rectTransform.sizeDelta = new Vector2(16, 16);
            sl.fillRect = fill.rectTransform; sl.handleRect = handle.rectTransform; sl.targetGraphic = handle;
            // The starting value is set before the listener is added, so building the slider does
            // not call onChange.
            sl.minValue = 0; sl.maxValue = 1; sl.value = value;
            sl.onValueChanged.AddListener(v => onChange(v));
            y -= TopH;
        }

        /// <summary>
        /// The level is saved to PlayerPrefs under the same key BuildMenus reads, then applied to
        /// the global settings and, if present, to post-processing.
        /// </summary>
        void SetQuality(int q)
        {
            PlayerPrefs.SetInt("quality", q);
            Bootstrap.ApplyQuality(q);
            if (PostFX.I != null) PostFX.I.ApplyQuality(q);
        }

        /// <summary>
        /// Turns on the window's backdrop and brings it to the front of the overlay, so settings
        /// opened from the pause screen draw above it. It then fades in from alpha 0 and springs
        /// the window from 85% to full scale.
        /// </summary>
        void OpenPanel(RectTransform win, CanvasGroup cg)
        {
            var root = cg.transform as RectTransform;
            root.gameObject.SetActive(true);
            root.SetAsLastSibling();
            cg.alpha = 0; Tween.Fade(cg, 1, .25f);
            win.localScale = Vector3.one * 0.85f;
            Tween.Scale(win, Vector3.one, .35f, Ease.OutBack, true);
        }
        void ClosePanel(RectTransform rt, CanvasGroup cg)
        {
            // Deactivation happens in the fade's completion callback, so the panel stays visible
            // for the full 0.2 s fade.
            Tween.Fade(cg, 0, .2f, Ease.OutQuad, true, () => cg.gameObject.SetActive(false));
        }

        public void ShowMainMenu(bool on)
        {
            // Hiding needs only deactivation; the animation setup below runs only when showing.
            mainMenu.gameObject.SetActive(on);
            if (!on) return;
            continueBtn.gameObject.SetActive(SaveSystem.HasSave);
            mainCG.alpha = 1;
            // Animate the entry staggered with smooth eases
            titleText.rectTransform.anchoredPosition = new Vector2(60, 214);
            var tCol = titleText.color; titleText.color = new Color(tCol.r, tCol.g, tCol.b, 0);
            Tween.Anchored(titleText.rectTransform, new Vector2(112, 214), 1.1f, Ease.OutExpo, true, null, 0.5f);
            Tween.Value(titleText, 7, 0, 1, .9f, Ease.OutQuad, a => titleText.color = RH.W(a), true, null, 0.5f);
            titleRule.sizeDelta = new Vector2(0, 1);
            // The rule grows from 0 to 620 wide over 1.4 s after a 0.9 s delay.
            Tween.Value(titleRule, 7, 0, 620, 1.4f, Ease.OutExpo, w => titleRule.sizeDelta = new Vector2(w, 1), true, null, 0.9f);
            for (int i = 0; i < menuButtons.Count; i++)
            {
                var m = menuButtons[i];
                // This must match the layout in BuildMenus. Each button starts 60 units left of it
                // and is staggered by 0.07 s, so the fifth starts at 0.9 + 4 * 0.07 = 1.18 s.
                var end = new Vector2(120, 10 - i * 60);
                m.anchoredPosition = end + new Vector2(-60, 0);
                Tween.Anchored(m, end, .9f, Ease.OutExpo, true, null, 0.9f + i * 0.07f);
            }
        }
        public void ShowGameHUD(bool on)
        {
            gameRoot.gameObject.SetActive(on);
            if (on)
            {
                // Alpha and raycast blocking are reset so the HUD is visible and clickable after
                // being shown again.
                var g = gameRoot.GetComponent<CanvasGroup>(); g.alpha = 1; g.blocksRaycasts = true;
                missions.gameObject.SetActive(false);
                // The missions panel starts closed and the build menu starts open each time the
                // game HUD appears.
                if (!buildOpen) ToggleBuildMenu();
            }
        }
        public void ShowPause(bool on)
        {
            // Repeated calls with the same state return early. Without this, a second pause call
            // would save the current speed of 0 into prevSpeed and lose the real one.
            if (PauseOpen == on) return;
            PauseOpen = on;
            var gm = GameManager.I;
            if (on)
            {
                pause.gameObject.SetActive(true);
                pause.SetAsLastSibling();
                pauseCG.alpha = 0; Tween.Fade(pauseCG, 1, .2f);
                // The speed before pausing is remembered so resuming can return to it.
                prevSpeed = gm.Speed;
                gm.SetSpeed(0);
                Audio.I?.Duck(0.4f, 1f);
            }
            else
            {
                Tween.Fade(pauseCG, 0, .2f, Ease.OutQuad, true, () => pause.gameObject.SetActive(false));
                // If the stored speed was 0, resuming uses 1 so the game does not stay frozen
                // after unpausing.
                gm.SetSpeed(prevSpeed == 0 ? 1 : prevSpeed);
            }
        }
        void UpdateMenus(float dt)
        {
            // Subtle neon breathing while the title is up
            if (mainMenu.gameObject.activeSelf)
            {
                // The outline alpha swings 0.08 around 0.2, between 0.12 and 0.28. It uses
                // unscaled time so the pulse follows real time.
                float b = 0.2f + Mathf.Sin(Time.unscaledTime * 1.3f) * 0.08f;
                var ol = titleText.GetComponent<Outline>();
                // The title may have no Outline component, so it is checked before use.
                if (ol) ol.effectColor = new Color(1, 0.35f, 0.1f, b);
            }
        }

        // ------------------------------ TUTORIAL ------------------------------
        void BuildTutorial()
        {
            var box = UI.Glass(overlay, "Tutorial", 14);
            tutorial = box.rectTransform;
            // The box rests 230 units above the bottom centre; Tutorial and CloseTutorial slide it
            // between here and y = -200.
            UI.Place(tutorial, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 230), new Vector2(760, 150));
            UI.Place(UI.Panel(tutorial, "Stripe", RH.White).rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), Vector2.zero, new Vector2(2, 0));
            tutText = UI.Label(tutorial, "", 21, RH.TextHi, UI.Body, TextAnchor.MiddleLeft);
            UI.Place(tutText.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0, .5f), new Vector2(30, 14), new Vector2(-60, -50));
            tutStep = UI.Kicker(tutorial, "", 12, .5f);
            UI.Place(tutStep.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(30, 12), new Vector2(200, 26));
            UI.Place(UI.Button(tutorial, "SKIP", () => CloseTutorial(), RH.Accent, 15, UI.Head).GetComponent<RectTransform>(),
                new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-150, 10), new Vector2(90, 34));
            // NEXT moves to the next tip and closes the tutorial once the index passes the last
            // tip, so the final click closes instead of reading past the end of tips.
            var nextBtn = UI.Button(tutorial, "NEXT", () => { tutIndex++; if (tutIndex >= tips.Length) CloseTutorial(); else ShowTip(); }, RH.Accent, 15, UI.Head);
            nextBtn.filled = true;
            UI.Place(nextBtn.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-16, 10), new Vector2(120, 34));
            tutorial.gameObject.SetActive(false);
        }
        public void Tutorial()
        {
            // After the tutorial is skipped or finished once, the stored flag stops it from
            // showing again.
            if (PlayerPrefs.GetInt("tut_done", 0) == 1) return;
            tutIndex = 0;
            tutorial.gameObject.SetActive(true);
            tutorial.anchoredPosition = new Vector2(0, -200);
            Tween.Anchored(tutorial, new Vector2(0, 230), .5f, Ease.OutBack);
            ShowTip();
        }
        void ShowTip()
        {
            tutText.text = tips[tutIndex];
            // The step counter is 1-based, so the first tip shows "1 / N".
            tutStep.text = (tutIndex + 1) + " / " + tips.Length;
            Tween.Punch(tutorial, 0.05f, 0.3f);
            Audio.Play(Sfx.Beep, .5f);
        }
        void CloseTutorial()
        {
            // Skip and reaching the end both set the same flag, so either one stops the tutorial
            // from returning.
            PlayerPrefs.SetInt("tut_done", 1);
            Tween.Anchored(tutorial, new Vector2(0, -200), .35f, Ease.InBack, true, () => tutorial.gameObject.SetActive(false));
        }
    }
}
