/*
 * Builds and runs the HUD's right-hand construction sidebar and the panel for the selected object.
 * BuildBuildBar creates the fixed widgets once and stores them in fields: radar, power meter,
 * battery bar, category tabs, foundation button, scrolling card grid and the reopen handle.
 * RebuildBuildBar fills the grid with cards for the current site and category, recorded in cards.
 * UpdateBuildBar runs every frame and uses those fields, so both need BuildBuildBar to have run
 * first. BuildInfoPanel creates a hidden panel that ShowInfo and ShowColonist point at a building
 * or colonist, and InfoAction starts Starship assembly or opens missions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    public partial class HUD
    {
        void BuildBuildBar()
        {
            side = UI.Panel(gameRoot, "Sidebar", new Color(0, 0, 0, 0.84f), 0, true).rectTransform;
            // The sidebar is anchored along the full right edge with its pivot on the right. It is
            // SW wide, shortened by TopH and shifted down by half of that, so it sits below the
            // top bar.
            UI.Place(side, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(0, -TopH / 2), new Vector2(SW, -TopH));
            UI.Place(UI.Panel(side, "Edge", RH.W(0.12f)).rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0.5f), Vector2.zero, new Vector2(1, 0));

            // w is the inner width and matches the -28 size delta used by the stretched rows. y
            // tracks the running top offset of each section, growing more negative downward.
            float w = SW - 28; float y = 0;
            UI.Place(UI.Kicker(side, "RADAR").rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y - 12), new Vector2(-28, 18));
            radar = Radar.Create(side, new Vector2(Pad, y - 34), new Vector2(w, 206));

            // The power section starts just under the radar: 34 offset plus 206 height plus a 14
            // gap gives y = -254.
            y = -34 - 206 - 14;
            UI.Place(UI.Kicker(side, "POWER").rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 18));
            powerText = UI.Label(side, "", 12, RH.TextHi, UI.Mono, TextAnchor.MiddleRight);
            UI.Place(powerText.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 18));

            // LED meter
            float ledW = (w - (powerSegs.Length - 1) * 2f) / powerSegs.Length;
            // The segments share w with 2px gaps between them. For example, w = 300 with 10
            // segments gives (300 - 18) / 10 = 28.2 per segment.
            for (int i = 0; i < powerSegs.Length; i++)
            {
                var seg = UI.Panel(side, "Seg", RH.W(0.12f));
                UI.Place(seg.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(Pad + i * (ledW + 2), y - 24), new Vector2(ledW, 8));
                powerSegs[i] = seg;
            }
            // Battery bar below
            UI.Place(UI.Bar(side, RH.W(0.10f), RH.W(0.6f), out batteryFill).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y - 38), new Vector2(-28, 2));

            // Hover over the whole meter
            var ph = UI.Rect(side, "PowerHover"); UI.Place(ph, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 44));
            // The clear Image gives the hover rect a raycast target, so pointer events register
            // over the whole 44-tall meter even though nothing visible is drawn.
            ph.gameObject.AddComponent<Image>().color = Color.clear;
            // The tooltip is a lambda, so CurrentSite is read at hover time rather than when the
            // sidebar is built.
            ph.gameObject.AddComponent<Hoverable>().text = () => {
                var s = GameManager.I.CurrentSite;
                return $"<b>POWER GRID</b>\nGenerating {s.powerGen:0}   Using {s.powerUse:0}\n" +
                       $"Battery {Mathf.FloorToInt(s.battery)} / {Mathf.FloorToInt(s.batteryCap)}\nEfficiency {Mathf.RoundToInt(s.powerFactor * 100)}%";
            };

            // Construction header
            y = y - 62;
            UI.Place(UI.Kicker(side, "CONSTRUCTION").rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 18));
            var kb = UI.Kicker(side, "[B] HIDE", 11, 0.35f);
            kb.alignment = TextAnchor.MiddleRight;
            UI.Place(kb.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 18));
            y -= 24;
            // Four tabs share w with three 4px gaps, hence (w - 12) / 4.
            float tabW = (w - 12) / 4;
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied so each button's closure keeps its own index. A for
                // loop's variable is shared across iterations.
                int idx = i;
                // Clicking a tab stores its index in cat and rebuilds the card grid for that
                // category.
                var b = UI.Button(side, CatNames[i], () => { cat = idx; RebuildBuildBar(); }, RH.Accent, 16, UI.Head);
                UI.Place(b.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(Pad + i * (tabW + 4), y), new Vector2(tabW, 30));
                var dot = UI.Panel(b.transform, "Dot", RH.White);
                dot.sprite = Mats.Circle(64);
                UI.Place(dot.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-4, -4), new Vector2(5, 5));
                // The dot starts hidden. UpdateBuildBar shows it on the tab that holds the current
                // objective's target.
                dot.gameObject.SetActive(false);
                catDots[i] = dot;
                catTabs[i] = b;
            }
            // Foundation pads
            y -= 38;
            padBtn = UI.Button(side, "", () => GameManager.I.placement.BeginPads(), RH.Accent);
            UI.Place(padBtn.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(Pad, y), new Vector2(-28, 34));
            padBtn.label.alignment = TextAnchor.MiddleLeft;
            padBtn.label.rectTransform.offsetMin = new Vector2(12, 0);
            padBtn.label.text = "LAY FOUNDATION  [F]";
            padCost = UI.Label(padBtn.transform, "", 12, RH.TextHi, UI.Mono, TextAnchor.MiddleRight);
            // The cost label fills the button with a 12 right inset, mirroring the 12 left inset
            // given to the main label.
            UI.Fill(padCost.rectTransform, 0); padCost.rectTransform.offsetMax = new Vector2(-12, 0);
            // The pad material wording follows GameManager.I.View at hover time.
            padBtn.gameObject.AddComponent<Hoverable>().text = () =>
                $"<b>FOUNDATION PADS</b>  [F]\nDrag to lay {(GameManager.I.View == SiteId.Earth ? "concrete" : "sintered regolith")} pads.\nBuildings fully on pads never decay and resist storms. Off-pad buildings crumble and need constant Tesla Bot repairs.";

            // Scroll area for cards
            var vp = UI.Rect(side, "Viewport");
            UI.Place(vp, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // The viewport fills the sidebar down to the Pad inset and stops below the foundation
            // button. The button is 34 tall at y, so y - 46 leaves a 12 gap; here y = -378, which
            // puts the top edge at -424.
            vp.offsetMin = new Vector2(Pad, Pad); vp.offsetMax = new Vector2(-14, y - 46);
            vp.gameObject.AddComponent<RectMask2D>();
            vp.gameObject.AddComponent<Image>().color = Color.clear;
            gridContent = UI.Rect(vp, "Content");
            // Content is top-anchored with zero height. The ContentSizeFitter below grows it to
            // the grid's preferred height, which gives the ScrollRect a range to scroll.
            UI.Place(gridContent, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), Vector2.zero, new Vector2(0, 0));
            var grid = gridContent.gameObject.AddComponent<GridLayoutGroup>();
            // Two fixed columns of (w - 8) / 2 plus the 8 spacing add up to exactly w. Cards are
            // 168 tall.
            grid.cellSize = new Vector2((w - 8) / 2, 168);
            grid.spacing = new Vector2(8, 8);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 2;
            gridContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var sr = vp.gameObject.AddComponent<ScrollRect>();
            sr.content = gridContent; sr.viewport = vp; sr.horizontal = false; sr.vertical = true;
            // Clamped movement stops scrolling at the content edges with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 40;

            // Handle to reopen
            sideHandle = UI.Button(gameRoot, "BUILD  [B]", ToggleBuildMenu, RH.Accent, 18, UI.Head);
            UI.Place(sideHandle.GetComponent<RectTransform>(), new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-16, -TopH - 14), new Vector2(150, 34));
            // The handle starts hidden. UpdateBuildBar sets its visibility every frame.
            sideHandle.gameObject.SetActive(false);
        }

        public void ToggleBuildMenu()
        {
            // Only the flag flips here. The slide animation follows in UpdateBuildBar.
            buildOpen = !buildOpen;
            Audio.Play(Sfx.Whoosh, 0.35f, 1.5f, 0.06f);
        }

        void RebuildBuildBar()
        {
            // Destroy takes effect at the end of the frame. cards is cleared right after, so
            // UpdateBuildBar stops touching the old buttons.
            foreach (Transform ch in gridContent) Destroy(ch.gameObject);
            cards.Clear();
            var s = GameManager.I.CurrentSite;
            var all = new List<BuildingDef>();
            foreach (var d in Defs.BySite[s.id]) if (!d.hidden) all.Add(d);
            var obj = GameManager.I.objectives.Current(s.id);
            // A negative cat means no category has been chosen yet. It then takes the category of
            // the current objective's build target, if that target belongs to this site, and
            // otherwise 0.
            if (cat < 0)
            {
                if (obj != null && !string.IsNullOrEmpty(obj.buildId) && Defs.All.TryGetValue(obj.buildId, out var tgt) && tgt.site == s.id) cat = Category(tgt);
                else cat = 0;
            }
            var counts = new int[4];
            foreach (var d in all) counts[Category(d)]++;
            // If the chosen category has no visible defs, the index steps forward cyclically to
            // the first non-empty one. For example, cat 1 with counts {3,0,0,5} moves to 3. The
            // loop is capped at four steps, so it stops even when every count is zero.
            for (int i = 0; i < 4 && counts[cat] == 0; i++) cat = (cat + 1) % 4;
            // Empty categories have their tabs hidden. Only the current tab is marked selected.
            for (int i = 0; i < 4; i++) { catTabs[i].gameObject.SetActive(counts[i] > 0); catTabs[i].selected = i == cat; }

            // The per-tile pad price reads, for example, "$5 +2 STL/TILE", or just "$5/TILE" when
            // PadSteel is 0.
            padCost.text = $"${Defs.PadCredits(s.id)}{(Defs.PadSteel(s.id) > 0 ? " +" + Defs.PadSteel(s.id) + " STL" : "")}/TILE";
            foreach (var def in all)
            {
                if (Category(def) != cat) continue;
                var d = def;
                var b = UI.Button(gridContent, "", () => GameManager.I.placement.BeginBuild(d), RH.Accent);
                b.invert = false;
                var (cl, th, ln) = Card(b, d);
                // The Requires line is added only when def.requires is set, and it is looked up by
                // id in Defs.All.
                b.gameObject.AddComponent<Hoverable>().text = () =>
                    $"<b><size=22>{d.name.ToUpper()}</size></b>\n{d.desc}\n\n{d.StatsText()}\n\nCost: {d.CostText()}" +
                    (string.IsNullOrEmpty(d.requires) ? "" : $"\nRequires: {Defs.All[d.requires].name}") +
                    "\n<color=#8F8F96>R rotate  /  Shift multi-place  /  Right-click cancel</color>";
                // Each card keeps its def, button, cost label, thumbnail and locked label, so
                // UpdateBuildBar can refresh them every frame.
                cards.Add((d, b, cl, th, ln));
            }
            // The coroutine renders thumbnails for every def of the site, hidden ones included.
            // Each result is cached in thumbs by id and applied to any current card with that id.
            // The c.thumb truth test skips Images that have since been destroyed.
            StartCoroutine(Thumbs.RenderAll(s.id, Defs.BySite[s.id], (id, sp) =>
            {
                thumbs[id] = sp;
                foreach (var c in cards) if (c.def.id == id && c.thumb) { c.thumb.sprite = sp; c.thumb.color = Color.white; }
            }));
        }

        (Text cost, Image thumb, Text locked) Card(JuicyButton b, BuildingDef def)
        {
            // The button's own label is blanked because the card draws its name, cost and lock
            // texts itself.
            b.label.text = "";
            // thumbnail
            var th = UI.Panel(b.transform, "Thumb", RH.W(0.04f));
            UI.Place(th.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -1), new Vector2(-2, 106));
            th.type = Image.Type.Simple; th.preserveAspect = true;
            // A sprite already in the cache is shown at full white. Otherwise the dim placeholder
            // stays until the Thumbs callback delivers one.
            if (thumbs.TryGetValue(def.id, out var sp)) { th.sprite = sp; th.color = Color.white; }
            var nm = UI.Track(UI.Label(b.transform, def.name.ToUpper(), 12, RH.TextHi, UI.Head, TextAnchor.UpperLeft), 0.06f);
            UI.Place(nm.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(10, 26), new Vector2(-18, 34));
            nm.lineSpacing = 0.9f;
            var cost = UI.Label(b.transform, def.CostText().ToUpper(), 11, RH.W(0.6f), UI.Mono);
            UI.Place(cost.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(10, 8), new Vector2(-18, 18));
            // The locked text starts empty. UpdateBuildBar writes "REQUIRES …" or "BUILT" into it.
            var locked = UI.Kicker(b.transform, "", 10, 0.75f); locked.alignment = TextAnchor.MiddleCenter;
            UI.Place(locked.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, -44), new Vector2(-12, 30));
            // The order cost, thumb, locked matches the cl, th, ln fields stored in cards.
            return (cost, th, locked);
        }

        void UpdateBuildBar(float dt)
        {
            var gm = GameManager.I; var s = gm.CurrentSite;
            // The sidebar slides away while the map is open, even if buildOpen is true.
            bool open = buildOpen && !gm.mapOpen;
            // This is frame-rate independent smoothing: each frame covers 1 - e^(-12·dt) of the
            // remaining distance, about 18% at 60 fps. The closed target SW + 4 pushes the
            // right-pivoted panel fully off screen.
            sideX = Mathf.Lerp(sideX, open ? 0 : SW + 4, 1 - Mathf.Exp(-dt * 12));
            side.anchoredPosition = new Vector2(sideX, -TopH / 2);
            sideHandle.gameObject.SetActive(!buildOpen && !gm.mapOpen);

            float bal = s.powerGen - s.powerUse;
            // For example, generation 120 and use 90 show "+30  90/120". The sign is only prefixed
            // explicitly when the balance is not negative.
            powerText.text = $"{(bal >= 0 ? "+" : "")}{bal:0}  {s.powerUse:0}/{s.powerGen:0}";
            // A powerFactor below .99 shows red first. A negative balance with full factor shows
            // gold.
            powerText.color = s.powerFactor < .99f ? RH.Red : bal < 0 ? RH.Gold : RH.TextHi;
            // frac is the share of generation in use. For example, use 90 of 120 gives 0.75, and
            // with 10 segments RoundToInt(7.5) gives 8 lit. With no generation the meter is full
            // if anything draws power and empty otherwise.
            float frac = s.powerGen > 0 ? Mathf.Clamp01(s.powerUse / s.powerGen) : (s.powerUse > 0 ? 1 : 0);
            int lit = Mathf.RoundToInt(frac * powerSegs.Length);
            var low = s.powerFactor < .99f ? RH.Red : frac > 0.85f ? RH.Gold : RH.White;
            for (int i = 0; i < powerSegs.Length; i++) powerSegs[i].color = i < lit ? low : RH.W(0.12f);
            // With zero battery capacity the bar shows full while the balance is non-negative and
            // empty otherwise, which avoids dividing by zero.
            batteryFill.fillAmount = s.batteryCap > 0 ? s.battery / s.batteryCap : (bal >= 0 ? 1 : 0);

            var obj = gm.objectives.Current(s.id);
            var target = obj != null ? obj.buildId : null;
            // All dots are reset every frame, so at most one lights, and only for a target on this
            // site.
            for (int i = 0; i < 4; i++) catDots[i].gameObject.SetActive(false);
            if (!string.IsNullOrEmpty(target) && Defs.All.TryGetValue(target, out var td) && td.site == s.id)
            {
                int c = Category(td);
                // The dot is shown only when the target's tab is not the open one. Its brightness
                // swings between 0 and 1 at 5 radians per unscaled second.
                if (c != cat) { catDots[c].gameObject.SetActive(true); catDots[c].color = RH.W(0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5)); }
            }
            foreach (var (def, b, cl, th, ln) in cards)
            {
                // have requires the prerequisite to be built. alone blocks unique defs once
                // CountAny reports any instance.
                bool have = string.IsNullOrEmpty(def.requires) || s.CountBuilt(def.requires) > 0;
                bool alone = !def.unique || s.CountAny(def.id) == 0;
                bool afford = s.CanAfford(def.credits, def.steel);
                // Affordability never disables a card. It only turns the cost label red.
                b.interactable = have && alone;
                cl.color = afford ? RH.W(0.6f) : RH.Red;
                // A card still waiting for its thumbnail keeps the dim placeholder.
                if (th && th.sprite) th.color = have && alone ? Color.white : new Color(1, 1, 1, 0.2f);
                ln.text = !have ? "REQUIRES\n" + Defs.All[def.requires].name.ToUpper() : (!alone ? "BUILT" : "");
                // The objective's card pulses only while it can actually be placed.
                b.pulse = def.id == target && have && alone;
            }
        }

        // ---------- Selection panel ----------

        void BuildInfoPanel()
        {
            info = UI.Glass(gameRoot, "Info", 4).rectTransform;
            // The panel is bottom-right anchored with a bottom-right pivot, pushed 460 in from the
            // right edge and sized 390 by 300.
            UI.Place(info, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(460, 16), new Vector2(390, 300));
            UI.Place(UI.Kicker(info, "SELECTED", 11, 0.45f).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -12), new Vector2(-36, 16));
            infoTitle = UI.Track(UI.Label(info, "", 22, RH.TextHi, UI.Head), 0.02f);
            UI.Place(infoTitle.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -30), new Vector2(-36, 30));
            infoStatus = UI.Label(info, "", 13, RH.TextHi, UI.Mono);
            UI.Place(infoStatus.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -62), new Vector2(-36, 22));

            UI.Place(UI.Bar(info, RH.W(0.15f), RH.Green, out infoHp).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -88), new Vector2(-36, 2));
            // The build-progress bar has a transparent track and sits 5 below the health bar.
            UI.Place(UI.Bar(info, new Color(0, 0, 0, 0), RH.Gold, out infoBuild).rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -93), new Vector2(-36, 2));
            infoStats = UI.Label(info, "", 15, RH.W(0.78f)); infoStats.lineSpacing = 1.25f;
            UI.Place(infoStats.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(18, -104), new Vector2(-36, 112));
            // Truncation keeps long stats from overflowing into the extra text and the buttons
            // below.
            infoStats.verticalOverflow = VerticalWrapMode.Truncate;

            infoExtra = UI.Label(info, "", 12, RH.TextHi, UI.Mono);
            UI.Place(infoExtra.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(18, 58), new Vector2(-36, 40));
            infoExtra.alignment = TextAnchor.LowerLeft;

            UI.Rule(info, -248, 18, 0.15f);
            // This flips enabledByPlayer on the selected building. It does nothing while a
            // colonist is shown, because infoB is null then.
            infoToggle = UI.Button(info, "DISABLE", () => { if (infoB != null) infoB.enabledByPlayer = !infoB.enabledByPlayer; }, RH.Accent);
            UI.Place(infoToggle.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(16, 12), new Vector2(108, 34));
            // HQ buildings are skipped. The building is held in a local before Select(null) clears
            // the selection, and is then demolished.
            infoDemolish = UI.Button(info, "DEMOLISH", () => { if (infoB != null && !infoB.def.hq) { var b = infoB; GameManager.I.Select(null); b.Demolish(); } }, RH.Red);
            UI.Place(infoDemolish.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(130, 12), new Vector2(108, 34));
            infoAction = UI.Button(info, "ACTION", InfoAction, RH.Accent, 16, UI.Head);
            infoAction.filled = true;
            UI.Place(infoAction.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-16, 12), new Vector2(136, 34));
            // The panel stays hidden until ShowInfo or ShowColonist activates it.
            info.gameObject.SetActive(false);
        }

        /// <summary>
        /// Passing null clears infoB and infoShown but leaves the panel object active in this
        /// method.
        /// </summary>
        public void ShowInfo(Building b) { infoB = b; infoC = null; if (b == null) { infoShown = false; return; } infoShown = true; info.gameObject.SetActive(true); infoTitle.text = b.def.name.ToUpper(); }
        /// <summary>
        /// infoB is cleared so the building-only buttons have no target while a colonist is shown.
        /// </summary>
        public void ShowColonist(Colonist c) { infoB = null; infoC = c; infoShown = true; info.gameObject.SetActive(true); infoTitle.text = c.fullName.ToUpper(); }

        void InfoAction()
        {
            // Only buildings have actions. A colonist selection returns here.
            var b = infoB; if (b == null) return;
            var s = b.site;
            if (b.def.highBay || b.def.shipyard) // Build Starship
            {
                // Steel, then credits on the next line: Earth prices at the Earth complex, Moon
                // prices elsewhere.
                float steel = s.id == SiteId.Earth ? Defs.EarthShipSteel : Defs.MoonShipSteel;
                float cr = s.id == SiteId.Earth ? Defs.EarthShipCredits : Defs.MoonShipCredits;
                // A shipBuild of 0 or more means an assembly is already running. The assignment of
                // 0 below starts one.
                if (s.shipBuild >= 0) { Toast("Already assembling a Starship", RH.Gold); return; }
                // Assembly needs a launch site first. The Toast names the Earth or Moon structure
                // to build.
                if (s.LaunchSite() == null) { Toast($"Build a {(s.id == SiteId.Earth ? "Launch Tower" : "Lunar Launch Pad")} first", RH.Red); Audio.Play(Sfx.Error, 1, 1, .06f); return; }
                if (!s.CanAfford(cr, steel)) { Toast($"Need ${cr} and {steel} steel", RH.Red); Audio.Play(Sfx.Error, 1, 1, .06f); return; }
                // The cost is spent before shipBuild is set to 0, so assembly starts only after
                // payment, which was checked just above.
                s.Spend(cr, steel); s.shipBuild = 0;
                Juice.FloatText(b.Top, "STARSHIP ASSEMBLY STARTED", RH.White, 1.1f); FX.Sparks(b.Top, RH.Gold, 40, 8);
                Audio.Play(Sfx.Build, 1, .8f, .06f);
            }
            else if (b.def.tower || b.def.launchPad) ShowMissions(true);
        }
    }
}
