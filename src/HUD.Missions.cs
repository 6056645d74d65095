/*
 * Runs the mission screen. BuildMissions creates an inactive overlay with three parts: a rendered
 * orbital map, a list of active flights, and a planner column. ShowMissions opens and closes that
 * overlay. UpdateMissions refreshes the map ships, the flight rows and the planner every frame.
 * The plan lives in the shared cargo array, the crew count and planTo. SuggestCargo and Adjust
 * fill the plan, UpdatePlanner checks and displays it, and DoLaunch copies it into a flight before
 * clearing it. The same partial class also drives the pulsing site-visit pill shown under the top
 * bar.
 */
using UnityEngine;
using UnityEngine.UI;

namespace WelraTo
{
    public partial class HUD : MonoBehaviour
    {
        readonly System.Collections.Generic.List<Floater> floaters = new System.Collections.Generic.List<Floater>();
        readonly System.Collections.Generic.Stack<Text> floatPool = new System.Collections.Generic.Stack<Text>();
        /// <summary>
        /// Screen-space markers keyed by building; markerRemove holds the keys to drop, since a
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Building, Marker> markers =
            new System.Collections.Generic.Dictionary<Building, Marker>();
        readonly System.Collections.Generic.List<Building> markerRemove = new System.Collections.Generic.List<Building>();
        readonly JuicyButton[] tabs = new JuicyButton[3];
        readonly Image[] tabLines = new Image[3];
        readonly System.Collections.Generic.Dictionary<Res, ResChip> chips = new System.Collections.Generic.Dictionary<Res, ResChip>();
        readonly JuicyButton[] speedBtns = new JuicyButton[4];
        readonly Image[] powerSegs = new Image[24];
        readonly System.Collections.Generic.Dictionary<int, Transform> mapShips =
            new System.Collections.Generic.Dictionary<int, Transform>();
        readonly System.Collections.Generic.Dictionary<int, Text> mapShipLabels =
            new System.Collections.Generic.Dictionary<int, Text>();
        readonly System.Collections.Generic.List<JuicyButton> destBtns = new System.Collections.Generic.List<JuicyButton>();
        readonly System.Collections.Generic.Dictionary<Res, Text> cargoVals = new System.Collections.Generic.Dictionary<Res, Text>();
        readonly System.Collections.Generic.Dictionary<Res, RectTransform> cargoRows = new System.Collections.Generic.Dictionary<Res, RectTransform>();
        /// <summary>
        /// Indexed by (int)Res over all RH.ResCount slots. The planner's loops start at 1, so slot
        /// 0 is never loaded or counted toward the hold.
        /// </summary>
        readonly float[] cargo = new float[RH.ResCount];      // per-resource payload lots (tonnes)
        /// <summary>
        /// Current planned destination. UpdatePlanner replaces it with an allowed one whenever the
        /// origin changes and makes it invalid.
        /// </summary>
        SiteId planTo = SiteId.Moon;

        /// Shows or hides the site-visit pill and pulses it while shown.
        public void VisitIndicator(bool on)
        {
            // Hiding only touches the pill if it already exists, so a pill that was never built
            // stays unbuilt.
            if (!on)
            {
                if (visitPill != null && visitPill.gameObject.activeSelf)
                {
                    visitPill.gameObject.SetActive(false);
                }
                return;
            }
            // Built lazily on the first request to show it; BuildVisitPill leaves it inactive, so
            // the next check always activates it the first time.
            if (visitPill == null)
            {
                BuildVisitPill();
            }
            if (!visitPill.gameObject.activeSelf)
            {
                visitPill.gameObject.SetActive(true);
                // Starts flat on Y and tweens to full height, so the pill unfolds vertically only
                // when it goes from hidden to shown.
                visitPill.localScale = new Vector3(1f, 0f, 1f);
                Tween.Scale(visitPill, Vector3.one, 0.35f, Ease.OutExpo, true);
            }
            // Sit under the HUD, and under any hazard banner above it too.
            bool hazardUp = hazard != null && hazard.gameObject.activeSelf;
            // With no hazard banner the pill sits 12 units below the top bar; with one it drops by
            // a further TopH. The x shift is half the side panel width.
            visitPill.anchoredPosition = new Vector2(-SideW * 0.5f, -(TopH + (hazardUp ? TopH : 12f)));
            // The pulse is recomputed on each call from unscaled time, so it animates only while
            // this is called every frame. p swings between 0.1 and 1.0, which puts the border
            // alpha between 0.43 and 0.7.
            float p = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 3f);
            visitDot.color = new Color(RH.Gold.r, RH.Gold.g, RH.Gold.b, p);
            visitBorder.color = new Color(RH.Gold.r, RH.Gold.g, RH.Gold.b, 0.4f + 0.3f * p);
        }

        /// <summary>
        /// Creates the pill under gameRoot, centred under the top bar: a gold outline, a round dot,
        /// a short tag and a message stretched past a 96-unit left inset. It ends inactive so
        /// VisitIndicator controls its visibility and entry animation.
        /// </summary>
        void BuildVisitPill()
        {
            Image pill = UI.Panel(gameRoot, "Visit", new Color(0, 0, 0, 0.85f), 4, false);
            visitPill = pill.rectTransform;
            UI.Place(visitPill, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -TopH - 12f), new Vector2(430, 36));
            visitBorder = UI.Outline(visitPill, RH.Gold, 4);
            visitDot = UI.Panel(visitPill, "Dot", RH.Gold, 0, false);
            visitDot.sprite = Mats.Circle(64);
            UI.Place(visitDot.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(Pad, 0), new Vector2(8, 8));
            UI.Place(UI.Track(UI.Label(visitPill, "VISIT", 12, RH.Gold, UI.MonoMed, TextAnchor.MiddleLeft), 0.12f).rectTransform,
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(32, 0), new Vector2(70, 36));
            Text t = UI.Track(UI.Label(visitPill, "ELON ON SITE  /  PRODUCTIVITY +25%", 15, RH.White, UI.Head,
                TextAnchor.MiddleLeft), 0.06f);
            UI.Fill(t.rectTransform);
            t.rectTransform.offsetMin = new Vector2(96, 0);
            visitPill.gameObject.SetActive(false);
        }

        /// Layer for screen-space markers.
        public RectTransform MarkerLayer => markerLayer;

        /// <summary>
        /// Build-panel state: -1 means no category selected. prevSpeed holds a game speed to return
        /// to.
        /// </summary>
        int cat = -1;
        bool buildOpen = true;
        int prevSpeed = 1;
        /// <summary>
        /// One entry per build card, keeping its definition together with the widgets that get
        /// refreshed later.
        /// </summary>
        readonly System.Collections.Generic.List<(BuildingDef def, JuicyButton btn, Text cost, Image thumb, Text locked)>
            cards = new System.Collections.Generic.List<(BuildingDef, JuicyButton, Text, Image, Text)>();
        readonly JuicyButton[] catTabs = new JuicyButton[4];
        readonly Image[] catDots = new Image[4];
        /// <summary>
        /// Four category names, matching the four-slot catTabs and catDots arrays.
        /// </summary>
        static readonly string[] CatNames = { "POWER", "INDUSTRY", "BASE", "LAUNCH" };
        readonly System.Collections.Generic.Dictionary<string, Sprite> thumbs =
            new System.Collections.Generic.Dictionary<string, Sprite>();
        readonly System.Collections.Generic.List<Notif> notifs = new System.Collections.Generic.List<Notif>();
        /// <summary>
        /// Tutorial pages in Unity rich text; the &lt;b&gt; and &lt;color&gt; tags are rendered by
        /// the UI Text they are assigned to.
        /// </summary>
        readonly string[] tips = {
            "<b>Welcome to Starbase.</b> Your mission: build a rocket factory, reach the Moon, then settle Mars. Follow the objectives at top-left.",
            "<b>Foundations first.</b> Press <color=#FFFFFF>F</color> (or the FOUNDATION card) and drag to lay concrete pads. Buildings off pads crumble and need constant repair.",
            "<b>Build</b> from the construction panel on the right. <color=#FFFFFF>R</color> rotates, <color=#FFFFFF>Shift</color> places several. Your Tesla Bots walk over and construct everything, and repair what breaks.",
            "<b>Watch the sky.</b> Storms are announced 20 seconds ahead. Lightning damages buildings, and launching into a storm risks blowing up the rocket.",
            "<b>Camera:</b> WASD or right-drag to pan, wheel to zoom, Q/E or middle-drag to orbit. <color=#FFFFFF>Space</color> pauses, <color=#FFFFFF>+/-</color> change speed. Good luck, Commander.",
        };
        readonly System.Collections.Generic.List<RectTransform> menuButtons = new System.Collections.Generic.List<RectTransform>();

        /// <summary>
        /// Per-resource chip on the top bar. num animates the shown value, and last and flash let a
        /// change be highlighted.
        /// </summary>
        class ResChip { public RectTransform rt; public Text value, rate, name; public RollingNumber num = new RollingNumber(); public float last; public float flash; }
        class Notif { public RectTransform rt; public CanvasGroup cg; public float age; }

        // ---------- mission planner ---------------------------------------

        void SuggestCargo(bool feedback)
        {
            // Rebuilds the plan from scratch. It clears the cargo and crew, then loads life
            // support and steel for the destination, then tops up the emptiest stores 25 t at a
            // time, then picks crew. Every load goes through Load, which respects the origin's
            // spare stock, the remaining hold space and the destination's storage headroom. With
            // feedback set it reports the result in a toast.
            var gm = GameManager.I;
            var from = Origin();
            var dest = gm.Site(planTo);

            for (int i = 0; i < RH.ResCount; i++)
            {
                cargo[i] = 0f;
            }
            crew = 0;
            // Remaining hold space, reduced by Load as lots are added.
            float room = Defs.CargoCapacity;

            // Flights to Earth skip the whole supply stage and only plan crew.
            bool feedHere = planTo == SiteId.Earth; // Earth needs no supplies flown in
            if (!feedHere)
            {
                // Life support first, sized to the crew the destination will have after arrival.
                int people = (dest.unlocked ? dest.colonists.Count : planTo == SiteId.Moon ? 2 : 4) + 3;
                Load(Res.Oxygen, people * dest.O2PerMin * 20f - Have(Res.Oxygen));
                Load(Res.Food, people * dest.FoodPerMin * 20f - Have(Res.Food));
                Load(Res.Water, people * dest.WaterPerMin * 20f - Have(Res.Water));
                // Aims for 300 steel at the destination; a locked site counts as holding 0, so the
                // full 300 is requested.
                Load(Res.Steel, 300f - Have(Res.Steel));
                // Propellant is sent only to a settled Moon that has at least one depot, bringing
                // its stock toward 1400.
                if (planTo == SiteId.Moon && dest.unlocked && dest.CountBuilt("depot") > 0)
                {
                    Load(Res.Propellant, 1400f - Have(Res.Propellant));
                }

                // Then top up whatever is emptiest, a lot at a time, until the hold is full.
                Res[] pool = { Res.Steel, Res.Oxygen, Res.Food, Res.Water, Res.Ice };
                // Each pass picks the resource with the lowest fill ratio (stock plus planned
                // cargo, over capacity) among those with at least 1 t spare at the origin and 1 t
                // of headroom. It stops after 40 passes, with less than 1 t of room left, with no
                // candidate, or when a load adds nothing.
                for (int g = 0; g < 40 && room >= 1f; g++)
                {
                    Res best = Res.Steel;
                    // The starting value of 2 is above any ratio a candidate can have, so if it is
                    // still above 1.5 after the scan, no resource qualified.
                    float lowest = 2f;
                    foreach (var res in pool)
                    {
                        if (Spare(res) < 1f || Cap(res) - Have(res) - cargo[(int)res] < 1f) continue;
                        float fill = (Have(res) + cargo[(int)res]) / Cap(res);
                        if (fill < lowest) { lowest = fill; best = res; }
                    }
                    if (lowest > 1.5f) break;
                    float before = room;
                    Load(best, 25f);
                    // Load may round a lot down to zero; without this check the loop would spin on
                    // the same choice until the pass limit.
                    if (Mathf.Approximately(before, room)) break;
                }
            }

            // Kit flights carry their own people, so crew is chosen only on routes with no
            // settlement kit.
            if (KitFor(from, planTo) == "")
            {
                if (feedHere)
                {
                    // Crew heads home to Earth, leaving two behind.
                    crew = Mathf.Min(Defs.CrewSeats, from.colonists.Count > 2 ? from.colonists.Count - 2 : 0);
                }
                else if (dest.unlocked)
                {
                    // Crew is limited by free beds at the destination and by the seat count. It is
                    // also limited by the origin's colonists, except from Earth, which supplies a
                    // full set of seats.
                    int beds = Mathf.Max(0, dest.housing - dest.colonists.Count);
                    crew = Mathf.Min(Defs.CrewSeats, beds, from.id == SiteId.Earth ? Defs.CrewSeats : from.colonists.Count);
                }
            }
            if (feedback)
            {
                // Tonnes loaded is the capacity minus the room left. Less than 1 t with no crew
                // counts as an empty suggestion and gets a gold toast instead of a green one.
                float n = Defs.CargoCapacity - room;
                Toast(n < 1f && crew == 0
                    ? (feedHere ? "Earth needs nothing shipped back" : "Nothing spare at " + RH.SiteName(from.id) + " to send")
                    : "Payload suggested: " + Mathf.RoundToInt(n) + " t" + (crew > 0 ? " + " + crew + " crew" : ""),
                    n < 1f && crew == 0 ? RH.Gold : RH.Green);
            }

            // ---- local helpers --------------------------------------------
            float Reserve(Res r)
            {
                // Stock the origin keeps back: the flight's own fuel for propellant, 60 of each
                // life-support resource and 40 of anything else off Earth, and only 120 steel on
                // Earth.
                if (r == Res.Propellant) return Flights.FuelFor(from.id, planTo);
                if (from.id != SiteId.Earth) return r == Res.Oxygen || r == Res.Food || r == Res.Water ? 60f : 40f;
                return r == Res.Steel ? 120f : 0f;
            }
            // Spare is the origin stock minus the reserve and minus what is already planned, never
            // below 0.
            float Spare(Res r) { return Mathf.Max(0f, from.stock[(int)r] - Reserve(r) - cargo[(int)r]); }
            // A locked destination counts as empty and gets a nominal capacity of 400. An unlocked
            // one uses its real capacity, floored at 1 so the fill ratio never divides by zero.
            float Have(Res r) { return dest.unlocked ? dest.stock[(int)r] : 0f; }
            float Cap(Res r) { return dest.unlocked ? Mathf.Max(1f, dest.cap[(int)r]) : 400f; }
            void Load(Res r, float amt)
            {
                // The amount is the smallest of the request, spare, room and headroom, rounded
                // down to whole tonnes. Less than 1 t is dropped. For example, asking for 250 with
                // 180.6 spare and plenty of room and headroom loads 180.
                amt = Mathf.Min(amt, Spare(r), room, Mathf.Max(0f, Cap(r) - Have(r) - cargo[(int)r]));
                amt = Mathf.Floor(amt);
                if (amt < 1f) return;
                cargo[(int)r] += amt;
                room -= amt;
            }
        }

        // ---------- mission planner & control -----------------------------

        void Adjust(Res r, int dir)
        {
            // Shift makes a step of 100 t instead of 25 t. The new amount is clamped between 0 and
            // the smaller of the origin's stock (for propellant, minus the flight's fuel) and this
            // row's current load plus the free hold space. For example, with 40 t of free space
            // and 20 t already in this row, the row can reach at most 60 t.
            float step = Input.GetKey(KeyCode.LeftShift) ? 100f : 25f;
            var from = Origin();
            float total = 0f;
            // Totals the planned cargo from slot 1, matching the rows the planner shows.
            for (int i = 1; i < RH.ResCount; i++) { total += cargo[i]; }
            float avail = r == Res.Propellant
                ? Mathf.Max(0f, from.stock[(int)r] - Flights.FuelFor(from.id, planTo)) : from.stock[(int)r];
            float v = Mathf.Clamp(cargo[(int)r] + dir * step, 0f, Mathf.Min(avail, cargo[(int)r] + Defs.CargoCapacity - total));
            v = Mathf.Floor(v);
            // A press that changes nothing, because of a limit or an empty stock, plays the error
            // sound and shakes the value instead of punching it.
            if (Mathf.Approximately(v, cargo[(int)r]))
            {
                Audio.Play(Sfx.Error, 0.4f, 1f, 0.06f);
                Tween.ShakePos(cargoVals[r].transform, 5f, 0.2f);
                return;
            }
            cargo[(int)r] = v;
            Tween.Punch(cargoVals[r].transform, 0.25f, 0.25f);
        }

        /// Settlement kit carried on the first flight to an unsettled site, if any.
        string KitFor(Site o, SiteId to)
        {
            // Returns an empty string when no kit applies: the destination is already settled, or
            // it is not one of the two listed routes (Earth to Moon, Moon to Mars).
            if (GameManager.I.Site(to).unlocked) return "";
            if (o.id == SiteId.Earth && to == SiteId.Moon) return "lunar_kit";
            if (o.id == SiteId.Moon && to == SiteId.Mars) return "mars_kit";
            return "";
        }

        /// <summary>
        /// Checks the plan with CanLaunch, where null means allowed and any string is the refusal
        /// shown in a red toast. It then closes the panel, focuses the origin's view, starts the
        /// flight with a copy of the cargo and any kit, and clears the plan.
        /// </summary>
        void DoLaunch()
        {
            var gm = GameManager.I;
            var from = Origin();
            // The first Earth-to-Moon trip sends no planned crew, which matches the kit route
            // where UpdatePlanner zeroes crew.
            int c = from.id == SiteId.Earth && planTo == SiteId.Moon && !gm.Site(SiteId.Moon).unlocked ? 0 : crew;
            string reason = gm.flights.CanLaunch(from, planTo, cargo, c);
            if (reason != null)
            {
                Audio.Play(Sfx.Error, 1f, 1f, 0.06f);
                Tween.ShakePos(launchBtn.transform, 10f, 0.3f);
                Toast(reason, RH.Red);
                return;
            }
            // Deliberately launching into rough weather earns a warning
            float risk = gm.flights.launches == 0 ? 0f : from.weather.LaunchRisk;
            ShowMissions(false);
            if (gm.View != from.id) { gm.SwitchView(from.id, true); }
            // The copy is needed because ResetCargo below zeroes the cargo array in place.
            float[] payload = (float[])cargo.Clone();
            // The launch sequence waits on game time, so a paused game resumes at 1x first.
            if (gm.Speed == 0) gm.SetSpeed(1);
            gm.flights.Launch(from, planTo, payload, c, KitFor(from, planTo));
            if (risk > 0.1f) { Toast("Launching in bad weather. Godspeed.", RH.Gold); }
            // Only the cargo is cleared; crew and planTo stay as they were planned.
            ResetCargo();
        }

        // ---------- missions panel -----------------------------------------

        public void RefreshMissions()
        {
            // Rebuilds the flight list as a header, then either a placeholder line (when nothing
            // is flying) or one card per active flight. That gives a child count of 2 or
            // flights+1, which is what UpdateMissions compares against. Each card's children named
            // "T" and "Fill" are looked up by those names every frame.
            if (flightList == null) return;
            // Destroy is deferred to the end of the frame by Unity, so the old rows stay in the
            // hierarchy until then.
            foreach (Transform ch in flightList) { Destroy(ch.gameObject); }
            var gm = GameManager.I;
            UI.Label(flightList, "ACTIVE FLIGHTS  /  FLEET: Earth " + gm.Site(SiteId.Earth).Fleet
                + "  Moon " + gm.Site(SiteId.Moon).Fleet + "  Mars " + gm.Site(SiteId.Mars).Fleet,
                16, RH.TextLo, UI.Head, TextAnchor.MiddleLeft).rectTransform.sizeDelta = new Vector2(0, 24);
            if (gm.flights.active.Count == 0)
            {
                UI.Label(flightList, "No Starships in flight.", 18, new Color(1, 1, 1, 0.4f),
                    UI.Bold, TextAnchor.MiddleLeft).rectTransform.sizeDelta = new Vector2(0, 28);
            }
            foreach (var f in gm.flights.active)
            {
                var card = UI.Rect(flightList, "F" + f.id);
                card.sizeDelta = new Vector2(0, 40);
                var t = UI.Label(card, "", 17, RH.TextHi, UI.Bold, TextAnchor.MiddleLeft);
                UI.Place(t.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), Vector2.zero, new Vector2(0, 22));
                t.name = "T";
                // Return flights get a dimmer bar fill than outbound ones.
                UI.Place(UI.Bar(card, new Color(1, 1, 1, 0.07f), f.returning ? RH.TextLo : RH.Cyan, out var fill, 3).rectTransform,
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 4), new Vector2(0, 6));
                fill.name = "Fill";
            }
        }

        /// <summary>
        /// Keeps the map render texture matched to the RawImage's size in physical pixels: the rect
        /// times the canvas scale factor, clamped to 64–4096 per axis. For example, an 800x450 rect
        /// at scale 1.5 needs 1200x675.
        /// </summary>
        void FitMapTexture()
        {
            // Render at the map image's real on-screen pixel size, and follow it when it changes.
            var cv = mapImage.canvas;
            float scale = cv != null ? cv.scaleFactor : 1f;
            var rect = mapImage.rectTransform.rect;
            int w = Mathf.Clamp(Mathf.RoundToInt(rect.width * scale), 64, 4096);
            int h = Mathf.Clamp(Mathf.RoundToInt(rect.height * scale), 64, 4096);
            // A change smaller than 4 pixels on both axes keeps the current texture, so small
            // layout jitter does not reallocate it every frame.
            if (mapRT != null && Mathf.Abs(mapRT.width - w) < 4 && Mathf.Abs(mapRT.height - h) < 4)
            {
                return;
            }
            if (mapRT != null)
            {
                // The camera is detached before the old texture is released and destroyed, then
                // pointed at the new one.
                mapCam.targetTexture = null;
                mapRT.Release();
                Destroy(mapRT);
            }
            mapRT = new RenderTexture(w, h, 24) { antiAliasing = 4 };
            mapCam.targetTexture = mapRT;
            // ResetAspect makes the camera take its aspect ratio from the new target instead of
            // keeping a stale one.
            mapCam.ResetAspect();
            mapImage.texture = mapRT;
        }

        /// <summary>
        /// Per-frame update while the map is open. It sizes the render target, drifts the camera,
        /// places the three body labels, and moves a ship model with a trail and label for each
        /// active flight. It also updates the matching list rows, deletes ships whose flights
        /// ended, rebuilds the list if the row count is off, and then refreshes the planner.
        /// </summary>
        void UpdateMissions(float dt)
        {
            var gm = GameManager.I;
            FitMapTexture();
            // Unscaled time keeps the slow camera sway going while the game is paused. It swings
            // ±25 units sideways and ±6 in height.
            float t = Time.unscaledTime * 0.06f;
            mapCam.transform.position = RH.MapOrigin + new Vector3(Mathf.Sin(t) * 25f, 70f + Mathf.Sin(t * 0.7f) * 6f, -125f);
            mapCam.transform.LookAt(RH.MapOrigin + new Vector3(0, -6f, 6f));
            PlaceLabel(earthLbl, mEarth.position + Vector3.up * Pad, RH.SiteName(SiteId.Earth) + Sub(SiteId.Earth));
            PlaceLabel(moonLbl, mMoon.position + Vector3.up * 6f, RH.SiteName(SiteId.Moon) + Sub(SiteId.Moon));
            PlaceLabel(marsLbl, mMars.position + Vector3.up * 10f, RH.SiteName(SiteId.Mars) + Sub(SiteId.Mars));

            var seen = new System.Collections.Generic.HashSet<int>();
            int i = 0;
            foreach (var f in gm.flights.active)
            {
                seen.Add(f.id);
                // Ship models are made on the first frame a flight is seen and kept by flight id.
                // The trail colour is fixed from the returning flag at that moment.
                if (!mapShips.TryGetValue(f.id, out var ship))
                {
                    ship = ModelLib.StarshipUpper(mapRoot, 4f).transform;
                    var trail = ship.gameObject.AddComponent<TrailRenderer>();
                    trail.time = 2.5f; trail.widthMultiplier = 0.6f;
                    trail.material = Mats.Unlit(f.returning ? new Color(0.7f, 0.75f, 0.85f, 0.6f) : new Color(1f, 0.6f, 0.3f, 0.8f), true, true, Mats.SoftDot);
                    // Fade to nothing at the tail, or the trail reads as a solid post.
                    trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                    mapShips[f.id] = ship;
                    var lbl = MapLabel("", RH.TextHi);
                    lbl.fontSize = 15; lbl.font = UI.Bold;
                    mapShipLabels[f.id] = lbl;
                }
                // A second sample 0.01 of progress ahead gives the heading. At the end of the
                // route both samples match, and the length check keeps the last rotation instead
                // of calling LookRotation on a zero vector.
                FlightPos(f, f.Progress, out var pos); FlightPos(f, Mathf.Min(1f, f.Progress + 0.01f), out var aim);
                ship.position = pos;
                if ((aim - pos).sqrMagnitude > 0.0001f) { ship.rotation = Quaternion.LookRotation(aim - pos) * Quaternion.Euler(90f, 0, 0); }
                PlaceLabel(mapShipLabels[f.id], pos + Vector3.up * 4f, "<size=13>" + f.status.ToUpper() + "  " + RH.Clock(f.Total - f.t) + "</size>");

                // Panel rows in lockstep
                if (i + 1 < flightList.childCount)
                {
                    var row = flightList.GetChild(i + 1 + (gm.flights.active.Count == 0 ? 1 : 0));
                    var tx = row.Find("T")?.GetComponent<Text>();
                    var fills = row.GetComponentsInChildren<Image>();
                    if (tx != null) { tx.text = f.Name + "   " + UI.Col(f.status, f.waitingFuel ? RH.Gold : RH.TextLo) + "   " + RH.Clock(f.Total - f.t) + (f.crew > 0 ? "   " + f.crew + " crew" : ""); }
                    foreach (var fi in fills) { if (fi.name == "Fill") fi.fillAmount = f.Progress; }
                }
                i++;
            }
            // Remove ships for flights that are gone
            var dead = new System.Collections.Generic.List<int>();
            foreach (var kv in mapShips) { if (!seen.Contains(kv.Key)) dead.Add(kv.Key); }
            foreach (int id in dead) { Destroy(mapShips[id].gameObject); mapShips.Remove(id); Destroy(mapShipLabels[id].gameObject); mapShipLabels.Remove(id); }
            // Rows need rebuilding when the flight count changes.
            int rows = flightList.childCount;
            // Expected rows: the header plus one per flight, or the header plus the placeholder
            // when none are flying.
            int want = gm.flights.active.Count + 1 + (gm.flights.active.Count == 0 ? 1 : 0);
            if (rows != want) RefreshMissions();

            UpdatePlanner();
        }

        /// <summary>
        /// Second label line for a site: "UNSETTLED" while locked, otherwise the colonist count
        /// (left out when zero) and the number of buildings.
        /// </summary>
        string Sub(SiteId s)
        {
            var site = GameManager.I.Site(s);
            if (!site.unlocked) { return "\n<size=14><color=#8892A6>UNSETTLED</color></size>"; }
            return "\n<size=14><color=#C7D0E0>" + (site.colonists.Count > 0 ? site.colonists.Count + " colonists  " : "")
                + site.buildings.Count + " structures</color></size>";
        }
        /// <summary>
        /// Maps progress p (0–1) to a map position. Returning ships arc to Earth. Direct flights
        /// arc between their two bodies, with a flatter bulge unless Mars is involved. Via-Moon
        /// flights are split by elapsed time into a first leg, a refuel circle and a second leg.
        /// </summary>
        void FlightPos(Flight f, float p, out Vector3 pos)
        {
            // Returning ships arc straight back to Earth.
            Vector3 e = mEarth.position, m = mMoon.position, a = mMars.position;
            if (f.returning)
            {
                var home = f.from == SiteId.Moon ? m : a;
                // The negative heights keep the return on the same side as the outbound route, as
                // ArcPoint describes.
                pos = ArcPoint(home, e, f.from == SiteId.Moon ? -8 : -30, p);
                return;
            }
            if (!f.viaMoon)
            {
                var s = f.from == SiteId.Earth ? e : f.from == SiteId.Moon ? m : a;
                var d = f.to == SiteId.Earth ? e : f.to == SiteId.Moon ? m : a;
                bool near = f.from != SiteId.Mars && f.to != SiteId.Mars;
                // The height is negated for trips into Earth or out of Mars, so each pair of
                // opposite routes shares one lane.
                pos = ArcPoint(s, d, (near ? 8 : 25) * (f.to == SiteId.Earth || f.from == SiteId.Mars ? -1 : 1), p);
                return;
            }
            // Split leg: Earth->Moon, refuel, Moon->Mars
            float elapsed = p * f.Total;
            if (elapsed < f.leg1)
            {
                pos = ArcPoint(e, m, 8f, elapsed / f.leg1);
            }
            else if (elapsed < f.leg1 + f.refuel)
            {
                // While refuelling, the ship circles the Moon at radius 4, one unit up, driven by
                // elapsed flight time.
                pos = m + new Vector3(Mathf.Cos(elapsed * 3f) * 4f, 1f, Mathf.Sin(elapsed * 3f) * 4f);
            }
            else
            {
                pos = ArcPoint(m, a, 25f, (elapsed - f.leg1 - f.refuel) / f.leg2);
            }
        }

        /// <summary>
        /// Projects a world point through the map camera into viewport coordinates (0–1), then
        /// scales them by the map rect. This is correct because MapLabel anchors labels to the
        /// bottom-left of a layer that fills that rect. Labels behind the camera are hidden.
        /// </summary>
        void PlaceLabel(Text t, Vector3 world, string text)
        {
            var sp = mapCam.WorldToViewportPoint(world);
            var r = mapImage.rectTransform.rect;
            t.gameObject.SetActive(sp.z > 0);
            t.rectTransform.anchoredPosition = new Vector2(sp.x * r.width, sp.y * r.height);
            t.text = text;
        }

        /// <summary>
        /// Runs every frame while the map is open. It rebuilds the planner text, corrects planTo if
        /// it is no longer allowed from the current origin, styles the destination buttons and
        /// cargo rows, and shows fuel and weather risk. It enables Launch only when CanLaunch
        /// returns null, and shows any refusal reason on the panel.
        /// </summary>
        void UpdatePlanner()
        {
            var gm = GameManager.I;
            var from = Origin();
            planFrom.text = "FROM  " + UI.Col(RH.SiteName(from.id), RH.SiteAccent(from.id))
                + "   Ships ready: " + from.Fleet
                + (from.shipBuild >= 0f ? "  (+1 at " + Mathf.RoundToInt(from.ShipBuildProgress * 100f) + "%)" : "")
                + (gm.View == SiteId.Mars && from.id != SiteId.Mars ? "\n<size=15><color=#8892A6>No Starship parked on Mars, planning from Earth</color></size>"
                   : from.parkedShips.Count > 0 ? "\n<size=15><color=#8892A6>" + from.parkedShips.Count
                     + " visiting Starship" + (from.parkedShips.Count > 1 ? "s" : "") + " parked here</color></size>" : "");
            // Destination buttons
            var dests = Dests(from);
            bool valid = System.Array.IndexOf(dests, planTo) >= 0 && DestOk(from, planTo);
            // Falls back to the first destination if it is allowed, otherwise the second. A new
            // destination clears the cargo planned for the old one.
            if (!valid) { planTo = DestOk(from, dests[0]) ? dests[0] : dests[1]; ResetCargo(); }

            for (int i = 0; i < 2; i++)
            {
                destBtns[i].gameObject.SetActive(true);
                // Mars from Earth goes by way of the Moon.
                destBtns[i].label.text = dests[i] == SiteId.Mars && from.id == SiteId.Earth
                    ? "MARS (via Moon)" : RH.SiteName(dests[i]).ToUpper();
                destBtns[i].interactable = DestOk(from, dests[i]);
                Color tint = dests[i] == SiteId.Mars ? new Color(1f, 0.5f, 0.2f, 0.3f)
                    : dests[i] == SiteId.Moon ? new Color(0.3f, 0.8f, 1f, 0.3f) : new Color(0.35f, 0.9f, 0.5f, 0.3f);
                // Only the selected destination gets its site tint: orange for Mars, cyan for the
                // Moon, green for Earth.
                destBtns[i].idle = planTo == dests[i] ? tint : new Color(1, 1, 1, 0.06f);
            }
            string kit = KitFor(from, planTo);
            planKit.text = kit == "lunar_kit" ? "+ LUNAR BASE KIT & 2 ASTRONAUTS (free)"
                : kit == "mars_kit" ? "+ MARS COLONY KIT & 4 COLONISTS (free)" : "";

            // Cargo rows: dim what you have nothing of
            float total = 0f;
            foreach (var kv in cargoVals)
            {
                // A row is dimmed when the origin has under 0.5 of the resource and none is
                // planned.
                bool relevant = from.stock[(int)kv.Key] > 0.5f || cargo[(int)kv.Key] > 0f;
                cargoRows[kv.Key].gameObject.SetActive(true);
                kv.Value.text = cargo[(int)kv.Key].ToString("0") + UI.Col(" / " + RH.Fmt(from.stock[(int)kv.Key]), RH.TextLo);
                kv.Value.color = relevant ? RH.TextHi : new Color(1, 1, 1, 0.3f);
                total += cargo[(int)kv.Key];
            }
            // A kit flight brings its own crew, so no extra crew is sent
            bool free = kit != "";
            // This overwrites the crew field itself, not just the display, so crew picked before
            // switching to a kit route is lost.
            if (free) crew = 0;

            planCrew.text = free ? "-" : crew + " / " + Defs.CrewSeats;
            planCargoFill.fillAmount = total / Defs.CargoCapacity;
            planCargo.text = "Cargo " + total.ToString("0") + " / " + Defs.CargoCapacity + "  t";
            float fuel = Flights.FuelFor(from.id, planTo);
            // Propellant loaded as cargo comes on top of the flight's own fuel, so both must fit
            // in the origin's stock for the fuel figure to show green.
            bool canFuel = from.stock[(int)Res.Propellant] >= fuel + cargo[(int)Res.Propellant];
            planFuel.text = "Fuel " + UI.Col(fuel.ToString("0"), canFuel ? RH.Green : RH.Red)
                + " / " + Mathf.FloorToInt(from.stock[(int)Res.Propellant]) + " propellant"
                + (planTo == SiteId.Mars && from.id == SiteId.Earth ? "\n<size=15>+" + Defs.FuelEarthMarsRefuel + " refuel at the Lunar Depot</size>" : "");
            float risk = gm.flights.launches == 0 ? 0f : from.weather.LaunchRisk;
            // Below 5% the risk shows green, below 20% gold, and anything higher red.
            var riskCol = risk < 0.05f ? RH.Green : risk < 0.2f ? RH.Gold : RH.Red;
            string desc = from.weather.state == SiteWeather.State.Storm ? from.weather.StormName
                : from.weather.state == SiteWeather.State.Warning ? "Storm approaching" : "Clear skies";
            planRisk.text = "Weather: " + desc + "   Anomaly risk " + UI.Col(Mathf.RoundToInt(risk * 100f) + "%", riskCol);

            string reason = gm.flights.CanLaunch(from, planTo, cargo, free ? 0 : crew);
            planReason.text = reason ?? "";
            launchBtn.interactable = reason == null;
            // A ready launch button breathes by ±1.5% in scale.
            if (reason == null) { launchBtn.transform.localScale = Vector3.one * (1f + Mathf.Sin(Time.unscaledTime * 5f) * 0.015f); }
        }

        // ---------- mission control: panel, map and planner helpers -----------

        /// Only this sets GameManager.mapOpen. It keeps cargo and planTo: DoLaunch closes the
        /// panel before it copies them.
        public void ShowMissions(bool on)
        {
            // Opening enables the map camera, fades the overlay in, cancels any placement in
            // progress, clears the tooltip and rebuilds the flight list. Closing fades the overlay
            // out and then deactivates it. The camera is switched off immediately, and the plan is
            // left as it is.
            var gm = GameManager.I;
            gm.mapOpen = on;
            mapCam.enabled = on;
            if (on)
            {
                missions.gameObject.SetActive(true);
                missionsCG.alpha = 0; Tween.Fade(missionsCG, 1, .25f);
                gm.placement.Cancel();
                ShowTooltip(null);
                RefreshMissions();
                Audio.Play(Sfx.Whoosh, 0.5f, 1.2f);
            }
            else if (missions.gameObject.activeSelf)
            {
                Tween.Fade(missionsCG, 0, .2f, Ease.OutQuad, true, () => missions.gameObject.SetActive(false));
            }
        }

        /// <summary>
        /// Creates the whole mission overlay once, inactive. On the left it places the map and,
        /// below it, the flight list; on the right, the planner column of width PW. The map scene
        /// is a root object with three spheres and an offscreen camera near RH.MapOrigin.
        /// </summary>
        void BuildMissions()
        {
            // Covers everything under the top bar, which stays usable; the opaque backing keeps
            // clicks off the world while planning.
            missions = UI.Panel(gameRoot, "Missions", new Color(0.01f, 0.012f, 0.02f, 0.96f), 0, true).rectTransform;
            UI.Place(missions, Vector2.zero, Vector2.one, new Vector2(.5f, 0), Vector2.zero, new Vector2(0, -TopH));
            missionsCG = missions.gameObject.AddComponent<CanvasGroup>();
            const float PW = 560f;   // planner column

            // The map fills the left, above the flight list; labels share its rect, as
            // PlaceLabel assumes.
            var mi = UI.Fill(UI.Rect(missions, "Map"));
            // The bottom inset of 236 leaves space for the 208-tall flight list beneath the map.
            mi.offsetMin = new Vector2(Pad, 236); mi.offsetMax = new Vector2(-(PW + 2 * Pad), -Pad);
            mapImage = mi.gameObject.AddComponent<RawImage>();
            // The map image ignores raycasts, so clicks on it land on the opaque overlay panel
            // behind it.
            mapImage.raycastTarget = false;
            mapLabels = UI.Fill(UI.Rect(mi, "Labels"));

            // The bodies sit far off every site (RH.MapOrigin), out of the main camera's range.
            mapRoot = new GameObject("MissionMap").transform;
            mapRoot.position = RH.MapOrigin;
            // Builds one planet sphere with its collider removed, so the map bodies take no part
            // in physics or raycasts.
            Transform Body(SiteId s, Vector3 at, float size)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = RH.SiteName(s);
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(mapRoot, false);
                go.transform.localPosition = at;
                go.transform.localScale = Vector3.one * size;
                go.GetComponent<Renderer>().sharedMaterial = Mats.Lit(Color.white, 0f, 0.3f, Mats.Planet(s, 256, 128));
                return go.transform;
            }
            // Sizes match the label heights UpdateMissions uses (radius plus a few units).
            mEarth = Body(SiteId.Earth, new Vector3(-68, 0, 4), 22f);
            mMoon = Body(SiteId.Moon, new Vector3(-36, 0, 20), 8f);
            mMars = Body(SiteId.Mars, new Vector3(72, 0, -6), 14f);
            earthLbl = MapLabel(RH.SiteName(SiteId.Earth), RH.SiteAccent(SiteId.Earth));
            moonLbl = MapLabel(RH.SiteName(SiteId.Moon), RH.SiteAccent(SiteId.Moon));
            marsLbl = MapLabel(RH.SiteName(SiteId.Mars), RH.SiteAccent(SiteId.Mars));

            // Off until the map opens; FitMapTexture gives it its target.
            var camGO = new GameObject("MapCamera");
            mapCam = camGO.AddComponent<Camera>();
            mapCam.enabled = false;
            mapCam.clearFlags = CameraClearFlags.SolidColor;
            mapCam.backgroundColor = new Color(0.005f, 0.006f, 0.012f, 1f);
            // The far plane of 600 comfortably covers the camera's distance of about 145 units
            // from the origin, plus its sway.
            mapCam.fieldOfView = 45f; mapCam.nearClipPlane = 1f; mapCam.farClipPlane = 600f;
            camGO.transform.position = RH.MapOrigin + new Vector3(0, 70f, -125f);
            camGO.transform.LookAt(RH.MapOrigin + new Vector3(0, -6f, 6f));
            if (RP.HD) HDRender.SetupOffscreenCamera(mapCam, mapCam.backgroundColor, true);

            // Rows size themselves by height (RefreshMissions); the group only stacks them.
            flightList = UI.Rect(missions, "Flights");
            UI.Place(flightList, Vector2.zero, new Vector2(1, 0), Vector2.zero, new Vector2(Pad, Pad), new Vector2(-(PW + 3 * Pad), 208));
            var vl = flightList.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.spacing = 6; vl.childAlignment = TextAnchor.UpperLeft;
            vl.childControlWidth = true; vl.childForceExpandWidth = true;
            vl.childControlHeight = false; vl.childForceExpandHeight = false;

            plannerRoot = UI.Glass(missions, "Planner", 4).rectTransform;
            UI.Place(plannerRoot, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, .5f), new Vector2(-Pad, 0), new Vector2(PW, -2 * Pad));
            planFrom = UI.Label(plannerRoot, "", 18, RH.TextHi, UI.Bold, TextAnchor.UpperLeft);
            UI.Place(planFrom.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, -18), new Vector2(-40, 52));

            // Two destinations; UpdatePlanner names and enables them every frame.
            float bw = (PW - 50) / 2;
            for (int i = 0; i < 2; i++)
            {
                // A per-iteration copy, because C# for-loop variables are shared by every closure
                // made in the loop. Without it, both buttons would read the final value of i.
                int k = i;
                var b = UI.Button(plannerRoot, "", () =>
                {
                    var to = Dests(Origin())[k];
                    // Cargo planned for another route is cleared.
                    if (to != planTo) { planTo = to; ResetCargo(); }
                }, RH.Accent, 20, UI.Head);
                UI.Place(b.GetComponent<RectTransform>(), new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(20 + i * (bw + 10), -78), new Vector2(bw, 44));
                destBtns.Add(b);
            }
            planKit = UI.Label(plannerRoot, "", 15, RH.Gold, UI.Bold);
            UI.Place(planKit.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, -130), new Vector2(-40, 24));

            // One row per shipped resource (slot 0, credits, never flies). The buttons carry the
            // resource so each label is distinct.
            float y = -164;
            for (int r = 1; r < RH.ResCount; r++)
            {
                var res = (Res)r;
                var row = UI.Rect(plannerRoot, "Cargo_" + res);
                UI.Place(row, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y), new Vector2(-40, 34));
                var val = PlanRow(row, RH.ResName(res).ToUpper(), RH.ResColor(res), RH.ResShort(res), () => Adjust(res, -1), () => Adjust(res, 1));
                cargoVals[res] = val;
                cargoRows[res] = row;
                y -= 40;
            }
            var crewRow = UI.Rect(plannerRoot, "Crew");
            UI.Place(crewRow, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y), new Vector2(-40, 34));
            planCrew = PlanRow(crewRow, "CREW", RH.TextHi, "CREW",
                () => { crew = Mathf.Clamp(crew - 1, 0, Defs.CrewSeats); Tween.Punch(planCrew.transform, 0.25f, 0.25f); },
                () => { crew = Mathf.Clamp(crew + 1, 0, Defs.CrewSeats); Tween.Punch(planCrew.transform, 0.25f, 0.25f); });
            y -= 50;

            planCargo = UI.Label(plannerRoot, "", 15, RH.TextHi, UI.Mono);
            UI.Place(planCargo.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y), new Vector2(-40, 22));
            UI.Place(UI.Bar(plannerRoot, RH.W(0.12f), RH.Cyan, out planCargoFill).rectTransform,
                new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y - 26), new Vector2(-40, 4));
            planFuel = UI.Label(plannerRoot, "", 16, RH.TextHi, UI.Body, TextAnchor.UpperLeft);
            UI.Place(planFuel.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y - 42), new Vector2(-40, 46));
            planRisk = UI.Label(plannerRoot, "", 16, RH.TextHi, UI.Body, TextAnchor.UpperLeft);
            UI.Place(planRisk.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y - 92), new Vector2(-40, 24));
            planReason = UI.Label(plannerRoot, "", 16, RH.Red, UI.Bold, TextAnchor.UpperLeft);
            UI.Place(planReason.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(20, y - 124), new Vector2(-40, 46));

            UI.Place(UI.Button(plannerRoot, "SUGGEST", () => SuggestCargo(true), RH.Accent, 18, UI.Head).GetComponent<RectTransform>(),
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(20, 90), new Vector2(200, 44));
            UI.Place(UI.Button(plannerRoot, "CLOSE", () => ShowMissions(false), RH.Accent, 18, UI.Head).GetComponent<RectTransform>(),
                new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-20, 90), new Vector2(200, 44));
            // Launch runs DoLaunch. Its interactable state and pulse are set by UpdatePlanner each
            // frame.
            launchBtn = UI.Button(plannerRoot, "LAUNCH STARSHIP", DoLaunch, RH.Accent, 26, UI.Head);
            launchBtn.filled = true;
            UI.Place(launchBtn.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(1, 0), new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(-40, 56));

            missions.gameObject.SetActive(false);

            // A named row with its value and -/+ buttons; returns the value text.
            Text PlanRow(RectTransform row, string name, Color c, string tag, System.Action less, System.Action more)
            {
                // The name takes the left 150 units and the value sits right-aligned between it
                // and the two 74-wide buttons at the right edge. The "- tag" and "+ tag" captions
                // make each button's label distinct.
                UI.Place(UI.Label(row, name, 15, c, UI.Head).rectTransform, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, .5f), Vector2.zero, new Vector2(150, 0));
                var val = UI.Label(row, "", 16, RH.TextHi, UI.Mono, TextAnchor.MiddleRight);
                UI.Fill(val.rectTransform);
                val.rectTransform.offsetMin = new Vector2(150, 0); val.rectTransform.offsetMax = new Vector2(-170, 0);
                UI.Place(UI.Button(row, "- " + tag, less, RH.Accent, 16, UI.Head).GetComponent<RectTransform>(),
                    new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(-80, 0), new Vector2(74, 34));
                UI.Place(UI.Button(row, "+ " + tag, more, RH.Accent, 16, UI.Head).GetComponent<RectTransform>(),
                    new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(74, 34));
                return val;
            }
        }

        /// Mars has no tower or pad, so with no ship parked there the plan starts from Earth.
        Site Origin()
        {
            // Any site other than Mars is used as the origin directly, and Mars is used too when a
            // ship is parked there.
            var gm = GameManager.I; var v = gm.CurrentSite;
            return v.id == SiteId.Mars && v.parkedShips.Count == 0 ? gm.Site(SiteId.Earth) : v;
        }

        /// The two other sites, onward first: the first is the fallback when the plan is not
        /// allowed.
        SiteId[] Dests(Site from)
        {
            // Each site maps to the other two, in a fixed order whose first entry is the default.
            if (from.id == SiteId.Earth) return new[] { SiteId.Moon, SiteId.Mars };
            if (from.id == SiteId.Moon) return new[] { SiteId.Mars, SiteId.Earth };
            return new[] { SiteId.Earth, SiteId.Moon };
        }

        /// A settled site is always reachable; an unsettled one only on its settlement-kit route.
        /// Softer limits are CanLaunch's, shown in planReason.
        bool DestOk(Site from, SiteId to) =>
            to != from.id && (GameManager.I.Site(to).unlocked || KitFor(from, to) != "");

        /// In place: DoLaunch hands a copy to Launch. Crew is left as planned.
        void ResetCargo()
        {
            // Zeroing in place keeps the same array that Adjust, SuggestCargo and the planner
            // read.
            for (int i = 0; i < cargo.Length; i++) cargo[i] = 0f;
        }

        /// A label on the map overlay, anchored bottom-left as PlaceLabel positions it; each is
        /// its own object so a flight's label can be destroyed with it.
        Text MapLabel(string text, Color c)
        {
            // 300x70 with a bottom-centre pivot, so the text sits just above the projected point.
            // The shadow keeps it readable against the map render.
            var t = UI.Label(mapLabels, text, 20, c, UI.Head, TextAnchor.LowerCenter);
            UI.Place(t.rectTransform, Vector2.zero, Vector2.zero, new Vector2(.5f, 0), Vector2.zero, new Vector2(300, 70));
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.8f);
            sh.effectDistance = new Vector2(2, -2);
            return t;
        }

        /// A point on the route from a to b, bulging sideways in the map plane and zero at both
        /// ends. The side follows the direction of travel, so a route flown back with the height
        /// negated keeps to the same lane.
        Vector3 ArcPoint(Vector3 a, Vector3 b, float height, float t)
        {
            // The bulge is height*4*t*(1-t), which is 0 at both ends and equal to height at the
            // midpoint. For example, a height of 8 at t = 0.5 gives 8*4*0.25 = 8 units sideways.
            // Reversing a and b flips the side vector from the cross product.
            t = Mathf.Clamp01(t);
            Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized;
            return Vector3.Lerp(a, b, t) + side * height * 4f * t * (1f - t);
        }
    }
}
