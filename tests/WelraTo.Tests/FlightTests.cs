/*
 * Drives launches, flights and landings end to end in one shared headless game. Helpers lay out
 * finished buildings, settle sites and put a ship on the tower; each test then presses planner
 * buttons and waits on game state with Game.Until, asserting on stock, credits, flight records and
 * on-screen text. Every test reuses the same GameManager, so weather, speed and the planner's plan
 * carry over from test to test. That is why tests empty the plan with ClearPlan and some set calm
 * weather again before they end.
 */
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace WelraTo.Tests
{
    /// <summary>Starship assembly, Mission Control, launches, flights and landings (issue 14).</summary>
    public class FlightTests
    {
        static GameManager GM => Game.GM;

        /// <summary>A finished building on its own pads, as a save restores one.</summary>
        static Building Put(Site s, string id, float x, float z)
        {
            // Pads are laid over every cell of the footprint, d.size.x by d.size.y from its lowest
            // cell, so the building stands on foundation as a restored one would.
            var d = Defs.All[id];
            var local = new Vector3(x, 0, z);
            var min = Site.FootprintMin(local, d.size);
            for (int i = 0; i < d.size.x; i++) for (int j = 0; j < d.size.y; j++) s.SetPad(min.x + i, min.y + j, true);
            // The building is placed at the ground height under the site-local point with yaw 0,
            // and the final true creates it already finished.
            return Building.Create(d, s, s.Ground(s.Origin + local), 0f, true);
        }

        /// <summary>A site settled by its first landing (HQ, kit stock and crew), without the flight.</summary>
        static Site Settle(SiteId id)
        {
            // OnLanded runs the arrival at the ground under the site origin. The Flight names only
            // its destination, so the site gets only what the landing itself adds: 300 steel on
            // the Moon and 260 on Mars, as later tests show once the 25 carried is taken off.
            var s = GM.Site(id);
            GM.UnlockSite(id);
            GM.OnLanded(new Flight { to = id }, s, s.Ground(s.Origin), true);
            return s;
        }

        /// <summary>A ship ready on the tower, as a save restores it; the game runs at 4x from here.</summary>
        static Mechazilla ShipOnTower(Site earth, Building tower)
        {
            // Setting shipsReady directly skips assembly. The wait then lets Mechazilla finish
            // stacking: LaunchBlock returns null and it is idle. Speed index 3 stays set for the
            // caller.
            earth.shipsReady = 1;
            var mz = tower.GetComponentInChildren<Mechazilla>();
            GM.SetSpeed(3);
            Game.Until(() => mz.LaunchBlock() == null && !mz.Busy, 30);
            return mz;
        }

        /// <summary>The planner keeps its plan between campaigns: empty it as a player would.</summary>
        static void ClearPlan()
        {
            // Shift makes each minus step 100 instead of 25, so four shifted presses empty a
            // resource even at the 400 hold limit. Crew steps one at a time up to 6, hence six
            // plain presses.
            HostInput.SetKey(KeyCode.LeftShift, true);
            foreach (var r in new[] { "ORE", "STL", "PROP", "ICE", "H2O", "O2", "FOOD" })
                for (int i = 0; i < 4; i++) Game.Do("press - " + r);
            HostInput.SetKey(KeyCode.LeftShift, false);
            for (int i = 0; i < 6; i++) Game.Do("press - CREW");
        }

        /// <summary>
        /// Each + or - pressed here moves 100 units. Shift is released afterwards, so later presses
        /// step by 25 again.
        /// </summary>
        static void Shift(params string[] presses)
        {
            HostInput.SetKey(KeyCode.LeftShift, true);
            foreach (var p in presses) Game.Do("press " + p);
            HostInput.SetKey(KeyCode.LeftShift, false);
        }

        static float Stock(Site s, Res r) => s.stock[(int)r];

        /// <summary>
        /// All four conditions must hold at once, so a wait on this ends only after the flight is
        /// gone, no landing is queued and any cinematic is over.
        /// </summary>
        static bool Landed(Site s) => s.unlocked && GM.flights.active.Count == 0 && GM.flights.pendingLandings == 0 && !GM.inCinematic;

        [Fact]
        public void HighBayAssemblesAStarshipAndMechazillaRollsItOutAndStacksIt()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            Put(e, "highbay", -24, 0);
            var tower = Put(e, "tower", 22, 0);
            Put(e, "solar", 0, 20); Put(e, "solar", 8, 20);
            // 400 steel and 5000 credits cover the 220 steel and 600 credits one Starship costs.
            e.stock[(int)Res.Steel] = 400; GM.credits = 5000;
            // The click lands above the High Bay's position and selects it; the wait lets its
            // panel with BUILD STARSHIP appear.
            Game.Do("aim -24 6 0", "click", "wait 1");
            float credits = GM.credits;
            Game.Do("press BUILD STARSHIP");
            // Assembly takes its price at the press: 400 - 220 = 180 steel, and close to 600
            // credits.
            Assert.Equal(180f, Stock(e, Res.Steel), 1);
            Assert.InRange(credits - GM.credits, 595f, 600f);
            // shipBuild is at least 0 while assembling and -1 when idle, as the later asserts
            // show.
            Assert.True(e.shipBuild >= 0f);
            // A second press during assembly is refused and charges nothing, so steel stays at
            // 180.
            Game.Do("press BUILD STARSHIP");
            Assert.True(Game.Shows("Already assembling a Starship"));
            Assert.Equal(180f, Stock(e, Res.Steel), 1);

            // Speed index 3 runs the game fast enough for assembly to finish within the 40
            // allowed.
            GM.SetSpeed(3);
            Game.Until(() => e.shipsReady == 1, 40);
            Assert.Equal(-1f, e.shipBuild);
            Game.Until(() => Game.Shows("Starship assembled on EARTH! Ready for launch."), 2);
            var mz = tower.GetComponentInChildren<Mechazilla>();
            // Once the ship is ready, Mechazilla rolls it out, and LaunchBlock returns that same
            // status as the reason a launch must wait.
            Assert.Equal("Rolling Starship out of the High Bay", mz.Status);
            Assert.Equal("Rolling Starship out of the High Bay", mz.LaunchBlock());
            Game.Until(() => mz.LaunchBlock() == null && !mz.Busy, 60);
            // With LaunchBlock null and Mechazilla idle, the stack shows on the tower model and
            // shipsReady stays 1.
            Assert.True(tower.transform.Find("Visual/TowerModel/Stack").gameObject.activeSelf);
            Assert.Equal(1, e.shipsReady);
        }

        [Fact]
        public void StarshipAssemblyNeedsALaunchSiteAndItsPrice()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            Put(e, "highbay", -24, 0);
            e.stock[(int)Res.Steel] = 400; GM.credits = 5000;
            // With no tower the press is refused before any price is checked.
            Game.Do("aim -24 6 0", "click", "wait 1", "press BUILD STARSHIP");
            Assert.True(Game.Shows("Build a Launch Tower first"));
            Put(e, "tower", 22, 0);
            // 300 credits is under the 600 price, so even with 400 steel the press is refused,
            // nothing is taken and shipBuild stays -1.
            GM.credits = 300;
            Game.Do("press BUILD STARSHIP");
            Assert.True(Game.Shows("Need $600 and 220 steel"));
            Assert.Equal(-1f, e.shipBuild);
            Assert.Equal(400f, Stock(e, Res.Steel), 1);
        }

        [Fact]
        public void MissionControlOpensFromMOrTheTowerAndClosesWithEscOrClose()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            Put(e, "tower", 22, 0);
            // M opens the map even with no ship, reporting no flights and zero ships ready.
            Game.Do("key M", "wait 0.5");
            Assert.True(GM.mapOpen);
            Assert.True(Game.Shows("No Starships in flight."));
            Assert.True(Game.Shows("Ships ready: 0"));
            // Esc closes the map instead of opening the pause menu, and the launch button goes
            // with the map.
            Game.Do("key Escape", "wait 0.5");
            Assert.False(GM.mapOpen);
            Assert.False(GM.hud.PauseOpen);
            Assert.False(Game.Shows("LAUNCH STARSHIP"));

            // The tower's MISSIONS button opens the same map, this time with the launch button
            // shown.
            Game.Do("aim 22 10 0", "click", "wait 1", "press MISSIONS", "wait 0.5");
            Assert.True(GM.mapOpen);
            Assert.True(Game.Shows("LAUNCH STARSHIP"));
            Game.Do("press CLOSE", "wait 0.5");
            Assert.False(GM.mapOpen);
            Assert.False(Game.Shows("LAUNCH STARSHIP"));
        }

        /// Earth to a settled Moon: steel 500, propellant 900 (200 over the 700 burn).
        [Fact]
        public void PlannerStepsCargoAndCrewWithinTheHoldThePropellantAndTheRoute()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            Put(e, "tower", 22, 0);
            e.stock[(int)Res.Steel] = 500; e.stock[(int)Res.Propellant] = 900; e.stock[(int)Res.Oxygen] = 300;
            // Settling the Moon gives the planner a settled destination to route to.
            Settle(SiteId.Moon);
            Game.Do("key M", "wait 0.5");
            // The plan may still hold cargo from an earlier test, so it is emptied before the hold
            // reads 0 of 400.
            ClearPlan();
            Assert.True(Game.Shows("Cargo 0 / 400"));

            // Mars is not settled and has no kit from Earth: the route stays on the Moon.
            Game.Do("press MARS (via Moon)");
            Assert.False(Game.Shows("refuel at the Lunar Depot"));

            // Plain presses step 25 and shifted ones 100: 25, then 125, then back to 100.
            Game.Do("press + STL");
            Assert.True(Game.Shows("Cargo 25 / 400"));
            Shift("+ STL");
            Assert.True(Game.Shows("Cargo 125 / 400"));
            Game.Do("press - STL");
            Assert.True(Game.Shows("Cargo 100 / 400"));
            // Propellant cargo is limited to what is left over the 700 burn. 900 - 700 = 200, so
            // three shifted presses add 200, not 300, taking the hold from 100 to 300.
            Shift("+ PROP", "+ PROP", "+ PROP");
            Assert.True(Game.Shows("Cargo 300 / 400"));
            // The hold caps the total at 400, however much oxygen and food the presses ask for.
            Shift("+ O2", "+ O2", "+ FOOD");
            Assert.True(Game.Shows("Cargo 400 / 400"));

            Game.Do("press + CREW", "press + CREW", "press + CREW");
            Assert.True(Game.Shows("3 / 6"));

            // SUGGEST replaces the plan with its own payload; here that puts the crew back to 0 of
            // 6.
            Game.Do("press SUGGEST");
            Assert.True(Game.Shows("Payload suggested:"));
            Assert.True(Game.Shows("0 / 6"));
        }

        /// The first launch, even into a storm, never fails.
        [Fact]
        public void FirstLaunchFliesTheLunarKitAndTheBoosterComesHome()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            var tower = Put(e, "tower", 22, 0);
            // 1000 propellant covers the 700 burn with 300 to spare, and 300 steel pays for a
            // 25-unit cargo.
            e.stock[(int)Res.Propellant] = 1000; e.stock[(int)Res.Steel] = 300;
            var mz = ShipOnTower(e, tower);
            // The long timer keeps the storm going through the whole sequence, yet the risk still
            // reads 0% for the first launch.
            e.weather.state = SiteWeather.State.Storm; e.weather.timer = 900;
            Game.Do("key M", "wait 0.5");
            ClearPlan();
            Game.Do("press + STL");
            Assert.True(Game.Shows("+ LUNAR BASE KIT & 2 ASTRONAUTS (free)"));
            Assert.True(Game.Shows("Anomaly risk 0%"));

            // Pressed while paused, the launch resumes the game so its sequence runs.
            Game.Do("key Space", "press LAUNCH STARSHIP");
            // The launch unpauses to 1x and closes the map. It takes 700 propellant (1000 - 700 =
            // 300) and the 25 steel (300 - 25 = 275), and it uses the one ready ship.
            Assert.Equal(1f, Time.timeScale);
            Assert.True(GM.flights.launching);
            Assert.False(GM.mapOpen);
            Assert.Equal(300f, Stock(e, Res.Propellant), 1);
            Assert.Equal(275f, Stock(e, Res.Steel), 1);
            Assert.Equal(0, e.shipsReady);
            Game.Until(() => Game.Shows("PROPELLANT LOAD"), 2);
            // The launch's risk was taken on the press; calm weather keeps lightning from shaking
            // the shot. It has settled by liftoff, and once a hit's shake is spent the camera is
            // back on the shot, not left where the shake took it.
            e.weather.state = SiteWeather.State.Calm;
            var cam = Camera.main.transform;
            Vector3 shot = cam.position, look = cam.forward;
            // Up to liftoff, the pose is recorded whenever no shake is active, so shot and look
            // hold the last unshaken pose of the sequence.
            Game.Until(() =>
            {
                if (Game.Shows("LIFTOFF")) return true;
                if (GM.rig.trauma == 0) { shot = cam.position; look = cam.forward; }
                return false;
            }, 10);
            // A fresh shake starts after liftoff. Once its trauma decays to 0, the camera must be
            // within 0.002 of that pose and within 0.01 degrees of its direction.
            Juice.Shake(0.6f);
            Game.Until(() => GM.rig.trauma == 0, 2);
            Assert.InRange((cam.position - shot).magnitude, 0f, 0.002f);
            Assert.InRange(Vector3.Angle(cam.forward, look), 0f, 0.01f);
            GM.SetSpeed(3);
            Game.Until(() => GM.flights.active.Count == 1, 20);
            var f = GM.flights.active[0];
            Assert.Equal("EARTH > MOON", f.Name);
            Assert.Equal("lunar_kit", f.kit);
            // The flight carries exactly the planned 25 steel, and the booster has not yet come
            // back to the tower.
            Assert.Equal(25f, f.cargo[(int)Res.Steel]);
            Assert.Equal(0, GM.flights.failures);
            Assert.False(mz.BoosterHome);

            var moon = GM.Site(SiteId.Moon);
            Game.Until(() => Landed(moon), 30);
            // The first Moon landing builds the HQ and lands two colonists. Steel 325 is the 25
            // carried plus 300 the landing adds. No ship is left parked, and the view follows to
            // the Moon.
            Assert.NotNull(moon.HQ);
            Assert.Equal(2, moon.colonists.Count);
            Assert.Equal(325f, Stock(moon, Res.Steel), 1);
            Assert.Empty(moon.parkedShips);
            Assert.Equal(SiteId.Moon, GM.View);
            // The test ends only once the booster is home and Mechazilla idle, and it puts the
            // weather back to calm for the next test.
            Game.Until(() => mz.BoosterHome && !mz.Busy, 20);
            e.weather.state = SiteWeather.State.Calm;
        }

        [Fact]
        public void LunarShipyardBuildsTheShipOnItsPadThatSettlesMars()
        {
            Game.NewCampaign();
            // The Moon is settled without any flight from Earth; depot, shipyard, landing pad and
            // solar farms are placed finished and on pads.
            var m = Settle(SiteId.Moon);
            Put(m, "depot", 16, 0);
            var yard = Put(m, "shipyard", -20, 0);
            var pad = Put(m, "moon_pad", 0, 20);
            Put(m, "moon_solar", 0, -16); Put(m, "moon_solar", 8, -16);
            m.stock[(int)Res.Steel] = 400; m.stock[(int)Res.Propellant] = 2000;
            GM.credits = 5000;
            // Key 2 switches the view to the Moon so the shipyard can be clicked.
            Game.Do("key Alpha2", "wait 1");
            var y = yard.transform.position;
            Game.Do($"aim {y.x} {y.y + 5} {y.z}", "click", "wait 1", "press BUILD STARSHIP");
            // Building here draws on the Moon's stock, leaving 220 of the 400 steel.
            Assert.Equal(220f, Stock(m, Res.Steel), 1);
            GM.SetSpeed(3);
            var hull = yard.transform.Find("Visual/ShipyardShip");
            // The hull model grows past 0.4 of its height during the build; once ready, the ship
            // appears on the pad as PadShip.
            Game.Until(() => hull.localScale.y > 0.4f, 20);
            Game.Until(() => m.shipsReady == 1, 20);
            Game.Do("wait 0.5");
            Assert.NotNull(pad.transform.Find("Visual/PadShip"));

            var p = pad.transform.position;
            Game.Do($"aim {p.x} {p.y + 1} {p.z}", "click", "wait 1", "press MISSIONS", "wait 0.5");
            Assert.True(GM.mapOpen);
            ClearPlan();
            // From the Moon, the free kit is the Mars colony kit with four colonists.
            Assert.True(Game.Shows("+ MARS COLONY KIT & 4 COLONISTS (free)"));
            Game.Do("press + STL", "press LAUNCH STARSHIP", "wait 0.5");
            // Launching clears the ship from the pad at once and takes 900 of the Moon's 2000
            // propellant, leaving 1100.
            Assert.Null(pad.transform.Find("Visual/PadShip"));
            Assert.Equal(1100f, Stock(m, Res.Propellant), 1);
            Game.Until(() => GM.flights.active.Count == 1, 20);
            Assert.Equal("MOON > MARS", GM.flights.active[0].Name);

            var mars = GM.Site(SiteId.Mars);
            Game.Until(() => Landed(mars), 40);
            // Mars settles as the Moon did: HQ, four colonists and 285 steel, which is the 25
            // carried plus 260.
            Assert.NotNull(mars.HQ);
            Assert.Equal(4, mars.colonists.Count);
            Assert.Equal(285f, Stock(mars, Res.Steel), 1);
            Assert.Equal(SiteId.Mars, GM.View);
        }

        /// Earth to Mars stops at the Moon and takes 700 propellant from the depot there; a
        /// landing on a settled site parks the ship and lets its crew off.
        [Fact]
        public void EarthToMarsWaitsForTheMoonDepotRefuelsAndParksWithItsCrew()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            var tower = Put(e, "tower", 22, 0);
            e.stock[(int)Res.Propellant] = 1000; e.stock[(int)Res.Steel] = 300;
            var moon = Settle(SiteId.Moon);
            Put(moon, "depot", 16, 0);
            // 300 at the depot is short of the 700 the refuel needs, so the flight will have to
            // wait there.
            moon.stock[(int)Res.Propellant] = 300;
            var mars = Settle(SiteId.Mars);
            Put(mars, "hab_dome", 16, 0);
            ShipOnTower(e, tower);
            Game.Do("key M", "wait 0.5");
            ClearPlan();
            // The plan is Mars via the Moon with three crew and 25 steel; the planner shows the
            // 700 refuel the stop will take.
            Game.Do("press MARS (via Moon)", "press + CREW", "press + CREW", "press + CREW", "press + STL");
            Assert.True(Game.Shows("+700 refuel at the Lunar Depot"));
            Game.Do("press LAUNCH STARSHIP");
            Game.Until(() => GM.flights.active.Count == 1, 20);
            var f = GM.flights.active[0];
            Assert.Equal("EARTH > MARS (via Moon)", f.Name);
            Assert.Equal(3, f.crew);

            // While the depot is short, the flight holds in lunar orbit, and its progress t does
            // not move over two seconds.
            Game.Until(() => f.waitingFuel, 15);
            Game.Until(() => Game.Shows("Starship waiting in lunar orbit: depot needs 700 propellant!"), 2);
            Assert.Equal("Waiting for fuel at Moon", f.status);
            float t = f.t;
            Game.Do("wait 2");
            Assert.Equal(t, f.t);
            // At 900 the depot can pay for the refuel: 900 - 700 = 200 stays behind.
            moon.stock[(int)Res.Propellant] = 900;
            Game.Until(() => f.refueled, 2);
            Assert.Equal(200f, Stock(moon, Res.Propellant), 1);

            int colonists = mars.colonists.Count;
            // Mars was settled already, so this landing parks the ship and adds its crew; the
            // count may end one above the three crew.
            Game.Until(() => Landed(mars), 30);
            Assert.Single(mars.parkedShips);
            Assert.InRange(mars.colonists.Count, colonists + 3, colonists + 4);
            Assert.Equal(285f, Stock(mars, Res.Steel), 1);
        }

        /// A ship parked on Mars takes crew home; Mechazilla catches it and it is ready again.
        [Fact]
        public void ParkedShipFliesHomeAndMechazillaCatchesAndRestacksIt()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            var tower = Put(e, "tower", 22, 0);
            var mars = Settle(SiteId.Mars);
            // A settled Mars with one parked visiting ship and 500 propellant to fly it.
            mars.ParkShip(null, mars.FreeLandingSpot());
            mars.stock[(int)Res.Propellant] = 500;
            GM.SetSpeed(3);
            // Key 3 shows Mars, so the map plans a launch from there.
            Game.Do("key Alpha3", "wait 1", "key M", "wait 0.5");
            ClearPlan();
            // Two crew and 25 oxygen are planned for Earth, and the planner reports the parked
            // ship it will use.
            Game.Do("press EARTH", "press + CREW", "press + CREW", "press + O2");
            Assert.True(Game.Shows("1 visiting Starship parked here"));
            Game.Do("press LAUNCH STARSHIP");
            // Launching takes the parked ship, two of the four colonists and 450 propellant,
            // leaving 50.
            Assert.Empty(mars.parkedShips);
            Assert.Equal(2, mars.colonists.Count);
            Assert.Equal(50f, Stock(mars, Res.Propellant), 1);
            Game.Until(() => GM.flights.active.Count == 1, 20);
            Assert.Equal("MARS > EARTH", GM.flights.active[0].Name);

            float o2 = Stock(e, Res.Oxygen);
            var mz = tower.GetComponentInChildren<Mechazilla>();
            // A ship landing on Earth goes back into shipsReady and unloads its 25 oxygen;
            // Mechazilla then catches and restacks it.
            Game.Until(() => GM.flights.active.Count == 0, 30);
            Assert.Equal(1, e.shipsReady);
            Assert.Equal(o2 + 25f, Stock(e, Res.Oxygen), 1);
            Game.Until(() => mz.Status == "Catching Starship", 2);
            Game.Until(() => mz.LaunchBlock() == null && !mz.Busy, 30);
            Assert.True(tower.transform.Find("Visual/TowerModel/Stack").gameObject.activeSelf);
        }

        /// After the first launch a storm gives each launch an even chance of failing; a lost
        /// booster is replaced by the tower before the next ship is stacked.
        [Fact]
        public void LaunchIntoAStormCanBeLostAndTheTowerRollsOutANewBooster()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            var tower = Put(e, "tower", 22, 0);
            e.stock[(int)Res.Steel] = 300;
            // One launch already counted means this is not the first, so the storm's risk applies.
            GM.flights.launches = 1;
            var mz = ShipOnTower(e, tower);
            // Thirty ready ships allow up to thirty tries; the loop stops at the first failure.
            e.shipsReady = 30;
            for (int n = 0; n < 30 && GM.flights.failures == 0; n++)
            {
                // The first landing on the Moon takes the view there; launches go from Earth.
                Game.Until(() => mz.LaunchBlock() == null && !mz.Busy && !GM.inCinematic && GM.flights.pendingLandings == 0, 40);
                // Each try refuels Earth and renews the storm.
                e.stock[(int)Res.Propellant] = 1000;
                e.weather.state = SiteWeather.State.Storm; e.weather.timer = 900;
                Game.Do("key Alpha1", "wait 0.5", "key M", "wait 0.5");
                // The planner keeps its plan between tries, so it is emptied only before the
                // first, and each try adds another 25 steel.
                if (n == 0) ClearPlan();
                Game.Do("press + STL", "press LAUNCH STARSHIP");
                Assert.True(GM.flights.launching);
                // The loop waits for the launch sequence to end, whether the ship got away or was
                // lost.
                Game.Until(() => !GM.flights.launching, 20);
            }
            e.weather.state = SiteWeather.State.Calm;
            Assert.Equal(1, GM.flights.failures);
            // launches counts the preset one and the lost one, so every other launch is still
            // flying or has landed. If the third try fails, launches is 4 and two flights are
            // active or landed.
            Assert.Equal(GM.flights.launches - 2, GM.flights.active.Count + GM.flights.landings);
            // A lost booster blocks the next launch until a new one is rolled out and Mechazilla
            // is idle again.
            Assert.Equal("A new Super Heavy is being rolled out", mz.LaunchBlock());
            Game.Until(() => mz.BoosterHome, 10);
            Game.Until(() => mz.LaunchBlock() == null && !mz.Busy, 20);
        }

        /// Each refusal shows as the planner's reason and keeps LAUNCH from doing anything.
        [Fact]
        public void LaunchIsRefusedWithoutTowerShipPropellantDepotOrHousing()
        {
            Game.NewCampaign();
            var e = GM.Site(SiteId.Earth);
            e.stock[(int)Res.Propellant] = 300;
            Settle(SiteId.Moon);
            Settle(SiteId.Mars);
            Game.Do("key M", "wait 0.5");
            ClearPlan();
            // Waits two frames for the planner to show the reason, then checks that LAUNCH does
            // nothing: no sequence starts and the launch count stays 0.
            void Refused(string reason)
            {
                Game.Do("frames 2");
                Assert.True(Game.Shows(reason), reason);
                Game.Do("press LAUNCH STARSHIP");
                Assert.False(GM.flights.launching);
                Assert.Equal(0, GM.flights.launches);
            }
            // Each step removes the previous refusal so the next one shows.
            Refused("Build the Orbital Launch Tower");
            var tower = Put(e, "tower", 22, 0);
            Refused("No Starship ready. Build one first");
            ShipOnTower(e, tower);
            // 300 propellant is short of the 700 burn, and the message names what is in stock.
            Refused("Need 700 propellant to launch (300)");
            e.stock[(int)Res.Propellant] = 1000;
            Game.Do("press MARS (via Moon)");
            // The Moon is settled but has no depot, so a route through it cannot refuel.
            Refused("Earth > Mars needs a Moon Propellant Depot to refuel");
            Game.Do("press MOON", "press + CREW", "press + CREW", "press + CREW");
            // Three crew are more than the Moon can house; one fewer clears the refusal.
            Refused("Not enough housing at destination");
            Game.Do("press - CREW", "frames 2");
            Assert.False(Game.Shows("Not enough housing at destination"));
            // None of the refused presses used the ship or any propellant.
            Assert.Equal(1, e.shipsReady);
            Assert.Equal(1000f, Stock(e, Res.Propellant), 1);
            Game.Do("press CLOSE");
        }

        /// Off Earth the crew leaves the origin's colonists, so there must be enough of them.
        [Fact]
        public void LaunchFromTheMoonIsRefusedWithMoreCrewThanColonists()
        {
            Game.NewCampaign();
            var moon = Settle(SiteId.Moon);
            // Settling left the Moon two colonists, so three crew asks for one more person than
            // there is.
            moon.ParkShip(null, moon.FreeLandingSpot());
            moon.stock[(int)Res.Propellant] = 500;
            Game.Do("key Alpha2", "wait 1", "key M", "wait 0.5");
            ClearPlan();
            Game.Do("press EARTH", "press + CREW", "press + CREW", "press + CREW", "frames 2");
            Assert.True(Game.Shows("Not enough crew on MOON"));
            Game.Do("press LAUNCH STARSHIP");
            Assert.False(GM.flights.launching);
            // After the refusal, the ship is still parked and both colonists are still on the
            // Moon.
            Assert.Single(moon.parkedShips);
            Assert.Equal(2, moon.colonists.Count);
            Game.Do("press CLOSE");
        }
    }
}
