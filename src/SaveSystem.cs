/*
 * Persists the game as JSON in a single PlayerPrefs entry and rebuilds it from there. Save copies
 * GameManager counters, objectives, each site's stock, pads, buildings and colonist names, plus
 * active flights, into the serializable Save* classes. Load reads them back in the same site order
 * and recreates buildings, parked ships and colonists through the site and colony methods. Delete
 * removes the entry, after which HasSave is false.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WelraTo
{
    /// <summary>
    /// pos is a world position, and Load passes it through the site's Ground before recreating the
    /// building.
    /// </summary>
    [System.Serializable]
    public class SaveBuilding
    {
        public string id; public Vector3 pos; public float yaw; public float hp; public float progress; public bool built; public bool enabled; public int uid;
    }
    [System.Serializable]
    public class SaveSite
    {
        /// <summary>
        /// parked keeps only a ship count and colonists keeps only names, so Load recreates ships
        /// at free landing spots and colonists at new positions.
        /// </summary>
        public bool unlocked; public float[] stock; public float clock; public float battery; public float shipBuild; public float morale; public int shipsReady;
        public List<int> pads = new List<int>(); public List<SaveBuilding> buildings = new List<SaveBuilding>(); public List<string> colonists = new List<string>(); public int parked;
    }
    [System.Serializable]
    public class SaveData
    {
        public int version = 1;
        public float credits; public float playTime; public int view; public int stage;
        public List<SaveSite> sites = new List<SaveSite>(); public List<Flight> flights = new List<Flight>();
        public int launches, failures, landings, births, deaths; public int[] objIndex;
        public bool lunarNight, marsStorm, victory;
    }

    public static class SaveSystem
    {
        const string Key = "welrato_save_v1";
        public static bool HasSave => PlayerPrefs.HasKey(Key);

        public static void Save(GameManager g)
        {
            // Returns without writing during a launch, a cinematic or a pending landing, so a
            // mid-flight transition is never captured and the previous save stays.
            if (!g.Playing || g.objectives == null || g.flights.launching || g.inCinematic || g.flights.pendingLandings > 0) return;
            var d = new SaveData { credits = g.credits, playTime = g.playTime, view = (int)g.View, stage = g.objectives.stage,
                objIndex = (int[])g.objectives.index.Clone(), lunarNight = g.objectives.lunarNightSurvived, marsStorm = g.objectives.marsStormSurvived, victory = g.objectives.victory,
                launches = g.flights.launches, failures = g.flights.failures, landings = g.flights.landings, births = g.colony.births, deaths = g.colony.deaths };
            foreach (var s in g.sites)
            {
                var ss = new SaveSite { unlocked = s.unlocked, stock = (float[])s.stock.Clone(), clock = s.clock, battery = s.battery, shipBuild = s.shipBuild, shipsReady = s.shipsReady, parked = s.parkedShips.Count, morale = s.morale };
                // The pad grid is packed as x * Grid.N + z, so (3, 5) becomes 197; Load decodes
                // with / Grid.N and % Grid.N.
                for (int x = 0; x < Grid.N; x++) for (int z = 0; z < Grid.N; z++) if (s.pads[x, z]) ss.pads.Add(x * Grid.N + z);
                // Stores each building's def id; on load, ids missing from Defs.All are skipped.
                foreach (var b in s.buildings) ss.buildings.Add(new SaveBuilding { id = b.def.id, pos = b.transform.position, yaw = b.yaw, hp = b.hp, progress = b.progress, built = b.Built, enabled = b.enabledByPlayer, uid = b.uid });
                foreach (var c in s.colonists) ss.colonists.Add(c.fullName);
                d.sites.Add(ss);
            }
            d.flights.AddRange(g.flights.active);
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(d));
            // Writes the prefs to disk now rather than at application quit.
            PlayerPrefs.Save();
        }

        public static bool Load(GameManager g)
        {
            if (!HasSave) return false;
            SaveData d;
            // Malformed JSON returns false, and every check comes before the first write to g, so
            // a rejected save leaves the game untouched.
            try { d = JsonUtility.FromJson<SaveData>(PlayerPrefs.GetString(Key)); } catch { return false; }
            // Exactly three sites are required because the loop below pairs g.sites and d.sites by
            // index 0 to 2.
            if (d == null || d.sites == null || d.sites.Count != 3) return false;
            g.credits = d.credits; g.playTime = d.playTime; g.View = (SiteId)d.view;
            g.objectives.stage = d.stage;
            // Copies at most three objective indices, and a shorter array leaves the rest
            // unchanged.
            if (d.objIndex != null) for (int i = 0; i < 3 && i < d.objIndex.Length; i++) g.objectives.index[i] = d.objIndex[i];
            g.objectives.lunarNightSurvived = d.lunarNight; g.objectives.marsStormSurvived = d.marsStorm; g.objectives.victory = d.victory;
            g.flights.launches = d.launches; g.flights.failures = d.failures; g.flights.landings = d.landings; g.colony.births = d.births; g.colony.deaths = d.deaths;

            for (int i = 0; i < 3; i++)
            {
                var s = g.sites[i]; var ss = d.sites[i];
                s.unlocked = ss.unlocked; s.clock = ss.clock; s.shipsReady = ss.shipsReady; s.shipBuild = ss.shipBuild; s.morale = ss.morale;
                foreach (int p in ss.pads) s.SetPad(p / Grid.N, p % Grid.N, true);
                foreach (var b in ss.buildings)
                {
                    if (!Defs.All.TryGetValue(b.id, out var def)) continue;
                    var nb = Building.Create(def, s, s.Ground(b.pos), b.yaw, b.built, b.uid);
                    // Unfinished buildings are created unbuilt, then given their saved progress as
                    // work.
                    if (!b.built) nb.AddWork(b.progress);
                    nb.hp = b.hp; nb.enabledByPlayer = b.enabled;
                }
                // Capacities are recalculated from the rebuilt buildings before stock and battery
                // are written back.
                s.RecalcCaps();
                // Copies at most RH.ResCount entries; any slots beyond a shorter array keep their
                // current values.
                for (int r = 0; r < RH.ResCount && r < ss.stock.Length; r++) s.stock[r] = ss.stock[r];
                s.battery = ss.battery;
                // One ship per saved count is parked without a ship object at the next free
                // landing spot.
                for (int k = 0; k < ss.parked; k++) s.ParkShip(null, s.FreeLandingSpot());
                var hq = s.HQ;
                // Each colonist spawns at a random point within 6 units horizontally of the HQ, or
                // of the site origin when there is none.
                foreach (var name in ss.colonists) g.colony.Spawn(s, (hq != null ? hq.transform.position : s.Origin) + Random.insideUnitSphere.Flat() * 6f, name);
            }
            if (d.flights != null) g.flights.active.AddRange(d.flights);
            // Runs after the saved flights are added, so it sees them.
            g.flights.SyncNextId();
            // Switches the view to Earth if the saved view points at a locked site.
            if (!g.sites[(int)g.View].unlocked) g.View = SiteId.Earth;
            return true;
        }

        public static void Delete() => PlayerPrefs.DeleteKey(Key);
    }
}
