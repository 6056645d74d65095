/*
 * Animates a launch tower's carriage, two arms, a booster and a ship through catches, restacks and
 * rollouts, all driven by polling in Update. Outside code calls Init once, then OnLaunch,
 * StartBoosterReturn, BoosterLost and QueueShipCatch to schedule work, and reads LaunchBlock,
 * BoosterHome and Busy to decide whether a launch may start. Update starts at most one coroutine
 * per frame and only while busy is false; each animation coroutine sets busy and status at its
 * start and clears both at its end, so sequences do not overlap unless OnLaunch stops them. All
 * motion is written as offsets from the rest poses captured in Init. When the site has a built
 * high bay, a ship arrives by convoy along a road found by PlanConvoy; otherwise it appears above
 * the tower and is lowered.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WelraTo
{
    public class Mechazilla : MonoBehaviour
    {
        /// <summary>
        /// Pivots handed in by Init: the carriage moves vertically, the arms rotate about their
        /// local y axis, and the booster and ship are placed relative to their rest positions.
        /// </summary>
        private Transform carriage, armL, armR, booster, ship;
        /// <summary>
        /// Empty children that Init creates at the engine end of each vehicle. They parent the
        /// flame and glow, and give the base point used by MakeFlyer and ShipBaseWorld.
        /// </summary>
        private Transform boosterMount, shipMount;
        /// <summary>
        /// Local positions captured in Init. Every Set method adds its offset to these, so an
        /// offset of zero returns a part to its starting pose.
        /// </summary>
        private Vector3 carRest, boosterRest, shipRest;
        /// <summary>
        /// Model scale from Init. Only the mount offsets and the fixed terms in BoosterCarriage and
        /// ShipCarriage are multiplied by it; the animation heights are not.
        /// </summary>
        private float s;
        private Building building;
        /// <summary>
        /// initialised defers the first pose setup to the first playing Update that finds a site.
        /// While menu is set, Update does nothing.
        /// </summary>
        private bool initialised, menu;
        /// <summary>
        /// busy is true while an animation coroutine owns the tower. shipShown tracks whether a
        /// ship is visible on the stack and counts as stacked.
        /// </summary>
        private bool busy, shipShown;

        private bool boosterHome = true;

        /// <summary>
        /// Deferred jobs that Update checks against Time.time; returnAt and rolloutAt hold the
        /// absolute times at which they become due.
        /// </summary>
        private bool returnPending, rolloutPending;
        private float returnAt, rolloutAt;

        /// <summary>
        /// Ship catches requested through QueueShipCatch, consumed one per eligible Update.
        /// </summary>
        private int shipCatches;
        public bool BoosterHome => boosterHome;
        public bool Busy => busy;
        public string Status => status;
        /// <summary>
        /// Text describing the running job, empty when idle; LaunchBlock returns it while busy.
        /// </summary>
        private string status = "";

        /// <summary>
        /// Current carriage offset, kept so that a new move can start from wherever the last one
        /// stopped, as Park and the catch sequences do.
        /// </summary>
        private float carDy;
        /// <summary>
        /// Created lazily by Engines on first use and reused afterwards.
        /// </summary>
        private ParticleSystem boosterFlame, shipFlame;
        private Light boosterGlow, shipGlow;

        /// <summary>
        /// Arm opening in degrees at open = 1.
        /// </summary>
        private const float MaxOpen = 20f;
        /// <summary>
        /// Preferred arm swing in degrees for a ground handover; PlanConvoy penalises candidates by
        /// how far they stray from it.
        /// </summary>
        private const float SwingDeg = 78f;

        /// <summary>
        /// Cached result of TowerOutline, built on first use.
        /// </summary>
        private List<UnityEngine.Rect> towerOutline;

        /// <summary>
        /// Stores the pivots and their rest positions, creates an engine mount below each vehicle
        /// along the model's rotated down axis, and hides both vehicles until Update has a site to
        /// read. Example: with scale 0.5, the booster mount sits 25.4 units along modelRot times
        /// down from the booster pivot.
        /// </summary>
        public void Init(Transform car, Transform l, Transform r, Transform boosterPivot,
            Transform shipPivot, float scale, Quaternion modelRot)
        {
            carriage = car; armL = l; armR = r; booster = boosterPivot; ship = shipPivot; s = scale;
            carRest = car.localPosition; boosterRest = boosterPivot.localPosition; shipRest = shipPivot.localPosition;
            boosterMount = Mount(booster, "Engines", modelRot * (new Vector3(0, -50.8f, 0) * s));
            shipMount = Mount(ship, "Engines", modelRot * (new Vector3(0, -34.6f, 0) * s));
            booster.gameObject.SetActive(false);
            ship.gameObject.SetActive(false);
        }

        /// <summary>
        /// Passing false to SetParent leaves the new object with identity local rotation and scale
        /// under parent, so the only offset is the given local position.
        /// </summary>
        private static Transform Mount(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>
        /// Carriage offsets that move in lockstep with a booster or ship raised by dy: a fixed
        /// scaled term plus the vehicle's own rise. Example: with s = 1 and dyBooster = 6, the
        /// carriage goes to -45.
        /// </summary>
        private float BoosterCarriage(float dyBooster) { return -51f * s + dyBooster; }
        private float ShipCarriage(float dyShip) { return 10f * s + dyShip; }

        /// <summary>
        /// Also records dy in carDy, so later moves can read the current height.
        /// </summary>
        private void SetCarriage(float dy)
        {
            carDy = dy;
            carriage.localPosition = carRest + Vector3.up * dy;
        }

        /// <summary>
        /// The arms open symmetrically: the left turns by -a and the right by +a, then both add
        /// swing so the pair rotates together. Example: open 1 gives 20 degrees each way; open 0
        /// with squeeze 1 gives -2.5, closing the arms slightly past rest.
        /// </summary>
        private void SetArms(float open, float squeeze = 0f, float swing = 0f)
        {
            float a = open * MaxOpen - squeeze * 2.5f;
            armL.localRotation = Quaternion.Euler(0, -a + swing, 0);
            armR.localRotation = Quaternion.Euler(0, a + swing, 0);
        }

        /// <summary>
        /// Turns the ship about a vertical axis through the arms' midpoint, so the ship follows the
        /// arms when they swing. The midpoint is taken into the ship parent's space at rest height,
        /// the rest offset is rotated around up by swing, and dy is added afterwards. With swing 0
        /// the result is the same as SetShip with no lateral offset.
        /// </summary>
        private void SetShipSwing(float dy, float swing)
        {
            Vector3 axis = ship.parent.InverseTransformPoint((armL.position + armR.position) * 0.5f);
            axis.y = shipRest.y;
            Quaternion q = Quaternion.AngleAxis(swing, Vector3.up);
            ship.localPosition = axis + q * (shipRest - axis) + Vector3.up * dy;
            ship.localRotation = q;
        }

        private void SetBooster(float dy, Vector3 lateral, Quaternion tilt)
        {
            booster.localPosition = boosterRest + Vector3.up * dy + lateral;
            booster.localRotation = tilt;
        }

        private void SetShip(float dy, Vector3 lateral, Quaternion tilt)
        {
            ship.localPosition = shipRest + Vector3.up * dy + lateral;
            ship.localRotation = tilt;
        }

        /// <summary>
        /// Also restores the ship's scale, which StackFromAbove animates from a flattened start.
        /// </summary>
        private void Rest()
        {
            SetCarriage(0f);
            SetArms(0f, 0);
            SetBooster(0f, Vector3.zero, Quaternion.identity);
            SetShip(0f, Vector3.zero, Quaternion.identity);
            ship.localScale = Vector3.one;
        }

        /// <summary>
        /// On the first call for a vehicle, builds a flame and a point light under its mount and
        /// stores them through ref in the caller's fields; later calls only switch the emission and
        /// the light. size matters only on that first call.
        /// </summary>
        private void Engines(ref ParticleSystem ps, ref Light glow, Transform mount, bool on, float size)
        {
            if (ps == null)
            {
                ps = FX.EngineFlame(mount, Vector3.zero, size);
                glow = new GameObject("EngineGlow").AddComponent<Light>();
                glow.transform.SetParent(mount, false);
                glow.transform.localPosition = Vector3.down * 1.5f;
                glow.type = LightType.Point; glow.range = 45f;
                glow.color = new Color(1f, 0.62f, 0.3f);
                RP.Setup(glow, false);
            }
            var em = ps.emission;
            em.enabled = on;
            RP.SetIntensity(glow, on ? 6f : 0f);
            glow.enabled = on;
        }

        /// <summary>
        /// True only while the game is showing this tower's site. Sounds, camera shake and floating
        /// text depend on it; movement runs either way.
        /// </summary>
        private bool Viewing =>
            GameManager.I != null && building != null &&
            GameManager.I.View == building.site.id;

        /// <summary>
        /// Shows the full stack at rest. With menu set, Update returns before any setup or
        /// scheduling.
        /// </summary>
        public void ShowFullStack()
        {
            menu = true;
            Rest();
            booster.gameObject.SetActive(true);
            ship.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns the reason a launch cannot start now, or null when it can. An absent booster is
        /// reported first, with the rollout message if a rollout is pending, then the status of any
        /// running job, then a ship that is ready at the site but not yet stacked.
        /// </summary>
        public string LaunchBlock()
        {
            if (!boosterHome)
                return rolloutPending ? "A new Super Heavy is being rolled out" : "Super Heavy is flying back to the tower";
            if (busy)
                return status;
            if (!shipShown && building != null && building.site != null && building.site.shipsReady > 0)
                return "Stacking Starship on the booster";
            return null;
        }

        /// <summary>
        /// Makes loose copies of the stacked booster and ship under parent for a launch animation,
        /// with basePos at the booster mount's world position. Copy strips particle systems and
        /// lights, which removes the flame and glow that Engines attached.
        /// </summary>
        public void MakeFlyer(Transform parent, out Transform boosterCopy, out Transform shipCopy, out Vector3 basePos)
        {
            boosterCopy = Copy(booster, parent);
            shipCopy = Copy(ship, parent);
            basePos = boosterMount.position;
        }

        /// <summary>
        /// Instantiate without a parent gives a root object, so its local scale is set from the
        /// source's lossy scale to match its world size; SetParent with true then keeps that world
        /// pose under the new parent.
        /// </summary>
        private static Transform Copy(Transform src, Transform parent)
        {
            var t = Instantiate(src.gameObject).transform;
            t.gameObject.SetActive(true);
            t.SetPositionAndRotation(src.position, src.rotation);
            t.localScale = src.lossyScale;
            foreach (var ps in t.GetComponentsInChildren<ParticleSystem>())
                Destroy(ps.gameObject);
            foreach (var light in t.GetComponentsInChildren<Light>())
                Destroy(light.gameObject);
            t.SetParent(parent, true);
            return t;
        }

        /// <summary>
        /// The mount is a direct child of the ship, so applying its local position through the
        /// copy's transform gives the copy's engine base in world space.
        /// </summary>
        public Vector3 ShipBaseWorld(Transform shipCopy)
        {
            return shipCopy.TransformPoint(shipMount.localPosition);
        }

        /// <summary>
        /// Called when a launch begins. Stops every coroutine on this component, clears pending
        /// returns and rollouts, hides both vehicles, destroys the convoys under the tower and
        /// returns to rest. With boosterHome false, Update then acts only when StartBoosterReturn
        /// or BoosterLost schedules something.
        /// </summary>
        public void OnLaunch()
        {
            StopAllCoroutines();
            busy = false; boosterHome = false; shipShown = false;
            returnPending = false; rolloutPending = false;
            status = "";
            booster.gameObject.SetActive(false);
            ship.gameObject.SetActive(false);
            foreach (var c in GetComponentsInChildren<ShipConvoy>())
                Destroy(c.gameObject);
            Rest();
        }

        /// <summary>
        /// Update starts CatchBooster on the first frame after this time on which the tower is idle
        /// and no launch is in progress.
        /// </summary>
        public void StartBoosterReturn(float delay)
        {
            returnPending = true;
            returnAt = Time.time + delay;
        }

        /// <summary>
        /// A replacement booster is scheduled 25 seconds from now instead of a catch.
        /// </summary>
        public void BoosterLost()
        {
            rolloutPending = true;
            rolloutAt = Time.time + 25f;
        }

        /// <summary>
        /// Update consumes one queued catch per idle frame while the booster is home; if a ship is
        /// already shown, the catch is dropped without any animation.
        /// </summary>
        public void QueueShipCatch() { shipCatches++; }

        /// <summary>
        /// Polls once per frame and starts at most one job. The priority is booster return, then
        /// booster rollout, then a queued ship catch, then stacking a waiting ship or hiding one
        /// that the site no longer has.
        /// </summary>
        private void Update()
        {
            if (menu) return;
            if (building == null)
            {
                // Looked up each frame until found, because it comes from the parent chain.
                building = GetComponentInParent<Building>();
                if (building == null) return;
            }
            var gm = GameManager.I;
            if (gm == null || !gm.Playing || building.site == null) return;
            Site site = building.site;

            // First playing frame: the booster shows as home, and the ship shows only if the site
            // already has one ready.
            if (!initialised)
            {
                initialised = true;
                Rest();
                boosterHome = true;
                shipShown = site.shipsReady > 0;
                booster.gameObject.SetActive(true);
                ship.gameObject.SetActive(shipShown);
            }

            // Nothing new starts while a job runs or a launch is under way, so timers that fall
            // due during either wait until both are over.
            if (busy || gm.flights.launching) return;

            if (!boosterHome)
            {
                // The return is checked before the rollout, so if both are pending the catch runs
                // first.
                if (returnPending && Time.time >= returnAt) { returnPending = false; StartCoroutine(CatchBooster()); }
                else if (rolloutPending && Time.time >= rolloutAt) { rolloutPending = false; StartCoroutine(Rollout()); }
                return;
            }

            if (shipCatches > 0)
            {
                shipCatches--;
                if (!shipShown)
                    StartCoroutine(CatchShip());
                return;
            }

            if (!shipShown && site.shipsReady > 0)
                StartCoroutine(StackShip());
            else if (shipShown && site.shipsReady <= 0)
            {
                // The site has no ship ready any more, so the one shown is hidden.
                shipShown = false;
                ship.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Calls f every frame with progress from 0 to 1 over dur seconds, then calls f(1) once
        /// more so the final pose is exact. A dur of zero or less calls only f(1), without waiting
        /// a frame.
        /// </summary>
        private IEnumerator Over(float dur, System.Action<float> f)
        {
            float t = 0f;
            while (t < dur) { t += Time.deltaTime; f(Mathf.Clamp01(t / dur)); yield return null; }
            f(1f);
        }

        private static float Smooth(float k) { return Tween.Evaluate(Ease.InOutCubic, k); }

        /// <summary>
        /// Opens the arms to 0.6, lowers the carriage from its current height to rest over 4
        /// seconds, then closes the arms.
        /// </summary>
        private IEnumerator Park()
        {
            yield return StartCoroutine(Over(0.6f, k => SetArms(k * 0.6f, 0)));
            float c0 = carDy;
            yield return StartCoroutine(Over(4f, k => SetCarriage(Mathf.Lerp(c0, 0f, Smooth(k)))));
            yield return StartCoroutine(Over(0.6f, k => SetArms(0.6f * (1f - k), 0)));
        }

        // ---------- return & catch ----------

        private IEnumerator CatchBooster()
        {
            busy = true;
            status = "Super Heavy is flying back to the tower";
            var gm = GameManager.I;
            gm.Notify("Super Heavy is flying home for a chopstick catch", RH.Cyan, building, Sfx.Beep);

            booster.gameObject.SetActive(true);
            ship.gameObject.SetActive(false);
            // The carriage climb starts without a yield, so it runs during the first 3 seconds of
            // the 12-second descent below.
            float c0 = carDy, cc = BoosterCarriage(6f);
            StartCoroutine(Over(3f, k => { SetCarriage(Mathf.Lerp(c0, cc, Smooth(k))); SetArms(Smooth(k)); }));

            // Starting sideways offset of the incoming booster. It shrinks to zero by 10 seconds,
            // because k * 1.2 reaches 1 at k = 0.833, and tilts the booster 0.3 degrees per unit.
            // Example: at the start the tilt is 4.8 degrees about x and 8.4 about z.
            Vector3 lat0 = new Vector3(28f, 0, -16f);
            float t = 0f;
            bool burn = false;
            while (t < 12f)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / 12f);
                // Height falls from 320 to 6 on an out-cubic ease: fast at first, slow near the
                // arms.
                float E = Mathf.Lerp(320f, 6f, Tween.Evaluate(Ease.OutCubic, k));
                float d = 1f - Smooth(Mathf.Clamp01(k * 1.2f));
                Vector3 lat = lat0 * d;
                SetBooster(E, lat, Quaternion.Euler(-lat.z * 0.3f, 0, lat.x * 0.3f));
                // The engines light once, 6.5 seconds in, and stay on until the descent ends.
                if (!burn && t > 6.5f)
                {
                    burn = true;
                    Engines(ref boosterFlame, ref boosterGlow, boosterMount, true, 0.9f);
                    if (Viewing) { Audio.Play(Sfx.Landing, 0.9f, 0.85f, 0f); Audio.I?.SetRumble(0.5f); }
                }
                yield return null;
            }
            Engines(ref boosterFlame, ref boosterGlow, boosterMount, false, 0.9f);
            if (Viewing)
            {
                Audio.I?.SetRumble(0f);
                Audio.Play(Sfx.Impact, 0.8f, 0.8f, 0.06f);
                gm.rig.AddTrauma(0.12f);
                Juice.FloatText(boosterMount.position + Vector3.up * 18f, "CAUGHT!", RH.Green, 1.2f);
            }
            // The arms close from fully open to a light squeeze, then the booster and carriage dip
            // together by up to 0.5 and come back, before a pause.
            yield return StartCoroutine(Over(0.45f, k => SetArms(1f - k, k)));
            yield return StartCoroutine(Over(0.9f, k =>
            {
                float bob = -Mathf.Sin(k * Mathf.PI) * 0.5f;
                SetBooster(6f + bob, Vector3.zero, Quaternion.identity);
                SetCarriage(BoosterCarriage(6f + bob));
            }));
            yield return new WaitForSeconds(1.2f);

            status = "Setting Super Heavy on the launch mount";
            yield return StartCoroutine(Over(5f, k =>
            {
                float e = Mathf.Lerp(6f, 0f, Smooth(k));
                SetBooster(e, Vector3.zero, Quaternion.identity);
                SetCarriage(BoosterCarriage(e));
            }));
            // boosterHome is set before Park, but busy still keeps Update out until the coroutine
            // ends.
            boosterHome = true;
            yield return StartCoroutine(Park());
            gm.Notify("Super Heavy caught by the chopsticks and back on the launch mount", RH.Green, building, Sfx.Landing);
            busy = false;
            status = "";
        }

        // ---------- catch a flying ship ----------

        private IEnumerator CatchShip()
        {
            busy = true;
            status = "Catching Starship";
            var gm = GameManager.I;

            ship.gameObject.SetActive(true);
            ship.localScale = Vector3.one;
            // The carriage rises to the grip height for a ship at rise 9 while the ship falls;
            // again there is no yield.
            float c0 = carDy, cc = ShipCarriage(9f);
            StartCoroutine(Over(3f, k => { SetCarriage(Mathf.Lerp(c0, cc, Smooth(k))); SetArms(Smooth(k)); }));

            // The ship arrives on its side (90 degrees about x) and offset sideways. The first
            // phase brings it from 280 down to 42 while the offset shrinks to a quarter.
            var flop = Quaternion.Euler(90f, 0, 0);
            Vector3 lat0 = new Vector3(-34f, 0, 14f);

            float t = 0f;
            while (t < 7f)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / 7f);
                // The height curve blends 35 percent eased progress with 65 percent linear
                // progress, so the fall starts slowly but never stalls.
                float E = Mathf.Lerp(280f, 42f, Tween.Evaluate(Ease.InQuad, k) * 0.35f + k * 0.65f);
                SetShip(E, lat0 * (1f - k * 0.75f), flop);
                yield return null;
            }

            Engines(ref shipFlame, ref shipGlow, shipMount, true, 0.7f);
            if (Viewing) { Audio.Play(Sfx.Landing, 0.9f, 1f, 0f); Audio.I?.SetRumble(0.45f); }

            // The second phase runs under power: height goes from 42 to 9, and the remaining
            // quarter of the offset is gone by about 3.2 seconds (k * 1.4 = 1). The tilt's ease
            // input reaches 1 at k ≈ 0.45, about 2 seconds in.
            t = 0f;
            Vector3 latStart = lat0 * 0.25f;
            while (t < 4.5f)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / 4.5f);
                float E = Mathf.Lerp(42f, 9f, Tween.Evaluate(Ease.OutCubic, k));
                float lat = 1f - Smooth(Mathf.Clamp01(k * 1.4f));
                Quaternion tilt = Quaternion.Slerp(flop, Quaternion.identity,
                    Tween.Evaluate(Ease.OutBack, Mathf.Clamp01(k * 2.2f)));
                SetShip(E, latStart * lat, tilt);
                yield return null;
            }
            Engines(ref shipFlame, ref shipGlow, shipMount, false, 0.7f);
            if (Viewing)
            {
                Audio.I?.SetRumble(0f);
                Audio.Play(Sfx.Impact, 0.7f, 0.95f, 0.06f);
                gm.rig.AddTrauma(0.10f);
                Juice.FloatText(shipMount.position + Vector3.up * 14f, "CAUGHT!", RH.Green, 1.2f);
            }
            // Same grip, dip and settle as the booster catch, with a 0.4 dip.
            yield return StartCoroutine(Over(0.45f, k => SetArms(1f - k, k)));
            yield return StartCoroutine(Over(0.8f, k =>
            {
                float bob = -Mathf.Sin(k * Mathf.PI) * 0.4f;
                SetShip(9f + bob, Vector3.zero, Quaternion.identity);
                SetCarriage(ShipCarriage(9f + bob));
            }));
            yield return new WaitForSeconds(1f);

            status = "Stacking Starship on the booster";
            yield return StartCoroutine(Over(4.5f, k =>
            {
                float e = Mathf.Lerp(9f, 0f, Smooth(k));
                SetShip(e, Vector3.zero, Quaternion.identity);
                SetCarriage(ShipCarriage(e));
            }));
            shipShown = true;
            yield return StartCoroutine(Park());
            gm.Notify("Starship caught by Mechazilla and restacked on Super Heavy. Ready to fly again!",
                RH.Green, building, Sfx.Landing);
            busy = false;
            status = "";
        }

        // ---------- restack a ferried ship ----------

        private IEnumerator StackShip()
        {
            // A site with a built high bay gets its ship by convoy; any other site, or a failed
            // road plan, uses StackFromAbove instead.
            Building hb = building.site.Find(b => b.def.highBay && b.Built);
            if (hb != null) { yield return StartCoroutine(RollOutShip(hb)); yield break; }
            yield return StartCoroutine(StackFromAbove());
        }

        /// <summary>
        /// Result of PlanConvoy: the signed arm swing in degrees, the ground point the swung arms
        /// reach, the trailer's heading there, the outbound road, and a return road that may be
        /// null.
        /// </summary>
        private class ConvoyPlan { public float swing; public Vector3 pick, heading; public ConvoyRoads.Road road, back; }

        private IEnumerator RollOutShip(Building hb)
        {
            busy = true;
            status = "Rolling Starship out of the High Bay";
            var gm = GameManager.I;
            Site site = building.site;
            Transform shipHome = ship.parent;

            SetShip(0f, Vector3.zero, Quaternion.identity);
            ship.localScale = Vector3.one;
            // Vertical distance from the ship's engine mount up to its pivot at rest, used to sit
            // the ship's base on the trailer deck.
            float halfH = ship.position.y - shipMount.position.y;
            Vector3 restW = shipHome.TransformPoint(shipRest);
            // Arm midpoint at ship rest height: the vertical axis about which the arms and the
            // ship swing.
            Vector3 mid = (armL.position + armR.position) * 0.5f;
            mid.y = restW.y;

            // The door and the trailer start lie on the high bay's local z axis at -0.86 times
            // def.size.y; the trailer starts 3 units nearer the centre, and the convoy leaves
            // along -forward.
            Vector3 door = hb.transform.TransformPoint(new Vector3(0,
                0, -hb.def.size.y * 2f * 0.43f));
            Vector3 outDir = -hb.transform.forward;
            Vector3 trailerStart = hb.transform.TransformPoint(new Vector3(0,
                0, -hb.def.size.y * 2f * 0.43f + 3f));

            ConvoyPlan plan = PlanConvoy(hb, restW, mid, trailerStart, door, outDir);
            if (plan == null)
            {
                // No workable road. StackFromAbove takes over busy and status and clears them at
                // its end.
                yield return StartCoroutine(StackFromAbove());
                yield break;
            }
            float swing = plan.swing;
            Vector3 pick = plan.pick;
            Vector3 seat = site.Ground(pick);
            Quaternion trailerRot = Quaternion.LookRotation(plan.heading, Vector3.up);
            // Ship rotation relative to the trailer, chosen so that with the trailer at trailerRot
            // the ship has its home rotation turned by swing, the pose the swung arms meet.
            Quaternion shipRotOnStand = Quaternion.Inverse(trailerRot)
                                        * (shipHome.rotation * Quaternion.AngleAxis(swing, Vector3.up));
            // Deck height 0.8 + 0.32 above the pick point; dyGround is the ship offset from rest
            // that puts the ship's base on that deck.
            float deckY = seat.y + 0.8f + 0.32f;
            float dyGround = deckY + halfH - restW.y;

            Transform doorNode = FindChild(hb.transform, "HighBayDoor");
            ShipConvoy convoy = ShipConvoy.Create(site, transform, site.Ground(trailerStart), outDir);
            ship.gameObject.SetActive(true);
            // Pins the ship to the trailer seat; called every frame while the convoy drives or
            // settles.
            System.Action ride = () =>
            {
                ship.position = convoy.SeatTop + Vector3.up * halfH;
                ship.rotation = convoy.TrailerRot * shipRotOnStand;
            };
            ride();

            // The door opens by squashing its y scale to 0.08 over 2.5 seconds, before the convoy
            // moves.
            if (doorNode != null)
                yield return StartCoroutine(Over(2.5f,
                    k => doorNode.localScale = new Vector3(1f, Mathf.Lerp(1f, 0.08f, Smooth(k)), 1f)));

            // Over 10 seconds the carriage heads to 5 above the grip height, the arms open fully
            // within the first third, and the swing grows toward the pick point for the whole
            // span. This runs alongside the drive.
            float c0 = carDy, cPrep = ShipCarriage(dyGround + 5f);
            StartCoroutine(Over(10f, k =>
            {
                SetCarriage(Mathf.Lerp(c0, cPrep, Smooth(k)));
                SetArms(Smooth(Mathf.Clamp01(k * 3f)), 0, swing * Smooth(k));
            }));
            convoy.Drive(plan.road, 3.2f);

            if (Viewing) gm.Notify("A new Starship is rolling out of the High Bay", RH.Cyan, building, Sfx.Beep);
            // guard caps the wait at 240 seconds, so a convoy that never arrives cannot hold the
            // tower forever.
            float guard = 0f;
            while (!convoy.Arrived && guard < 240f) { guard += Time.deltaTime; ride(); yield return null; }

            if (doorNode != null)
                StartCoroutine(Over(2.5f, k => doorNode.localScale =
                    new Vector3(1f, Mathf.Lerp(0.08f, 1f, Smooth(k)), 1f)));
            yield return StartCoroutine(Over(0.6f, k => { convoy.Settle(pick, trailerRot, k); ride(); }));
            // Waits up to 12 more seconds for the carriage to reach its prep height, then snaps it
            // there in case the wait ran out.
            for (float w = 0f; Mathf.Abs(carDy - cPrep) > 0.01f && w < 12f; w += Time.deltaTime)
                yield return null;
            SetCarriage(cPrep);

            status = "Mechazilla lifting Starship onto Super Heavy";
            // The carriage drops to the grip height, the arms close with a squeeze while keeping
            // the swing, and then the swung arms lift the ship 1.5 off the trailer.
            yield return StartCoroutine(Over(3f,
                k => SetCarriage(Mathf.Lerp(cPrep, ShipCarriage(dyGround), Smooth(k)))));
            yield return StartCoroutine(Over(0.8f, k => SetArms(1f - k, k, swing)));
            if (Viewing) { Audio.Play(Sfx.Impact, 0.4f, 1.1f, 0.06f); gm.rig.AddTrauma(0.03f); }

            yield return StartCoroutine(Over(2f, k =>
            {
                float b = dyGround + 1.5f * Smooth(k);
                // From here SetShipSwing places the ship, so it stays on the arc around the arm
                // midpoint instead of following the trailer.
                SetShipSwing(b, swing);
                SetCarriage(ShipCarriage(b));
            }));

            // If a return road was planned, the convoy drives back along it, and ConvoyHome
            // removes the convoy once it stops; the lift does not wait for either.
            if (plan.back != null)
                convoy.Drive(plan.back, 3.6f);
            StartCoroutine(ConvoyHome(convoy));

            // Climbs to 3 above rest at about 2.4 units per second, with the time clamped to 4 to
            // 12 seconds. Example: h0 = -20 gives 23 / 2.4 ≈ 9.6 seconds; h0 = -60 gives 26.25,
            // clamped to 12.
            float h0 = dyGround + 1.5f;
            yield return StartCoroutine(Over(Mathf.Clamp((3f - h0) / 2.4f, 4f, 12f), k =>
            {
                float b = Mathf.Lerp(h0, 3f, Smooth(k));
                SetShipSwing(b, swing);
                SetCarriage(ShipCarriage(b));
            }));

            // The arms and the ship swing back from swing to 0 together at height 3, then the ship
            // is lowered onto the booster.
            yield return StartCoroutine(Over(4.5f, k =>
            {
                float n = Mathf.Lerp(swing, 0f, Smooth(k));
                SetArms(0, 1f, n);
                SetShipSwing(3f, n);
            }));
            yield return StartCoroutine(Over(4f, k =>
            {
                float h = Mathf.Lerp(3f, 0f, Smooth(k));
                SetShip(h, Vector3.zero, Quaternion.identity);
                SetCarriage(ShipCarriage(h));
            }));
            if (Viewing) { Audio.Play(Sfx.Impact, 0.6f, 0.9f, 0.06f); gm.rig.AddTrauma(0.05f); }

            shipShown = true;
            yield return StartCoroutine(Park());
            if (gm != null)
                gm.Notify("Starship stacked on Super Heavy and ready to launch", RH.Green, building, Sfx.Complete);
            busy = false;
            status = "";
        }

        /// <summary>
        /// Searches for a spot where the trailer can stop under the swung arms, and for a road from
        /// the high bay door to it. Each candidate pairs a swing angle near SwingDeg, on either
        /// side, with a trailer heading roughly across the arm radius. Candidates are checked for
        /// straight clearance, costed by the flood field from outside the door plus penalties, and
        /// sorted. Up to 16 of the cheapest then get real pathfinding and road building, and the
        /// first valid road wins; null means none worked.
        /// </summary>
        private ConvoyPlan PlanConvoy(Building hb, Vector3 restW, Vector3 mid,
            Vector3 trailerStart, Vector3 door, Vector3 outDir)
        {
            var map = new ConvoyRoads(building.site, building, TowerOutline(), 0.35f);
            outDir = RH.Flat(outDir).normalized;
            Vector3 start = RH.Flat(trailerStart);
            Vector3 doorF = RH.Flat(door + outDir * 14f);
            Vector3 restF = RH.Flat(restW);

            // Fixed opening stretch of 11.8 along outDir from the trailer start; every candidate
            // road begins with it.
            var basin = new List<Vector3> { start, start + outDir * 11.8f };
            float reach = (doorF - start).magnitude + 2f;
            var field = map.Flood(doorF, default(Vector3), default(Vector3), 0f);

            // Five swing angles from 66 to 90 degrees, each tried with both signs.
            float[] swings = { SwingDeg, SwingDeg + 6f, SwingDeg - 6f, SwingDeg + 12f, SwingDeg - 12f };
            var options = new List<(float cost, float swing, Vector3 pick, Vector3 along)>();
            foreach (float a0 in swings)
            {
                foreach (float sign in new[] { 1f, -1f })
                {
                    // pick is the ship's rest point rotated about the arm midpoint by the signed
                    // angle. ortho is perpendicular to the radius through pick, so the trailer
                    // passes across the arms' reach.
                    Vector3 pick = RH.Flat(mid + Quaternion.AngleAxis(sign * a0, Vector3.up) * (restW - mid));
                    Vector3 across = (pick - RH.Flat(mid)).normalized;
                    Vector3 ortho = Vector3.Cross(Vector3.up, across).normalized;
                    foreach (float o0 in new[] { 1f, -1f })
                    foreach (float dev in Deviations(ortho * o0))
                    {
                        Vector3 dir = Quaternion.AngleAxis(dev, Vector3.up) * (ortho * o0);
                        // Trailer lane: the stretch from 8 behind pick to 2.1 past it must pass
                        // SegmentClear at 1.35, the stretch on to 11.8 past it at 0.95, and the
                        // point 2 beyond the end needs Clearance of at least 0.8.
                        Vector3 basin2 = pick - dir * 8f;
                        Vector3 end = pick + dir * 11.8f;
                        Vector3 mid2 = pick + dir * 2.1f;
                        if (!map.SegmentClear(basin2, mid2, 1.35f)
                            || !map.SegmentClear(mid2, end, 0.95f)) continue;
                        if (map.Clearance(end + dir * 2f) < 0.8f) continue;
                        float cost = map.Cost(field, basin2);
                        // A cost of float.MaxValue is treated as unreachable, and the candidate is
                        // skipped.
                        if (cost == float.MaxValue) continue;
                        // Penalties are 0.6 per degree the swing differs from SwingDeg and 0.25
                        // per degree of heading deviation, plus 15 when the lane's far end is
                        // nearer the rest point than the mirror point 11.8 behind pick. Example:
                        // a0 = 84 with dev = -12 adds 3.6 + 3 = 6.6.
                        cost += Mathf.Abs(a0 - SwingDeg) * 0.6f + Mathf.Abs(dev) * 0.25f;
                        if ((end - restF).magnitude < (pick - dir * 11.8f - restF).magnitude)
                            cost += 15f;
                        options.Add((cost, sign * a0, pick, dir));
                    }
                }
            }
            options.Sort((a, b) => a.cost.CompareTo(b.cost));

            // Only the 16 cheapest candidates are tried. The point appended is the lane end, so
            // the road finishes with the trailer across the pick point.
            for (int i = 0; i < options.Count && i < 16; i++)
            {
                var o = options[i];
                var path = map.PathTo(field, o.pick - o.along * 8f);
                if (path == null) continue;
                path.Add(o.pick + o.along * 11.8f);
                var road = map.Build(basin, path, 17.8f);
                if (!map.Valid(road, hb, reach)) continue;
                var back = PlanReturn(map, road, door, outDir);
                // back may be null; the convoy then stays where it stopped until ConvoyHome
                // shrinks it.
                return new ConvoyPlan { swing = o.swing, pick = o.pick, heading = o.along, road = road, back = back };
            }
            return null;
        }

        /// <summary>
        /// Heading deviations to try, in degrees: every multiple of 6 from -36 to 36, plus the
        /// angles to the eight world directions at multiples of 45 degrees that lie within 36
        /// degrees and are not within 0.5 of a multiple of 6. Example: if along is 20 degrees off
        /// world forward, the list gains the deviation that turns along onto forward.
        /// </summary>
        private static List<float> Deviations(Vector3 along)
        {
            var list = new List<float>();
            for (int d = -6; d <= 6; d++) list.Add(d * 6f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                float a = Vector3.SignedAngle(along, d, Vector3.up);
                if (Mathf.Abs(a) <= 36f && Mathf.Abs(a % 6f) > 0.5f) list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Plans the convoy's way back. It tries continuing straight past the road end by 4, 8, 12
        /// or 16, then paths from there to a point 12 outside the door. The first blocked straight
        /// extension ends the search, since every longer one covers it. A path is rejected if its
        /// first step turns back against the end direction (dot below -0.2), if the built road is
        /// longer than 250, or if Valid fails.
        /// </summary>
        private ConvoyRoads.Road PlanReturn(ConvoyRoads map, ConvoyRoads.Road road, Vector3 door, Vector3 outDir)
        {
            var basin = road.TailFrom(road.Length - 11.8f);
            Vector3 flatEnd = road.pts[road.pts.Count - 1];
            Vector3 d = road.EndDir();
            Vector3 start = RH.Flat(door + outDir * 12f);
            var field = map.Flood(start, flatEnd - d * 17.8f, flatEnd + d * 0.5f, 2.2f);
            foreach (float back in new[] { 4f, 8f, 12f, 16f })
            {
                Vector3 join = flatEnd + d * back;
                if (!map.SegmentClear(flatEnd, join, 1.35f)) break;
                var path = map.PathTo(field, join);
                if (path == null) continue;
                // After reversing, path[0] is treated as the join end by the direction check
                // below.
                path.Reverse();
                if (path.Count > 1 && Vector3.Dot(RH.Flat(path[1] - path[0]).normalized, d) < -0.2f)
                    continue;
                var r = map.Build(basin, path, 0f);
                if (r.Length > 250f) continue;
                if (!map.Valid(r, null, 0f)) continue;
                return r;
            }
            return null;
        }

        /// <summary>
        /// Approximates the tower's ground footprint as rectangles for road planning. It samples
        /// the triangles of direct children other than the moving parts and convoys within a band
        /// 0.3 to 5 above the building base, bins the hit points into 0.5 cells on x and z, and
        /// merges each row's consecutive cells into one rect. The result is cached, so later mesh
        /// changes are not seen.
        /// </summary>
        private List<Rect> TowerOutline()
        {
            if (towerOutline != null) return towerOutline;
            towerOutline = new List<Rect>();
            float baseY = building.transform.position.y;
            var cells = new HashSet<Vector2Int>();
            foreach (Transform child in transform)
            {
                if (child == carriage || child == booster || child == ship ||
                    child.GetComponent<ShipConvoy>() != null) continue;
                foreach (var mf in child.GetComponentsInChildren<MeshFilter>())
                {
                    Mesh m = mf.sharedMesh;
                    if (m == null || !m.isReadable) continue;
                    var v = m.vertices;
                    var tris = m.triangles;
                    Matrix4x4 ltw = mf.transform.localToWorldMatrix;
                    for (int t = 0; t < tris.Length; t += 3)
                    {
                        Vector3 a = ltw.MultiplyPoint3x4(v[tris[t]]);
                        Vector3 b = ltw.MultiplyPoint3x4(v[tris[t + 1]]);
                        Vector3 c = ltw.MultiplyPoint3x4(v[tris[t + 2]]);
                        // Skips triangles wholly below or above the band; triangles that straddle
                        // it are sampled, and their points are filtered one by one.
                        if (Mathf.Max(a.y, Mathf.Max(b.y, c.y)) < baseY + 0.3f) continue;
                        if (Mathf.Min(a.y, Mathf.Min(b.y, c.y)) > baseY + 5f) continue;
                        // Samples a barycentric grid over the triangle, with i + j ≤ steps,
                        // spacing about 0.4 along the longest edge and at most 60 steps. Example:
                        // a longest edge of 2 gives 5 steps and 21 points.
                        float span = Mathf.Max(Mathf.Max((a - b).magnitude, (b - c).magnitude), (a - c).magnitude);
                        int steps = Mathf.Clamp(Mathf.CeilToInt(span / 0.4f), 1, 60);
                        for (int i = 0; i <= steps; i++)
                            for (int j = 0; j <= steps - i; j++)
                            {
                                Vector3 p = a + (b - a) * ((float)i / steps) + (c - a) * ((float)j / steps);
                                if (p.y < baseY + 0.3f || p.y > baseY + 5f) continue;
                                cells.Add(new Vector2Int(Mathf.FloorToInt(p.x / 0.5f), Mathf.FloorToInt(p.z / 0.5f)));
                            }
                    }
                }
            }
            // Groups cells by z row, then merges runs of consecutive x. Example: a row at z index
            // 4 holding x indices 2, 3, 4 and 7 yields rects from x 1.0 to 2.5 and from 3.5 to
            // 4.0, both spanning z 2.0 to 2.5.
            var rows = new Dictionary<int, List<int>>();
            foreach (var c in cells)
            {
                if (!rows.TryGetValue(c.y, out var xs)) rows[c.y] = xs = new List<int>();
                xs.Add(c.x);
            }
            foreach (var row in rows)
            {
                var xs = row.Value;
                xs.Sort();
                int start = xs[0], prev = xs[0];
                // The loop runs one step past the end so that the final run is always written out.
                for (int i = 1; i <= xs.Count; i++)
                {
                    if (i < xs.Count && xs[i] == prev + 1) { prev = xs[i]; continue; }
                    towerOutline.Add(Rect.MinMaxRect(start * 0.5f, row.Key * 0.5f,
                        (prev + 1) * 0.5f, (row.Key + 1) * 0.5f));
                    if (i < xs.Count) start = prev = xs[i];
                }
            }
            // With no readable mesh in the band, the building's footprint is used instead,
            // spanning the centres of its first and last cells.
            if (towerOutline.Count == 0)
            {
                Vector3 o = building.site.Origin;
                Vector3 min = o + Grid.CellCentre(building.footMin.x, building.footMin.y);
                Vector3 max = o + Grid.CellCentre(building.footMin.x + building.footSize.x - 1,
                    building.footMin.y + building.footSize.y - 1);
                towerOutline.Add(Rect.MinMaxRect(min.x, min.z, max.x, max.z));
            }
            return towerOutline;
        }

        /// <summary>
        /// Waits until the convoy arrives, is destroyed, or 240 seconds pass; after a further 1.5
        /// seconds it shrinks the convoy away if it still exists.
        /// </summary>
        private IEnumerator ConvoyHome(ShipConvoy c)
        {
            float guard = 0f;
            while (c != null && !c.Arrived && guard < 240f)
            {
                guard += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(1.5f);
            if (c != null) c.ShrinkAway();
        }

        /// <summary>
        /// Searches inactive objects too, and the root itself; returns the first name match, or
        /// null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Delivery from above: the carriage rises to 13 above the ship's rest with the arms 0.6
        /// open, the ship appears flattened and grows to full height with a vapour puff, the arms
        /// grip, and ship and carriage descend together onto the booster over 5 seconds.
        /// </summary>
        private IEnumerator StackFromAbove()
        {
            busy = true;
            status = "Stacking Starship on the booster";
            float c0 = carDy, cc = ShipCarriage(13f);
            yield return StartCoroutine(Over(3f, k => { SetCarriage(Mathf.Lerp(c0, cc, Smooth(k))); SetArms(Smooth(k) * 0.6f); }));

            ship.gameObject.SetActive(true);
            SetShip(13f, Vector3.zero, Quaternion.identity);
            ship.localScale = new Vector3(1f, 0.02f, 1f);
            if (Viewing)
                FX.Make("stackvapour", ship.position, new FX.P
                {
                    rate = 0f, count = 30, life = 1.6f, lifeVar = 0.3f, speed = 2f, size = 4f, sizeVar = 0.4f,
                    sizeEnd = 2f, duration = 1f, loop = false,
                    c0 = new Color(1, 1, 1, 0.55f), c1 = new Color(1, 1, 1, 0f), tex = Mats.Smoke,
                    shape = ParticleSystemShapeType.Sphere, radius = 3f, worldSpace = true
                }, null);
            yield return StartCoroutine(Over(0.8f, k => ship.localScale = new Vector3(1f, Mathf.Lerp(0.02f, 1f, Tween.Evaluate(Ease.OutCubic, k)), 1f)));
            yield return StartCoroutine(Over(0.45f, k => SetArms(0.6f * (1f - k), k)));

            yield return StartCoroutine(Over(5f, k =>
            {
                float e = Mathf.Lerp(13f, 0f, Smooth(k));
                SetShip(e, Vector3.zero, Quaternion.identity);
                SetCarriage(ShipCarriage(e));
            }));
            shipShown = true;
            yield return StartCoroutine(Park());
            if (GameManager.I != null)
                GameManager.I.Notify("Starship stacked on Super Heavy and ready to launch", RH.Green, building, Sfx.Complete);
            busy = false;
            status = "";
        }

        // ---------- new rollout ----------

        private IEnumerator Rollout()
        {
            busy = true;
            status = "A new Super Heavy is being rolled out";
            Rest();
            booster.gameObject.SetActive(true);
            booster.localScale = new Vector3(1f, 0.02f, 1f);
            yield return StartCoroutine(Over(1.2f, k => booster.localScale = new Vector3(1f, Mathf.Lerp(0.02f, 1f, Tween.Evaluate(Ease.OutCubic, k)), 1f)));
            boosterHome = true;
            if (GameManager.I != null)
                GameManager.I.Notify("A new Super Heavy has been rolled out to the launch mount", RH.Cyan, building, Sfx.Complete);
            busy = false;
            status = "";
        }
    }
}
