/*
 * Holds an ordered list of goals for each of Earth, Moon and Mars, where each goal carries a
 * completion test, an optional progress fraction and a reward. The Build, Pads and Stock helpers
 * return goals whose delegates look up the site again on every call, so they always judge the live
 * site state. Tick checks only the current goal of each unlocked site and, when it is met, moves
 * that site's position in the list forward by one and reports the finished goal to GameManager.
 * Current and StageComplete read the same per-site index, so a site's stage ends once its index
 * reaches the length of its list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Staged goals per site, plus rewards.
    /// </summary>
    public class Objectives
    {
        /// <summary>
        /// Nothing in this class sets these flags. The survival goals only read them, through the
        /// closures built in the constructor.
        /// </summary>
        public bool lunarNightSurvived, marsStormSurvived;
        public bool victory;
        public int stage;

        GameManager G => GameManager.I;
        /// <summary>
        /// Resolves the site on every call rather than caching it, so a delegate that runs later
        /// sees the site as it is at that moment.
        /// </summary>
        Site S(SiteId s) => G.Site(s);

        // Named count checks (avoid lambda-capture-of-loop-variable closures).
        Objective Build(SiteId s, string id, string hint, float reward)
        {
            var def = Defs.All[id];
            return new Objective
            {
                title = "Build a " + def.name, hint = hint,
                done = () => S(s).CountBuilt(id) > 0, reward = reward, buildId = id,
            };
        }
        /// <summary>
        /// The progress value is not clamped. For example, 30 pads against a target of 24 gives 30
        /// / 24 = 1.25.
        /// </summary>
        Objective Pads(SiteId s, int n, float reward) => new Objective
        {
            title = "Lay " + n + " foundation pads", hint = "Open Build > Foundation and drag across the grid. Buildings on pads never decay.",
            done = () => PadCount(s) >= n, progress = () => PadCount(s) / (float)n, reward = reward, buildId = "pads",
        };
        /// <summary>
        /// Both done and progress call this, so each check of the goal costs one full pass over the
        /// grid.
        /// </summary>
        int PadCount(SiteId s)
        {
            int c = 0; var si = S(s);
            // This scans the whole Grid.N by Grid.N pads array.
            for (int y = 0; y < Grid.N; y++) for (int x = 0; x < Grid.N; x++) if (si.pads[x, y]) c++;
            return c;
        }
        /// <summary>
        /// Completion allows half a unit of slack. With n = 120, a stock of 119.6 passes because
        /// 119.6 &gt;= 119.5. Progress divides by the unreduced n, so at that moment it reads just
        /// under 1.
        /// </summary>
        Objective Stock(SiteId s, Res r, float n, string hint, float reward) => new Objective
        {
            title = "Stockpile " + n + " " + RH.ResName(r), hint = hint,
            done = () => S(s).Get(r) >= n - .5f, progress = () => S(s).Get(r) / n, reward = reward,
        };

        /// <summary>
        /// Keys are filled only in the constructor. Each list's order is the order in which its
        /// goals are played.
        /// </summary>
        public readonly Dictionary<SiteId, List<Objective>> stages = new Dictionary<SiteId, List<Objective>>();
        /// <summary>
        /// Holds one position per site, read as index[(int)s]. Each SiteId used here must therefore
        /// cast to 0, 1 or 2.
        /// </summary>
        public readonly int[] index = new int[3];

        /// <summary>
        /// Some goals depend on another site. Earth's last goal completes when the Moon unlocks,
        /// the Moon's last goal completes when Mars unlocks, and the Earth starship goal also
        /// accepts any launch already made.
        /// </summary>
        public Objectives()
        {
            // ---------------- EARTH ----------------
            stages[SiteId.Earth] = new List<Objective>
            {
                Pads(SiteId.Earth, 24, 300),
                Build(SiteId.Earth, "solar", "Power first. Solar is cheap but dies at night.", 200),
                Build(SiteId.Earth, "quarry", "Ore is the raw material for steel.", 200),
                Build(SiteId.Earth, "mill", "Steel builds Starships and everything off-world.", 250),
                Stock(SiteId.Earth, Res.Steel, 120, "Steel mills need steady ore and power.", 300),
                Build(SiteId.Earth, "methalox", "Rockets run on methane and liquid oxygen.", 300),
                Build(SiteId.Earth, "highbay", "The High Bay assembles Starships.", 400),
                Build(SiteId.Earth, "tower", "Mechazilla stacks and launches the rocket.", 500),
                new Objective {
                    title = "Assemble a Starship", hint = "Select the High Bay and press BUILD STARSHIP.",
                    done = () => S(SiteId.Earth).shipsReady > 0 || G.flights.launches > 0, progress = () => S(SiteId.Earth).ShipBuildProgress,
                    reward = 300, buildId = "highbay", },
                Stock(SiteId.Earth, Res.Propellant, Defs.FuelEarthMoon, "A trip to the Moon burns " + Defs.FuelEarthMoon + " propellant. Tank Farms raise storage.", 300),
                new Objective {
                    title = "Launch to the Moon", hint = "Open MISSIONS (M) and launch. Watch the weather: storms mean disaster.",
                    done = () => S(SiteId.Moon).unlocked, reward = 1000,
                },
            };

            // ---------------- MOON ----------------
            stages[SiteId.Moon] = new List<Objective>
            {
                Pads(SiteId.Moon, 16, 300),
                Build(SiteId.Moon, "moon_solar", "The lunar south pole gets long, low sunlight.", 200),
                Build(SiteId.Moon, "ice_mine", "Water ice is lunar gold: air, water and fuel.", 250),
                Build(SiteId.Moon, "moon_heater", "Lunar night hits -170C. Unheated buildings freeze.", 250),
                new Objective {
                    title = "Survive a lunar night", hint = "Heaters, batteries or a reactor keep the base alive in the dark.",
                    done = () => lunarNightSurvived, reward = 400,
                },
                Build(SiteId.Moon, "electrolysis", "Split ice into oxygen and propellant.", 300),
                Build(SiteId.Moon, "depot", "The refuelling station for Mars.", 400),
                Build(SiteId.Moon, "smelter", "Make steel locally from regolith.", 300),
                Build(SiteId.Moon, "shipyard", "Low gravity, cheap Mars ships.", 500),
                Build(SiteId.Moon, "moon_pad", "Launch infrastructure for Mars.", 400),
                new Objective {
                    title = "Assemble a Mars Starship", hint = "Select the Lunar Shipyard and press BUILD STARSHIP.",
                    done = () => S(SiteId.Moon).shipsReady > 0 || S(SiteId.Mars).unlocked,
                    progress = () => S(SiteId.Moon).ShipBuildProgress,
                    reward = 400, buildId = "shipyard",
                },
                Stock(SiteId.Moon, Res.Propellant, Defs.FuelMoonMars, "Mars is far. Fill the depot.", 400),
                new Objective {
                    title = "Launch the colony ship to Mars", hint = "Open MISSIONS from the Moon. The Mars Colony Kit and 4 colonists ride along.",
                    done = () => S(SiteId.Mars).unlocked, reward = 1500,
                },
            };

            // ---------------- MARS ----------------
            stages[SiteId.Mars] = new List<Objective>
            {
                Pads(SiteId.Mars, 20, 300),
                Build(SiteId.Mars, "mars_solar", "Dust storms will smother it, so plan for backup.", 200),
                Build(SiteId.Mars, "moxie", "Colonists breathe 3 O2 per minute each.", 300),
                Build(SiteId.Mars, "ice_drill", "Subsurface ice feeds everything.", 250),
                Build(SiteId.Mars, "reclaimer", "Turn ice into drinking water.", 250),
                Build(SiteId.Mars, "greenhouse", "Grow food before the supplies run out.", 300),
                Build(SiteId.Mars, "mars_heater", "Martian nights freeze unheated equipment.", 250),
                Build(SiteId.Mars, "hab_dome", "More homes mean more Martians.", 300),
                new Objective {
                    title = "Survive a Martian dust storm", hint = "Solar drops 80% in a storm. Batteries and reactors help.",
                    done = () => marsStormSurvived, reward = 500,
                },
                new Objective {
                    title = "Grow the colony to 10", hint = "Happy colonists have babies. Crew flights from Earth (via the Moon) bring 6 more.",
                    done = () => S(SiteId.Mars).colonists.Count >= 10, progress = () => S(SiteId.Mars).colonists.Count / 10f, reward = 800,
                },
                Build(SiteId.Mars, "mars_reactor", "Storm-proof power for a growing city.", 400),
                Build(SiteId.Mars, "rec_dome", "Morale makes or breaks a colony.", 400),
                new Objective {
                    title = "Reach 20 colonists: a self-sustaining city", hint = "Keep oxygen, food and water flowing. This is the dream.",
                    done = () => S(SiteId.Mars).colonists.Count >= 20,
                    progress = () => S(SiteId.Mars).colonists.Count / 20f, reward = 5000,
                },
            };
        }

        /// <summary>
        /// Returns null once a site has passed its last goal, so callers must handle null.
        /// </summary>
        public Objective Current(SiteId s)
        {
            var list = stages[s];
            int i = index[(int)s];
            return i < list.Count ? list[i] : null;
        }
        /// <summary>
        /// Becomes true at the same point where Current starts returning null.
        /// </summary>
        public bool StageComplete(SiteId s) => index[(int)s] >= stages[s].Count;

        /// <summary>
        /// Moves each site forward by at most one goal per call. If several later goals are already
        /// met, they complete on successive ticks, one per tick.
        /// </summary>
        public void Tick()
        {
            foreach (var s in new[] { SiteId.Earth, SiteId.Moon, SiteId.Mars })
            {
                // A locked site's index stays frozen, even if its goals would already test as
                // done.
                if (!S(s).unlocked) continue;
                var o = Current(s);
                if (o != null && o.done())
                {
                    // The index is advanced before the callback runs. Any call to Current from
                    // inside OnObjectiveComplete therefore already returns the next goal.
                    index[(int)s]++;
                    G.OnObjectiveComplete(s, o);
                }
            }
        }
    }
}
