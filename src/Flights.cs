/*
 * Runs Starship flights between Earth, the Moon and Mars. CanLaunch checks a requested launch and
 * returns the first reason it cannot go, or null. Launch starts an ascent coroutine: it deducts
 * propellant, cargo, a ship and crew, and animates liftoff, with a cinematic only when the player
 * is viewing the launch site. If the ascent survives, it adds a Flight with planned leg times to
 * the active list. Each frame, Update advances those flights, holding flights routed via the Moon
 * until the lunar depot pays the refuel, and hands finished ones to Arrive. Arrive settles returns
 * and Earth arrivals at once; other arrivals go through LandingRoutine, which waits out any
 * running cinematic and then parks the ship.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public class Flights : MonoBehaviour
    {
        /// <summary>
        /// Flights in transit. Update walks this list backwards, so an arriving flight can be
        /// removed mid-loop without skipping the next one.
        /// </summary>
        public readonly List<Flight> active = new List<Flight>();
        /// <summary>
        /// Id given to the next Flight created. ResetAll sets it back to 1, and SyncNextId raises
        /// it above the ids already in active.
        /// </summary>
        private int nextId = 1;
        /// <summary>
        /// Lifetime counters. launches rises on every ascent attempt, failed ones included.
        /// failures counts ascents lost. landings counts every arrival that is not a returning
        /// ship, Earth arrivals included.
        /// </summary>
        public int launches, failures, landings;
        /// <summary>
        /// Set from the start of LaunchRoutine until the ascent and its cinematic finish; while it
        /// is set, CanLaunch refuses any second launch.
        /// </summary>
        public bool launching;
        /// <summary>
        /// Counts LandingRoutine coroutines that have started but not finished; each one decrements
        /// it as its last step.
        /// </summary>
        public int pendingLandings;

        /// <summary>
        /// Leg durations and the lunar refuel stop, in seconds of play time, because Update adds
        /// Time.deltaTime to Flight.t.
        /// </summary>
        public const float EarthMoon = 35f, MoonMars = 70f, Refuel = 8f;

        /// <summary>
        /// Stops every coroutine on this component, including ascents and landings in progress,
        /// then zeroes the counters, flags and flight list.
        /// </summary>
        public void ResetAll()
        {
            StopAllCoroutines();
            active.Clear();
            launching = false; pendingLandings = 0;
            launches = failures = landings = 0;
            nextId = 1;
        }

        /// <summary>
        /// Only ever raises nextId, to one past the largest id in active. For example, loaded ids 3
        /// and 7 with nextId at 1 give 8, so new flights never reuse a loaded id.
        /// </summary>
        public void SyncNextId()
        {
            foreach (var f in active) nextId = Mathf.Max(nextId, f.id + 1);
        }

        public static float FuelFor(SiteId from, SiteId to)
        {
            if (from == SiteId.Earth && to == SiteId.Moon) return Defs.FuelEarthMoon;
            if (from == SiteId.Moon && to == SiteId.Mars) return Defs.FuelMoonMars;
            if (from == SiteId.Moon && to == SiteId.Earth) return Defs.FuelMoonEarth;
            // Any flight leaving Mars costs FuelMarsReturn, whatever its destination. Earth to
            // Mars falls through to the Earth-Moon burn and is then refuelled at the Moon.
            if (from == SiteId.Mars) return Defs.FuelMarsReturn;
            return Defs.FuelEarthMoon;
        }

        /// <summary>
        /// Checks run in a fixed order and only the first failure is returned as a player-facing
        /// message. cargo is indexed by Res and needs at least RH.ResCount entries.
        /// </summary>
        public string CanLaunch(Site from, SiteId to, float[] cargo, int crew)
        {
            if (launching) return "Launch already in progress";
            if (to == from.id) return "Pick a destination";
            // A Starship must be at the launch site and ready to fly.
            if (from.parkedShips.Count == 0)
            {
                if (from.id == SiteId.Mars) return "No Starship parked on Mars";
                // With no parked ship, the pad route needs a launch building, at least one ready
                // ship and, if a Mechazilla stands there, no block reported by it.
                if (from.LaunchSite() == null) return from.id == SiteId.Moon ? "Build a Lunar Launch Pad" : "Build the Orbital Launch Tower";
                if (from.shipsReady <= 0) return "No Starship ready. Build one first";
                var mzr = Tower(from);
                string towerBlock = mzr != null ? mzr.LaunchBlock() : null;
                if (towerBlock != null) return towerBlock;
            }
            float fuel = FuelFor(from.id, to);
            // The stock must cover the burn plus any propellant carried as cargo, with 0.5 of
            // slack. For example, a burn of 300 plus 100 as cargo needs 399.5, so a stock of 399.6
            // passes.
            if (from.stock[(int)Res.Propellant] < fuel + cargo[(int)Res.Propellant] - 0.5f)
                return "Need " + fuel + " propellant to launch (" + Mathf.FloorToInt(from.stock[(int)Res.Propellant]) + ")";
            float total = 0;
            // Slot 0 is skipped and the rest checked, so cargo needs at least RH.ResCount entries.
            // Propellant cargo counts toward the 400 cap but skips the per-resource check, because
            // the burn check above already covers it.
            for (int i = 1; i < RH.ResCount; i++)
            {
                total += cargo[i];
                // Allows the stock to be up to 0.01 short of the requested amount, so 5.005
                // requested against 5 in stock still passes.
                if (i != (int)Res.Propellant && cargo[i] > from.stock[i] + 0.01f)
                    return "Not enough " + RH.ResName((Res)i);
            }
            if (total > Defs.CargoCapacity) return "Cargo over capacity";
            // A direct Earth to Mars flight refuels at the Moon in Update, so a depot must already
            // exist there at launch time.
            if (to == SiteId.Mars && from.id == SiteId.Earth && GameManager.I.Site(SiteId.Moon).CountBuilt("depot") == 0)
                return "Earth > Mars needs a Moon Propellant Depot to refuel";
            if (!GameManager.I.Site(to).unlocked && to == SiteId.Mars && from.id == SiteId.Earth)
                return "Mars must be settled from the Moon first";
            if (crew > 0 && to != SiteId.Earth)
            {
                // Only unlocked destinations are checked, and they may go 2 over housing. With
                // housing 10 and 9 colonists, a crew of 3 (total 12) passes and a crew of 4 (total
                // 13) fails; crew bound for Earth is never checked.
                var dest = GameManager.I.Site(to);
                if (dest.unlocked && dest.colonists.Count + crew > dest.housing + 2)
                    return "Not enough housing at destination";
            }
            // Earth supplies crew without using its colonist list, so only other sites need enough
            // colonists.
            if (from.id != SiteId.Earth && crew > from.colonists.Count) return "Not enough crew on " + RH.SiteName(from.id);
            return null;
        }

        // -------------------------------------------------- MECHAZILLA

        private static Mechazilla Tower(Site s)
        {
            // Returns null when the site is null, has no launch building, or has no Mechazilla
            // under it. The test on b uses Unity's implicit check for a destroyed object.
            var b = s != null ? s.LaunchSite() : null;
            return b ? b.GetComponentInChildren<Mechazilla>() : null;
        }

        public void Launch(Site from, SiteId to, float[] cargo, int crew, string kit)
        {
            // LaunchRoutine repeats none of CanLaunch's checks and deducts whatever it is given.
            StartCoroutine(LaunchRoutine(from, to, cargo, crew, kit));
        }

        private IEnumerator LaunchRoutine(Site from, SiteId to, float[] cargo, int crew, string kit)
        {
            // Set before the first yield, so a CanLaunch call in the same frame already sees the
            // launch in progress.
            launching = true;
            var gm = GameManager.I;
            float fuel = FuelFor(from.id, to);
            // The burn is paid up front, so a failed ascent still loses it along with the cargo.
            from.Add(Res.Propellant, -fuel);
            // Cargo leaves the launch site now; it only appears at the destination
            // once the ship actually lands (arrival handlers do the inserts)
            for (int i = 1; i < RH.ResCount; i++) if (cargo[i] > 0) from.Add((Res)i, -cargo[i]);

            // pick a ship: a Starship parked here, else one of the
            // ships ready at the launch pad.
            Transform readyShip = null;
            if (from.parkedShips.Count > 0)
            {
                // A parked ship takes priority over the pad, with the most recently parked ship
                // used first.
                readyShip = from.parkedShips[from.parkedShips.Count - 1];
                from.parkedShips.RemoveAt(from.parkedShips.Count - 1);
            }
            else from.shipsReady--;

            // crew boards the ship and leaves the site
            if (from.id != SiteId.Earth)
                for (int i = 0; i < crew && from.colonists.Count > 0; i++)
                {
                    // Colonists are taken from the end of the list and their objects destroyed;
                    // the Flight keeps only the crew count.
                    var cg = from.colonists[from.colonists.Count - 1];
                    from.colonists.RemoveAt(from.colonists.Count - 1);
                    Destroy(cg.gameObject);
                }

            // the ship displayed on the pad is removed; the flying one replaces it
            var launchSite = (readyShip == null) ? from.LaunchSite() : null;
            // launchSite stays null when a parked ship flies, which also skips the pad visual,
            // tower, stack and Mechazilla lookups below.
            var padShip = (launchSite != null) ? launchSite.transform.Find("Visual/PadShip") : null;
            if (padShip) Destroy(padShip.gameObject);

            // the first launch never fails; later ones carry the site's weather risk
            float risk = launches == 0 ? 0f : from.weather.LaunchRisk;
            // Random.value lies between 0 and 1, so a risk of 0 never fails and 0.25 fails about
            // one launch in four.
            bool fail = Random.value < risk;

            // Counted before the outcome is known and shared by all sites, so only the very first
            // attempt overall is exempt from risk.
            launches++;

            var tm = launchSite ? launchSite.transform.Find("Visual/TowerModel") : null;
            var stack = tm != null ? tm.Find("Stack") : null;
            var mz = (launchSite != null && readyShip == null)
                ? launchSite.GetComponentInChildren<Mechazilla>() : null;

            Transform rocket;
            Transform boosterFly = null, shipFly = null;
            Vector3 basePos;
            // The flying model comes from the first available source: the tower's flyer, the
            // parked ship itself, a copy of the pad stack, or a new upper stage at the launch
            // building.
            if (mz != null)
            {
                // the tower builds the flying booster and ship and reports
                // the base position to launch from
                rocket = new GameObject("Rocket").transform;
                // Only this branch sets boosterFly and shipFly, so only tower launches can hot
                // stage later.
                mz.MakeFlyer(rocket, out boosterFly, out shipFly, out basePos);
                mz.OnLaunch();
            }
            else if (readyShip != null)
            {
                // take scorch marks out first so they stay behind
                var marks = new List<Transform>();
                // The marks are collected into a list before they are reparented, because moving
                // children while enumerating readyShip would shift the enumeration.
                foreach (Transform child in readyShip)
                    if (child.name == "Scorch") marks.Add(child);
                foreach (var m in marks)
                {
                    m.SetParent(from.root, true);
                    Destroy(m.gameObject, 90f);
                }
                rocket = readyShip;
                // Detached from the site hierarchy with its world pose kept, so it can be
                // reparented under rocketRoot below.
                rocket.SetParent(null, true);
                basePos = rocket.position;
            }
            else if (stack != null)
            {
                // launch a copy of the stacked ship exactly where it stands
                stack.gameObject.SetActive(true);
                var me = new GameObject("Rocket").transform;
                me.position = stack.position; me.rotation = stack.rotation;
                // The stack was switched on just above, so the copy starts active; the original is
                // hidden again right after.
                var copy = Object.Instantiate(stack.gameObject, me);
                copy.transform.position = stack.position;
                copy.transform.rotation = stack.rotation;
                // The parent me is unscaled, so the stack's world scale used as local scale keeps
                // the copy at its on-pad size.
                copy.transform.localScale = stack.lossyScale;
                stack.gameObject.SetActive(false);
                rocket = me;
                // base pivot = lowest mesh point
                var rends = copy.GetComponentsInChildren<Renderer>();
                // Bounds start from the first renderer, or a unit box at the root when there are
                // none, then grow to enclose every renderer.
                var b = rends.Length > 0 ? rends[0].bounds : new Bounds(me.position, Vector3.one);
                foreach (var rr in rends) b.Encapsulate(rr.bounds);
                basePos = new Vector3(b.center.x, b.min.y, b.center.z);
            }
            else
            {
                basePos = launchSite.transform.position + Vector3.up * 0.5f;
                rocket = ModelLib.StarshipUpper(null, 10f).transform;
                rocket.position = basePos;
            }
            // nested root: the rocket flies as a child of this root
            var rocketRoot = new GameObject("RocketRoot").transform;
            // The root sits at the rocket's base, so climbing, tilting and the booster flip all
            // pivot there.
            rocketRoot.position = basePos;
            rocket.SetParent(rocketRoot, true);
            // Height used to place the vent and the explosion: 25 for a full stack, 10 for an
            // upper stage alone.
            float rocketH = (stack != null || mz != null) ? 25f : 10f;

            // Only a launch from the site on screen is shown as a cinematic; otherwise every wait
            // and the ascent run much shorter.
            bool watch = gm.View == from.id;
            gm.inCinematic = watch;
            if (watch)
            {
                gm.Select(null);
                gm.hud.Letterbox(true);
                gm.rig.CinematicFixed(basePos + new Vector3(38, 10, -38), basePos + Vector3.up * 14f);
                Audio.I?.Duck(0.35f, 14f);
            }

            var vent = FX.Make("vent", basePos + Vector3.up * rocketH * 0.4f, new FX.P
            {
                rate = 40, life = 2f, lifeVar = 0.3f, speed = 2f, size = 2.5f, sizeVar = 0.4f, sizeEnd = 2.5f,
                duration = 3f, loop = true, c0 = new Color(1, 1, 1, 0.6f), c1 = new Color(1, 1, 1, 0),
                tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere, radius = 2f, worldSpace = true
            });
            if (watch) gm.hud.Banner("PROPELLANT LOAD", RH.SiteName(from.id) + " > " + RH.SiteName(to), RH.Cyan);

            // A watched launch waits 2.5 s plus five 1 s steps, 7.5 s in all; an unwatched one
            // waits 0.5 s plus five 0.1 s steps, 1 s in all.
            yield return new WaitForSeconds(watch ? 2.5f : 0.5f);

            for (int i = 5; i >= 1; i--)
            {
                if (watch)
                {
                    gm.hud.Countdown(i.ToString());
                    Audio.Play(Sfx.Countdown, 0.9f, i == 1 ? 1.2f : 1f);
                }
                if (i == 2)
                {
                    // Venting stops at T-2; the vent object is destroyed 3 s after the countdown
                    // ends.
                    var em = vent.emission;
                    em.enabled = false;
                }
                yield return new WaitForSeconds(watch ? 1f : 0.1f);
            }

            Destroy(vent.gameObject, 3f);
            // The flame is parented to rocketRoot so it rises with the rocket; a larger flame is
            // used for the full stack.
            var flame = FX.EngineFlame(rocketRoot, Vector3.up * 0.5f,
                (stack != null || mz != null) ? 1.4f : 0.8f);
            // engine-glow fill light
            var glow = new GameObject("EngineLight").AddComponent<Light>();
            glow.transform.SetParent(rocketRoot, false);
            glow.transform.localPosition = Vector3.down * 2f;
            glow.type = LightType.Point; glow.range = 80; glow.intensity = 8;
            glow.color = new Color(1f, 0.6f, 0.3f);
            RP.Setup(glow, false);
            RP.SetIntensity(glow, 8f);
            ParticleSystem smoke = null;
            if (watch)
            {
                gm.hud.Countdown("LIFTOFF");
                smoke = FX.LaunchSmoke(basePos, 1.2f);
                Audio.Play(Sfx.Liftoff, 1f, 1f);
                Audio.I?.SetRumble(1f);
                gm.rig.AddTrauma(0.3f);
                PostFX.I?.Pulse(0.3f);
                Juice.HitStop(0.12f, 0.15f);
                Juice.Flash(new Color(1f, 0.85f, 0.6f, 0.5f), 0.4f);
            }

            float t = 0, vel = 0;
            // Failure strikes between 3.5 and 5 s into a watched 9 s ascent, and at the same share
            // of an unwatched 1 s one. A value of 999 lies beyond any ascent duration.
            float failAt = fail ? Random.Range(3.5f, 5f) / (watch ? 1f : 9f) : 999f;
            float dur = watch ? 9f : 1f;
            bool exploded = false;
            bool staged = false;
            float stageT = 0;
            float shipVel = 0, flipped = 0;
            Transform shipRoot = null;
            // Ends when t reaches dur, or earlier through the break when the failure time is
            // reached.
            while (t < dur)
            {
                float dt = Time.deltaTime;
                t += dt;
                // hot staging: 5.4 s in, booster and Starship separate
                // and fly on as two rockets
                if (!staged && boosterFly != null && shipFly != null && watch && t > 5.4f && !fail)
                {
                    staged = true;
                    stageT = t;
                    // the ship flies from its own root placed at its base
                    shipRoot = new GameObject("ShipFlight").transform;
                    shipRoot.position = mz.ShipBaseWorld(shipFly);
                    shipRoot.rotation = rocketRoot.rotation;
                    shipFly.SetParent(shipRoot, true);
                    FX.EngineFlame(shipRoot, Vector3.zero, 0.8f);
                    // The ship keeps the stack's current speed and then speeds up on its own.
                    shipVel = vel;
                    // booster main engines cut; a flare marks the separation
                    {
                        var e = flame.emission;
                        e.enabled = false;
                    }
                    FX.Shockwave(shipRoot.position, 6f, new Color(1, 0.8f, 0.5f, 0.7f));
                    Juice.Flash(new Color(1f, 0.85f, 0.6f, 0.3f), 0.25f);
                    Audio.Play(Sfx.Explosion, 0.45f, 1.5f);
                    gm.hud.Banner("HOT STAGING", "Starship lights its engines and separates from Super Heavy", RH.Cyan);
                }
                if (!staged)
                {
                    // Acceleration grows with time as 2.2 + 2.4t; at t = 1 it is 4.6, and speed
                    // builds on that each frame.
                    vel += dt * (2.2f + t * 2.4f);
                    rocketRoot.position += Vector3.up * vel * dt;
                }
                else
                {
                    // The ship accelerates by 16 per second along its own up axis, so it follows
                    // the tilt it inherited.
                    shipVel += dt * 16f;
                    shipRoot.position += shipRoot.up * shipVel * dt;
                    // the booster coasts and turns around in parallel
                    vel = Mathf.Max(vel - dt * 9f, 0f);
                    rocketRoot.position += Vector3.up * vel * dt;
                    if (flipped < 170f)
                    {
                        // The flip is 170 degrees at 60 degrees per second, about 2.8 s; Min trims
                        // the last step so the angle lands exactly on 170.
                        float add = Mathf.Min(60f * dt, 170f - flipped);
                        flipped += add;
                        // swing around the booster's own base
                        rocketRoot.RotateAround(boosterFly.position, Vector3.forward, add);
                    }
                    // after the flip the booster relights its engines
                    if (t - stageT > 1.6f)
                    {
                        // Re-enabled on every frame once 1.6 s have passed since staging.
                        var e2 = flame.emission;
                        e2.enabled = true;
                    }
                }
                if (t > 2f && !staged)
                {
                    // Before staging, and after the first 2 s, the stack slowly leans toward -12
                    // degrees about the z axis.
                    rocketRoot.rotation = Quaternion.Slerp(rocketRoot.rotation,
                        Quaternion.Euler(0, 0, -12f), dt * 0.12f);
                }

                if (watch)
                {
                    // Shake is topped up only while it is below a ceiling that falls from 0.38 to
                    // 0.08 over the ascent, and never above 0.25.
                    if (gm.rig.trauma < Mathf.Lerp(0.38f, 0.08f, t / dur) && gm.rig.trauma < 0.25f)
                        gm.rig.AddTrauma(dt * 0.5f);
                    // After 2.5 s the camera follows the rocket, with an offset that sinks further
                    // as t grows.
                    if (t > 2.5f)
                        gm.rig.Cinematic(rocketRoot, new Vector3(30, -12 - t, -30), 2f);
                }

                if (t >= failAt && !exploded)
                {
                    // in-mission anomaly
                    exploded = true;
                    // The blast is placed halfway up the rocket, based on rocketH.
                    Vector3 boom = rocketRoot.position + Vector3.up * rocketH * 0.5f;
                    if (watch)
                    {
                        FX.Explosion(boom, 3f);
                        Audio.Play(Sfx.Explosion, 1f, 0.8f);
                        Juice.Flash(new Color(1f, 0.9f, 0.7f, 0.9f), 0.6f);
                        Juice.HitStop(0.6f, 0.05f);
                        gm.rig.AddTrauma(0.3f);
                        PostFX.I?.Pulse(1f);
                        gm.hud.Banner("RAPID UNSCHEDULED DISASSEMBLY", "Cargo lost. Never launch into a storm.", RH.Red);
                        Debris(boom);
                    }
                    // The rocket goes at once and the break skips the rest of the loop; debris and
                    // effects play only when watched.
                    Destroy(rocketRoot.gameObject);
                    break;
                }
                yield return null;
            }
            Audio.I?.SetRumble(0);
            // A surviving rocket lingers half a second before it is removed; a staged ship's root
            // does the same.
            if (!exploded) Destroy(rocketRoot.gameObject, 0.5f);
            if (shipRoot) Destroy(shipRoot.gameObject, 0.5f);
            if (smoke) { var e = smoke.emission; e.enabled = false; }

            if (watch)
            {
                // Holds longer after an explosion, then fades to black, ends the cinematic and
                // fades back in.
                yield return new WaitForSeconds(exploded ? 2.5f : 0.3f);
                yield return gm.hud.FadeRoutine(1f, 0.4f);
                gm.rig.EndCinematic();
                gm.hud.Letterbox(false);
                gm.inCinematic = false;
                yield return gm.hud.FadeRoutine(0f, 0.5f);
            }

            // Cleared before the booster return and the Flight record, so the next launch is
            // allowed even while the booster is still returning.
            launching = false;
            // the booster returns to be caught by the tower, or is lost
            if (mz != null)
            {
                if (exploded) mz.BoosterLost();
                else mz.StartBoosterReturn(watch ? 4f : 14f);
            }

            // A failure creates no Flight. The propellant, cargo, ship and crew deducted at the
            // start stay lost.
            if (exploded)
            {
                failures++;
                if (!watch)
                    gm.Notify("Starship lost during ascent from " + RH.SiteName(from.id) + "! Cargo destroyed.", RH.Red, null, Sfx.Explosion);
                gm.OnLaunchFailed(from);
                yield break;
            }

            // moonBuilt is set for launches from the Moon.
            var f = new Flight { id = nextId++, from = from.id, to = to, crew = crew, kit = kit, moonBuilt = from.id == SiteId.Moon };
            // The flight keeps its own copy of the cargo, one slot per resource.
            System.Array.Copy(cargo, f.cargo, RH.ResCount);

            // plan route
            bool earthMoon = (from.id == SiteId.Earth && to == SiteId.Moon) || (from.id == SiteId.Moon && to == SiteId.Earth);
            bool moonMars = (from.id == SiteId.Moon && to == SiteId.Mars) || (from.id == SiteId.Mars && to == SiteId.Moon);
            // Earth and the Moon are 35 apart in either direction, the Moon and Mars 70, and any
            // other Mars departure is one 85 leg.
            if (earthMoon) f.leg1 = EarthMoon;
            else if (moonMars) f.leg1 = MoonMars;
            else if (from.id == SiteId.Mars)
            {
                f.leg1 = 85f; // direct leg from Mars
            }
            else
            {
                // Of the Earth, Moon and Mars pairs, only Earth to Mars reaches here: legs of 35
                // and 70, with an 8 s refuel between them.
                f.viaMoon = true;
                f.leg1 = EarthMoon; f.refuel = Refuel; f.leg2 = MoonMars;
            }

            active.Add(f);
            gm.Notify("Starship en route: " + f.Name, RH.Cyan, null, Sfx.Beep);
            gm.OnLaunched(f);
        }

        private void Debris(Vector3 p)
        {
            // Fourteen randomly sized steel cubes without colliders are flung outward and spun,
            // each trailing a glow and destroyed after 6 s.
            for (int i = 0; i < 14; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(d.GetComponent<Collider>());
                d.transform.position = p + Random.insideUnitSphere * 3f;
                d.transform.localScale = new Vector3(Random.Range(0.5f, 2.5f), Random.Range(0.2f, 1f), Random.Range(0.5f, 2.5f));
                d.GetComponent<MeshRenderer>().sharedMaterial = ModelLib.StainlessSteel;
                var rb = d.AddComponent<Rigidbody>();
                // VelocityChange sets speed directly, whatever the body's mass.
                rb.AddForce(Random.insideUnitSphere * 30f + Vector3.up * 12f, ForceMode.VelocityChange);
                rb.AddTorque(Random.insideUnitSphere * 20f, ForceMode.VelocityChange);
                var tr = d.AddComponent<TrailRenderer>();
                tr.time = 0.8f; tr.widthMultiplier = 0.8f;
                tr.material = Mats.Unlit(new Color(1f, 0.5f, 0.2f, 0.7f), true, true, Mats.SoftDot);
                Destroy(d, 6f);
            }
        }

        // ------------------------------------------------------------- flight

        private void Update()
        {
            var gm = GameManager.I;
            // Flights freeze while the game is not playing.
            if (gm == null || !gm.Playing) return;
            float dt = Time.deltaTime;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var f = active[i];
                // An outbound via-Moon flight stops here on every frame from when t reaches leg1
                // until the refuel is paid.
                if (f.viaMoon && !f.returning && !f.refueled && f.t >= f.leg1)
                {
                    // arrived at Moon, needs refuel
                    var moon = gm.Site(SiteId.Moon);
                    // The refuel needs both enough propellant at the Moon and a built depot; once
                    // paid, refueled stops this check for good.
                    if (moon.stock[(int)Res.Propellant] >= Defs.FuelEarthMarsRefuel && moon.CountBuilt("depot") > 0)
                    {
                        moon.Add(Res.Propellant, -Defs.FuelEarthMarsRefuel);
                        f.refueled = true; f.waitingFuel = false;
                        gm.Notify("Starship refuelling at the Lunar Depot", RH.Cyan, null, Sfx.Beep);
                        var depot = moon.Find(b => b.def.depot);
                        if (gm.View == SiteId.Moon && depot != null)
                            Juice.FloatText(depot.Top, "-700 Propellant (refuel)", RH.ResColor(Res.Propellant), 1f);
                    }
                    else
                    {
                        // The notification fires only on the first waiting frame; continue skips
                        // the time step, so t stays at leg1 until the fuel is there.
                        if (!f.waitingFuel) gm.Notify("Starship waiting in lunar orbit: depot needs 700 propellant!", RH.Gold, null, Sfx.Alarm);
                        f.waitingFuel = true;
                        f.status = "Waiting for fuel at Moon";
                        continue;
                    }
                }
                // After the refuel is paid, the flight shows as refuelling while t lies between
                // leg1 and leg1 + refuel.
                f.status = f.returning ? "Returning home"
                         : (f.viaMoon && f.refueled && f.t < f.leg1 + f.refuel) ? "Refuelling at Moon"
                         : "In transit";
                f.t += dt;
                if (f.t >= f.Total)
                {
                    // Removed before Arrive runs, so Arrive and its landing coroutine work on a
                    // flight no longer in active.
                    active.RemoveAt(i);
                    Arrive(f);
                }
            }
        }

        private void Arrive(Flight f)
        {
            var gm = GameManager.I;
            var dest = gm.Site(f.to);
            // A returning flight only adds a ready ship back at its destination and unloads
            // nothing.
            if (f.returning)
            {
                // empty ship home
                dest.shipsReady++;
                gm.Notify("Starship landed back at " + RH.SiteName(f.to) + " and is ready to fly again. Rapid reusability!", RH.Green, null, Sfx.Landing);
                return;
            }
            landings++;
            // an arriving Starship on Earth is caught by Mechazilla and
            // restacked, and its cargo is unloaded at once
            if (f.to == SiteId.Earth)
            {
                // Earth arrivals skip the landing coroutine: the ship counts as ready at once and
                // the cargo is unloaded in the same call.
                dest.shipsReady++;   // the ship can fly again once restacked
                Tower(dest)?.QueueShipCatch();
                var site = dest.LaunchSite();
                int o = 0;
                for (int i = 1; i < RH.ResCount; i++)
                {
                    if (f.cargo[i] <= 0) continue;
                    // The floating text shows the amount returned by dest.Add, and o stacks each
                    // resource's text 1.5 units above the last.
                    float add = dest.Add((Res)i, f.cargo[i]);
                    if (gm.View == SiteId.Earth && site != null)
                        Juice.FloatText(site.Top + Vector3.up * (o++ * 1.5f), "+" + Mathf.FloorToInt(add) + " " + RH.ResName((Res)i), RH.ResColor((Res)i), 1.1f);
                }
                gm.Notify("Starship back at Starbase" + (f.crew > 0 ? " with " + f.crew + " crew home safe" : "") + ". Mechazilla will catch and restack it.", RH.Green, site, Sfx.Landing);
                return;
            }
            pendingLandings++;
            // Landings at the Moon or Mars play out over time; pendingLandings stays raised until
            // the routine ends.
            StartCoroutine(LandingRoutine(f, dest));
        }

        private IEnumerator LandingRoutine(Flight f, Site dest)
        {
            var gm = GameManager.I;
            while (gm.inCinematic) yield return null;

            // Runs only once no cinematic is playing, such as a launch. A locked destination means
            // this is its first landing, which unlocks it and switches the view there, so a first
            // landing is shown when it starts.
            bool first = !dest.unlocked;
            if (first)
            {
                gm.UnlockSite(dest.id);
                gm.SwitchView(dest.id, true);
                yield return new WaitForSeconds(0.6f);
            }
            bool watch = gm.View == dest.id;
            var hq = dest.HQ;
            // A first landing touches down at the site origin; later ones use a free landing spot.
            Vector3 spot = first ? dest.Ground(dest.Origin) : dest.FreeLandingSpot();
            Transform landed = null;

            if (watch)
            {
                gm.inCinematic = true;
                gm.hud.Letterbox(true);
                // the Starship descends on its belly (upper stage only),
                // then flips upright and lights its engines for touchdown
                var ship = ModelLib.StarshipUpper(null, 10f).transform;
                // The ship starts 140 units up, turned 90 degrees so it falls on its side.
                ship.position = spot + Vector3.up * 140f;
                ship.rotation = Quaternion.Euler(0, 0, 90);
                var flame = FX.EngineFlame(ship, Vector3.zero, 0.7f);
                { var em0 = flame.emission; em0.enabled = false; }
                gm.rig.CinematicFixed(spot + new Vector3(30, 12, -34), ship.position);
                if (first) gm.hud.StageCard(dest.id);
                Audio.Play(Sfx.Whoosh, 0.8f, 0.6f, 0.06f);

                float t = 0;
                while (t < 5.5f)
                {
                    float dt = Time.deltaTime; t += dt;
                    float u = t / 5.5f;
                    // OutCubic covers most of the 140 units early and slows toward touchdown over
                    // 5.5 s.
                    float h = Mathf.Lerp(140f, 0f, Tween.Evaluate(Ease.OutCubic, u));
                    ship.position = spot + Vector3.up * h;
                    // From 45% of the descent, about 2.5 s in, the ship turns upright and its
                    // engines burn.
                    if (u > 0.45f)
                    {
                        ship.rotation = Quaternion.Slerp(ship.rotation, Quaternion.identity, dt * 5f);
                        { var em1 = flame.emission; em1.enabled = true; }
                        // Only the frame that crosses 45% starts the landing sound.
                        if (u - dt / 5.5f <= 0.45f)
                        {
                            Audio.Play(Sfx.Landing, 0.9f, 1f);
                            Audio.I?.SetRumble(0.6f);
                        }
                        gm.rig.AddTrauma(dt * 0.8f);
                    }
                    gm.rig.CinematicFixed(spot + new Vector3(30, 12, -34), ship.position + Vector3.up * 6f);
                    yield return null;
                }
                Audio.I?.SetRumble(0);
                { var em2 = flame.emission; em2.enabled = false; }
                FX.Dust(spot, 12f, gm.DustColor(dest.id), 80);
                FX.Shockwave(spot, 18f, new Color(1, 0.9f, 0.7f, 0.6f));
                Audio.Play(Sfx.Impact, 1f, 0.7f, 0.06f);
                gm.rig.AddTrauma(0.6f);
                Tween.Punch(ship, 0.15f, 0.5f);
                yield return new WaitForSeconds(1.3f);

                // After a first landing no ship is parked, so landed stays null and the parking
                // step below is skipped.
                if (first)
                {
                    // the first landing's ship is not parked
                    Destroy(ship.gameObject);
                }
                else landed = ship;

                gm.rig.EndCinematic();
                // Leaves the camera on the landing spot after the cinematic.
                gm.rig.JumpTo(spot, 60f, 35f);
                gm.hud.Letterbox(false);
                gm.inCinematic = false;
            }

            if (!first)
            {
                // the ship stays parked until the player launches it again
                dest.ParkShip(landed, spot);
                gm.Notify("Starship parked on " + RH.SiteName(dest.id) + ". Refuel it to fly home or onward from Mission Control.", RH.Cyan, null, Sfx.Beep);
            }

            gm.OnLanded(f, dest, spot, first);
            // The count is clamped so it never drops below zero.
            pendingLandings = Mathf.Max(0, pendingLandings - 1);
        }
    }
}
