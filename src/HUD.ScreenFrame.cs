using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    /// The game screen's frame: top bar, objectives, info details, notifications, hazard strip,
    /// and the banners, cards and toasts that sit outside gameRoot.
    public partial class HUD : MonoBehaviour
    {
        // ---------- top bar ----------------------------------------------

        void BuildTopBar()
        {
            // Display only, so clicks between the buttons still reach the world.
            var bar = UI.Panel(gameRoot, "TopBar", new Color(0, 0, 0, 0.84f), 0, false).rectTransform;
            UI.Place(bar, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, TopH));
            UI.Place(UI.Panel(bar, "Edge", RH.W(0.12f), 0, false).rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), Vector2.zero, new Vector2(0, 1));

            chipRow = UI.Rect(bar, "Chips");
            UI.Place(chipRow, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), new Vector2(Pad, 0), new Vector2(1200, 0));
            clockIcon = UI.Panel(chipRow, "ClockIcon", RH.Gold, 0, false);
            clockIcon.sprite = Mats.Circle(64); clockIcon.type = Image.Type.Simple;
            UI.Place(clockIcon.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(12, 12));
            clockText = UI.Label(chipRow, "", 14, RH.TextHi, UI.MonoMed);
            UI.Place(clockText.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(20, 0), new Vector2(130, TopH));
            colonyText = UI.Label(chipRow, "", 12, RH.TextLo, UI.Mono);
            UI.Place(colonyText.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(156, 0), new Vector2(170, TopH));

            // Every base has storage for all eight resources, so every chip always shows.
            float x = 336f;
            foreach (var r in RH.AllRes)
            {
                var c = new ResChip();
                c.rt = UI.Rect(chipRow, "Chip_" + r);
                UI.Place(c.rt, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(x, 0), new Vector2(96, 42));
                c.name = UI.Kicker(c.rt, RH.ResShort(r), 10, 1f);
                c.name.color = RH.ResColor(r);
                UI.Place(c.name.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), Vector2.zero, new Vector2(0, 16));
                c.rate = UI.Label(c.rt, "", 10, RH.TextLo, UI.Mono, TextAnchor.MiddleRight);
                UI.Place(c.rate.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), Vector2.zero, new Vector2(0, 16));
                c.value = UI.Label(c.rt, "", 19, RH.TextHi, UI.MonoMed);
                UI.Place(c.value.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), Vector2.zero, new Vector2(0, 26));
                chips[r] = c;
                x += 102f;
            }

            // Speed buttons index GameManager's speed table {0, 1, 2, 4}.
            string[] speedNames = { "PAUSE", "1X", "2X", "4X" };
            for (int i = 0; i < 4; i++)
            {
                int k = i;
                var b = UI.Button(bar, speedNames[i], () => GameManager.I.SetSpeed(k), RH.Accent, 16, UI.Head);
                UI.Place(b.GetComponent<RectTransform>(), new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(1, .5f),
                    new Vector2(-Pad - (3 - i) * 64, 0), new Vector2(60, 34));
                speedBtns[i] = b;
            }
            // Site tabs carry their hotkey, which also keeps their labels apart from the
            // planner's destination buttons.
            for (int i = 0; i < 3; i++)
            {
                var s = (SiteId)i;
                var b = UI.Button(bar, RH.SiteName(s) + " [" + (i + 1) + "]", () => GameManager.I.SwitchView(s, false), RH.Accent, 18, UI.Head);
                UI.Place(b.GetComponent<RectTransform>(), new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(1, .5f),
                    new Vector2(-Pad - 4 * 64 - 16 - (2 - i) * 124, 0), new Vector2(120, 34));
                var line = UI.Panel(b.transform, "Line", RH.SiteAccent(s), 0, false);
                UI.Place(line.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), new Vector2(0, -8), new Vector2(0, 2));
                tabs[i] = b;
                tabLines[i] = line;
            }
        }

        void UpdateTopBar(float dt)
        {
            var s = GameManager.I.CurrentSite;
            foreach (var kv in chips)
            {
                var c = kv.Value;
                float v = s.Get(kv.Key);
                // Steady production adds a little each frame; only a lump such as a delivery or a
                // reward flashes the chip.
                if (v > c.last + 1f) c.flash = 1f;
                c.last = v;
                c.flash = Mathf.Max(0f, c.flash - dt * 2f);
                c.num.target = v;
                c.value.text = RH.Fmt(c.num.Step(dt));
                c.value.color = Color.Lerp(RH.TextHi, RH.Green, c.flash);
                float rate = s.rate[(int)kv.Key];
                c.rate.text = Mathf.Abs(rate) < 0.5f ? "" : (rate > 0 ? "+" : "") + Mathf.RoundToInt(rate) + "/m";
                c.rate.color = rate > 0 ? RH.Green : RH.Red;
            }
            clockText.text = (s.IsNight ? "NIGHT " : "DAY ") + RH.Clock(s.IsNight ? s.TimeToDay : s.TimeToNight);
            clockIcon.color = s.IsNight ? RH.Ice : RH.Gold;
            colonyText.text = "CREW " + s.colonists.Count + "/" + s.housing
                + (s.colonists.Count > 0 ? "\nMORALE " + Mathf.RoundToInt(s.morale) + "%" : "");
        }

        /// Called by every SetSpeed, often with the index already shown, so it only punches on a
        /// change.
        public void OnSpeedChanged(int i)
        {
            for (int k = 0; k < speedBtns.Length; k++)
            {
                if (speedBtns[k] == null) continue;
                if (k == i && !speedBtns[k].selected) Tween.Punch(speedBtns[k].transform, 0.15f, 0.3f);
                speedBtns[k].selected = k == i;
            }
        }

        /// Runs on every view change, game starts included, which is the only time the build bar
        /// is rebuilt for a site. It must leave the flight plan alone: DoLaunch switches view
        /// before it copies the cargo.
        public void OnViewChanged()
        {
            cat = -1;
            RebuildBuildBar();
            RefreshTabs();
            shownObj = null;
            // Chips jump to the new site's numbers instead of rolling from the old ones.
            var s = GameManager.I.CurrentSite;
            foreach (var kv in chips) { var c = kv.Value; c.num.shown = c.num.target = c.last = s.Get(kv.Key); }
        }

        /// Loaded saves unlock sites without UnlockSite, so OnViewChanged also comes through here.
        public void RefreshTabs()
        {
            var gm = GameManager.I;
            for (int i = 0; i < tabs.Length; i++)
            {
                bool open = gm.Site((SiteId)i).unlocked;
                if (open && !tabs[i].gameObject.activeSelf) Tween.Punch(tabs[i].transform, 0.2f, 0.4f);
                tabs[i].gameObject.SetActive(open);
                tabs[i].selected = gm.View == (SiteId)i;
                tabLines[i].enabled = gm.View == (SiteId)i;
            }
        }

        // ---------- objectives ---------------------------------------------

        void BuildObjectives()
        {
            var panel = UI.Glass(gameRoot, "Objectives", 4);
            panel.raycastTarget = false;
            objPanel = panel.rectTransform;
            UI.Place(objPanel, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(Pad, -(TopH + Pad)), new Vector2(420, 156));
            objStage = UI.Kicker(objPanel, "", 11, 0.5f);
            UI.Place(objStage.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -12), new Vector2(-36, 16));
            objReward = UI.Label(objPanel, "", 13, RH.Gold, UI.MonoMed, TextAnchor.MiddleRight);
            UI.Place(objReward.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -12), new Vector2(-36, 16));
            objTitle = UI.Track(UI.Label(objPanel, "", 21, RH.TextHi, UI.Head), 0.02f);
            UI.Place(objTitle.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -32), new Vector2(-66, 28));
            objCheck = UI.Panel(objPanel, "Check", RH.Green, 0, false);
            objCheck.sprite = Mats.Circle(64); objCheck.type = Image.Type.Simple;
            UI.Place(objCheck.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-18, -36), new Vector2(20, 20));
            objCheck.gameObject.SetActive(false);
            objHint = UI.Label(objPanel, "", 14, RH.W(0.7f), UI.Body, TextAnchor.UpperLeft);
            UI.Place(objHint.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -64), new Vector2(-36, 44));
            UI.Place(UI.Bar(objPanel, RH.W(0.12f), RH.Green, out objFill).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -114), new Vector2(-36, 3));
            objNext = UI.Label(objPanel, "", 12, RH.TextLo, UI.Mono);
            UI.Place(objNext.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -124), new Vector2(-36, 22));
        }

        void UpdateObjectives(float dt)
        {
            // The check mark doubles as the hold: a finished goal stays up until it clears.
            if (objCheck.gameObject.activeSelf) return;
            var gm = GameManager.I; var v = gm.View;
            var o = gm.objectives.Current(v);
            var list = gm.objectives.stages[v];
            int idx = gm.objectives.index[(int)v];
            // A finished stage has no objective object to compare, so it is redrawn every frame.
            if (o != shownObj || o == null)
            {
                if (!objTitleBaseSet) { objTitleBase = objTitle.transform.localPosition; objTitleBaseSet = true; }
                if (o != shownObj)
                {
                    // Slides from the captured base, so back-to-back goals never drift.
                    objTitle.transform.localPosition = objTitleBase + new Vector3(-24f, 0, 0);
                    Tween.LocalMove(objTitle.transform, objTitleBase, 0.45f, Ease.OutCubic, true);
                }
                objStage.text = "STAGE " + ((int)v + 1) + "  /  " + RH.SiteName(v) + "   " + Mathf.Min(idx + 1, list.Count) + "/" + list.Count;
                objTitle.color = RH.TextHi;
                objTitle.text = o != null ? o.title : "STAGE COMPLETE";
                objHint.text = o != null ? o.hint : "";
                objReward.text = o != null ? "$" + o.reward : "";
                objNext.text = o != null && idx + 1 < list.Count ? "NEXT  " + list[idx + 1].title : "";
                shownObj = o;
            }
            objFill.fillAmount = o == null ? 1f : o.progress != null ? Mathf.Clamp01(o.progress()) : 0f;
        }

        /// Objectives.Tick has already moved on, so Current() is the next goal by now; the
        /// finished one is held on screen for a moment. GameManager plays the sound.
        public void ObjectiveComplete(Objective o)
        {
            if (o == shownObj)
            {
                objFill.fillAmount = 1f;
                objTitle.color = RH.Green;
                objCheck.gameObject.SetActive(true);
                Tween.Punch(objCheck.transform, 0.4f, 0.4f);
                objReward.text = "+$" + o.reward;
                Tween.Punch(objReward.transform, 0.3f, 0.35f);
                Tween.Delay(1.5f, () => objCheck.gameObject.SetActive(false), true);
            }
            else Toast("Objective complete: " + o.title, RH.Green);
            var hq = GameManager.I.CurrentSite.HQ;
            if (hq != null) Juice.FloatText(hq.Top, "+$" + o.reward, RH.Gold, 1.2f);
        }

        // ---------- info panel -----------------------------------------------

        void UpdateInfo(float dt)
        {
            // A demolished building or a dead colonist closes the panel.
            if (infoShown && infoB == null && infoC == null) infoShown = false;
            var p = info.anchoredPosition;
            // Slides beside the build shelf, and back out to its built position when hidden.
            p.x = Mathf.Lerp(p.x, infoShown ? -(SideW + 16) : 460f, 1 - Mathf.Exp(-dt * 12));
            info.anchoredPosition = p;
            if (!infoShown)
            {
                if (p.x > 450f) info.gameObject.SetActive(false);
                return;
            }
            if (infoB != null)
            {
                var b = infoB; var d = b.def;
                infoStatus.text = b.StatusText();
                infoHp.fillAmount = b.HpFrac;
                infoBuild.fillAmount = b.Built ? 0f : b.BuildFrac;
                infoStats.text = d.StatsText();
                string extra = "HP " + Mathf.RoundToInt(b.HpFrac * 100) + "%   PADS " + Mathf.RoundToInt(b.padCoverage * 100) + "%";
                if (b.Built && d.output.Count > 0) extra += "   OUTPUT " + Mathf.RoundToInt(b.efficiency * 100) + "%";
                if (d.highBay || d.shipyard || d.tower || d.launchPad)
                    extra += "\nSTARSHIPS " + b.site.Fleet + (b.site.shipBuild >= 0 ? "   ASSEMBLY " + Mathf.RoundToInt(b.site.ShipBuildProgress * 100) + "%" : "");
                infoExtra.text = extra;
                infoToggle.gameObject.SetActive(true);
                infoToggle.label.text = b.enabledByPlayer ? "DISABLE" : "ENABLE";
                infoDemolish.gameObject.SetActive(true);
                infoDemolish.interactable = !d.hq;
                // The same split as InfoAction: ship assembly, or Mission Control.
                bool ship = d.highBay || d.shipyard, launch = d.tower || d.launchPad;
                infoAction.gameObject.SetActive(b.Built && (ship || launch));
                infoAction.label.text = ship ? "BUILD STARSHIP" : "MISSIONS";
            }
            else
            {
                var c = infoC;
                infoStatus.text = c.activity + "   " + UI.Col(c.Need, c.health < 40 ? RH.Red : c.Need == "Content" ? RH.Green : RH.Gold);
                infoHp.fillAmount = c.health / 100f;
                infoBuild.fillAmount = 0f;
                infoStats.text = "Mood " + Mathf.RoundToInt(c.Mood) + "%\nHunger " + Mathf.RoundToInt(c.hunger) + "   Rest " + Mathf.RoundToInt(c.rest)
                    + "\nFun " + Mathf.RoundToInt(c.fun) + "   Health " + Mathf.RoundToInt(c.health);
                infoExtra.text = RH.SiteName(c.site.id);
                infoToggle.gameObject.SetActive(false);
                infoDemolish.gameObject.SetActive(false);
                infoAction.gameObject.SetActive(false);
            }
        }

        // ---------- notifications ----------------------------------------------

        void BuildNotifications()
        {
            notifRoot = UI.Rect(gameRoot, "Notifications");
            UI.Place(notifRoot, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(Pad, Pad), new Vector2(440, 320));
        }

        /// One row in the event feed; GameManager.Notify plays the sound. A row with a focus
        /// building is a button that takes the camera there.
        public void Notify(string msg, Color c, Building focus = null)
        {
            if (string.IsNullOrEmpty(msg)) return;
            RectTransform rt;
            if (focus != null)
            {
                var b = UI.Button(notifRoot, "", () =>
                {
                    // The building may have been demolished since.
                    if (focus == null) return;
                    var gm = GameManager.I;
                    if (focus.site.id == gm.View) { gm.rig.FlyTo(focus.transform.position, 60f); gm.Select(focus); }
                    else gm.SwitchView(focus.site.id, false);
                }, RH.Accent);
                b.invert = false; b.idle = RH.Ink;
                rt = b.GetComponent<RectTransform>();
            }
            else
            {
                var bg = UI.Panel(notifRoot, "Notif", RH.Ink, UI.Radius, false);
                UI.Outline(bg.transform, RH.W(0.18f));
                rt = bg.rectTransform;
            }
            // Starts 40 left of its slot; UpdateNotifications eases it in.
            UI.Place(rt, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(-40, 0), new Vector2(440, 48));
            UI.Place(UI.Panel(rt, "Stripe", c, 0, false).rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), Vector2.zero, new Vector2(3, 0));
            var t = UI.Label(rt, msg, 15, RH.TextHi, UI.Body);
            UI.Fill(t.rectTransform);
            t.rectTransform.offsetMin = new Vector2(16, 4); t.rectTransform.offsetMax = new Vector2(-12, -4);
            var cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0;
            notifs.Insert(0, new Notif { rt = rt, cg = cg });
            // Five rows at most: older ones are pushed into their fade-out.
            for (int i = 5; i < notifs.Count; i++) notifs[i].age = Mathf.Max(notifs[i].age, 5.4f);
        }

        void UpdateNotifications(float dt)
        {
            // Each row lives 6 s: 0.25 s fade in, 0.6 s fade out.
            for (int i = notifs.Count - 1; i >= 0; i--)
            {
                notifs[i].age += dt;
                if (notifs[i].age >= 6f) { Destroy(notifs[i].rt.gameObject); notifs.RemoveAt(i); }
            }
            // Newest at the bottom; the older rows climb.
            for (int i = 0; i < notifs.Count; i++)
            {
                var n = notifs[i];
                n.cg.alpha = Mathf.Min(Mathf.Clamp01(n.age / 0.25f), Mathf.Clamp01((6f - n.age) / 0.6f));
                n.rt.anchoredPosition = Vector2.Lerp(n.rt.anchoredPosition, new Vector2(0, i * 54f), 1 - Mathf.Exp(-dt * 12));
            }
        }

        // ---------- hazard strip ---------------------------------------------

        void BuildHazardBanner()
        {
            // Under the top bar, where VisitIndicator expects it, and never in the way of a click.
            hazardBg = UI.Panel(gameRoot, "Hazard", new Color(0, 0, 0, 0.85f), 4, false);
            hazard = hazardBg.rectTransform;
            UI.Place(hazard, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -(TopH + 8)), new Vector2(520, 44));
            hazardBorder = UI.Outline(hazard, RH.Gold, 4);
            hazardDot = UI.Panel(hazard, "Dot", RH.Gold, 0, false);
            hazardDot.sprite = Mats.Circle(64); hazardDot.type = Image.Type.Simple;
            UI.Place(hazardDot.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(Pad, 0), new Vector2(10, 10));
            hazardKicker = UI.Track(UI.Label(hazard, "", 11, RH.Gold, UI.MonoMed), 0.12f);
            UI.Place(hazardKicker.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(34, 0), new Vector2(150, 44));
            hazardText = UI.Track(UI.Label(hazard, "", 16, RH.White, UI.Head), 0.04f);
            UI.Fill(hazardText.rectTransform);
            hazardText.rectTransform.offsetMin = new Vector2(190, 0); hazardText.rectTransform.offsetMax = new Vector2(-14, 0);
            hazard.gameObject.SetActive(false);
        }

        void UpdateHazard(float dt)
        {
            var w = GameManager.I.CurrentSite.weather;
            bool on = w != null && w.state != SiteWeather.State.Calm;
            if (on != hazard.gameObject.activeSelf)
            {
                hazard.gameObject.SetActive(on);
                // Opens vertically from a line, like the visit pill.
                if (on) { hazard.localScale = new Vector3(1f, 0f, 1f); Tween.Scale(hazard, Vector3.one, 0.35f, Ease.OutExpo, true); }
            }
            if (!on) return;
            hazard.anchoredPosition = new Vector2(-SideW * 0.5f, -(TopH + 8));
            bool storm = w.state == SiteWeather.State.Storm;
            Color col = storm ? RH.Red : RH.Gold;
            hazardKicker.text = storm ? w.StormName : "STORM WARNING";
            hazardKicker.color = col;
            hazardText.text = storm
                ? RH.Clock(w.timer) + " LEFT" + (w.SolarFactor < 1f ? "   SOLAR -" + Mathf.RoundToInt((1f - w.SolarFactor) * 100f) + "%" : "")
                : w.StormName + " IN " + RH.Clock(w.timer);
            // Unscaled, so it keeps pulsing while paused; faster once the storm is on.
            float p = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * (storm ? 6f : 3f));
            hazardDot.color = new Color(col.r, col.g, col.b, p);
            hazardBorder.color = new Color(col.r, col.g, col.b, 0.4f + 0.3f * p);
        }

        // ---------- banner, cards, site title, toast -----------------------------

        /// These live on the overlay because Letterbox fades gameRoot; none of their graphics
        /// catch the pointer.
        void BuildBannerAndCards()
        {
            // Below the 110 letterbox bar and clear of the countdown at the centre.
            banner = UI.Rect(overlay, "Banner");
            UI.Place(banner, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -150), new Vector2(1200, 110));
            bannerTitle = UI.Track(UI.Label(banner, "", 54, RH.White, UI.Head, TextAnchor.MiddleCenter), 0.06f);
            UI.Place(bannerTitle.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), Vector2.zero, new Vector2(0, 64));
            bannerTitle.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
            bannerLine = UI.Panel(banner, "Line", RH.White, 0, false);
            UI.Place(bannerLine.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -70), new Vector2(0, 2));
            bannerSub = UI.Label(banner, "", 20, RH.W(0.85f), UI.Body, TextAnchor.MiddleCenter);
            UI.Place(bannerSub.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, -78), new Vector2(0, 30));
            bannerSub.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
            banner.gameObject.SetActive(false);

            stageCard = UI.Rect(overlay, "StageCard");
            UI.Place(stageCard, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0, 60), new Vector2(1400, 260));
            stageCG = stageCard.gameObject.AddComponent<CanvasGroup>();
            stageNum = UI.Kicker(stageCard, "", 16, 0.7f);
            stageNum.alignment = TextAnchor.MiddleCenter;
            UI.Place(stageNum.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(.5f, 1), new Vector2(0, -20), new Vector2(0, 26));
            stageName = UI.Track(UI.Label(stageCard, "", 120, RH.White, UI.Head, TextAnchor.MiddleCenter), 0.08f);
            UI.Place(stageName.rectTransform, new Vector2(0, .5f), new Vector2(1, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(0, 150));
            stageSub = UI.Track(UI.Label(stageCard, "", 20, RH.W(0.75f), UI.MonoMed, TextAnchor.MiddleCenter), 0.2f);
            UI.Place(stageSub.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(0, 30));
            stageCard.gameObject.SetActive(false);

            siteTitle = UI.Rect(overlay, "SiteTitle");
            UI.Place(siteTitle, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -190), new Vector2(1000, 60));
            siteTitleCG = siteTitle.gameObject.AddComponent<CanvasGroup>();
            siteTitleText = UI.Track(UI.Label(siteTitle, "", 34, RH.White, UI.Head, TextAnchor.MiddleCenter), 0.06f);
            UI.Fill(siteTitleText.rectTransform);
            siteTitleText.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
            siteTitle.gameObject.SetActive(false);

            var tp = UI.Panel(overlay, "Toast", RH.Ink, UI.Radius, false);
            UI.Outline(tp.transform, RH.W(0.18f));
            toastRT = tp.rectTransform;
            UI.Place(toastRT, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 150), new Vector2(400, 44));
            toastCG = toastRT.gameObject.AddComponent<CanvasGroup>();
            toastText = UI.Label(toastRT, "", 17, RH.TextHi, UI.Body, TextAnchor.MiddleCenter);
            UI.Fill(toastText.rectTransform);
            toastRT.gameObject.SetActive(false);
        }

        /// One line at a time: a new toast replaces the old one and restarts its timer. No sound;
        /// callers play their own.
        public void Toast(string msg, Color c)
        {
            if (string.IsNullOrEmpty(msg)) return;
            toastText.text = msg; toastText.color = c;
            // Measured on one line, as the tooltip does.
            toastText.horizontalOverflow = HorizontalWrapMode.Overflow;
            float w = Mathf.Min(900f, toastText.preferredWidth + 48f);
            toastText.horizontalOverflow = HorizontalWrapMode.Wrap;
            toastRT.sizeDelta = new Vector2(w, 44);
            toastRT.anchoredPosition = new Vector2(-SideW * 0.5f, 150);
            toastRT.gameObject.SetActive(true);
            // Above the pause panel, which "Game saved" is clicked from.
            toastRT.SetAsLastSibling();
            toastCG.alpha = 1;
            Tween.Punch(toastRT, 0.08f, 0.25f);
            Tween.Fade(toastCG, 0, 0.4f, Ease.InQuad, true, () => toastRT.gameObject.SetActive(false), 2.5f);
        }

        /// The serial keeps an older banner's timer from hiding a newer one. Unscaled throughout:
        /// a launch failure hit-stops time under its banner.
        public void Banner(string title, string sub, Color c)
        {
            int my = ++bannerSerial;
            banner.gameObject.SetActive(true);
            bannerTitle.text = title; bannerSub.text = sub; bannerLine.color = c;
            banner.localScale = new Vector3(1f, 0f, 1f);
            Tween.Scale(banner, Vector3.one, 0.35f, Ease.OutExpo, true);
            bannerLine.rectTransform.sizeDelta = new Vector2(0, 2);
            Tween.Value(bannerLine, 7, 0, 520, 0.8f, Ease.OutExpo, w => bannerLine.rectTransform.sizeDelta = new Vector2(w, 2), true);
            Tween.Delay(3f, () =>
            {
                if (my != bannerSerial) return;
                Tween.Scale(banner, new Vector3(1f, 0f, 1f), 0.25f, Ease.InBack, true, () => banner.gameObject.SetActive(false));
            }, true);
        }

        /// Chapter card for a site: at a new campaign and at the first landing on the Moon or Mars.
        public void StageCard(SiteId s)
        {
            stageNum.text = "STAGE " + ((int)s + 1) + " / 3";
            stageName.text = RH.SiteName(s); stageName.color = RH.SiteAccent(s);
            stageSub.text = RH.SiteSubtitle(s);
            stageCard.gameObject.SetActive(true);
            stageCG.alpha = 0;
            // One tween for the whole 4 s envelope, so a second card cancels the first cleanly.
            Tween.Value(stageCG, 5, 0, 4f, 4f, Ease.Linear, k => stageCG.alpha = Mathf.Min(Mathf.Clamp01(k / 0.6f), Mathf.Clamp01((4f - k) / 0.8f)),
                true, () => stageCard.gameObject.SetActive(false));
        }

        /// "You are here" after a manual site switch.
        public void SiteTitle(SiteId s)
        {
            siteTitleText.text = RH.SiteName(s) + "  /  " + RH.SiteSubtitle(s);
            siteTitleText.color = RH.SiteAccent(s);
            siteTitle.anchoredPosition = new Vector2(-SideW * 0.5f, -190);
            siteTitle.gameObject.SetActive(true);
            siteTitleCG.alpha = 0;
            Tween.Value(siteTitleCG, 5, 0, 2.4f, 2.4f, Ease.Linear, k => siteTitleCG.alpha = Mathf.Min(Mathf.Clamp01(k / 0.3f), Mathf.Clamp01((2.4f - k) / 0.6f)),
                true, () => siteTitle.gameObject.SetActive(false));
        }

        // ---------- victory ---------------------------------------------------

        /// Pauses the game; KEEP BUILDING sets speed 1 again.
        public void Victory()
        {
            var gm = GameManager.I;
            int structures = 0;
            foreach (var s in gm.sites) structures += s.buildings.Count;
            victoryStats.text = gm.Site(SiteId.Mars).colonists.Count + " colonists on Mars   /   " + structures + " structures\n"
                + gm.flights.launches + " launches   /   " + gm.flights.landings + " landings   /   " + gm.flights.failures + " lost\n"
                + gm.colony.births + " born   /   " + gm.colony.deaths + " died\n"
                + "Mission time " + RH.Clock(gm.playTime);
            victory.gameObject.SetActive(true);
            victory.SetAsLastSibling();
            victoryCG.alpha = 0; Tween.Fade(victoryCG, 1, 0.8f);
            gm.SetSpeed(0);
        }

        // ---------- build categories -------------------------------------------

        /// Index into CatNames by visual style; every style lands in one of the four.
        int Category(BuildingDef d)
        {
            switch (d.style)
            {
                case Style.Solar: case Style.SolarTower: case Style.Gas: case Style.Battery: case Style.Reactor:
                    return 0;
                case Style.HQ: case Style.Lander: case Style.Habitat: case Style.Heater: case Style.Rec:
                case Style.BotBay: case Style.Garage: case Style.Defense:
                    return 2;
                case Style.HighBay: case Style.Tower: case Style.Tank: case Style.Depot: case Style.Shipyard: case Style.Pad:
                    return 3;
                default:
                    return 1;
            }
        }
    }
}
