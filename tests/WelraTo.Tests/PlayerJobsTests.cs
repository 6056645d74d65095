/*
 * Plays the game from the player's side through typed commands. Key presses, clicks, drags and
 * wheel turns go to world points or screen pixels, and each test then asserts on game state,
 * PlayerPrefs, the saved JSON and on-screen labels. Helpers turn world points into pixels (Px) and
 * check that each aim lands on open screen (Aim), so clicks hit the world rather than a panel.
 * Save tests go through one PlayerPrefs key and reload with the main menu's CONTINUE. All tests
 * share one running game, so tests that change speed, quit flags, volume or settings put them back
 * before ending.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using WelraTo.Player;
using Xunit;

namespace WelraTo.Tests
{
    /// <summary>The player's jobs from the start, each driven by typed commands as a player would.</summary>
    public class PlayerJobsTests
    {
        static GameManager GM => Game.GM;
        /// <summary>
        /// The site in view; switching sites changes what Foot, Put and the asserts refer to.
        /// </summary>
        static Site S => GM.CurrentSite;

        /// <summary>A fresh campaign on Earth with the tutorial already seen, so its box never covers a click.</summary>
        internal static void Start()
        {
            PlayerPrefs.SetInt("tut_done", 1);
            Game.NewCampaign();
            // The pointer starts at the centre of the 1920 by 1080 screen the tests work in.
            Game.Do("mouse 960 540");
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal point in command text on any locale; with
        /// at most three decimals, 12.5 gives 12.5 and 1.23456 gives 1.235.
        /// </summary>
        internal static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);

        internal static Vector2 Px(Vector3 w)
        {
            // This is the point's screen position; the depth in z is dropped.
            var s = Camera.main.WorldToScreenPoint(w);
            return new Vector2(s.x, s.y);
        }

        /// <summary>Points at a world spot that lies on open ground of the screen, clear of every panel.</summary>
        internal static void Aim(Vector3 w)
        {
            var p = Px(w);
            // The open region runs from x 450 to 1580 and y 330 to 850 in pixels. A point outside
            // it would hit a panel or fall off screen, so the test fails early with the pixel in
            // the message.
            Assert.True(p.x > 450 && p.x < 1580 && p.y > 330 && p.y < 850, "off the open screen: " + p);
            Game.Do($"aim {F(w.x)} {F(w.y)} {F(w.z)}");
        }

        /// <summary>The ground centre of a footprint whose lowest cell is (x, y) on the viewed site.</summary>
        internal static Vector3 Foot(int x, int y, Vector2Int size) =>
            S.Ground(S.Origin + new Vector3((x - 32 + size.x / 2f) * 2f, 0, (y - 32 + size.y / 2f) * 2f));

        /// <summary>
        /// Creates the building without laying pads, so a placed one may read as off foundation.
        /// Its centre comes from Foot, where cell 32 is the site origin and cells are 2 m: a 3 by 3
        /// farm at (36, 34) sits at (36 - 32 + 1.5) * 2 = 11 along x and (34 - 32 + 1.5) * 2 = 7
        /// along z.
        /// </summary>
        internal static Building Put(string id, int x, int y, bool built)
        {
            var d = Defs.All[id];
            return Building.Create(d, S, Foot(x, y, d.size), 0f, built);
        }

        static Vector2 Corner(RectTransform r, float u, float v)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order,
            // so lerping between corners 0 and 2 gives the point u across and v up the rect; 0.5,
            // 0.5 is its centre.
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            return new Vector2(Mathf.Lerp(c[0].x, c[2].x, u), Mathf.Lerp(c[0].y, c[2].y, v));
        }

        static void Mouse(Vector2 p) => Game.Do($"mouse {F(p.x)} {F(p.y)}");

        static void ToMenu()
        {
            GM.ReturnToMenu();
            // Waits up to 60 for play to stop, the loading screen to go and NEW CAMPAIGN to show,
            // so the next press lands on the menu.
            Game.Until(() => !GM.Playing && !LoadingScreen.Visible && Game.Shows("NEW CAMPAIGN"), 60);
        }

        /// <summary>
        /// Waits for a loaded, running game after CONTINUE or NEW CAMPAIGN.
        /// </summary>
        static void Playing() => Game.Until(() => GM.Playing && !LoadingScreen.Visible, 60);

        static void Menu()
        {
            // A bare Esc opens the pause panel only when nothing is being placed or selected, so
            // callers use it from a plain view.
            Game.Do("key Escape");
            Game.Until(() => Game.Shows("PAUSED"), 2);
        }

        [Fact]
        public void ContinueRestoresTheSavedColony()
        {
            Start();
            // A finished solar farm, a disabled turbine still under construction and two named
            // colonists give the save one of each kind to keep.
            var a = Put("solar", 36, 34, true);
            var b = Put("gas", 36, 28, false);
            b.enabledByPlayer = false;
            GM.colony.Spawn(S, S.Origin + new Vector3(12, 0, 8), "Ada Lovelace");
            GM.colony.Spawn(S, S.Origin + new Vector3(-6, 0, 14), "Yuri Gagarin");
            // After two frames construction has begun, and the progress read then is the floor the
            // restored turbine must reach.
            Game.Do("frames 2");
            float work = b.progress;
            // A lone pad outside the starting block, plus a Moon unlocked with 77 steel and a
            // parked ship, cover pads, other sites and parked ships.
            S.SetPad(40, 40, true);
            var moon = GM.Site(SiteId.Moon);
            moon.unlocked = true;
            moon.stock[(int)Res.Steel] = 77;
            moon.ParkShip(null, moon.FreeLandingSpot());
            GM.credits = 1234;
            Game.Do("key Alpha2");
            Game.Until(() => GM.View == SiteId.Moon, 3);
            // Going back to the menu writes the save that CONTINUE then loads.
            ToMenu();

            Game.Do("press CONTINUE");
            Playing();
            Assert.Equal(SiteId.Moon, GM.View);
            moon = GM.Site(SiteId.Moon);
            Assert.True(moon.unlocked);
            Assert.False(GM.Site(SiteId.Mars).unlocked);
            Assert.Equal(77, moon.stock[(int)Res.Steel]);
            Assert.Single(moon.parkedShips);
            Assert.InRange(GM.credits, 1234, 1260);
            var e = GM.Site(SiteId.Earth);
            Assert.True(e.HasPad(40, 40));
            var solar = e.buildings.Single(x => x.def.id == "solar");
            var gas = e.buildings.Single(x => x.def.id == "gas");
            Assert.Equal(a.footMin, solar.footMin);
            Assert.True(solar.Built);
            Assert.False(gas.Built);
            Assert.False(gas.enabledByPlayer);
            // Construction progress is kept, not reset, so it is at least what was read before
            // saving.
            Assert.True(gas.progress >= work);
            Assert.NotNull(e.HQ);
            // Names are compared sorted, so the order the colonists come back in does not matter.
            Assert.Equal(new[] { "Ada Lovelace", "Yuri Gagarin" }, e.colonists.Select(c => c.fullName).OrderBy(n => n));
        }

        [Fact]
        public void NewCampaignDiscardsTheSave()
        {
            Start();
            Put("solar", 36, 34, true);
            ToMenu();
            Game.Do("press NEW CAMPAIGN");
            // The save is gone as soon as NEW CAMPAIGN is pressed, before the new game has loaded.
            Assert.False(SaveSystem.HasSave);
            Playing();
            Assert.Equal(0, S.CountAny("solar"));
            // A fresh campaign has no solar farm and starts near 2500 credits.
            Assert.Equal(2500f, GM.credits, 30f);
        }

        [Fact]
        public void SaveGameFromThePauseMenuWritesTheColony()
        {
            Start();
            // Deleting the key first means the asserts read only what this test writes.
            PlayerPrefs.DeleteKey("welrato_save_v1");
            Put("solar", 36, 34, true);
            Menu();
            Game.Do("press SAVE GAME");
            Assert.True(Game.Shows("Game saved"));
            // The first site in the save holds the HQ and the solar farm.
            Assert.Equal(new[] { "earth_hq", "solar" }, SavedIds());
            Game.Do("press RESUME");
            // RESUME brings back the 1x speed that the pause menu stopped.
            Assert.Equal(1f, Time.timeScale);

            // A second save replaces the first.
            Put("megapack", 36, 28, false);
            Menu();
            Game.Do("press SAVE GAME");
            Assert.Equal(new[] { "earth_hq", "megapack", "solar" }, SavedIds());
            var d = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString("welrato_save_v1"));
            // The save holds all three sites. Earth's pads are only the starting 4 by 4 block of
            // 16, since the megapack was placed without pads.
            Assert.Equal(3, d.sites.Count);
            Assert.Equal(16, d.sites[0].pads.Count);
            Game.Do("press RESUME");
        }

        /// <summary>
        /// Reads the save string back from PlayerPrefs, parses it and returns the first site's
        /// building ids in sorted order.
        /// </summary>
        static string[] SavedIds() => JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString("welrato_save_v1"))
            .sites[0].buildings.Select(x => x.id).OrderBy(x => x).ToArray();

        /// <summary>A save that cannot be read starts a new campaign; a bad building id and a view on a locked site are dropped.</summary>
        [Fact]
        public void LoadFallsBackOnWhatItCannotUse()
        {
            Start();
            Put("solar", 36, 34, true);
            SaveSystem.Save(GM);
            // The save is edited as JSON: the view is set to Mars, which is still locked, credits
            // become 999, and a building is added whose id has no definition.
            var d = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString("welrato_save_v1"));
            d.view = (int)SiteId.Mars;
            d.credits = 999;
            d.sites[0].buildings.Add(new SaveBuilding { id = "no_such_building", pos = Vector3.zero, built = true, enabled = true });
            ToMenu();
            // The edited text is written only after going back to the menu, since leaving the game
            // saves and would overwrite it.
            PlayerPrefs.SetString("welrato_save_v1", JsonUtility.ToJson(d));

            Game.Do("press CONTINUE");
            Playing();
            // The locked view falls back to Earth and the credits are kept. Only the HQ and the
            // solar farm load, 2 buildings in all, so the unknown id is dropped.
            Assert.Equal(SiteId.Earth, GM.View);
            Assert.InRange(GM.credits, 999, 1020);
            Assert.Equal(2, S.buildings.Count);

            ToMenu();
            // Text that is not JSON makes CONTINUE start a fresh campaign: no solar farm and about
            // 2500 credits.
            PlayerPrefs.SetString("welrato_save_v1", "{not json");
            Game.Do("press CONTINUE");
            Playing();
            Assert.Equal(0, S.CountAny("solar"));
            Assert.Equal(2500f, GM.credits, 30f);
        }

        [Fact]
        public void MainMenuFromThePauseMenuSavesAndLeavesTheGame()
        {
            Start();
            PlayerPrefs.DeleteKey("welrato_save_v1");
            Put("solar", 36, 34, true);
            // Equals raises the speed to 2x, so the test can see the menu put time back to 1x.
            Game.Do("key Equals");
            Menu();
            Game.Do("press MAIN MENU");
            // The save is written at the press, before the menu has finished loading.
            Assert.True(SaveSystem.HasSave);
            Game.Until(() => !GM.Playing && !LoadingScreen.Visible && Game.Shows("NEW CAMPAIGN"), 60);
            Assert.True(Game.Shows("CONTINUE"));
            Assert.False(GM.hud.PauseOpen);
            Assert.False(Game.Shows("PAUSED"));
            Assert.Equal(1f, Time.timeScale);
            // Back at the menu, Earth's site holds a tower, which this test never placed.
            Assert.Contains(GM.Site(SiteId.Earth).buildings, x => x.def.id == "tower");
        }

        [Fact]
        public void QuitFromThePauseMenuSavesFirstAndFromTheMainMenu()
        {
            Start();
            PlayerPrefs.DeleteKey("welrato_save_v1");
            // Reflection reaches the headless Application's private quit flag so that it can be
            // cleared.
            var quit = typeof(Application).GetField("quitRequested", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                Menu();
                Game.Do("press QUIT TO DESKTOP");
                Assert.True(UnityEngine.Headless.Player.Quit);
                // Quitting from the pause menu writes the save before it quits.
                Assert.True(SaveSystem.HasSave);
                // The shared game must keep running for the next test.
                quit.SetValue(null, false);
                Game.Do("press RESUME");
                ToMenu();
                // The main menu's QUIT raises the same flag; the finally block clears it even when
                // an assert fails.
                Game.Do("press QUIT");
                Assert.True(UnityEngine.Headless.Player.Quit);
            }
            finally
            {
                quit.SetValue(null, false);
            }
        }

        [Fact]
        public void PauseAndResume()
        {
            Start();
            // Space toggles between paused and 1x.
            Game.Do("key Space");
            Assert.Equal(0f, Time.timeScale);
            Game.Do("key Space");
            Assert.Equal(1f, Time.timeScale);

            // At 2x the pause menu stops time, and both RESUME and Esc bring back 2x, not 1x.
            Game.Do("key Equals");
            Menu();
            Assert.Equal(0f, Time.timeScale);
            // Hotkeys sleep while the pause panel is up.
            Game.Do("key Space", "key F");
            Assert.Equal(0f, Time.timeScale);
            // F, which starts pad placement in play, is ignored here.
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
            Game.Do("press RESUME");
            Assert.Equal(2f, Time.timeScale);
            Assert.False(GM.hud.PauseOpen);
            Menu();
            Game.Do("key Escape");
            Assert.Equal(2f, Time.timeScale);
            Assert.False(GM.hud.PauseOpen);

            // Esc first ends placing, then a selection; only a bare Esc pauses.
            Game.Do("wait 0.5", "key F", "key Escape");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
            Aim(S.HQ.transform.position + Vector3.up * 3);
            Game.Do("click", "key Escape");
            Assert.Null(GM.selected);
            Assert.False(GM.hud.PauseOpen);
            // Puts the shared game back on a normal speed setting for the next test.
            GM.SetSpeed(1);
        }

        [Fact]
        public void GameSpeedKeysAndButtons()
        {
            Start();
            // Equals steps 1x, 2x, 4x and stays at 4x however many more presses follow.
            Game.Do("key Equals", "key Equals", "key Equals", "key Equals");
            Assert.Equal(4f, Time.timeScale);
            Game.Do("key Minus");
            Assert.Equal(2f, Time.timeScale);
            // '-' stops at 1x: only Space pauses.
            Game.Do("key Minus", "key Minus", "key Minus");
            Assert.Equal(1f, Time.timeScale);
            // The speed buttons each set their speed directly, PAUSE included.
            Game.Do("press 4X");
            Assert.Equal(4f, Time.timeScale);
            Game.Do("press PAUSE");
            Assert.Equal(0f, Time.timeScale);
            Game.Do("press 2X");
            Assert.Equal(2f, Time.timeScale);
            Game.Do("press 1X");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SwitchSitesWithKeysAndTabs()
        {
            Start();
            // Locked: neither the key nor a tab reaches Mars or the Moon.
            Assert.False(Game.Shows("MOON [2]"));
            Game.Do("key Alpha2", "key Alpha3", "wait 1");
            Assert.Equal(SiteId.Earth, GM.View);

            // The sites are unlocked by setting the flag, so the tabs are refreshed by hand before
            // the key and the tab are used.
            GM.Site(SiteId.Moon).unlocked = true;
            GM.Site(SiteId.Mars).unlocked = true;
            GM.hud.RefreshTabs();
            Game.Do("key Alpha2");
            Game.Until(() => GM.View == SiteId.Moon, 3);
            // The Moon's subtitle confirms that the header has switched along with the view.
            Game.Until(() => Game.Shows(RH.SiteSubtitle(SiteId.Moon)), 3);
            Game.Do("wait 0.5", "press MARS [3]");
            Game.Until(() => GM.View == SiteId.Mars, 3);
            Game.Do("wait 0.5", "key Alpha1");
            Game.Until(() => GM.View == SiteId.Earth, 3);
            Game.Do("wait 0.5");
            // Coming back to Earth brings the camera focus within 5 of the HQ.
            Assert.True(Vector3.Distance(GM.rig.Focus, S.HQ.transform.position) < 5);

            // Locking Mars again blocks its key as before.
            GM.Site(SiteId.Mars).unlocked = false;
            GM.hud.RefreshTabs();
            Game.Do("key Alpha3", "wait 1");
            Assert.Equal(SiteId.Earth, GM.View);
        }

        [Fact]
        public void CameraPansTurnsZoomsAndDrags()
        {
            Start();
            var rig = GM.rig;
            var cam = Camera.main.transform;
            Vector3 f0 = rig.Focus;
            // Half a second of W, and then of D, each moves the focus more than 10.
            Game.Do("hold W 0.5", "wait 0.5");
            Assert.True(Vector3.Distance(f0, rig.Focus) > 10);
            f0 = rig.Focus;
            Game.Do("hold D 0.5", "wait 0.5");
            Assert.True(Vector3.Distance(f0, rig.Focus) > 10);

            float yaw = cam.eulerAngles.y;
            // Q and E turn the camera; a second of E turns it more than 40 degrees the negative
            // way.
            Game.Do("hold Q 0.5", "wait 0.5");
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, cam.eulerAngles.y)) > 20);
            yaw = cam.eulerAngles.y;
            Game.Do("hold E 1", "wait 0.5");
            Assert.True(Mathf.DeltaAngle(yaw, cam.eulerAngles.y) < -40);

            float dist = Vector3.Distance(cam.position, rig.Focus);
            // Three wheel steps at screen centre bring the camera to under 80% of its former
            // distance from the focus.
            Game.Do("mouse 960 540", "scroll 3", "wait 1");
            Assert.True(Vector3.Distance(cam.position, rig.Focus) < dist * 0.8f);
            // The wheel over a panel is the panel's.
            dist = Vector3.Distance(cam.position, rig.Focus);
            Game.Do("mouse 1760 400", "scroll -3", "wait 1");
            Assert.Equal(dist, Vector3.Distance(cam.position, rig.Focus), 1f);

            f0 = rig.Focus;
            // A right-drag pans the focus, and a middle-drag tilts the camera by more than 10
            // degrees.
            Game.Do("mouse 960 540", "drag 560 340 right", "wait 1");
            Assert.True(Vector3.Distance(f0, rig.Focus) > 10);

            float pitch = cam.eulerAngles.x;
            Game.Do("mouse 960 540", "drag 960 740 middle", "wait 1");
            Assert.True(Mathf.Abs(pitch - cam.eulerAngles.x) > 10);
            // Alt turns a right-drag into a turn as well.
            f0 = rig.Focus;
            yaw = cam.eulerAngles.y;
            Game.Do("down LeftAlt", "mouse 960 540", "drag 1160 540 right", "up LeftAlt", "wait 1");
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, cam.eulerAngles.y)) > 20);
            // The Alt turn leaves the focus within 1 of where it was.
            Assert.Equal(0f, Vector3.Distance(f0, rig.Focus), 1f);

            // The focus never leaves the bound around the site.
            Game.Do("hold S 4", "wait 1");
            // Four seconds of S pushes toward the bound; measured flat, the focus ends between 50
            // and 76 from the HQ.
            Assert.InRange(Vector3.Distance(Flat(rig.Focus), Flat(S.HQ.transform.position)), 50, 76);
        }

        /// <summary>
        /// Height is dropped so that distances are measured on the ground plane.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        [Fact]
        public void HFliesBackToTheHQ()
        {
            Start();
            // A second of A takes the focus more than 30 from the HQ, and H brings it back within
            // 2 in 1.5.
            Game.Do("hold A 1", "wait 0.5");
            var hq = S.HQ.transform.position;
            Assert.True(Vector3.Distance(Flat(GM.rig.Focus), Flat(hq)) > 30);
            Game.Do("key H", "wait 1.5");
            Assert.True(Vector3.Distance(Flat(GM.rig.Focus), Flat(hq)) < 2);
        }

        [Fact]
        public void RadarClickAndDragMoveTheCamera()
        {
            Start();
            // The radar image's rect gives the map's corners on screen for Corner.
            var map = Object.FindAnyObjectByType<Radar>().img.rectTransform;
            // u 0.75 is 44 m east of the site centre on the 176 m map.
            Mouse(Corner(map, 0.75f, 0.5f));
            Game.Do("click", "wait 1.5");
            Assert.Equal(44f, GM.rig.Focus.x - S.Origin.x, 2f);
            Assert.Equal(0f, GM.rig.Focus.z - S.Origin.z, 2f);
            // The drag ends at u 0.4, v 0.3: (0.4 - 0.5) * 176 = -17.6 along x and (0.3 - 0.5) *
            // 176 = -35.2 along z, with v mapping to z.
            Game.Do($"drag {F(Corner(map, 0.4f, 0.3f).x)} {F(Corner(map, 0.4f, 0.3f).y)}", "wait 1.5");
            Assert.Equal(-17.6f, GM.rig.Focus.x - S.Origin.x, 2f);
            Assert.Equal(-35.2f, GM.rig.Focus.z - S.Origin.z, 2f);
        }

        /// <summary>A label that reads exactly the text inside the screen: a closed sidebar slides past the right edge.</summary>
        static bool OnScreen(string text) => Commands.Screen().Any(l =>
            l.Substring(13) == text && float.Parse(l.Substring(0, 5), CultureInfo.InvariantCulture) < 1920);

        [Fact]
        public void BuildSidebarTogglesAndShowsEachCategory()
        {
            Start();
            // The sidebar starts open on its cards; B slides it past the right edge, leaving only
            // the BUILD button on screen.
            Assert.True(OnScreen("SOLAR FARM"));
            Game.Do("key B", "wait 1");
            Assert.False(OnScreen("SOLAR FARM"));
            Assert.True(OnScreen("BUILD  [B]"));
            Game.Do("press BUILD  [B]", "wait 1");
            Assert.True(OnScreen("SOLAR FARM"));

            // Each category tab replaces the cards shown, so the previous tab's card is no longer
            // on screen.
            Game.Do("press INDUSTRY", "frames 2");
            Assert.True(OnScreen("ORE QUARRY"));
            Assert.False(OnScreen("SOLAR FARM"));
            Game.Do("press LAUNCH", "frames 2");
            Assert.True(OnScreen("ORBITAL LAUNCH TOWER"));
            Assert.False(OnScreen("ORE QUARRY"));
            Game.Do("press BASE", "frames 2");
            Assert.True(OnScreen("OPTIMUS FACTORY"));
            Assert.False(OnScreen("ORBITAL LAUNCH TOWER"));
            // "POWER" also heads the power meter; the press goes to the tab.
            Game.Do("press POWER", "frames 2");
            Assert.True(OnScreen("GAS TURBINE"));
        }

        [Fact]
        public void BuildFromACardRotateShiftPlaceAndCancel()
        {
            Start();
            float cr = GM.credits;
            // A card starts build placement, and R turns the footprint 90 degrees before the click
            // places it.
            Game.Do("press SOLAR FARM");
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);
            Aim(Foot(36, 34, new Vector2Int(3, 3)));
            Game.Do("key R", "click");
            var solar = S.buildings.Single(x => x.def.id == "solar");
            Assert.Equal(new Vector2Int(36, 34), solar.footMin);
            Assert.Equal(90f, solar.yaw);
            Assert.False(solar.Built);
            // The farm's price, 140 to 150 credits, is taken at placement. The building starts
            // unbuilt, and placement ends after the one click.
            Assert.InRange(GM.credits, cr - 150, cr - 140);
            Assert.Equal(Placement.Mode.None, GM.placement.mode);

            // Holding Shift keeps placement going after each click, so two megapacks go down; a
            // right-click then cancels without placing.
            Game.Do("down LeftShift", "press MEGAPACK");
            Aim(Foot(28, 36, new Vector2Int(2, 2)));
            Game.Do("click");
            Aim(Foot(25, 36, new Vector2Int(2, 2)));
            Game.Do("click", "up LeftShift");
            Assert.Equal(2, S.CountAny("megapack"));
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);
            Game.Do("click right");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
            Assert.Equal(2, S.CountAny("megapack"));

            // Shift stops once the next copy is unaffordable.
            GM.credits = 300;
            Game.Do("down LeftShift", "press MEGAPACK");
            Aim(Foot(25, 39, new Vector2Int(2, 2)));
            Game.Do("click", "up LeftShift");
            Assert.Equal(3, S.CountAny("megapack"));
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
        }

        [Fact]
        public void FoundationPadsAreDraggedAndPaidPerCell()
        {
            Start();
            float cr = GM.credits;
            // F starts pad mode, and a drag lays the rectangle of cells from the aimed cell to the
            // drag's end.
            Game.Do("key F");
            Assert.Equal(Placement.Mode.Pads, GM.placement.mode);
            // A 3 x 2 block, then a 2 x 2 block that overlaps two of its cells.
            Aim(S.Ground(S.Origin + Grid.CellCentre(36, 34)));
            var to = Px(S.Ground(S.Origin + Grid.CellCentre(38, 35)));
            Game.Do($"drag {F(to.x)} {F(to.y)}");
            // The 3 by 2 block is 6 cells at about 8 credits each, 48 in all.
            Assert.Equal(6, Pads(S));
            Assert.InRange(GM.credits, cr - 48, cr - 44);
            Aim(S.Ground(S.Origin + Grid.CellCentre(38, 35)));
            to = Px(S.Ground(S.Origin + Grid.CellCentre(39, 36)));
            Game.Do($"drag {F(to.x)} {F(to.y)}");
            // Only (38, 35) is shared with the first block, so the second drag adds 3 cells: 6 + 3
            // = 9. The cost grows to about 72 = 9 * 8, so cells already laid are not paid for
            // again.
            Assert.Equal(9, Pads(S));
            Assert.InRange(GM.credits, cr - 72, cr - 66);
            // A right-click leaves pad mode.
            Game.Do("click right");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
        }

        /// <summary>Pads laid beyond the starting 4 x 4 block.</summary>
        internal static int Pads(Site s)
        {
            // Counts every laid cell and takes off the 16 of the starting block, so a fresh site
            // gives 0.
            int n = 0;
            foreach (var p in s.pads) if (p) n++;
            return n - 16;
        }

        [Fact]
        public void ClickingABuildingInspectsIt()
        {
            Start();
            var solar = Put("solar", 36, 34, true);
            var mega = Put("megapack", 28, 36, false);
            Game.Do("frames 2");
            Aim(solar.transform.position + Vector3.up);
            Game.Do("click", "wait 0.5");
            Assert.Equal(solar, GM.selected);
            Assert.True(Game.Shows("SELECTED"));
            // Put lays no pads, so either status may show.
            Assert.True(Game.Shows("Operational") || Game.Shows("Off foundation"));
            Assert.True(Game.Shows("+16 PWR"));
            Aim(mega.transform.position + Vector3.up);
            Game.Do("click", "wait 0.5");
            Assert.Equal(mega, GM.selected);
            Assert.True(Game.Shows("Under construction"));
            Assert.True(Game.Shows("MEGAPACK"));
            // Empty ground clears it.
            Aim(Foot(25, 38, new Vector2Int(1, 1)));
            Game.Do("click", "wait 1");
            Assert.Null(GM.selected);
            Assert.False(Game.Shows("SELECTED"));
        }

        [Fact]
        public void ClickingAColonistInspectsThem()
        {
            Start();
            var a = GM.colony.Spawn(S, S.Origin + new Vector3(12, 0, 8), "Ada Lovelace");
            var b = GM.colony.Spawn(S, S.Origin + new Vector3(-6, 0, 14), "Yuri Gagarin");
            Game.Do("wait 1");
            Aim(a.transform.position + Vector3.up);
            Game.Do("click", "wait 0.5");
            Assert.Equal(a, GM.selectedColonist);
            Assert.True(Game.Shows("ADA LOVELACE"));
            Aim(b.transform.position + Vector3.up);
            Game.Do("click", "wait 0.5");
            Assert.Equal(b, GM.selectedColonist);
            Assert.True(Game.Shows("YURI GAGARIN"));
            // Selecting a colonist leaves no building selected, and Esc clears the colonist.
            Assert.Null(GM.selected);
            Game.Do("key Escape");
            Assert.Null(GM.selectedColonist);
        }

        [Fact]
        public void DisableAndEnableABuilding()
        {
            Start();
            var solar = Put("solar", 36, 34, true);
            var other = Put("solar", 36, 28, true);
            Game.Do("frames 2");
            Aim(solar.transform.position + Vector3.up);
            // DISABLE acts only on the selected farm, which stops working while the other stays
            // enabled; ENABLE brings the DISABLE button back.
            Game.Do("click", "wait 0.5", "press DISABLE", "frames 2");
            Assert.False(solar.enabledByPlayer);
            Assert.True(other.enabledByPlayer);
            Assert.False(solar.Working);
            Assert.True(Game.Shows("Disabled"));
            Game.Do("press ENABLE", "frames 2");
            Assert.True(solar.enabledByPlayer);
            Assert.True(Game.Shows("DISABLE"));
        }

        [Fact]
        public void DemolishRefundsAndSparesTheHQ()
        {
            Start();
            var built = Put("gas", 36, 34, true);
            var site = Put("megapack", 28, 36, false);
            Game.Do("frames 2");
            float cr = GM.credits;
            Aim(built.transform.position + Vector3.up);
            // Delete removes the selected finished building, clears the selection and refunds 160
            // to 165 credits.
            Game.Do("click", "key Delete", "frames 2");
            Assert.DoesNotContain(built, S.buildings);
            Assert.Null(GM.selected);
            Assert.InRange(GM.credits, cr + 160, cr + 165);

            cr = GM.credits;
            Aim(site.transform.position + Vector3.up);
            // The construction site is removed with the panel's button and refunds 240 to 250.
            Game.Do("click", "wait 0.5", "press DEMOLISH", "frames 2");
            Assert.DoesNotContain(site, S.buildings);
            Assert.InRange(GM.credits, cr + 240, cr + 250);

            var hq = S.HQ;
            Aim(hq.transform.position + Vector3.up * 3);
            // Neither Delete nor DEMOLISH removes the HQ, which stays selected until Esc.
            Game.Do("click", "key Delete", "wait 0.5", "press DEMOLISH", "frames 2");
            Assert.Contains(hq, S.buildings);
            Assert.Equal(hq, GM.selected);
            Game.Do("key Escape");
        }

        [Fact]
        public void SettingsVolumesQualityShadowsFullscreenAndPopups()
        {
            Start();
            Menu();
            Game.Do("press SETTINGS", "wait 0.5");
            // Active sliders are sorted top to bottom by the screen y of their centres: master,
            // music, effects.
            var sliders = Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).Where(s => s.isActiveAndEnabled)
                .OrderByDescending(s => Corner((RectTransform)s.transform, 0.5f, 0.5f).y).ToArray();
            Assert.Equal(3, sliders.Length);
            // The window grows to full size though the pause menu stops game time.
            Assert.Equal(1f, sliders[0].transform.parent.localScale.x, 3);
            // A click a quarter of the way along the master slider sets 0.25 in the audio system,
            // in prefs and on the listener.
            Mouse(Corner((RectTransform)sliders[0].transform, 0.25f, 0.5f));
            Game.Do("click");
            Assert.Equal(0.25f, Audio.I.Master, 0.02f);
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("vol_master"), 0.02f);
            Assert.Equal(0.25f, AudioListener.volume, 0.02f);
            Mouse(Corner((RectTransform)sliders[1].transform, 0.6f, 0.5f));
            Game.Do("click");
            Assert.Equal(0.6f, PlayerPrefs.GetFloat("vol_music"), 0.02f);
            Mouse(Corner((RectTransform)sliders[2].transform, 0.1f, 0.5f));
            // The effects slider is dragged from 10% to 90% of its width.
            Game.Do($"drag {F(Corner((RectTransform)sliders[2].transform, 0.9f, 0.5f).x)} {F(Corner((RectTransform)sliders[2].transform, 0.9f, 0.5f).y)}");
            Assert.Equal(0.9f, Audio.I.SfxVol, 0.02f);
            // A click at the slider's right end puts master volume back to full.
            Mouse(Corner((RectTransform)sliders[0].transform, 1f, 0.5f));
            Game.Do("click");

            // The quality presets store 0, 1 and 2; LOW turns shadows off and MEDIUM turns them
            // on.
            Game.Do("press LOW");
            Assert.Equal(0, PlayerPrefs.GetInt("quality"));
            Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
            Game.Do("press MEDIUM");
            Assert.Equal(1, PlayerPrefs.GetInt("quality"));
            Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
            Game.Do("press HIGH");
            Assert.Equal(2, PlayerPrefs.GetInt("quality"));

            // Fullscreen is flipped and then flipped back, with its label naming the state each
            // time.
            bool full = Screen.fullScreen;
            Game.Do("press " + (full ? "FULLSCREEN: ON" : "FULLSCREEN: OFF"), "frames 1");
            Assert.Equal(!full, Screen.fullScreen);
            Assert.True(Game.Shows(full ? "FULLSCREEN: OFF" : "FULLSCREEN: ON"));
            Game.Do("press " + (full ? "FULLSCREEN: OFF" : "FULLSCREEN: ON"), "frames 1");
            Assert.Equal(full, Screen.fullScreen);

            // Turning popups off stores 0, and the toggle is then put back on.
            Assert.True(Juice.PopupsOn);
            Game.Do("press POPUPS: ON");
            Assert.False(Juice.PopupsOn);
            Assert.Equal(0, PlayerPrefs.GetInt("popups"));
            Game.Do("press POPUPS: OFF");
            Assert.True(Juice.PopupsOn);

            Game.Do("press BACK", "wait 0.5", "press RESUME");
            Assert.False(Game.Shows("GRAPHICS QUALITY"));

            // F9 flips between LOW and HIGH in play.
            Game.Do("key F9");
            Assert.Equal(0, PlayerPrefs.GetInt("quality"));
            Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
            // Each F9 press shows a message naming the new shadow state.
            Assert.True(Game.Shows("Shadows OFF (F9)"));
            Game.Do("key F9");
            Assert.Equal(2, PlayerPrefs.GetInt("quality"));
            Assert.True(Game.Shows("Shadows ON (F9)"));
        }

        [Fact]
        public void TutorialStepsAndOnlyOnce()
        {
            // With tut_done cleared, the next campaign opens the tutorial at step 1 of 5.
            PlayerPrefs.DeleteKey("tut_done");
            Game.NewCampaign();
            Game.Until(() => Game.Shows("1 / 5"), 8);
            Game.Do("wait 0.6", "press NEXT");
            Assert.True(Game.Shows("2 / 5"));
            // SKIP closes the tutorial and stores tut_done, so calling Tutorial again shows
            // nothing.
            Game.Do("press SKIP", "wait 1");
            Assert.False(Game.Shows("2 / 5"));
            Assert.Equal(1, PlayerPrefs.GetInt("tut_done"));
            GM.hud.Tutorial();
            Game.Do("wait 0.5");
            Assert.False(Game.Shows("1 / 5"));
        }

        [Fact]
        public void CreditsOpenAndCloseFromTheMenu()
        {
            Game.Boot();
            // A game left in play by an earlier test goes back to the menu first.
            if (GM.Playing)
            {
                ToMenu();
            }
            Game.Do("press CREDITS", "wait 0.5");
            Assert.True(Game.Shows("DESIGN, CODE & PROCEDURAL ART"));
            Game.Do("press BACK", "wait 0.5");
            Assert.False(Game.Shows("DESIGN, CODE & PROCEDURAL ART"));
            Assert.True(Game.Shows("NEW CAMPAIGN"));
        }

        [Fact]
        public void TooltipsFollowTheHoveredCard()
        {
            Start();
            Game.Do("press SOLAR FARM", "click right");
            Assert.True(Game.Shows("Clean daytime power"));
            Assert.True(Game.Shows("R rotate"));
            Game.Do("mouse 1762 627");
            Assert.True(Game.Shows("Drag to lay concrete pads"));
            Assert.False(Game.Shows("Clean daytime power"));
            Game.Do("mouse 1762 750");
            Assert.True(Game.Shows("POWER GRID | Generating 10   Using 0 | Battery 0 / 0 | Efficiency 100%"));
            Game.Do("mouse 960 540");
            Assert.False(Game.Shows("Drag to lay concrete pads"));
            Assert.False(Game.Shows("POWER GRID"));
        }

        [Fact]
        public void AutosaveAfterAMinuteOfQuietPlay()
        {
            Start();
            PlayerPrefs.DeleteKey("welrato_save_v1");
            // The private autosave field is the timer counting toward the one-minute autosave.
            var t = typeof(GameManager).GetField("autosave", BindingFlags.NonPublic | BindingFlags.Instance);
            // Nothing is written during a cinematic.
            GM.inCinematic = true;
            // 59.5 puts the timer half a second short of the minute, so the one-second wait
            // crosses it while the cinematic runs.
            t.SetValue(GM, 59.5f);
            Game.Do("wait 1");
            Assert.False(SaveSystem.HasSave);
            GM.inCinematic = false;
            // Once the cinematic is over, the save is written within two frames and the timer
            // restarts from 0.
            Game.Do("frames 2");
            Assert.True(SaveSystem.HasSave);
            Assert.True(Game.Shows("Autosaved"));
            Assert.Equal(0f, (float)t.GetValue(GM), 0.1f);
        }

        [Fact]
        public void MenuCameraOrbitsWithAPinnedClock()
        {
            Game.Boot();
            if (GM.Playing)
            {
                ToMenu();
            }
            // Three seconds let the menu scene settle, and then two more must move the camera by
            // over 1.
            Game.Do("wait 3");
            var cam = Camera.main.transform;
            var p0 = cam.position;
            Game.Do("wait 2");
            var p1 = cam.position;
            Assert.True(Vector3.Distance(p0, p1) > 1);
            var o = GM.Site(SiteId.Earth).Origin;
            // The camera circles a point 10 back along z from Earth's origin at a flat radius of
            // 60, give or take 5.
            Assert.Equal(60f, new Vector2(p1.x - o.x, p1.z - o.z + 10).magnitude, 5f);
            // Earth's clock holds at 0.63 while the menu shows.
            Assert.Equal(0.63f, GM.Site(SiteId.Earth).clock, 3);
        }
    }
}
