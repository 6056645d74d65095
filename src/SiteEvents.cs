using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Per-site event timers:
    ///   - Earth: Elon visits, one at a time. The first comes after 2.5-7 minutes,
    ///     each later one 6-12 minutes after the last has started.
    ///   - Moon and Mars: a research rover, replaced on its own cadence once it is gone.
    /// </summary>
    public class SiteEvents : MonoBehaviour
    {
        /// <summary>
        /// Static, so the timers outlive any one SiteEvents instance. Entries for destroyed sites
        /// are dropped in Update each frame.
        /// </summary>
        static readonly Dictionary<Site, Timers> timers = new Dictionary<Site, Timers>();

        class Timers
        {
            public float rover;
            public float visit;
            public Rover activeRover;
            public ElonVisit activeVisit; // Earth only
        }

        static Timers For(Site s)
        {
            Timers t;
            if (!timers.TryGetValue(s, out t))
            {
                // Created on first use. The first rover comes after 90-240 s and the first visit
                // after 150-420 s.
                t = new Timers { rover = UnityEngine.Random.Range(90f, 240f), visit = UnityEngine.Random.Range(150f, 420f) };
                timers[s] = t;
            }
            return t;
        }

        /// <summary>
        /// Reused every frame. Destroyed keys are gathered here first because removing from the
        /// dictionary inside its own foreach would throw.
        /// </summary>
        static readonly List<Site> dead = new List<Site>();

        /// <summary>The visit currently running on a site, or null.</summary>
        public static ElonVisit VisitOn(Site s)
        {
            Timers t;
            return s != null && timers.TryGetValue(s, out t) && t.activeVisit ? t.activeVisit : null;
        }

        /// <summary>Spawns a rover on a Moon or Mars site now, unless one is already there.</summary>
        public static Rover SpawnRover(Site s)
        {
            if (s == null || s.id == SiteId.Earth) return null;
            var t = For(s);
            if (t.activeRover) return t.activeRover;
            t.activeRover = Rover.Spawn(s);
            return t.activeRover;
        }

        /// <summary>Starts Elon's visit on Earth now, unless one is already running.</summary>
        public static ElonVisit StartVisit(Site s)
        {
            if (s == null || s.id != SiteId.Earth) return null;
            var t = For(s);
            if (t.activeVisit) return t.activeVisit;
            t.activeVisit = ElonVisit.Begin(s);
            return t.activeVisit;
        }

        void Update()
        {
            var gm = GameManager.I;
            if (!gm) return;

            dead.Clear();
            foreach (var kv in timers) if (!kv.Key) dead.Add(kv.Key);
            foreach (var s in dead) timers.Remove(s);

            // No timer counts down while the game is not playing.
            if (!gm.Playing) { gm.hud?.VisitIndicator(false); return; }
            float dt = Time.deltaTime;
            foreach (var s in gm.sites)
            {
                if (!s || !s.unlocked) continue;
                var t = For(s);
                if (s.id == SiteId.Earth)
                {
                    // Elon: after a visit starts, the next one is due in 6-12 minutes;
                    // a start that fails is retried after 45 seconds.
                    if (!t.activeVisit)
                    {
                        // This countdown runs only while activeVisit is not a live object. The
                        // 6-12 minutes set below therefore elapse only once the visit object is
                        // gone.
                        t.visit -= dt;
                        if (t.visit <= 0f)
                        {
                            t.activeVisit = ElonVisit.Begin(s);
                            t.visit = t.activeVisit ? UnityEngine.Random.Range(360f, 720f) : 45f;
                        }
                    }
                }
                else if (!t.activeRover)
                {
                    t.rover -= dt;
                    // Rovers follow the same pattern: 180-420 s once the rover is gone, or a retry
                    // after 30 s when Spawn returns nothing.
                    if (t.rover <= 0f) { t.activeRover = Rover.Spawn(s); t.rover = t.activeRover ? UnityEngine.Random.Range(180f, 420f) : 30f; }
                }
            }

            var cur = gm.CurrentSite;
            gm.hud?.VisitIndicator(cur && Visits.Active(cur));
        }
    }

    /// <summary>Output factor of a running visit on Earth.</summary>
    public static class Visits
    {
        public static float Factor(Site s)
        {
            if (s == null || s.id != SiteId.Earth) return 1f;
            var v = SiteEvents.VisitOn(s);
            // A visit that exists but is not Boosting gives 1, so Active is false for it as well.
            return v && v.Boosting ? ElonVisit.Boost : 1f;
        }

        public static bool Active(Site s) => Factor(s) > 1f;

        public static ElonVisit StartNow(Site s) => SiteEvents.StartVisit(s);
    }
}
