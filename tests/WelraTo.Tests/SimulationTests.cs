/*
 * Runs whole campaigns headless and checks what the game simulation does on its own, by advancing
 * frames and reading site, building and colony state. Every test calls Start first, then places
 * buildings and lands on sites through the helpers, and sets clocks, stocks, timers or health
 * directly to reach a case quickly. Run and Until convert game seconds into frames or real seconds
 * using the current timeScale, so a test's timings stay in game time at any speed. Shown waits for
 * a notification rather than checking it once, because text appears over several frames.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using WelraTo.Player;
using Xunit;

namespace WelraTo.Tests
{
    /// <summary>
    /// The jobs a running game does by itself: clock and light, economy and power, life support,
    /// colonists, bots and trucks, decay, storms, frost, objectives and site events. Campaigns
    /// start from the menu; buildings, pads and the Moon and Mars are set up the way the program
    /// itself places them (Building.Create, SetPad, UnlockSite and OnLanded).
    /// </summary>
    public class SimulationTests
    {
        /// <summary>
        /// Read again on every access, so each test sees the game manager of the campaign its own
        /// Start created.
        /// </summary>
        static GameManager GM => Game.GM;
        static Site Earth => GM.Site(SiteId.Earth);

        /// <summary>Runs the given seconds of game time at the current speed.</summary>
        static void Run(float seconds) =>
            UnityEngine.Headless.Player.RunFrames(Mathf.CeilToInt(seconds * 60f / Mathf.Max(1f, Time.timeScale)));

        /// <summary>Runs until the condition holds, failing after the given seconds of game time.</summary>
        static void Until(Func<bool> done, float seconds) => Game.Until(done, seconds / Mathf.Max(1f, Time.timeScale));

        /// <summary>A new campaign at 4x speed.</summary>
        static void Start()
        {
            // The speed is set after the new campaign is made, so every later Run and Until
            // divides by the raised timeScale.
            Game.NewCampaign();
            GM.SetSpeed(3);
        }

        /// <summary>The first landing on a site, as Flights makes it.</summary>
        static Site Land(SiteId id)
        {
            var s = GM.Site(id);
            GM.UnlockSite(id);
            // UnlockSite comes before OnLanded so the landing happens on an unlocked site; tests
            // count the site's starting crew right after this call (two on the Moon, four on
            // Mars).
            GM.OnLanded(new Flight { to = id }, s, s.Ground(s.Origin), true);
            return s;
        }

        /// <summary>
        /// Places a building by definition id at an x,z offset from the site origin; with pads on,
        /// every footprint cell is padded first, and instant false leaves it unbuilt for the bots
        /// to finish.
        /// </summary>
        static Building Put(Site s, string id, float x, float z, bool pads, bool instant = true)
        {
            var d = Defs.All[id];
            var local = new Vector3(x, 0, z);
            if (pads)
            {
                // FootprintMin gives the lowest cell of the footprint, and the loops cover size.x
                // by size.y cells from there, so a 2 by 2 footprint sets min, min+(1,0), min+(0,1)
                // and min+(1,1).
                var min = Site.FootprintMin(local, d.size);
                for (int i = 0; i < d.size.x; i++)
                    for (int j = 0; j < d.size.y; j++) s.SetPad(min.x + i, min.y + j, true);
            }
            // The ground point is taken at Origin plus the offset, so the x and z given to Put are
            // always relative to the site origin.
            return Building.Create(d, s, s.Ground(s.Origin + local), 0f, instant);
        }

        /// <summary>Hazards begin at a site's third objective.</summary>
        static void HazardsOn(SiteId id) => GM.objectives.index[(int)id] = Mathf.Max(3, GM.objectives.index[(int)id]);

        /// <summary>Brings the next storm forward: the warning now, the storm half a second later.</summary>
        static void Storm(Site s)
        {
            // Half a second leaves the warning in place before the storm; the 3 s wait gives room
            // for frame rounding.
            s.weather.timer = 0.5f;
            Until(() => s.weather.StormActive, 3);
        }

        /// <summary>
        /// Stock is indexed by the resource's enum value cast to int.
        /// </summary>
        static float Stock(Site s, Res r) => s.stock[(int)r];

        /// <summary>Notifications fade in over a few frames, so a new one is waited for.</summary>
        static void Shown(string text) => Game.Until(() => Game.Shows(text), 1);

        // ---------------- A2 day and night ----------------

        [Fact]
        public void TheClockTurnsDayToNightAndTheLightFollows()
        {
            Start();
            var e = Earth;
            float c0 = e.clock;
            Run(10);
            // The clock is a fraction of a day, so 10 s should move it by 10/dayLength; the 9 to
            // 11 s range absorbs rounding in the frame count.
            Assert.InRange(e.clock - c0, 9f / e.dayLength, 11f / e.dayLength);
            float daySun = RenderSettings.sun.intensity;
            Assert.Equal(0f, BuildingVisuals.PoolMat(SiteId.Earth).GetColor("_BaseColor").a);
            Shown("DAY ");

            // Night begins at 1 - nightFrac, so this puts the clock 3 s before nightfall and
            // Run(6) ends about 3 s into the night.
            e.clock = 1f - e.nightFrac - 3f / e.dayLength;
            Run(6);
            Assert.True(e.IsNight);
            Shown("NIGHT ");
            Assert.True(RenderSettings.sun.intensity < daySun * 0.5f);
            Assert.True(BuildingVisuals.PoolMat(SiteId.Earth).GetColor("_BaseColor").a > 0.3f, "the lamps light up");
        }

        // ---------------- A3 economy and power ----------------

        [Fact]
        public void BuildingsProduceOnPowerAndAShortfallSlowsTheConsumers()
        {
            Start();
            var e = Earth;
            // Clock 0.2 is in daytime, so the solar panel produces while the first totals are
            // checked.
            e.clock = 0.2f;
            var quarry = Put(e, "quarry", 12, 0, true);
            var mill = Put(e, "mill", 12, -10, true);
            Put(e, "solar", -12, 0, true);
            Put(e, "megapack", -12, -10, true);
            float steel = Stock(e, Res.Steel);
            Run(20);
            // 26 generated against 18 used leaves a surplus of 8, so the power factor stays at 1
            // and the surplus fills the battery.
            Assert.Equal(10f + 16f, e.powerGen, 1);
            Assert.Equal(18f, e.powerUse, 1);
            Assert.Equal(1f, e.powerFactor);
            Assert.True(e.battery > 30f, "the surplus charges the Megapack");
            Assert.Equal(1f, quarry.efficiency, 2);
            Assert.Equal(1f, mill.efficiency, 2);
            // 30 steel a minute from ore the quarry digs as fast as the mill melts it.
            Assert.InRange(Stock(e, Res.Steel) - steel, 9.5f, 10.5f);
            Shown("+30/m");
            Shown("+150/m");

            // At night it is 10 against 18, the battery giving half a unit per missing power-second.
            e.clock = 1f - e.nightFrac + 0.05f;
            e.battery = 20f;
            Run(2);
            Assert.Equal(10f, e.powerGen, 2);
            Assert.Equal(1f, e.powerFactor);
            // 8 missing power each second at half a battery unit per power-second drains 4 a
            // second, so 2 s takes 20 down to about 12.
            Assert.InRange(e.battery, 10f, 13f);
            Run(4);
            Assert.Equal(0f, e.battery);
            // With the battery empty, consumers run at 10/18, about 0.556, which the status shows
            // rounded as 56%.
            Assert.Equal(10f / 18f, e.powerFactor, 2);
            Assert.Equal(10f / 18f, quarry.efficiency, 2);
            Assert.Contains("Low power (56%)", quarry.StatusText());
        }

        // ---------------- A4 life support and morale ----------------

        [Fact]
        public void ColonistsUseUpAirFoodAndWaterAndShortagesSoundTheAlarm()
        {
            Start();
            var m = Land(SiteId.Moon);
            GM.SwitchView(SiteId.Moon, true);
            Assert.Equal(2, m.colonists.Count);
            float o2 = Stock(m, Res.Oxygen), food = Stock(m, Res.Food), water = Stock(m, Res.Water);
            Run(20);
            // Two crew over a third of a minute: 3, 2 and 1.5 a minute each.
            Assert.InRange(o2 - Stock(m, Res.Oxygen), 1.9f, 2.1f);
            Assert.InRange(food - Stock(m, Res.Food), 1.25f, 1.4f);
            Assert.InRange(water - Stock(m, Res.Water), 0.95f, 1.05f);
            Assert.InRange(m.morale, 74f, 75f);

            // With oxygen at zero, one second is enough for the colony to flag the Moon as lacking
            // oxygen.
            m.stock[(int)Res.Oxygen] = 0;
            Run(1);
            Assert.True(GM.colony.Lack(SiteId.Moon).o2);
            Shown("OXYGEN DEPLETED on MOON! Colonists are suffocating!");
            m.stock[(int)Res.Food] = 0;
            m.stock[(int)Res.Water] = 0;
            Run(1);
            Shown("Food has run out on MOON.");
            Shown("Water has run out on MOON.");
            float morale = m.morale;
            Run(4);
            Assert.True(m.morale < morale - 5f, "morale sinks under the shortages");
            Assert.All(m.colonists, c => Assert.True(c.health < 95f));
        }

        // ---------------- A5 colonists ----------------

        [Fact]
        public void EachShortageKillsWithItsOwnCause()
        {
            Start();
            var m = Land(SiteId.Moon);
            GM.SwitchView(SiteId.Moon, true);
            // A third colonist is spawned so that each of the three causes has its own victim.
            GM.colony.Spawn(m, m.Origin + new Vector3(6, 0, 3), "Test Third");
            Run(1);

            // Sets every supply not named to 100 so that only the named shortages act; health 1.5
            // makes the death come within seconds, and the wait is on the colony death counter.
            void Dies(Colonist c, string how, params Res[] gone)
            {
                foreach (var r in new[] { Res.Oxygen, Res.Food, Res.Water }) m.stock[(int)r] = gone.Contains(r) ? 0 : 100;
                int deaths = GM.colony.deaths;
                c.health = 1.5f;
                Until(() => GM.colony.deaths > deaths, 12);
                Assert.DoesNotContain(c, m.colonists);
                Shown(c.fullName + " " + how + " on MOON.");
            }
            // Copied to an array because each death removes a colonist from the list, which would
            // shift the indices used below.
            var all = m.colonists.ToArray();
            Dies(all[0], "died of thirst", Res.Water);
            Dies(all[1], "starved", Res.Food);
            // Oxygen outranks water when naming the cause.
            Dies(all[2], "suffocated", Res.Oxygen, Res.Water);
            Assert.Equal(3, GM.colony.deaths);
            Assert.Empty(m.colonists);
        }

        [Fact]
        public void HungryColonistsGoToEatAndTiredOnesToSleep()
        {
            Start();
            var m = Land(SiteId.Mars);
            var hungry = m.colonists[0];
            var tired = m.colonists[1];
            // Opposite extremes: the first colonist is hungry and rested, the second fed and
            // tired, so each need alone decides the activity.
            hungry.hunger = 10; hungry.rest = 95;
            tired.hunger = 95; tired.rest = 10;
            Until(() => hungry.activity == "Eating" && tired.activity == "Sleeping", 30);
            // Inside the HQ, the meal fills the colonist up again.
            Until(() => hungry.hunger > 50, 40);
            Until(() => tired.rest > 50, 40);
        }

        // ---------------- A6 births ----------------

        [Fact]
        public void MartiansHaveBabiesOnlyWithRoomToSpare()
        {
            Start();
            var m = Land(SiteId.Mars);
            GM.SwitchView(SiteId.Mars, true);
            Assert.Equal(4, m.colonists.Count);
            // Housing equal to the crew count leaves no spare bed.
            Assert.Equal(4, m.housing);
            // The first check, after 70 s, finds every bed taken.
            Run(72);
            Assert.Equal(0, GM.colony.births);
            // A padded dome adds housing; the next wait of 72 s covers one more check cycle.
            Put(m, "hab_dome", 12, 0, true);
            Until(() => GM.colony.births == 1, 72);
            Assert.Equal(5, m.colonists.Count);
            Shown("A baby was born on Mars!");
        }

        // ---------------- A8 bots build and repair ----------------

        [Fact]
        public void TeslaBotsBuildAndRepairForCreditsOrSlowlyWithout()
        {
            Start();
            var e = Earth;
            // instant false, so the battery building starts unbuilt and the bots must build it.
            var pack = Put(e, "megapack", 12, 0, true, false);
            Assert.False(pack.Built);
            Until(() => pack.Built, 40);
            Assert.Equal(300f, e.batteryCap);

            GM.credits = 5000;
            pack.hp = 40;
            int f0 = Time.frameCount;
            Until(() => !pack.NeedsRepair, 40);
            // Elapsed game time is the frame count times the frame delta, which takes every frame
            // to be the same length.
            float t = (Time.frameCount - f0) * Time.deltaTime;
            // The HQ brings 150 a minute; each repaired point costs 0.15.
            Assert.InRange(GM.credits - (5000f + 2.5f * t - 0.15f * (pack.hp - 40f)), -0.5f, 0.5f);

            // Negative credits put the bots in the free, slower repair mode.
            GM.credits = -1000;
            pack.hp = 40;
            Run(4);
            // Without credits the bots repair free at 30%: under 11 points in 4 s instead of 36.
            Assert.InRange(pack.hp - 40f, 1f, 11f);
            // Only income should change credits here: 4 s at 2.5 adds 10, with nothing charged for
            // the repair.
            Assert.InRange(GM.credits - (-1000f + 2.5f * 4f), -0.5f, 0.5f);
        }

        // ---------------- A9 unit top-up ----------------

        [Fact]
        public void BotsAndTrucksTopUpToWhatBuiltBuildingsProvide()
        {
            Start();
            var e = Earth;
            Assert.Equal(2, e.bots.Count);
            Assert.Empty(e.trucks);
            var bay = Put(e, "botbay", 12, 0, true, false);
            // An unbuilt bay must not add bots yet, so the count stays at two after a second.
            Run(1);
            Assert.Equal(2, e.bots.Count);
            Until(() => bay.Built, 60);
            Run(0.5f);
            // Once the bay is built, half a second is enough for the top-up to reach four bots.
            Assert.Equal(4, e.bots.Count);
            Put(e, "garage", -12, 0, true);
            Run(0.5f);
            Assert.Single(e.trucks);
        }

        // ---------------- A10 Cybertruck boosts ----------------

        [Fact]
        public void CybertrucksBoostTheProducersTheyVisit()
        {
            Start();
            var e = Earth;
            e.clock = 0.2f;
            // The garage and the quarry sit 60 m apart on opposite sides, so the truck has to
            // drive between them to give the boost.
            Put(e, "garage", -30, 0, true);
            var quarry = Put(e, "quarry", 30, 0, true);
            Until(() => quarry.TruckBoosted, 60);
            Run(0.5f);
            Assert.Equal(1.25f, quarry.BoostFactor);
            Assert.Equal(1.25f, quarry.efficiency, 2);

            // A ring of Megapacks on cells 24 to 39 walls in the HQ (cells 30 to 33) and the spot
            // beside it: the HQ leg is given up and the truck keeps renewing the 30 s boost.
            for (int c = 24; c <= 38; c += 2)
                foreach (var (x, y) in new[] { (c, 24), (c, 38), (24, c), (38, c) })
                    Put(e, "megapack", (x - 31) * 2, (y - 31) * 2, false);
            // 40 s is longer than the 30 s boost, so the quarry stays boosted only if the truck
            // keeps renewing it.
            Run(40);
            Assert.True(quarry.TruckBoosted);
        }

        // ---------------- A11 corrosion and breakdowns ----------------

        [Fact]
        public void OffPadBuildingsCorrodeUntilTheyBreakDown()
        {
            Start();
            var e = Earth;
            e.clock = 0.2f;
            // Placed without pads, so its pad coverage is zero and it corrodes on bare ground.
            var off = Put(e, "quarry", 30, 0, false);
            var on = Put(e, "solar", -12, 0, true);
            Assert.Equal(0f, off.padCoverage);
            Run(10);
            Assert.Contains("Off foundation", off.StatusText());
            // 0.32 a second, 1.6 times over for bare ground.
            Assert.InRange(100f - off.hp, 4.9f, 5.4f);
            Assert.Equal(100f, on.hp);

            // At 1 hp, continued corrosion breaks the quarry within 3 s; the wait at the end needs
            // the bots to repair it.
            off.hp = 1f;
            Run(3);
            Assert.True(off.Broken);
            Assert.Equal(0f, off.efficiency);
            Shown("Ore Quarry has broken down!");
            Assert.Contains("BROKEN", off.StatusText());
            Until(() => !off.Broken, 40);
        }

        // ---------------- A12 storms and hazards ----------------

        [Fact]
        public void ThunderstormsAreAnnouncedStrikeAndPass()
        {
            Start();
            var e = Earth;
            // Storms only come once hazards are on, so Earth's objective index is raised first.
            HazardsOn(SiteId.Earth);
            Put(e, "solar", 12, 0, true);
            Put(e, "megapack", -12, 0, true);
            // The storm is 21 s away; after 2 s the warning is active and announces about 20 s
            // left.
            e.weather.timer = 21f;
            Run(2);
            Assert.Equal(SiteWeather.State.Warning, e.weather.state);
            Shown("THUNDERSTORM incoming on EARTH in 20s!");
            Shown("STORM WARNING");

            Until(() => e.weather.StormActive, 22);
            // Time at the storm's start, so only damage from this storm is counted at the end.
            float t0 = Time.time;
            Run(0.5f);
            Shown("Brace for impact");
            Shown("SOLAR -55%");
            // A solar factor of 0.45 is the 55% cut shown on screen.
            Assert.Equal(0.45f, e.weather.SolarFactor);

            Until(() => !e.weather.StormActive, 40);
            Shown("THUNDERSTORM has passed on EARTH.");
            Assert.Equal(1, e.weather.stormsSurvived);
            Assert.Contains(e.buildings, b => b.lastDamageTime > t0);
        }

        [Fact]
        public void MeteorsAreShotDownOnlyByAWorkingDefenceBattery()
        {
            Start();
            var m = Land(SiteId.Moon);
            GM.SwitchView(SiteId.Moon, true);
            HazardsOn(SiteId.Moon);
            Put(m, "moon_hab", 10, 0, true);
            Put(m, "moon_battery", -8, 2, true);
            var gun = Put(m, "moon_defense", 0, 9, true);
            // With the defence gun disabled by the player, the first shower must score no
            // intercepts and must damage something.
            gun.enabledByPlayer = false;

            Storm(m);
            float t0 = Time.time;
            Until(() => !m.weather.StormActive, 30);
            Run(2);
            Assert.Equal(0, m.weather.intercepts);
            Assert.Contains(m.buildings, b => b.lastDamageTime > t0);

            gun.enabledByPlayer = true;
            // A shower brings a handful of shots; a few showers make a miss of all of them unlikely.
            for (int i = 0; i < 4 && m.weather.intercepts == 0; i++)
            {
                Storm(m);
                Until(() => !m.weather.StormActive, 30);
                Run(2);
            }
            Assert.True(m.weather.intercepts > 0);
        }

        [Fact]
        public void MarsDustWearsBareGroundBuildingsFasterThanPaddedOnes()
        {
            Start();
            var m = Land(SiteId.Mars);
            GM.SwitchView(SiteId.Mars, true);
            HazardsOn(SiteId.Mars);
            var padded = Put(m, "hab_dome", 12, 0, true);
            var bare = Put(m, "mars_battery", -24, 0, false);
            Storm(m);
            // A dust storm on Mars cuts solar output to 20%.
            Assert.Equal(0.2f, m.weather.SolarFactor);
            float p0 = padded.hp, b0 = bare.hp;
            Run(5);
            // Dust 0.08/s on pads; 0.55/s off them plus the 0.32/s corrosion, both 1.6 times over.
            Assert.InRange(p0 - padded.hp, 0.3f, 0.5f);
            Assert.InRange(b0 - bare.hp, 6.6f, 7.3f);

            Until(() => !m.weather.StormActive, 50);
            Shown("DUST STORM has passed on MARS.");
            Assert.True(GM.objectives.marsStormSurvived);
        }

        // ---------------- A13 night freeze, A14 lunar night ----------------

        [Fact]
        public void TheLunarNightFreezesUnheatedBuildingsAndItsDawnCounts()
        {
            Start();
            var m = Land(SiteId.Moon);
            GM.SwitchView(SiteId.Moon, true);
            var heater = Put(m, "moon_heater", 12, 0, true);
            var near = Put(m, "moon_hab", 12, 10, true);
            var far = Put(m, "moon_battery", -30, 0, true);
            // The clock is 4 s before the day wraps, still in the night, but hazards are off at
            // this stage, so nothing freezes and the dawn counts for nothing.
            m.clock = 1f - 4f / m.dayLength;
            Run(2);
            Assert.False(far.freezing, "early on the nights are safe");
            Run(4);
            Assert.False(GM.objectives.lunarNightSurvived);

            // The fourth Moon objective: hazards are on.
            GM.objectives.index[(int)SiteId.Moon] = 4;
            Assert.Equal("Survive a lunar night", GM.objectives.Current(SiteId.Moon).title);
            // Back 6 s before dawn with hazards on: 4 s of freezing, then dawn within the next 6.
            m.clock = 1f - 6f / m.dayLength;
            Run(4);
            Assert.True(far.freezing);
            Assert.Contains("FREEZING", far.StatusText());
            // About 2 hp lost over the 4 s of freezing.
            Assert.InRange(100f - far.hp, 1.7f, 2.3f);
            Assert.False(near.freezing, "within the heater's 16 m");
            Assert.False(heater.freezing);
            Assert.False(m.HQ.freezing);

            float credits = GM.credits;
            Run(6);
            Assert.False(far.freezing);
            Assert.True(GM.objectives.lunarNightSurvived);
            Shown("Dawn breaks over Shackleton. The base survived the lunar night!");
            Assert.Equal(5, GM.objectives.index[(int)SiteId.Moon]);
            // The stage reward arrives with the dawn; the range leaves a little for other income
            // in those 6 s.
            Assert.InRange(GM.credits - credits, 400f, 420f);
        }

        // ---------------- A15 objectives, rewards, victory ----------------

        [Fact]
        public void ObjectivesCompleteInOrderOneATickAndPayTheirRewards()
        {
            Start();
            // Normal speed, so each rendered frame is a single simulation tick and the frame
            // counts below line up with the objective steps.
            GM.SetSpeed(1);
            var e = Earth;
            var moon = GM.Site(SiteId.Moon);
            // 16 pads, 4 by 4, laid on the Moon's grid before any frame runs.
            for (int x = 0; x < 4; x++) for (int z = 0; z < 4; z++) moon.SetPad(x, z, true);
            Put(e, "quarry", 12, 0, true);
            Put(e, "solar", -12, 0, true);
            float credits = GM.credits;
            // One frame completes exactly one objective, although several conditions already hold.
            UnityEngine.Headless.Player.RunFrames(1);
            Assert.Equal(1, GM.objectives.index[0]);
            // Two more frames complete two more: 300 + 200 + 200 = 700 credits in all.
            UnityEngine.Headless.Player.RunFrames(2);
            // Pads (300), solar (200), then the quarry (200), whatever order they were met in.
            Assert.Equal(3, GM.objectives.index[0]);
            Assert.InRange(GM.credits - credits, 700f, 701f);
            Assert.Equal("Build a Steel Mill", GM.objectives.Current(SiteId.Earth).title);
            Assert.Equal(0, GM.objectives.index[(int)SiteId.Moon]);
            Until(() => Game.Shows("Build a Steel Mill"), 3);
        }

        [Fact]
        public void TheLastMarsObjectiveWinsTheGame()
        {
            Start();
            var m = Land(SiteId.Mars);
            var list = GM.objectives.stages[SiteId.Mars];
            // Jumps straight to the last Mars stage.
            GM.objectives.index[(int)SiteId.Mars] = list.Count - 1;
            // Tops the colony up to 20 colonists, spawned in a row at z offsets from -8 upward.
            for (int i = m.colonists.Count; i < 20; i++) GM.colony.Spawn(m, m.Origin + new Vector3(6, 0, i - 8), RH.RandomName());
            float credits = GM.credits;
            Run(0.5f);
            Assert.True(GM.objectives.victory);
            Assert.True(GM.objectives.StageComplete(SiteId.Mars));
            Assert.InRange(GM.credits - credits, 5000f, 5010f);
            Game.Until(() => Game.Shows("MULTIPLANETARY"), 4);
            // The victory screen pauses the game at timeScale 0; pressing the button sets it back
            // to 1.
            Assert.Equal(0f, Time.timeScale);
            Game.Do("press KEEP BUILDING");
            Assert.Equal(1f, Time.timeScale);
        }

        // ---------------- A19 Elon visits, A20 rovers, A21 dust devils, public calls ----------------

        [Fact]
        public void ElonsVisitRaisesEarthProductivityWhileHeTours()
        {
            Start();
            var e = Earth;
            var visit = Visits.StartNow(e);
            Assert.NotNull(visit);
            Until(() => visit.Boosting, 60);
            Shown("Elon is visiting Starbase: productivity +25%");
            Shown("ELON ON SITE");
            // The visit raises the Earth factor to 1.25 only while it is boosting.
            Assert.Equal(1.25f, Visits.Factor(e));
            Run(0.5f);
            Assert.Equal(1.25f, e.HQ.efficiency, 2);

            Until(() => !visit.Boosting, 60);
            Shown("Elon has left Starbase. Productivity is back to normal.");
            Assert.Equal(1f, Visits.Factor(e));
            // Unity's overloaded boolean turns false once the visit object is destroyed, so this
            // waits for it to be removed.
            Until(() => !visit, 60);
        }

        [Fact]
        public void PublicCallsStartOneVisitOnEarthAndOneRoverOffEarth()
        {
            Start();
            var e = Earth;
            var m = Land(SiteId.Moon);
            var visit = Visits.StartNow(e);
            Assert.NotNull(visit);
            // A second call returns the same visit instead of starting another; calls on a site
            // where none can start return null.
            Assert.Same(visit, Visits.StartNow(e));
            Assert.Null(Visits.StartNow(m));

            var rover = Rovers.SpawnNow(m);
            Assert.NotNull(rover);
            Assert.Same(rover, Rovers.SpawnNow(m));
            Assert.Null(Rovers.SpawnNow(e));
            Run(1);
            Assert.Equal(m, rover.site);
        }

        [Fact]
        public void SiteEventsSendVisitsRoversAndDustDevilsOnTheirOwn()
        {
            Start();
            Land(SiteId.Moon);
            Land(SiteId.Mars);
            Run(0.5f);
            // The first visit is minutes away: the site timers are brought forward to a second.
            var timers = (IDictionary)typeof(SiteEvents).GetField("timers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (var t in timers.Values)
                foreach (var name in new[] { "visit", "rover" }) t.GetType().GetField(name).SetValue(t, 1f);
            Run(2);
            Assert.Single(UnityEngine.Object.FindObjectsByType<ElonVisit>());
            var rovers = UnityEngine.Object.FindObjectsByType<Rover>();
            Assert.Contains(rovers, r => r.site.id == SiteId.Moon);
            Assert.Contains(rovers, r => r.site.id == SiteId.Mars);
            // Exactly one rover on each off-Earth site, and no more.
            Assert.Equal(2, rovers.Length);

            // 8 more seconds let dust devils appear, and every one of them must be on Mars.
            Run(8);
            var devils = UnityEngine.Object.FindObjectsByType<DustDevil>();
            Assert.NotEmpty(devils);
            Assert.All(devils, d => Assert.Equal(SiteId.Mars, d.site.id));
        }

        // ---------------- A24 shadow clean-up ----------------

        [Fact]
        public void TheShadowSweepSilencesCastersWithAbsurdBounds()
        {
            Start();
            var huge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            huge.transform.localScale = Vector3.one * 1000f;
            var fine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Raw frames, independent of timeScale, leave time for the shadow sweep to run at
            // least once.
            UnityEngine.Headless.Player.RunFrames(130);
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, huge.GetComponent<MeshRenderer>().shadowCastingMode);
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, fine.GetComponent<MeshRenderer>().shadowCastingMode);
            // Destroyed so the cubes do not remain in the scene after this test.
            UnityEngine.Object.Destroy(huge);
            UnityEngine.Object.Destroy(fine);
        }
    }
}
