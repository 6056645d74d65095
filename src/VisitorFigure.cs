/*
 * Builds a small box-and-ball figure that tours a list of buildings on one site and then walks
 * back to its spawn point. Spawn places the figure, builds the model and label, and calls Next to
 * aim at the first stop. Update runs a state machine: Walk to a stop, Pause there for several
 * seconds, then Next picks the following stop; after the last one GoHome switches to Home, and
 * arriving there sets Done. Walk moves the figure along PathFollow waypoints and treats six
 * seconds without progress as arrival. Animate turns the current speed and state into limb, bob
 * and head motion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>
    /// Elon walks a tour around a site. He stops at each building, looks at it, and moves on;
    /// after the last stop he walks back to where he started and is done.
    ///
    /// Targets come from Nav.FreeSpot and routing from PathFollow.
    /// </summary>
    public class VisitorFigure : MonoBehaviour
    {
        /// <summary>
        /// Done is reached only by arriving in Home; Walk and Pause alternate until the stops run
        /// out.
        /// </summary>
        enum St { Walk, Pause, Home, Done }

        /// <summary>
        /// Top walking speed in units per second; Animate also divides by it to scale the limb
        /// swing from 0 to 1.
        /// </summary>
        const float WALK = 1.9f;

        Site site;
        readonly List<Building> stops = new List<Building>();
        /// <summary>
        /// Starts at -1 so the Next call in Spawn moves it to the first stop, index 0.
        /// </summary>
        int idx = -1;
        Vector3 home;
        Vector3 target;
        Building looking;
        St st = St.Walk;
        float timer;
        float phase;
        float speed;
        /// <summary>
        /// Seconds without getting at least 0.3 closer than bestD; reset by Next and GoHome for
        /// each new target.
        /// </summary>
        float stall;
        float bestD;
        readonly PathFollow path = new PathFollow { clearance = 0 };

        Transform body, lLeg, rLeg, lArm, rArm, head;
        WorldLabel label;

        public bool Done => st == St.Done;

        /// <summary>Build parented under the given transform and start walking to the first stop.</summary>
        public static VisitorFigure Spawn(Site s, Vector3 at, Quaternion facing, List<Building> tour, Transform parent)
        {
            var go = new GameObject("Elon");
            go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(s.Ground(at), facing);
            var v = go.AddComponent<VisitorFigure>();
            v.site = s;
            v.home = s.Ground(at);
            v.stops.AddRange(tour);
            v.BuildModel();
            v.label = WorldLabel.Attach(go.transform, s.id, "ELON", RH.Gold, 2.35f);
            // Next takes the approach direction from the figure's current position, so the
            // transform must already be placed here.
            v.Next();
            // Starts at 0.6 scale and grows to full size over 0.35 s with an overshoot ease.
            go.transform.localScale = Vector3.one * 0.6f;
            Tween.Scale(go.transform, Vector3.one, 0.35f, Ease.OutBack);
            return v;
        }

        void BuildModel()
        {
            var black = VehicleKit.Paint("tshirt", new Color(0.05f, 0.05f, 0.055f), 0f, 0.25f);
            var navy = VehicleKit.Paint("jeans", new Color(0.14f, 0.17f, 0.26f), 0f, 0.30f);
            var skin = VehicleKit.Paint("skin", new Color(0.86f, 0.68f, 0.56f), 0f, 0.35f);
            var hair = VehicleKit.Paint("hair", new Color(0.16f, 0.12f, 0.09f), 0f, 0.30f);
            var shoe = VehicleKit.Paint("shoes", new Color(0.04f, 0.04f, 0.04f), 0.10f, 0.5f);

            // Head, legs and arms hang under Body, so the bob Animate applies to Body carries them
            // all.
            body = Kit.Node("Body", transform, Vector3.zero).transform;
            Kit.Box(body, new Vector3(0f, 1.20f, 0f), new Vector3(0.52f, 0.62f, 0.30f), black);
            Kit.Box(body, new Vector3(0f, 0.92f, 0f), new Vector3(0.46f, 0.12f, 0.27f), navy);       // jeans band
            Kit.Cyl(body, new Vector3(0f, 1.50f, 0f), 0.06f, 0.10f, skin);

            head = Kit.Node("Head", body, new Vector3(0f, 1.60f, 0f)).transform;
            Kit.Ball(head, new Vector3(0f, 0.09f, 0f), 0.25f, skin).transform.localScale = new Vector3(0.22f, 0.27f, 0.24f);
            Kit.Ball(head, new Vector3(0f, 0.17f, -0.02f), 0.25f, hair).transform.localScale = new Vector3(0.23f, 0.15f, 0.24f);

            // Leg nodes sit at hip height with their boxes offset downward, so rotating a node
            // swings the leg about the hip; the arms work the same way from the shoulder.
            lLeg = Kit.Node("LLeg", body, new Vector3(-0.12f, 0.90f, 0f)).transform;
            rLeg = Kit.Node("RLeg", body, new Vector3(0.12f, 0.90f, 0f)).transform;
            foreach (var leg in new[] { lLeg, rLeg })
            {
                Kit.Box(leg, new Vector3(0f, -0.44f, 0f), new Vector3(0.19f, 0.86f, 0.21f), navy);
                Kit.Box(leg, new Vector3(0f, -0.86f, 0.05f), new Vector3(0.18f, 0.08f, 0.30f), shoe);
            }

            lArm = Kit.Node("LArm", body, new Vector3(-0.33f, 1.46f, 0f)).transform;
            rArm = Kit.Node("RArm", body, new Vector3(0.33f, 1.46f, 0f)).transform;
            foreach (var arm in new[] { lArm, rArm })
            {
                Kit.Box(arm, new Vector3(0f, -0.13f, 0f), new Vector3(0.17f, 0.26f, 0.18f), black);
                Kit.Box(arm, new Vector3(0f, -0.44f, 0f), new Vector3(0.12f, 0.38f, 0.13f), skin); // hands
            }
        }

        // --- walking ---------------------------------------------------------

        void Next()
        {
            idx++;
            bestD = float.MaxValue;
            stall = 0f;
            path.Clear();
            // A destroyed building fails this check and falls through to the skip below.
            if (idx < stops.Count && stops[idx])
            {
                var b = stops[idx];
                var bp = b.transform.position;
                // Points from the building toward the figure, so he stops on the side he
                // approaches from.
                var dir = RH.Flat(transform.position - bp).normalized;
                // If he stands on the building's centre the direction is undefined, so +x is used
                // instead.
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.right;
                // Half the larger footprint side plus 1.6; a 4 by 6 footprint gives 3 + 1.6 = 4.6
                // units from the centre.
                float standoff = Mathf.Max(b.def.WorldSize.x, b.def.WorldSize.z) * 0.5f + 1.6f;
                target = Nav.FreeSpot(site, site.Ground(bp + dir * standoff), 0);
                looking = b;
                st = St.Walk;
                return;
            }
            // Skips a destroyed stop by recursing once per stale slot; after the last slot he
            // heads home.
            if (idx < stops.Count) { Next(); return; } // stale slot
            GoHome();
        }

        /// <summary>Send him back to where he started; does nothing once he is heading home or done.</summary>
        public void GoHome()
        {
            // Guards against restarting the walk home, and keeps Done final.
            if (st == St.Home || st == St.Done) return;
            st = St.Home;
            target = home;
            looking = null;
            bestD = float.MaxValue;
            stall = 0f;
            path.Clear();
        }

        void Update()
        {
            if (!GameManager.I || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            // A zero delta, as when time is frozen, would freeze the walk and count as stalled
            // time, so the frame is skipped.
            if (dt <= 0f) return;
            switch (st)
            {
                case St.Walk:
                case St.Home:
                    if (Walk(dt))
                    {
                        // Zeroing speed lets Animate ease the limbs back to rest.
                        if (st == St.Home) { st = St.Done; speed = 0f; }
                        else
                        {
                            st = St.Pause;
                            // Pauses 6 to 9 s; with 60% chance he points for 2.2 s, starting when
                            // the countdown reaches pointT + 2.2. Example: pointT 2 points while
                            // timer falls from 4.2 to 2; -1 never points.
                            timer = Random.Range(6f, 9f);
                            pointT = Random.value < 0.6f ? Random.Range(1f, 3f) : -1f;
                            // Only the view you are standing in says anything.
                            if (looking && GameManager.I.View == site.id)
                            {
                                FX.Shockwave(looking.transform.position + Vector3.up * 0.3f, 6f,
                                    new Color(RH.Gold.r, RH.Gold.g, RH.Gold.b, 0.5f));
                                Juice.FloatText(looking.Top, "INSPECTION", RH.Gold);
                            }
                        }
                    }
                    break;
                case St.Pause:
                    timer -= dt;
                    // Slows at 6 units/s², so from full walking speed the legs settle in about a
                    // third of a second.
                    speed = Mathf.MoveTowards(speed, 0f, dt * 6f);
                    if (looking)
                    {
                        var face = RH.Flat(looking.transform.position - transform.position);
                        // Skips turning when the building's centre is almost under him, where
                        // LookRotation has no usable direction; 1 - exp(-dt·k) makes the turn rate
                        // independent of frame rate.
                        if (face.sqrMagnitude > 0.01f)
                            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(face),
                                1f - Mathf.Exp(-dt * 5f));
                    }
                    if (timer <= 0f) Next();
                    break;
            }
            Animate(dt);
        }

        bool Walk(float dt)
        {
            var p = transform.position;
            float rem = RH.Flat(target - p).magnitude;
            // Arrival is within 0.7 units horizontally, or within 2.5 once the path reports its
            // end reached.
            if (rem < 0.7f || (path.Reached(p) && rem < 2.5f)) return true;
            // Progress is measured by the best distance so far, not distance-since-last-frame:
            // something wedged against us would reset it every frame and hold us forever.
            if (rem < bestD - 0.3f) { bestD = rem; stall = 0f; }
            else stall += dt;
            // A stall counts as arrival, so a blocked figure still pauses at the stop or finishes
            // Done on the way home.
            if (stall > 6f) return true; // blocked; give up quietly
            var wp = path.Next(site, p, target);
            // With no route he heads straight for the target.
            if (path.NoRoute) wp = target;
            var d = RH.Flat(wp - p);
            // Floor keeps the direction division finite when the waypoint is on top of him.
            float len = Mathf.Max(0.001f, d.magnitude);
            // Accelerates at 4 units/s², reaching 1.9 from standstill in about half a second.
            speed = Mathf.MoveTowards(speed, WALK, dt * 4f); // unhurried — he is sightseeing
            // The step is capped at the waypoint distance so he never overshoots it.
            var np = p + d / len * Mathf.Min(len, speed * dt);
            // Height is taken from the terrain under the new position.
            np.y = site.HeightAt(np);
            transform.position = np;
            if (d.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d),
                    1f - Mathf.Exp(-dt * 8f));
            return false;
        }

        void Animate(float dt)
        {
            // Swing amplitude follows speed; phase keeps advancing at least at 10% rate so a
            // resting figure stays in step when it starts again.
            float t = Mathf.Clamp01(speed / WALK);
            phase += dt * 7.5f * Mathf.Max(t, 0.1f);
            float s = Mathf.Sin(phase);
            // Absolute cosine gives two bobs per stride, up to 0.04 units at full speed.
            body.localPosition = new Vector3(0f, Mathf.Abs(Mathf.Cos(phase)) * 0.04f * t, 0f);
            lLeg.localRotation = Quaternion.Euler(s * 28f * t, 0f, 0f);
            rLeg.localRotation = Quaternion.Euler(-s * 28f * t, 0f, 0f);
            lArm.localRotation = Quaternion.Euler(-s * 22f * t, 0f, -5f);

            // Points only inside the pause window chosen on arrival; otherwise the arm swings
            // opposite the left one.
            if (st == St.Pause && pointT > 0f && timer < pointT + 2.2f && timer > pointT)
                rArm.localRotation = Quaternion.Slerp(rArm.localRotation, Quaternion.Euler(-120f, 0f, 8f),
                    1f - Mathf.Exp(-dt * 8f));                                       // pointing at the building
            else rArm.localRotation = Quaternion.Slerp(rArm.localRotation, Quaternion.Euler(s * 22f * t, 0f, 5f),
                1f - Mathf.Exp(-dt * 10f));                                          // swinging

            // While he stands at a building, nod and glance slowly about.
            float nod = st == St.Pause ? -14f : 0f;
            // Uses Time.time rather than phase, so the glance keeps moving while the legs are
            // still.
            float glance = st == St.Pause ? Mathf.Sin(Time.time * 0.7f) * 18f : 0f;
            head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(nod, glance, 0f),
                1f - Mathf.Exp(-dt * 4f));
        }

        /// <summary>
        /// Countdown value at which the pointing window ends; negative means no pointing this
        /// pause.
        /// </summary>
        float pointT;

        void OnDestroy()
        {
            // The label's GameObject is destroyed along with the figure.
            if (label) Destroy(label.gameObject);
        }
    }
}
