/*
 * Builds, in its static constructor, one table of building definitions for the Earth, Moon and
 * Mars sites, plus fixed starship costs, fuel amounts and pad fees. Each definition is made by D,
 * which stores it both by id in All and in its site's list in BySite. The constructor then fills
 * in the optional fields on the returned object, using R to build resource maps from alternating
 * resource/amount pairs. Both dictionaries are created by field initializers, which run before the
 * static constructor body, so D can always write into them. HQ reads All, and calling it runs the
 * static constructor first if it has not run yet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    // ================================================================
    //  PURE DATA. This is the file you edit to change the game.
    //
    //  A BuildingDef is a static record (what it is, what it costs).
    //  All logic lives elsewhere, reading these.
    // ================================================================

    public static class Defs
    {
        /// <summary>
        /// Keyed by the id string. D writes with the indexer, so a repeated id would replace the
        /// earlier entry here while BySite kept both.
        /// </summary>
        public static readonly Dictionary<string, BuildingDef> All = new();
        /// <summary>
        /// Each site's list holds its definitions in the order they are declared in the static
        /// constructor, Earth first, then Moon, then Mars.
        /// </summary>
        public static readonly Dictionary<SiteId, List<BuildingDef>> BySite = new();

        // ---- Starship costs and fuel. -----
        public const float EarthShipSteel = 220, EarthShipCredits = 600, EarthShipBuild = 40;
        /// <summary>
        /// Moon-built ships cost less steel and credits than Earth ones (180 vs 220 steel, 450 vs
        /// 600 credits) but take 45 rather than 40 to build.
        /// </summary>
        public const float MoonShipSteel = 180, MoonShipCredits = 450, MoonShipBuild = 45;
        public const float FuelEarthMoon = 700;
        public const float FuelMoonMars = 900;
        public const float FuelEarthMarsRefuel = 700;
        public const float FuelMoonEarth = 250;
        public const float FuelMarsReturn = 450;
        public const float CargoCapacity = 400;   // any resource, mixed
        public const int CrewSeats = 6;           // most crew a ship carries

        /// <summary>
        /// Only Earth is special-cased: any other site, Moon or Mars, pays 4 credits.
        /// </summary>
        public static float PadCredits(SiteId s) { return s == SiteId.Earth ? 8 : 4; } // pad fee
        /// <summary>
        /// The mirror of PadCredits: Earth pads take no steel, every other site takes 1.
        /// </summary>
        public static float PadSteel(SiteId s) { return s == SiteId.Earth ? 0 : 1; }
        /// <summary>
        /// Arguments are positional: cr is credits, stl is steel, w and h form the footprint in
        /// size, then work and height. For example, solar gives 150 credits, 0 steel, a 3x3
        /// footprint, work 8 and height 2. The def is returned so the caller can set the optional
        /// fields afterwards.
        /// </summary>
        static BuildingDef D(string id, SiteId site, Style st, string name, string desc,
                              float cr, float stl, int w, int h, float work, float height)
        {
            var d = new BuildingDef
            {
                id = id, site = site, style = st, name = name, desc = desc, credits = cr,
                steel = stl, size = new Vector2Int(w, h), work = work, height = height
            };
            All[id] = d;
            // A site's list is created on its first definition, so a site with no buildings never
            // gets a key.
            if (!BySite.ContainsKey(site)) BySite[site] = new List<BuildingDef>();
            BySite[site].Add(d);
            return d;
        }
        /// <summary>
        /// Reads arguments in pairs, resource then amount. R(Res.Ore, 45) gives {Ore: 45}, and
        /// Convert.ToSingle lets int literals serve as amounts. No arguments give an empty map. An
        /// odd count throws IndexOutOfRangeException at kv[i + 1]. A key that is not a boxed Res
        /// throws InvalidCastException, and a repeated resource keeps the last amount.
        /// </summary>
        static Dictionary<Res, float> R(params object[] kv)
        {
            var d = new Dictionary<Res, float>();
            for (int i = 0; i < kv.Length; i += 2) d[(Res)kv[i]] = Convert.ToSingle(kv[i + 1]);
            return d;
        }
        /// <summary>
        /// Runs once, before the first access to any static member. Every building's data is set
        /// here, and nothing outside reads a half-built table.
        /// </summary>
        static Defs()
        {
            // ---------------- EARTH: Boca Chica (Brownsville, TX) ----------------
            var E = SiteId.Earth;
            // The HQ costs nothing, is hidden, unique and starts with 2 bots. Positive power in
            // this data marks a supplier like this one, while consumers such as the quarry carry
            // negative power.
            var hq = D("earth_hq", E, Style.HQ, "Starbase Control", "Mission HQ. Funding flows in from contracts and investors.",
                       0, 0, 4, 4, 1, 7); hq.hq = true; hq.hidden = true; hq.unique = true; hq.bots = 2;
            hq.power = 10;
            hq.hp = 300;
            hq.output = R(Res.Credits, 150);
            // Sets Earth's base storage caps for ore, steel and propellant. The tank farm and
            // warehouse add to these with their own storage maps.
            hq.storage = R(Res.Ore, 400, Res.Steel, 400, Res.Propellant, 900);

            // Only the solar buildings (solar, moon_solar, mars_solar) set the solar flag. Gas and
            // reactors supply power without it.
            var sol = D("solar", E, Style.Solar, "Solar Farm", "Clean daytime power. Useless at night, so pair with Megapacks.", 150, 0, 3, 3, 8, 2);
            sol.power = 16; sol.solar = true;
            var gas = D("gas", E, Style.Gas, "Gas Turbine", "Reliable round-the-clock power, but burns money on fuel.", 320, 0, 3, 3, 12, 7);
            // The turbine is the one Earth power source with an input: 30 credits for 26 power.
            gas.power = 26; gas.input = R(Res.Credits, 30);
            var mp = D("megapack", E, Style.Battery, "Megapack", "Stores surplus power for the night.", 240, 0, 2, 2, 8, 3);
            mp.battery = 300;

            var quarry = D("quarry", E, Style.Quarry, "Ore Quarry", "Digs iron ore out of the Texas coast.", 220, 0, 3, 3, 10, 5);
            quarry.power = -6; quarry.output = R(Res.Ore, 45);
            var mill = D("mill", E, Style.Mill, "Steel Mill", "Turns ore into 30X stainless steel.", 380, 0, 3, 4, 14, 8);
            // The mill takes exactly the quarry's 45 ore and returns 30 steel. requires names the
            // quarry's id, so the prerequisite chain runs quarry, mill, highbay, tower.
            mill.power = -12; mill.input = R(Res.Ore, 45); mill.output = R(Res.Steel, 30); mill.requires = "quarry";
            var metha = D("methalox", E, Style.Plant, "Methalox Plant", "Produces liquid methane and oxygen propellant.", 420, 40, 3, 3, 14, 8);
            // Has no input map, only power draw and its propellant output.
            metha.power = -14; metha.output = R(Res.Propellant, 70); metha.requires = "mill";
            var tank = D("tankfarm", E, Style.Tank, "Tank Farm", "Cryogenic storage for propellant.", 250, 30, 3, 3, 10, 7);
            tank.storage = R(Res.Propellant, 1500);
            var wh = D("warehouse", E, Style.Warehouse, "Warehouse", "More room for ore and steel.", 200, 0, 3, 3, 9, 5);
            wh.storage = R(Res.Ore, 600, Res.Steel, 600);
            var star = D("starlink", E, Style.Antenna, "Starlink Gateway", "Satellite internet revenue funds the dream.", 500, 0, 2, 2, 12, 8);
            star.power = -5; star.output = R(Res.Credits, 180);

            // Where the bots come from, and how stock gets around the lot.
            var bot = D("botbay", E, Style.BotBay, "Optimus Factory", "Assembles 2 more Tesla Bots for building and repairs.",
                        400, 40, 3, 3, 14, 6);
            // The HQ's bots = 2 and this bay's 2 use the same field.
            bot.bots = 2; bot.power = -4;
            var garage = D("garage", E, Style.Garage, "Cybertruck Depot", "A Cybertruck hauls cargo, boosting nearby production by 25%.",
                           300, 0, 3, 3, 10, 5); garage.trucks = 1;

            var bay = D("highbay", E, Style.HighBay, "Starship High Bay", "Assembles Starships. Required to build rockets.", 700, 120, 4, 5, 22, 18);
            // Unique, and both provisions and tower name highbay in requires.
            bay.power = -10; bay.highBay = true; bay.unique = true; bay.requires = "mill";
            var prov = D("provisions", E, Style.Warehouse, "Provisions Center", "Buys food, water and oxygen for off-world supply runs.",
                         350, 20, 3, 3, 10, 5);
            // Converts 40 credits into three supply resources. Its own storage map holds 400 of
            // each.
            prov.input = R(Res.Credits, 40); prov.output = R(Res.Food, 30, Res.Water, 30, Res.Oxygen, 20);
            prov.storage = R(Res.Food, 400, Res.Water, 400, Res.Oxygen, 400); prov.requires = "highbay";
            var tower = D("tower", E, Style.Tower, "Orbital Launch Tower", "Mechazilla. Stacks, fuels and launches Starship.", 900, 200, 4, 4, 28, 40);
            // Sets hp to 200, below the Earth HQ's 300. The only other buildings here with an hp
            // value are the Moon HQ and the Mars HQ.
            tower.power = -5; tower.tower = true; tower.unique = true; tower.requires = "highbay"; tower.hp = 200;

            // ---------------- MOON: Mare Tranquillitatis ----------------
            var M = SiteId.Moon;
            // The first Starship, now simply a sealed outpost.
            var mhq = D("moon_hq", M, Style.Lander, "Artemis Lander Base", "Your first Starship, now a lunar outpost.",
                        0, 0, 4, 4, 1, 12); mhq.hq = true; mhq.hidden = true; mhq.unique = true; mhq.bots = 2;
            // Unlike the Earth HQ, the lunar base has housing (2) and no credits output.
            mhq.power = 8; mhq.housing = 2; mhq.hp = 250;
            // The Moon HQ's storage covers seven resources, against three for the Earth HQ.
            mhq.storage = R(Res.Ore, 300, Res.Steel, 400, Res.Propellant, 400, Res.Ice, 300,
                            Res.Oxygen, 300, Res.Water, 200, Res.Food, 200);
            var msol = D("moon_solar", M, Style.SolarTower, "Vertical Solar Tower", "Tracks the low polar sun. No output during lunar night.", 200, 25, 2, 2, 10, 9);
            msol.power = 20; msol.solar = true;
            var mbat = D("moon_battery", M, Style.Battery, "Lunar Battery", "Bank power for the long lunar night.", 220, 30, 2, 2, 9, 3);
            mbat.battery = 450;
            var mrea = D("moon_reactor", M, Style.Reactor, "Kilopower Reactor", "Fission power that does not care about the dark.", 650, 110, 2, 2, 20, 6);
            // Gives 18 power with no solar flag, against 20 for the flagged solar tower.
            mrea.power = 18;

            var drill = D("ice_mine", M, Style.Drill, "Ice Mine", "Harvests water ice from permanently shadowed craters.", 260, 35, 3, 3, 12, 7);
            // Ice demand here exceeds supply per mine: electrolysis takes 30 and the melter 18, so
            // 48 against this mine's 36.
            drill.power = -8; drill.output = R(Res.Ice, 36);
            var exc = D("excavator", M, Style.Quarry, "Regolith Excavator", "Scoops regolith for metal extraction.", 200, 20, 3, 3, 10, 4);
            exc.power = -6; exc.output = R(Res.Ore, 24);
            var smelt = D("smelter", M, Style.Mill, "Regolith Smelter", "Extracts metal from regolith. Local steel!", 320, 40, 3, 3, 14, 7);
            // Excavator output (24) matches smelter input (24), giving 16 steel from one
            // excavator.
            smelt.power = -12; smelt.input = R(Res.Ore, 24); smelt.output = R(Res.Steel, 16); smelt.requires = "excavator";
            var electro = D("electrolysis", M, Style.Electro, "Electrolysis Plant", "Splits ice into oxygen and rocket propellant.", 360, 50, 3, 3, 14, 7);
            // A single building with two outputs: 30 ice becomes 14 oxygen and 60 propellant.
            electro.power = -14; electro.input = R(Res.Ice, 30); electro.output = R(Res.Oxygen, 14, Res.Propellant, 60); electro.requires = "ice_mine";
            var heatL = D("moon_heater", M, Style.Heater, "Thermal Heater", "Keeps nearby structures from freezing at -170C.",
                          150, 20, 2, 2, 8, 4);
            // heatRadius is set only on the two heater definitions, both with 16.
            heatL.power = -6; heatL.heatRadius = 16;
            var deflL = D("moon_defense", M, Style.Defense, "Meteor Defense Battery", "Radar-guided interceptor missiles shoot down incoming meteors before they hit your base.", 380, 60, 2, 2, 14, 5);
            // defenseRange is set only here.
            deflL.power = -6; deflL.defenseRange = 45;
            var hab = D("moon_hab", M, Style.Habitat, "Lunar Habitat", "Pressurised home for 4 crew.", 320, 50, 3, 3, 14, 6);
            hab.power = -4; hab.housing = 4;
            var mwater = D("moon_melter", M, Style.Electro, "Ice Melter", "Melts and filters ice into drinking water for the crew.", 200, 25, 3, 3, 10, 5);
            mwater.power = -6; mwater.input = R(Res.Ice, 18); mwater.output = R(Res.Water, 18); mwater.requires = "ice_mine";
            var mfarm = D("moon_greenhouse", M, Style.Greenhouse, "Lunar Greenhouse", "LED-lit hydroponics. Grows food under the black sky.", 300, 40, 3, 3, 14, 6);
            // requires chains greenhouse to melter to ice_mine.
            mfarm.power = -10; mfarm.input = R(Res.Water, 10); mfarm.output = R(Res.Food, 20); mfarm.requires = "moon_melter";
            var depot = D("depot", M, Style.Depot, "Propellant Depot", "The refuelling station for the road to Mars.", 420, 80, 3, 3, 16, 8);
            // Has the largest propellant store of any definition (2500) and the only depot flag.
            depot.storage = R(Res.Propellant, 2500); depot.depot = true;
            var moonbot = D("moon_botbay", M, Style.BotBay, "Bot Workshop", "Builds 2 more Tesla Bots.", 360, 60, 3, 3, 14, 6);
            moonbot.bots = 2; moonbot.power = -4;
            var shipyard = D("shipyard", M, Style.Shipyard, "Lunar Shipyard", "Low gravity makes Mars ships cheaper to assemble.",
                             800, 180, 4, 5, 24, 16);
            // A second prerequisite chain: depot, then shipyard, then moon_pad.
            shipyard.power = -10; shipyard.shipyard = true; shipyard.unique = true; shipyard.requires = "depot";
            var pad = D("moon_pad", M, Style.Pad, "Lunar Launch Pad", "Launches Mars-bound Starships.", 500, 110, 4, 4, 18, 2);
            // No power field is set here, unlike the shipyard before it.
            pad.launchPad = true; pad.unique = true; pad.requires = "shipyard";

            // ---------------- MARS: Jezero Crater ----------------
            var X = SiteId.Mars;
            var xhq = D("mars_hq", X, Style.Lander, "Colony Lander", "Home of the first Martians.",
                        0, 0, 4, 4, 1, 12); xhq.hq = true; xhq.hidden = true; xhq.unique = true; xhq.bots = 2;
            // The Mars HQ has twice the Moon HQ's housing (4 vs 2).
            xhq.power = 8; xhq.housing = 4; xhq.hp = 250;
            xhq.storage = R(Res.Ore, 300, Res.Steel, 400, Res.Propellant, 600, Res.Ice, 300,
                            Res.Oxygen, 400, Res.Water, 300, Res.Food, 400);
            var xsol = D("mars_solar", X, Style.Solar, "Solar Array", "Weak sunlight, and dust storms smother it.", 180, 20, 3, 3, 9, 2);
            xsol.power = 18; xsol.solar = true;
            var xbat = D("mars_battery", X, Style.Battery, "Battery Bank", "Stores power for frozen nights.", 220, 30, 2, 2, 9, 3);
            xbat.battery = 450;
            var xrea = D("mars_reactor", X, Style.Reactor, "Kilopower Reactor", "Storm-proof fission power.", 600, 100, 2, 2, 20, 6);
            xrea.power = 22;
            var xdrill = D("ice_drill", X, Style.Drill, "Ice Drill", "Drills subsurface water ice.", 220, 30, 3, 3, 12, 7);
            // Ice demand again exceeds one drill's 24: reclaimer 20 plus Sabatier 12 is 32.
            xdrill.power = -8; xdrill.output = R(Res.Ice, 24);
            var xwat = D("reclaimer", X, Style.Electro, "Water Reclaimer", "Melts and filters ice into drinkable water.", 200, 20, 3, 3, 10, 6);
            xwat.power = -6; xwat.input = R(Res.Ice, 20); xwat.output = R(Res.Water, 20); xwat.requires = "ice_drill";
            var moxie = D("moxie", X, Style.Moxie, "MOXIE O2 Plant", "Cracks CO2 from the atmosphere into breathable oxygen.", 260, 30, 3, 3, 12, 6);
            moxie.power = -10; moxie.output = R(Res.Oxygen, 26);
            var farm = D("greenhouse", X, Style.Greenhouse, "Greenhouse", "Hydroponic farm: water in, food out.", 300, 40, 3, 3, 14, 6);
            // Needs the reclaimer, which needs ice_drill. The greenhouse makes 24 food from 10
            // water, against the lunar greenhouse's 20.
            farm.power = -8; farm.input = R(Res.Water, 10); farm.output = R(Res.Food, 24); farm.requires = "reclaimer";
            var mine = D("iron_mine", X, Style.Quarry, "Iron Mine", "Mars is literally rusty. Dig it up.", 200, 10, 3, 3, 10, 4);
            mine.power = -6; mine.output = R(Res.Ore, 24);
            var foundry = D("foundry", X, Style.Mill, "Foundry", "Martian steel for a Martian future.", 300, 30, 3, 3, 14, 7);
            // Iron mine output (24) matches foundry input, but the foundry yields only 12 steel,
            // half that amount.
            foundry.power = -12; foundry.input = R(Res.Ore, 24); foundry.output = R(Res.Steel, 12); foundry.requires = "iron_mine";
            var dome = D("hab_dome", X, Style.Habitat, "Hab Dome", "Housing for 6 colonists.", 340, 60, 3, 3, 16, 7);
            dome.power = -4; dome.housing = 6;
            var heatX = D("mars_heater", X, Style.Heater, "Thermal Heater", "Protects nearby structures from -90C nights.",
                          150, 20, 2, 2, 8, 4);
            heatX.power = -6; heatX.heatRadius = 16;
            var rdome = D("rec_dome", X, Style.Rec, "Recreation Dome", "Parks, gym and a cinema. Keeps spirits high.", 400, 50, 3, 3, 16, 7);
            // morale is set only on this building.
            rdome.power = -5; rdome.morale = 15;
            var mars_botbay = D("mars_botbay", X, Style.BotBay, "Bot Workshop", "Builds 2 more Tesla Bots.", 360, 60, 3, 3, 14, 6);
            mars_botbay.bots = 2; mars_botbay.power = -4;
            var mgarage = D("mars_garage", X, Style.Garage, "Rover Garage", "A Cybertruck rover boosts nearby production 25%.", 300, 30, 3, 3, 10, 5);
            // Like the Earth garage, it sets trucks = 1, but with no power draw.
            mgarage.trucks = 1;
            var sabat = D("sabatier", X, Style.Plant, "Sabatier Plant", "Ice + CO2 into methane propellant.", 380, 50, 3, 3, 14, 8);
            // Turns 12 ice into 24 propellant and shares the ice_drill prerequisite with the
            // reclaimer.
            sabat.power = -14; sabat.input = R(Res.Ice, 12); sabat.output = R(Res.Propellant, 24); sabat.requires = "ice_drill";
        }

        /// <summary>
        /// Moon maps to moon_hq and Earth to earth_hq, and any other SiteId value falls through to
        /// mars_hq.
        /// </summary>
        public static BuildingDef HQ(SiteId s)
        { return All[s == SiteId.Moon ? "moon_hq" : s == SiteId.Earth ? "earth_hq" : "mars_hq"]; }
    }
}
