/*
 * Spawns and runs one rover on the Moon or Mars. Spawn picks a perimeter-to-perimeter route,
 * builds a six-wheel Mars model or a four-wheel lunar model from baked mesh batches, and poses it
 * once before its first frame. Each frame Update runs Drive, then Pose, then Effects, in that
 * order. Drive moves the root along the terrain through the Drive, Look and Leave states and
 * writes speed, yaw, yawRate and steerVis. Pose reads those values to set the wheels, chassis,
 * struts, mast, arm and hop, and Effects reads speed and hop for dust and tracks. Leave shrinks
 * the rover away before it is destroyed, and OnDestroy frees the baked meshes and the label.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace WelraTo
{
    /// <summary>
    /// One autonomous rover on either map.
    ///
    /// The mars rover drives a survey route with stops; the lunar rover drives a route around the hab
    /// with a crew aboard who wave at the base. Both reuse <see cref="Nav"/> and <see cref="Tween"/>.
    /// </summary>
    public class Rover : MonoBehaviour
    {
        /// <summary>
        /// Radius, measured from the site origin, of the circle on which PickRoute places candidate
        /// entry and exit points.
        /// </summary>
        const float Edge = 110f;
        public Site site;
        public RoverKind kind;
        public string displayName;

        // Wheel bookkeeping: each wheel knows its hub position on the chassis, its current hub height,
        // and its spin. The body settles on the average of the wheels below it.
        class Wheel
        {
            /// <summary>
            /// Rest hub position in rover space. Its x and z stay fixed, while hubY carries the
            /// live height.
            /// </summary>
            public Vector3 local;
            public Transform node, spin;
            /// <summary>
            /// Front wheels get +1 and rear wheels -1, so they steer in opposite directions. The
            /// Mars middle pair gets 0 and never steers.
            /// </summary>
            public float steerSign;
            /// <summary>
            /// Smoothed hub height relative to the rover root. It starts at the rest height and
            /// eases toward the terrain in Pose.
            /// </summary>
            public float hubY;
            public float spinAngle;
            /// <summary>
            /// -1 for the left side and +1 for the right. It sorts wheels into roll sums and picks
            /// the strut side.
            /// </summary>
            public int side;
        }

        /// <summary>
        /// Kept in AddWheel order. PoseLRV maps each wheel's index to three consecutive strut
        /// slots, so this order must match the strut layout.
        /// </summary>
        readonly List<Wheel> wheels = new List<Wheel>();
        /// <summary>
        /// Every mesh baked for this rover is recorded here and released together in OnDestroy.
        /// </summary>
        readonly List<Mesh> owned = new List<Mesh>();
        /// <summary>
        /// The Mars model fills slots 0 to 7, four per side. The lunar model fills all 12, three
        /// per wheel.
        /// </summary>
        readonly Strut[] struts = new Strut[12];
        readonly Transform[] bogieBall = new Transform[2];
        readonly List<ParticleSystem> tails = new List<ParticleSystem>();

        // Route following across the terrain.
        readonly PathFollow path = new PathFollow { clearance = 1 };
        /// <summary>
        /// Route distances, in ascending order, at which the Mars rover halts for a survey.
        /// nextStop indexes the next one still pending.
        /// </summary>
        readonly List<float> stops = new List<float>();

        TyreTracks tracks;
        WorldLabel label;

        Transform chassis;
        Transform mastPan, mastTilt;
        Transform shoulder, elbow, turret, flash;
        Transform armWave;
        ParticleSystem dust;

        float wheelR;
        float cruise, turnRate, accel;
        /// <summary>
        /// yaw and yawRate are in degrees and degrees per second. steerVis is only the displayed
        /// steering angle of the wheel nodes.
        /// </summary>
        float yaw, speed, steerVis, yawRate, pitch, roll, chassisY;
        /// <summary>
        /// hop is the lunar body's height above the terrain during a bounce, hopV its vertical
        /// velocity, and bumpT the cooldown before the next bounce.
        /// </summary>
        float hop, hopV, bumpT;
        /// <summary>
        /// Seconds of play since spawn. Drive sends the rover away once this passes 480.
        /// </summary>
        float life;

        // Route
        float travelled, routeLen;
        /// <summary>
        /// Stall timers. noRouteT counts time without a route, and blockedT counts time with an
        /// obstacle ahead.
        /// </summary>
        float noRouteT, blockedT;
        /// <summary>
        /// Perimeter point the route ends at. Getting within 4 units of it makes the rover leave.
        /// </summary>
        Vector3 exit;
        int nextStop;
        enum St { Drive, Look, Leave }
        St st;
        /// <summary>
        /// During Look, lookT is the elapsed time, lookDur the stop length, and lookNext the
        /// elapsed time at which the mast picks its next target.
        /// </summary>
        float lookT, lookDur, lookNext;

        // Head and attention
        float flashT;
        bool selfie;
        bool waved;
        /// <summary>
        /// The plain names hold the current mast angles, and the T-suffixed names hold targets the
        /// mast eases toward.
        /// </summary>
        float headYaw, headPitch, headYawT, headPitchT, glanceT;
        /// <summary>
        /// armT runs from 0 (stowed) to 1 (deployed). waveT counts down the lunar crew's wave.
        /// </summary>
        float armT, waveT;
        /// <summary>
        /// Set by the shrink tween's callback in Leave, so Update stops before the object is
        /// destroyed.
        /// </summary>
        bool dead;

        /// <summary>Spawn a rover at a surface entrance and send it off across the map.</summary>
        public static Rover Spawn(Site s)
        {
            // Earth gets no rovers; they are for the Moon and Mars.
            if (s == null || s.id == SiteId.Earth) return null;
            // Any non-Earth site is treated as Mars only when its id is Mars; every other one gets
            // the lunar rover.
            var kind = s.id == SiteId.Mars ? RoverKind.Mars : RoverKind.Moon;

            // Grade the candidate paths and keep the one that crosses the least terrain.
            if (!PickRoute(s, out var entry, out var exit, out float length)) return null;

            var go = new GameObject(kind == RoverKind.Mars ? "MarsRover" : "LunarRover");
            // Passing true keeps the world position while the rover is parented under the site
            // root.
            go.transform.SetParent(s.root, true);
            var rv = go.AddComponent<Rover>();
            rv.site = s;
            rv.kind = kind;
            rv.exit = exit;
            rv.routeLen = length;
            rv.displayName = kind == RoverKind.Mars
                ? (Random.value < 0.5f ? "CURIOSITY" : "PERSEVERANCE") : "LUNAR ROVER";
            // The initial heading faces straight from entry to exit in the horizontal plane, so
            // the first carrot sits roughly ahead.
            rv.yaw = VehicleKit.Heading(RH.Flat(exit - entry));

            // The entry point is projected onto the ground before the model exists, and the build
            // below works in local space.
            go.transform.position = s.Ground(entry);
            go.transform.rotation = Quaternion.Euler(0, rv.yaw, 0);

            if (kind == RoverKind.Mars) rv.BuildMars(); else rv.BuildLRV();
            // snap makes the smoothing factor 1, so wheels and chassis land on the terrain at
            // once. This must follow the build because the chassis is only created there.
            rv.Pose(0.02f, true);

            // Survey stops along a long mars route. Picked up front so nothing else has to know about
            // them — the rover looks after them itself.
            if (kind == RoverKind.Mars)
            {
                // Routes over 120 units get two stops, one at 30–42% of the length and one at
                // 58–70%. For example, a 150-unit route stops at about 45–63 and 87–105 units, and
                // a 100-unit route gets one stop at 40–60 units.
                int n = length > 120f ? 2 : 1;
                for (int i = 0; i < n; i++)
                    rv.stops.Add(length * (n == 1 ? Random.Range(0.4f, 0.6f) : (i == 0 ? Random.Range(0.3f, 0.42f) : Random.Range(0.58f, 0.7f))));
            }

            // Attaches the floating name label, set higher for the taller Mars model. OnDestroy
            // removes it.
            rv.label = WorldLabel.Attach(go.transform, s.id, rv.displayName, RH.W(0.85f),
                                         kind == RoverKind.Mars ? 3.1f : 2.4f, 13, 70f);

            // The rover starts at 1/50 scale and pops up to full size. Pose divides by this scale
            // so the wheels still sample the terrain at their full-size positions while it grows.
            go.transform.localScale = Vector3.one * 0.02f;
            Tween.Scale(go.transform, Vector3.one, 0.8f, Ease.OutBack);
            return rv;
        }

        /// <summary>
        /// Try a ring of exit points on the perimeter and keep whichever route is flattest and shortest.
        /// Steep crossings are penalised heavily.
        /// </summary>
        static bool PickRoute(Site s, out Vector3 entry, out Vector3 exit, out float length)
        {
            // These are the out values when none of the ten tries finds a path. The method then
            // returns false and Spawn gives up.
            exit = entry = s.Origin;
            length = 0;
            float bestCost = float.MaxValue;

            // Ten random entry angles. The best-scoring route over all of them wins.
            for (int tries = 0; tries < 10; tries++)
            {
                float a = Random.value * Mathf.PI * 2f;
                // The exit sits across the circle, jittered by up to ±0.8 rad, so routes cross the
                // site without always passing through the centre.
                float opp = a + Mathf.PI + Random.Range(-0.8f, 0.8f);
                Vector3 e = s.Origin + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Edge;
                Vector3 x = s.Origin + new Vector3(Mathf.Cos(opp), 0, Mathf.Sin(opp)) * Edge;

                // Pairs with no path through the nav grid are skipped and never scored.
                var path = Nav.FindPath(s, e, x, clearance: 1);
                if (path == null) continue;

                float cost = 0, dist = 0;
                Vector3 prev = e;
                foreach (var p in path)
                {
                    Vector3 d = RH.Flat(p - prev); float len = d.magnitude;
                    // Each leg is sampled about every 3 units, with at least one step. A 10-unit
                    // leg becomes 4 steps of 2.5 units.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(len / 3f));
                    float prevH = s.HeightAt(prev);
                    for (int i = 1; i <= steps; i++)
                    {
                        Vector3 w = Vector3.Lerp(prev, p, (float)i / steps);
                        float h = s.HeightAt(w);
                        // Grade is rise over run for one sample step.
                        float grade = Mathf.Abs(h - prevH) / (len / steps);
                        // Grades above 0.12 cost an extra ten times their excess. A 0.2 grade
                        // costs 0.08×10+0.2 = 1.0, while a 0.1 grade costs only 0.1.
                        cost += Mathf.Max(0, grade - 0.12f) * 10f + grade;
                        prevH = h;
                    }
                    dist += len; prev = p;
                }
                // Length adds a mild penalty of 0.02 per unit, so a 220-unit route adds 4.4. Among
                // equally flat routes, the shorter one wins.
                cost += dist * 0.02f;
                if (cost < bestCost) { bestCost = cost; entry = e; exit = x; length = dist; }
            }

            // True as soon as any candidate produced a path, because every scored cost is finite.
            return bestCost < float.MaxValue;
        }

        // ---- Wheel geometry ----

        Wheel AddWheel(Vector3 local, float steerSign, int side)
        {
            // The wheel node hangs under the rover root rather than the chassis, so hub height is
            // set independently of body pitch. The spin child carries the tyre mesh and only
            // rolls.
            var w = new Wheel { local = local, steerSign = steerSign, side = side, hubY = local.y };
            w.node = Kit.Node("Wheel", transform, local).transform;
            w.spin = Kit.Node("Spin", w.node, Vector3.zero).transform;
            wheels.Add(w);
            return w;
        }

        // ---- Exploration Vehicle: six wheels on a boarded deck ----

        void BuildMars()
        {
            // Mars handling is slow and deliberate: cruise speed of 1.2–1.8, turn rate capped at
            // 22°/s, and gentle acceleration.
            wheelR = 0.26f;
            cruise = Random.Range(1.2f, 1.8f);
            turnRate = 22f;
            accel = 0.8f;

            var hull = Surf.HullLight;
            var foil = Surf.Foil;
            var trim = Surf.Trim;
            var dark = VehicleKit.Paint("roverdark", new Color(0.12f, 0.12f, 0.13f), 0.30f, 0.4f);
            var lens = VehicleKit.Paint("lens", new Color(0.015f, 0.015f, 0.02f), 0.3f, 0.95f);
            var rtg = VehicleKit.Paint("rtg", new Color(0.20f, 0.20f, 0.21f), 0.5f, 0.35f);
            var tyreM = VehicleKit.Paint("roverwheel", new Color(0.64f, 0.65f, 0.67f), 0.85f, 0.5f);
            var grouser = VehicleKit.Paint("grouser", new Color(0.42f, 0.43f, 0.45f), 0.8f, 0.4f);
            var strutM = VehicleKit.Paint("roverstrut", new Color(0.78f, 0.79f, 0.8f), 0.8f, 0.55f);

            // The body mesh sits on this node. Pose raises, pitches and rolls it from the wheel
            // heights.
            chassis = Kit.Node("Chassis", transform, Vector3.zero).transform;
            // One batch is reused throughout. Shapes added before each Bake call go onto the node
            // named in that call.
            var b = new MeshBatch();

            // ---- Body: a boarded ladder frame ----
            b.Box(new Vector3(0, 0.98f, 0), new Vector3(1.45f, 0.52f, 1.85f), hull, Vector3.zero, 0.03f);
            b.Box(new Vector3(0, 1.255f, -0.05f), new Vector3(1.52f, 0.03f, 1.98f), trim);

            // Side panels, recessed between the outside rails.
            foreach (float side in new[] { -1f, 1f })
            {
                b.Box(new Vector3(side * 0.735f, 0.98f, 0), new Vector3(0.02f, 0.40f, 1.7f), foil, Vector3.zero, 0.004f);
                // Headlamp nests.
                b.Box(new Vector3(side * 0.3f, 0.80f, 0.935f), new Vector3(0.2f, 0.07f, 0.04f), dark);
                b.Ball(new Vector3(side * 0.25f, 0.80f, 0.96f), Vector3.one * 0.05f, lens);
                b.Ball(new Vector3(side * 0.35f, 0.80f, 0.96f), Vector3.one * 0.05f, lens);
                // Shock mounts.
                b.Box(new Vector3(side * 0.86f, 0.92f, 0.32f), new Vector3(0.16f, 0.16f, 0.16f), dark);
            }

            // Deck plate carrying the payload.
            b.Box(new Vector3(0, 0.715f, 0), new Vector3(1.3f, 0.02f, 1.6f), foil, Vector3.zero, 0.004f);
            b.Box(new Vector3(-0.22f, 1.31f, 0.38f), new Vector3(0.42f, 0.08f, 0.3f), trim);
            b.Box(new Vector3(0.18f, 1.33f, -0.2f), new Vector3(0.36f, 0.11f, 0.26f), hull);
            b.Box(new Vector3(-0.25f, 1.32f, -0.15f), new Vector3(0.2f, 0.1f, 0.4f), foil, Vector3.zero, 0.005f);

            // Rear RTG column with its radiator fins.
            b.Cyl(new Vector3(0.05f, 1.27f, -0.78f), 0.06f, 0.2f, hull);
            // The radiator column leans 55° back. Its fins are placed in the column's own frame
            // and then rotated with it.
            var rtgRot = Quaternion.Euler(-55f, 0, 0);
            var rtgAt = new Vector3(0, 1.0f, -0.92f);
            b.Add(KitPro.CylMesh(0.2f, 0.72f, 16), rtg, rtgAt, rtgRot);
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f;
                var q = rtgRot * Quaternion.Euler(0, -a, 0);
                // Each of the 8 fins sits 45° apart around the tilted axis, 0.28 out from it and
                // 0.36 up it.
                Vector3 at = rtgAt + rtgRot * (Quaternion.Euler(0, -a, 0) * new Vector3(0.28f, 0.36f, 0));
                b.Add(KitPro.BevelBoxMesh(new Vector3(0.18f, 0.62f, 0.015f), 0.004f), rtg, at, q);
            }

            // Stalk with a high-gain dish.
            b.Rod(new Vector3(0, 1.1f, -0.8f), rtgAt + rtgRot * new Vector3(0, 0.2f, 0), 0.04f, dark);
            b.Rod(new Vector3(-0.45f, 1.27f, -0.45f), new Vector3(-0.45f, 1.5f, -0.45f), 0.035f, trim);
            b.Cyl(new Vector3(-0.45f, 1.5f, -0.45f), 0.28f, 0.035f,
                  VehicleKit.Paint("hga", new Color(0.42f, 0.43f, 0.45f), 0.6f, 0.45f),
                  new Vector3(-20f, 0, 25f), 6);

            // Mast stalk off the front corner.
            b.Box(new Vector3(0.42f, 1.32f, 0.72f), new Vector3(0.16f, 0.1f, 0.16f), trim);
            b.Rod(new Vector3(0.42f, 1.3f, 0.72f), new Vector3(0.42f, 2f, 0.72f), 0.045f, hull);

            b.Bake(chassis, "Body", owned);

            // ---- Mast head: yaw then tilt ----
            mastPan = Kit.Node("MastPan", chassis, new Vector3(0.42f, 2.02f, 0.72f)).transform;
            // The tilt pivot sits under the pan, so tilting happens after yawing. The head shapes
            // below are baked onto it.
            mastTilt = Kit.Node("MastTilt", mastPan, new Vector3(0, 0.06f, 0)).transform;

            b.Box(new Vector3(0, 0.06f, 0.02f), new Vector3(0.44f, 0.2f, 0.22f), hull, Vector3.zero, 0.02f);
            b.Cyl(new Vector3(0, 0.11f, 0.12f), 0.075f, 0.05f, lens, new Vector3(90, 0, 0));
            foreach (float side in new[] { -1f, 1f })
            {
                b.Cyl(new Vector3(side * 0.1f, 0.02f, 0.12f), 0.035f, 0.04f, lens, new Vector3(90, 0, 0));
                b.Cyl(new Vector3(side * 0.18f, 0.07f, 0.12f), 0.022f, 0.03f, lens, new Vector3(90, 0, 0));
            }
            b.Bake(mastTilt, "Head", owned);

            // ---- Sample arm: shoulder, elbow, turret ----
            shoulder = Kit.Node("Shoulder", chassis, new Vector3(-0.5f, 0.95f, 1.1f)).transform;
            b.Ball(Vector3.zero, Vector3.one * 0.13f, trim);
            b.Rod(Vector3.zero, new Vector3(0, 0, 0.72f), 0.05f, hull);
            b.Bake(shoulder, "UpperArm", owned);

            elbow = Kit.Node("Elbow", shoulder, new Vector3(0, 0, 0.72f)).transform;
            b.Ball(Vector3.zero, Vector3.one * 0.11f, trim);
            b.Rod(Vector3.zero, new Vector3(0, 0, 0.62f), 0.045f, hull);
            b.Bake(elbow, "Forearm", owned);

            turret = Kit.Node("Turret", elbow, new Vector3(0, 0, 0.62f)).transform;
            b.Box(new Vector3(0, 0, 0.1f), new Vector3(0.24f, 0.24f, 0.2f), trim);
            b.Cyl(new Vector3(0, -0.1f, 0.1f), 0.03f, 0.16f, dark, new Vector3(180, 0, 0));
            b.Cyl(new Vector3(0.07f, 0.05f, 0.2f), 0.03f, 0.03f, lens, new Vector3(90, 0, 0));
            b.Bake(turret, "Turret", owned);

            // The glowing flash sits in front of the turret lens. It stays hidden until PoseMars
            // sets flashT during a selfie.
            flash = Kit.MeshObj("Flash", turret, MeshBatch.Sphere,
                                VehicleKit.Glow("flash", new Color(1.0f, 0.97f, 0.9f), 8f)).transform;
            flash.localPosition = new Vector3(0.07f, 0.05f, 0.25f);
            flash.localScale = Vector3.one * 0.12f;
            flash.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            flash.gameObject.SetActive(false);

            // ---- Bogies ----
            float[] zs = { 0.95f, 0.05f, -0.95f };
            foreach (int side in new[] { -1, 1 })
            {
                for (int i = 0; i < 3; i++)
                {
                    // The front wheel steers with the turn, the rear wheel steers against it, and
                    // the middle wheel never steers.
                    var w = AddWheel(new Vector3(side * 1.12f, wheelR, zs[i]), i == 0 ? 1 : i == 2 ? -1 : 0, side);

                    // The fork is built inboard of the hub in wheel-node space. PoseMars's Top()
                    // uses the same offset (-side×0.26, 0.34) to find the fork top for the struts.
                    b.Rod(new Vector3(-side * 0.26f, 0, 0), new Vector3(-side * 0.26f, 0.34f, 0), 0.035f, strutM);
                    b.CylX(new Vector3(-side * 0.13f, 0, 0), 0.05f, 0.26f, dark, 20);
                    b.Box(new Vector3(-side * 0.26f, 0.34f, 0), new Vector3(0.1f, 0.1f, 0.1f), dark);
                    b.Bake(w.node, "Fork", owned);

                    b.CylX(Vector3.zero, wheelR, 0.4f, tyreM, 24);
                    // 14 grousers spaced evenly around the tread, each sitting just proud of the
                    // wheel radius.
                    for (int g = 0; g < 14; g++)
                    {
                        var q = Quaternion.Euler(g * 360f / 14f, 0, 0);
                        b.Add(KitPro.BevelBoxMesh(new Vector3(0.38f, 0.022f, 0.035f), 0.004f), grouser,
                              q * new Vector3(0, wheelR + 0.008f, 0), q);
                    }
                    b.CylX(new Vector3(side * 0.2f, 0, 0), 0.09f, 0.03f, dark, 20);
                    // Six spokes, 60° apart, on the outer face of the hub.
                    for (int k = 0; k < 6; k++)
                    {
                        var q = Quaternion.Euler(k * 60f, 0, 0);
                        b.Rod(new Vector3(side * 0.205f, 0, 0) + q * new Vector3(0, 0.07f, 0),
                              new Vector3(side * 0.205f, 0, 0) + q * new Vector3(0, wheelR - 0.02f, 0.05f), 0.012f, trim, 6);
                    }
                    b.Bake(w.spin, "Tyre", owned);
                }
            }

            // Suspension struts: 8 corners (rear two wheels on each side share bogie balls).
            for (int i = 0; i < 8; i++) struts[i] = new Strut(transform, 0.035f, strutM);
            // These are the rocker-bogie pivots, one per side, moved each frame in PoseMars.
            for (int i = 0; i < 2; i++)
            {
                bogieBall[i] = Kit.MeshObj("Bogie", transform, MeshBatch.Sphere, strutM).transform;
                bogieBall[i].localScale = Vector3.one * 0.13f;
            }

            // Places the track reference at z = 1.7×1.3 − 0.95 = 1.26 and scales the tracks by
            // 1.3.
            AddTracks(1.3f, rearZ: -0.95f);
            // Emission starts at 0. Effects sets the rate from speed every frame.
            dust = FX.Make("roverdust", transform.position, new FX.P
            {
                rate = 0, life = 2.2f, lifeVar = 0.3f, speed = 0.4f, size = 0.9f, sizeVar = 0.4f, sizeEnd = 2.6f,
                duration = 2f, loop = true, c0 = new Color(0.75f, 0.42f, 0.25f, 0.35f),
                c1 = new Color(0.75f, 0.42f, 0.25f, 0), tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere,
                radius = 0.5f, worldSpace = true
            }, transform);
            dust.transform.localPosition = new Vector3(0, 0.3f, -1.3f);

            // Keeps the particle alpha at 0.35 but takes the hue from the site's dust colour.
            var dm = dust.main; var dc = GameManager.I.DustColor(site.id);
            dm.startColor = new Color(dc.r, dc.g, dc.b, 0.35f);

            // Starts with the arm fully stowed, because PoseMars only moves it once armT rises
            // during a selfie.
            StowArm(1f);
        }

        // ---- Lunar Roving Vehicle: boarded frame with occupants and a waving arm ----

        void BuildLRV()
        {
            // The lunar rover is faster and more nimble: cruise of 2.5–3.5 and a 40°/s turn rate.
            // Only this speed range can exceed the 2 units/s hop threshold in Pose.
            wheelR = 0.41f;
            cruise = Random.Range(2.5f, 3.5f);
            turnRate = 40f;
            accel = 1.4f;

            var trim = Surf.Trim;
            var foil = Surf.Foil;
            var alu = VehicleKit.Paint("lrvfloor", new Color(0.55f, 0.56f, 0.58f), 0.7f, 0.45f);
            var fender = VehicleKit.Paint("lrvfender", new Color(0.44f, 0.52f, 0.6f), 0.1f, 0.5f);
            var seatM = VehicleKit.Paint("lrvseat", new Color(0.72f, 0.74f, 0.77f), 0.2f, 0.3f);
            var dark = VehicleKit.Paint("roverdark", new Color(0.12f, 0.12f, 0.13f), 0.3f, 0.4f);
            var lens = VehicleKit.Paint("lens", new Color(0.015f, 0.015f, 0.02f), 0.3f, 0.95f);
            var tread = VehicleKit.Paint("lrvmesh", new Color(0.3f, 0.31f, 0.32f), 0.7f, 0.35f);
            var chev = VehicleKit.Paint("lrvchev", new Color(0.74f, 0.75f, 0.77f), 0.9f, 0.55f);
            var dish = VehicleKit.Paint("lrvdish", new Color(0.86f, 0.87f, 0.89f), 0.4f, 0.35f);
            var cover = VehicleKit.Paint("lrvcover", new Color(0.82f, 0.83f, 0.85f), 0.2f, 0.4f);
            var suit = Mats.Lit(new Color(0.93f, 0.93f, 0.92f), 0.05f, 0.45f, null, "suit");
            var visor = Mats.Lit(new Color(0.9f, 0.6f, 0.15f), 1, 0.95f, null, "visor");
            var pack = Mats.Lit(new Color(0.75f, 0.76f, 0.78f), 0.4f, 0.5f, null, "pack");

            chassis = Kit.Node("Chassis", transform, Vector3.zero).transform;
            var b = new MeshBatch();

            // ---- Frame: triangulated rectangle with kick-up rails ----
            foreach (float s in new[] { -1f, 1f })
                b.Rod(new Vector3(s * 0.52f, 0.5f, -1.45f), new Vector3(s * 0.52f, 0.5f, 1.45f), 0.03f, trim);
            foreach (float x in new[] { -1.45f, -0.55f, 0.55f, 1.45f })
                b.Rod(new Vector3(-0.52f, 0.5f, x), new Vector3(0.52f, 0.5f, x), 0.025f, trim);

            b.Box(new Vector3(0, 0.53f, 0), new Vector3(1.0f, 0.02f, 1.05f), alu);
            b.Box(new Vector3(0, 0.61f, 1.0f), new Vector3(0.92f, 0.16f, 0.8f), cover);

            foreach (float s in new[] { -1f, 1f })
                b.Box(new Vector3(s * 0.22f, 0.7f, 1.0f), new Vector3(0.38f, 0.02f, 0.55f), trim);

            b.Box(new Vector3(0, 0.63f, -1), new Vector3(0.9f, 0.2f, 0.75f), foil, Vector3.zero, 0.006f);

            // Rear tray.
            b.Box(new Vector3(0, 0.98f, -1.42f), new Vector3(0.72f, 0.55f, 0.1f), cover);
            b.Box(new Vector3(0.18f, 0.84f, -1.12f), new Vector3(0.3f, 0.22f, 0.3f), seatM);
            foreach (float side in new[] { -1f, 1f })
            {
                // Matches the wheel z used for the lunar wheels below, so the fenders arc over
                // them.
                const float r = 1.145f;
                foreach (float wheelZ in new[] { r, -r })
                {
                    // Fender segments arcing over each wheel.
                    for (int i = 0; i < 6; i++)
                    {
                        // Six segments span 18°–162° at segment midpoints, from 30° to 150° in
                        // steps of 24°, over the top of each wheel at radius wheelR + 0.06.
                        float rad = Mathf.Lerp(18f, 162f, (i + 0.5f) / 6f) * Mathf.Deg2Rad;
                        Vector3 at = new Vector3(side * 0.915f, wheelR + Mathf.Sin(rad) * (wheelR + 0.06f), wheelZ + Mathf.Cos(rad) * (wheelR + 0.06f));
                        // Tilting each box by 90° minus its arc angle keeps it tangent to the arc.
                        // The segment at the top (90°) lies flat.
                        b.Box(at, new Vector3(0.3f, 0.015f, 0.27f), fender, new Vector3(90f - rad * Mathf.Rad2Deg, 0, 0), 0.004f);
                    }
                }
            }
            foreach (float side in new[] { -1f, 1f })
            {
                float cx = side * 0.33f;
                b.Box(new Vector3(cx, 0.62f, -0.25f), new Vector3(0.46f, 0.04f, 0.42f), seatM);
                b.Box(new Vector3(cx, 0.88f, -0.56f), new Vector3(0.46f, 0.5f, 0.03f), seatM, new Vector3(-10, 0, 0));
                b.Rod(new Vector3(cx - 0.23f, 0.53f, -0.05f), new Vector3(cx - 0.23f, 0.62f, -0.05f), 0.015f, trim);
                b.Rod(new Vector3(cx + 0.23f, 0.53f, -0.05f), new Vector3(cx + 0.23f, 0.62f, -0.05f), 0.015f, trim);
            }

            // Control console and hand controller.
            b.Rod(new Vector3(0, 0.53f, 0.25f), new Vector3(0, 0.95f, 0.34f), 0.025f, trim);
            b.Box(new Vector3(0, 1.0f, 0.36f), new Vector3(0.36f, 0.24f, 0.08f), dark, new Vector3(-25, 0, 0));
            b.Rod(new Vector3(0, 0.55f, -0.05f), new Vector3(0, 0.8f, 0), 0.02f, dark);
            b.Box(new Vector3(0, 0.81f, 0), new Vector3(0.1f, 0.03f, 0.03f), dark);

            // Mast with an articulated dish.
            b.Rod(new Vector3(-0.42f, 0.62f, 0.95f), new Vector3(-0.42f, 1.62f, 0.95f), 0.022f, trim);
            var mastTop = new Vector3(-0.42f, 1.62f, 0.95f);
            var dishRot = Quaternion.Euler(-28f, 35f, 0);
            b.Add(VehicleKit.Dish(0.48f, 0.17f, 24, 5), dish, mastTop, dishRot);
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                b.Rod(mastTop + dishRot * (d * 0.04f + Vector3.up * 0f), mastTop + dishRot * (d * 0.48f + Vector3.up * 0.17f), 0.008f, trim, 5);
            }
            b.Rod(mastTop, mastTop + dishRot * (Vector3.up * 0.3f), 0.012f, trim, 5);

            // Antenna and TV camera at the front.
            b.Rod(new Vector3(0.42f, 0.62f, 1.1f), new Vector3(0.42f, 1.3f, 1.1f), 0.02f, trim);
            b.Cyl(new Vector3(0.42f, 1.3f, 1.1f), 0.045f, 0.35f, cover);
            b.Rod(new Vector3(0.12f, 0.7f, 1.33f), new Vector3(0.12f, 1.05f, 1.33f), 0.02f, trim);
            b.Box(new Vector3(0.12f, 1.12f, 1.36f), new Vector3(0.16f, 0.14f, 0.26f), cover);
            b.Cyl(new Vector3(0.12f, 1.12f, 1.49f), 0.045f, 0.06f, lens, new Vector3(90, 0, 0));

            // Seated EMUs.
            foreach (float side in new[] { -1f, 1f })
            {
                float cx = side * 0.33f;
                b.Box(new Vector3(cx, 0.97f, -0.2f), new Vector3(0.46f, 0.56f, 0.32f), suit, new Vector3(-8, 0, 0), 0.05f);
                b.Box(new Vector3(cx, 1.0f, -0.42f), new Vector3(0.44f, 0.55f, 0.18f), pack, new Vector3(-8, 0, 0), 0.04f);
                b.Ball(new Vector3(cx, 1.44f, -0.16f), Vector3.one * 0.42f, suit);
                b.Ball(new Vector3(cx, 1.43f, -0.07f), new Vector3(0.27f, 0.2f, 0.22f), visor);
                foreach (float dy in new[] { -0.1f, 0.1f })
                    b.Box(new Vector3(cx + dy, 0.68f, 0.12f), new Vector3(0.17f, 0.17f, 0.78f), suit, new Vector3(10, 0, 0), 0.04f);

                // The left occupant drives, with both arms toward the console. The right occupant
                // has only the inboard arm here, because the outboard arm is the separate waving
                // arm below.
                if (side < 0)
                {
                    // Driver's arms reach to the controls.
                    b.Box(new Vector3(cx - 0.27f, 1.0f, -0.02f), new Vector3(0.15f, 0.15f, 0.48f), suit, new Vector3(30, 0, 0), 0.04f);
                    b.Box(new Vector3(cx + 0.2f, 0.97f, -0.02f), new Vector3(0.15f, 0.15f, 0.48f), suit, new Vector3(30, -25, 0), 0.04f);
                }
                else
                {
                    b.Box(new Vector3(cx - 0.27f, 1.0f, -0.02f), new Vector3(0.15f, 0.15f, 0.48f), suit, new Vector3(30, 0, 0), 0.04f);
                }
            }

            b.Bake(chassis, "Body", owned);

            // Waving arm, on its own joint so it can be posed continuously.
            armWave = Kit.Node("WaveArm", chassis, new Vector3(0.6f, 1.18f, -0.18f)).transform;
            b.Box(new Vector3(0, -0.26f, 0), new Vector3(0.15f, 0.55f, 0.17f), suit, Vector3.zero, 0.04f);
            b.Ball(new Vector3(0, -0.56f, 0), Vector3.one * 0.16f, suit);
            b.Bake(armWave, "Arm", owned);
            armWave.localRotation = Quaternion.Euler(-55, 0, 0);

            // Wheels: mesh wheels on all four corners, with independent suspension.
            foreach (int side in new[] { -1, 1 })
            foreach (float wheelZ in new[] { 1.145f, -1.145f })
            {
                var w = AddWheel(new Vector3(side * 0.915f, wheelR, wheelZ), wheelZ > 0 ? 1f : -1f, side);
                b.CylX(Vector3.zero, wheelR, 0.23f, tread, 24);
                // 20 chevrons, 18° apart, each yawed 25° across the tread.
                for (int g = 0; g < 20; g++)
                {
                    Quaternion q = Quaternion.Euler(g * 18f, 0, 0);
                    b.Add(KitPro.BevelBoxMesh(new Vector3(0.21f, 0.014f, 0.05f), 0.003f), chev,
                          q * new Vector3(0, wheelR + 0.006f, 0), q * Quaternion.Euler(0, 25f, 0));
                }
                b.CylX(new Vector3(side * 0.12f, 0, 0), 0.13f, 0.04f, dark, 20);
                b.CylX(new Vector3(-side * 0.06f, 0, 0), wheelR - 0.11f, 0.02f, trim, 20);
                b.Bake(w.spin, "Tyre", owned);
            }

            // Three struts per wheel. Every third slot (i % 3 == 2), the angled brace, is slightly
            // thicker.
            for (int i = 0; i < 12; i++) struts[i] = new Strut(transform, i % 3 == 2 ? 0.025f : 0.018f, trim);
            // Places the track reference at z = 1.7×1.06 − 1.145 ≈ 0.66.
            AddTracks(1.06f, rearZ: -1.145f);

            // Two roosters of dust behind the rear wheels.
            var dc = GameManager.I.DustColor(site.id);
            foreach (float side in new[] { -0.915f, 0.915f })
            {
                var p = FX.Make("roostertail", transform.position, new FX.P
                {
                    rate = 0, life = 1.8f, lifeVar = 0.25f, speed = 3.2f, speedVar = 0.35f, sizeVar = 0.4f,
                    size = 0.22f, sizeEnd = 1.8f, gravity = 0.165f, duration = 2f, loop = true,
                    c0 = new Color(dc.r, dc.g, dc.b, 0.55f), c1 = new Color(dc.r, dc.g, dc.b, 0),
                    tex = Mats.Smoke, shape = ParticleSystemShapeType.Cone, angle = 14, radius = 0.12f,
                    worldSpace = true
                }, transform);
                p.transform.localPosition = new Vector3(side, 0.35f, -1.4f);
                // The cone is turned to face backward and tipped up 38°, so the dust is thrown up
                // behind each rear wheel.
                p.transform.localRotation = Quaternion.Euler(-38f, 180f, 0);
                tails.Add(p);
            }
        }

        void AddTracks(float k, float rearZ)
        {
            // The reference node is placed along z from the scale factor and the rear wheel
            // position. The tracks system follows it.
            var rear = Kit.Node("TrackRef", transform, new Vector3(0, 0, 1.7f * k + rearZ)).transform;
            tracks = TyreTracks.For(rear, site, k);
        }

        // ---- Driving ----

        void Update()
        {
            // A rover freezes while the game is not playing and does nothing at all once marked
            // dead.
            if (dead || GameManager.I == null || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            // Zero time steps, such as when time is paused, are skipped so nothing is integrated
            // with dt = 0.
            if (dt <= 0) return;
            life += dt;

            // The order matters. Pose reads the speed and yaw rate that Drive just wrote, and
            // Effects reads the hop that Pose just updated.
            Drive(dt);
            Pose(dt, false);
            Effects(dt);
        }

        void Drive(float dt)
        {
            Vector3 pos = transform.position;
            // Heading before this frame's turn, used for steering error and the obstacle probe.
            Vector3 fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;

            float wantSpeed = 0f, wantTurn = 0f;

            // Life cap: a rover that has been out too long heads off.
            if (life > 480f && st != St.Leave) Leave();

            switch (st)
            {
                case St.Drive:
                    if (RH.Flat(exit - pos).magnitude < 4f) { Leave(); break; }

                    // The carrot is a lookahead point on the route: 4 units ahead for Mars and 6
                    // for the Moon.
                    var carrot = path.Carrot(site, pos, exit, kind == RoverKind.Mars ? 4f : 6f);
                    // With no route, wantSpeed stays 0 and the rover coasts down. It only leaves
                    // after 8 continuous seconds, and the timer resets once a route returns.
                    if (path.NoRoute) { noRouteT += dt; if (noRouteT > 8f) Leave(); break; }
                    noRouteT = 0;

                    Vector3 toCarrot = RH.Flat(carrot - pos);
                    // Signed heading error in degrees. It is forced to 0 when the carrot is within
                    // 0.1 units, where the angle would be unstable.
                    float err = toCarrot.sqrMagnitude > 0.01f ? Vector3.SignedAngle(fwd, toCarrot, Vector3.up) : 0;
                    // Proportional steering with a gain of 1.5. A 10° error asks for 15°/s. A 30°
                    // error asks for 45°/s, clamped to 22 on Mars or 40 on the Moon.
                    wantTurn = Mathf.Clamp(err * 1.5f, -turnRate, turnRate);

                    // Mars rover stops and turns in place when it is far off its heading.
                    if (kind == RoverKind.Mars && Mathf.Abs(err) > 70f) wantSpeed = 0;
                    else wantSpeed = cruise * (1f - Mathf.Clamp01(Mathf.Abs(err) / 90f) * 0.6f);

                    // Obstacle: stop, replan once, then give up after a long stall.
                    if (Nav.IsBlocked(site, pos + fwd * (kind == RoverKind.Mars ? 2.2f : 2.6f)))
                    {
                        wantSpeed = 0;
                        blockedT += dt;
                        // The route is cleared only on the frame blockedT first crosses 1.5 s, so
                        // one replan is requested per stall.
                        if (blockedT > 1.5f && blockedT - dt <= 1.5f) path.Clear();
                        // After 12 s blocked, the rover gives up and leaves.
                        if (blockedT > 12f) Leave();
                    }
                    else blockedT = Mathf.Max(0, blockedT - dt);

                    // The stop triggers only once the driven distance passes the next stop and the
                    // current spot is clear within radius 1. Otherwise it retries on later frames.
                    if (nextStop < stops.Count && travelled > stops[nextStop] && !Nav.IsBlocked(site, pos, 1))
                    {
                        nextStop++;
                        st = St.Look; lookT = 0;
                        lookDur = Random.Range(5f, 8.5f);
                        lookNext = 0;
                        selfie = Random.value < 0.45f;
                        // The text only appears when the player is viewing this site.
                        if (selfie && Viewed) Juice.FloatText(transform.position + Vector3.up * 3.4f, "SELFIE TIME", RH.Gold, 0.8f);
                    }

                    // LRV crew waves when it passes the base.
                    if (kind == RoverKind.Moon && !waved)
                    {
                        var hq = site.HQ;
                        // Within 26 horizontal units of the HQ the wave starts once, and waved
                        // stops it from repeating.
                        if (hq != null && RH.Flat(hq.transform.position - pos).magnitude < 26f) { waved = true; waveT = 3.5f; }
                    }
                    break;

                case St.Look:
                    lookT += dt;
                    // After the stop the route is cleared, so driving resumes with a fresh plan
                    // from the new position.
                    if (lookT >= lookDur) { st = St.Drive; path.Clear(); }
                    break;

                case St.Leave:
                    // Leaving gives no turn command, so the rover rolls straight ahead at 60% of
                    // cruise while it shrinks, stopping only if something blocks it.
                    wantSpeed = Nav.IsBlocked(site, pos + fwd * 2.5f) ? 0 : cruise * 0.6f;
                    break;
            }

            // Speed ramps at accel per second. Mars, at 0.8, takes about 1.9 s to reach a 1.5
            // cruise from rest.
            speed = Mathf.MoveTowards(speed, wantSpeed, accel * dt);
            // Yaw rate ramps at three times the turn rate per second, which softens steering
            // reversals.
            yawRate = Mathf.MoveTowards(yawRate, wantTurn, turnRate * 3f * dt);
            yaw += yawRate * dt;

            // Front steer swings hard over when turning on the spot; at speed it follows the turn rate, clamped.
            float targetSteer = Mathf.Abs(speed) < 0.15f && Mathf.Abs(yawRate) > 2f
                ? Mathf.Sign(yawRate) * 40f : Mathf.Clamp(yawRate * 1.2f, -25f, 25f);
            steerVis = Mathf.MoveTowards(steerVis, targetSteer, 60f * dt);

            // Recomputed after this frame's yaw change so the move uses the new heading.
            fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            pos += fwd * speed * dt;
            // The driven distance follows the actual path, including detours, and is what survey
            // stops are measured against.
            travelled += speed * dt;
            // The root always sits on the terrain. Slope and bumps show only through the chassis
            // pitch, roll and height set in Pose.
            pos.y = site.HeightAt(pos);
            transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
        }

        void Leave()
        {
            // The guard ensures the shrink tween and destroy are scheduled only once, however many
            // times Leave is called.
            if (st != St.Leave)
            {
                st = St.Leave;
                // After a 0.6 s delay the rover shrinks over 1.2 s. The callback marks it dead and
                // destroys it, and the null check uses Unity's object comparison to skip a rover
                // that was already destroyed.
                Tween.Scale(transform, Vector3.one * 0.02f, 1.2f, Ease.InBack, false, () =>
                {
                    dead = true;
                    if (this != null) Destroy(gameObject);
                }, delay: 0.6f);
            }
        }

        /// <summary>
        /// True only while the player's current view is this rover's site. It gates effects that
        /// are only worth showing on screen.
        /// </summary>
        bool Viewed => GameManager.I != null && GameManager.I.View == site.id;

        // ---- Posing ----

        void Pose(float dt, bool snap)
        {
            // Frame-rate-independent smoothing. At 60 fps k = 1 − e^−0.3 ≈ 0.26 of the gap per
            // frame, and snap jumps the whole way.
            float k = snap ? 1f : 1f - Mathf.Exp(-dt * 18f);
            float rootY = transform.position.y;

            // Hop physics on the lunar rover: low-gravity bounces over bumps.
            if (kind == RoverKind.Moon)
            {
                bumpT -= dt;
                // A new bounce starts only when grounded, moving faster than 2, and off cooldown.
                // Then 2.5–6 s must pass before the next one.
                if (hop <= 0 && speed > 2f && bumpT <= 0)
                {
                    hopV = Random.Range(0.6f, 1.25f);
                    bumpT = Random.Range(2.5f, 6f);
                }
                if (hop > 0 || hopV > 0)
                {
                    // Integrates under lunar gravity of 1.62. With a launch speed of 1.0 the body
                    // rises about 0.31 and lands after about 1.23 s.
                    hopV -= 1.62f * dt;
                    hop += hopV * dt;
                    // A hard landing, falling faster than 0.5, puffs dust when viewed. Either way
                    // the hop state resets to rest on the ground.
                    if (hop <= 0) { if (hopV < -0.5f && Viewed) FX.Dust(transform.position, 1.2f, GameManager.I.DustColor(site.id), 14); hop = 0; hopV = 0; }
                }
            }

            // Per-wheel ground follow: hub sits on terrain, then the whole body picks up the average.
            float frontSum = 0, rearSum = 0, leftSum = 0, rightSum = 0, hubSum = 0;
            int fN = 0, rN = 0, lfN = 0, rtN = 0;
            // These record the z of the last front and rear wheels and the x of the last right
            // wheel seen. They serve as wheelbase and track for the pitch and roll angles.
            float farZ = 0, nearZ = 0, farX = 0;
            float yawRateRad = yawRate * Mathf.Deg2Rad;

            foreach (var w in wheels)
            {
                // Dividing the offset by the current scale undoes the spawn pop-in, so while the
                // rover is tiny each column still samples the terrain where the full-size wheel
                // will be.
                Vector3 worldColumn = transform.TransformPoint(new Vector3(w.local.x, 0, w.local.z) / Mathf.Max(.02f, transform.localScale.x));
                // The hub target is terrain height relative to the root, plus the wheel radius so
                // the tyre rests on the ground, plus any hop lift.
                float target = site.HeightAt(worldColumn) - rootY + wheelR + hop;
                w.hubY = Mathf.Lerp(w.hubY, target, k);
                hubSum += w.hubY;

                // Mars middle wheels (z = 0.05) fall in neither branch. They count toward roll and
                // average height but not pitch.
                if (w.local.z > 0.5f) { frontSum += w.hubY; fN++; farZ = w.local.z; }
                else if (w.local.z < -0.5f) { rearSum += w.hubY; rN++; nearZ = w.local.z; }
                if (w.side < 0) { leftSum += w.hubY; lfN++; }
                else { rightSum += w.hubY; rtN++; farX = w.local.x; }

                w.node.localPosition = new Vector3(w.local.x, w.hubY, w.local.z);
                w.node.localRotation = Quaternion.Euler(0, w.steerSign * steerVis, 0);

                // Each wheel's ground speed differs across the track while yawing. Outer wheels
                // roll faster than inner ones.
                float slip = speed - yawRateRad * w.local.x;
                // The spin advances by distance over radius. At speed 1.5 and wheelR 0.26 that is
                // about 5.8 rad/s, or roughly 330°/s.
                w.spinAngle += slip / wheelR * Mathf.Rad2Deg * dt;
                w.spin.localRotation = Quaternion.Euler(w.spinAngle, 0, 0);
            }

            // Pitch is the angle of the front-minus-rear mean hub height over the wheelbase. For
            // Mars, a 0.1 height difference over 1.9 gives about 3°.
            float pTarget = Mathf.Atan2(frontSum / Mathf.Max(1, fN) - rearSum / Mathf.Max(1, rN), farZ - nearZ) * Mathf.Rad2Deg;
            // Roll uses the right-minus-left mean hub height over the full track width, twice the
            // right wheels' x offset (2.24 on Mars).
            float rTarget = Mathf.Atan2(rightSum / Mathf.Max(1, rtN) - leftSum / Mathf.Max(1, lfN), 2f * Mathf.Abs(farX)) * Mathf.Rad2Deg;
            // While airborne, the nose tilts by 6° per unit of vertical speed, up to ±6°: it lifts
            // on the way up and dips on the way down.
            if (hop > 0) pTarget += Mathf.Clamp(hopV * 6f, -6f, 6f);
            pitch = Mathf.Lerp(pitch, pTarget, k);
            roll = Mathf.Lerp(roll, rTarget, k);
            // Average hub height minus the radius, so on flat ground the chassis sits at 0 plus
            // any hop.
            chassisY = Mathf.Lerp(chassisY, hubSum / wheels.Count - wheelR, k);
            chassis.localPosition = new Vector3(0, chassisY, 0);
            // Pitch is negated because a positive X rotation in Unity lowers the nose.
            chassis.localRotation = Quaternion.Euler(-pitch, 0, roll);

            if (kind == RoverKind.Mars) PoseMars(dt);
            else PoseLRV(dt);
        }

        /// <summary>
        /// Maps a point given in chassis space into rover-local space. Strut endpoints on the body
        /// follow its pitch, roll and height this way, while wheel points are already rover-local.
        /// </summary>
        Vector3 OnChassis(Vector3 p) => chassis.localPosition + chassis.localRotation * p;

        void PoseMars(float dt)
        {
            // One pass per side, first the left (−1) and then the right (+1), matching bogieBall
            // and strut indices.
            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? -1 : 1;
                Wheel front = null, rear = null, mid = null;
                foreach (var w in wheels)
                {
                    if (w.side != side) continue;
                    if (w.local.z > 0.5f) front = w;
                    else if (w.local.z < -0.5f) rear = w;
                    else mid = w;
                }
                // The fork top, since hub nodes sit at the axle.
                Vector3 Top(Wheel w) => w.node.localPosition + w.node.localRotation * new Vector3(-side * 0.26f, 0.34f, 0);

                Vector3 shock = OnChassis(new Vector3(side * 0.86f, 0.92f, 0.32f));
                // The bogie pivot floats midway between the middle and rear fork tops, raised 0.2.
                // This is why those two wheels share one ball.
                Vector3 bogie = (Top(mid) + Top(rear)) * 0.5f + Vector3.up * 0.2f;
                bogieBall[i].localPosition = bogie;

                // Per side, one strut runs from the shock mount to the front fork, one to the
                // bogie, and the bogie then links to the middle and rear forks.
                struts[i * 4 + 0].Set(shock, Top(front));
                struts[i * 4 + 1].Set(shock, bogie);
                struts[i * 4 + 2].Set(bogie, Top(mid));
                struts[i * 4 + 3].Set(bogie, Top(rear));
            }

            // Mast: yaw on the chassis, tilt on the pan, with glances and frames of interest on a stop.
            glanceT -= dt;
            if (st == St.Look)
            {
                if (selfie)
                {
                    // Arm comes out for most of the stop; shutter near the middle.
                    armT = Mathf.MoveTowards(armT, lookT < lookDur - 1.6f ? 1f : 0f, dt / 1.4f);
                    // The head aims at the turret camera. The 0.06 offset is the tilt pivot's
                    // height above the pan.
                    Vector3 d = chassis.InverseTransformPoint(turret.position) - (mastPan.localPosition + Vector3.up * 0.06f);
                    headYawT = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    headPitchT = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                    // The shutter fires once, in a window about 1.5 frames wide just after the
                    // stop's midpoint, and only if the arm is fully out. With lookDur 6 that is
                    // just after 3.0 s, and the arm has had time to deploy since every stop lasts
                    // at least 5 s.
                    if (armT > 0.98f && flashT <= 0 && lookT > lookDur * 0.5f && lookT < lookDur * 0.5f + dt * 1.5f) flashT = .15f;
                }
                else if (lookT >= lookNext)
                {
                    // Each glance holds for 0.9–1.8 s of the stop.
                    lookNext = lookT + Random.Range(0.9f, 1.8f);
                    // Once in a while it looks at a nearby truck or building rather than at the horizon.
                    Transform target = null;
                    if (Random.value < 0.5f)
                    {
                        // Candidates must be within 30 units. Trucks are preferred, and buildings
                        // are only searched when no truck is close enough.
                        float best = 30f;
                        foreach (var t in site.trucks)
                            if (t != null) { float d = (t.transform.position - transform.position).magnitude; if (d < best) { best = d; target = t.transform; } }
                        if (target == null) foreach (var b in site.buildings)
                            if (b != null) { float d = (b.transform.position - transform.position).magnitude; if (d < best) { best = d; target = b.transform; } }
                    }
                    if (target != null)
                    {
                        // Aims 2 units above the target's origin. Pitch is limited to ±30° so the
                        // head never flips over.
                        Vector3 d = chassis.InverseTransformPoint(target.position + Vector3.up * 2f) - mastPan.localPosition;
                        headYawT = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                        headPitchT = Mathf.Clamp(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -30, 30f);
                    }
                    else
                    {
                        headYawT = Random.Range(-150f, 150f);
                        headPitchT = Random.Range(-20f, 15f);
                    }
                }
            }
            else
            {
                armT = Mathf.MoveTowards(armT, 0, dt / 1.4f);
                // While driving, the mast glances to a random nearby bearing every 2.5–6 s.
                if (glanceT <= 0) { glanceT = Random.Range(2.5f, 6f); headYawT = Random.Range(-60f, 60f); headPitchT = Random.Range(-5f, 12f); }
                // During a turn faster than 5°/s the head looks into the turn, overriding any
                // glance target.
                if (Mathf.Abs(yawRate) > 5f) headYawT = Mathf.Clamp(yawRate * 2f, -50f, 50f);
            }

            // Yaw eases at 90°/s, taking the shortest way around the circle, and pitch eases at
            // 45°/s.
            headYaw = Mathf.MoveTowardsAngle(headYaw, headYawT, 90f * dt);
            headPitch = Mathf.MoveTowards(headPitch, headPitchT, 45f * dt);
            mastPan.localRotation = Quaternion.Euler(0, headYaw, 0);
            mastTilt.localRotation = Quaternion.Euler(headPitch, 0, 0);

            // StowArm takes a stow fraction, so armT = 1 fully deploys the arm.
            StowArm(1f - armT);

            // The flash is switched on only while its countdown is positive and hides on the frame
            // it runs out.
            if (flashT > 0) { flashT -= dt; flash.gameObject.SetActive(flashT > 0); }
        }

        void StowArm(float stow)
        {
            // The lunar rover has no sample arm, so this returns without doing anything for it.
            if (shoulder == null) return;
            // Eased blend from 0 (deployed pose, the first rotations) to 1 (stowed pose, the
            // second).
            float s = Tween.Evaluate(Ease.InOutCubic, Mathf.Clamp01(stow));
            shoulder.localRotation = Quaternion.Slerp(Quaternion.Euler(-48, 18, 0), Quaternion.Euler(8, 90, 0), s);
            elbow.localRotation = Quaternion.Slerp(Quaternion.Euler(-12, 0, 0), Quaternion.Euler(0, 190, 0), s);
            turret.localRotation = Quaternion.Slerp(Quaternion.Euler(10, 180, 0), Quaternion.Euler(80, 0, 0), s);
        }

        void PoseLRV(float dt)
        {
            // Struts go from chassis to each hub; the third of each corner runs at an angle.
            int i = 0;
            foreach (var w in wheels)
            {
                // +1 for front wheels and −1 for rear wheels, used to angle the brace toward the
                // middle of the frame.
                float dir = Mathf.Sign(w.local.z);
                // Strut lower ends meet just inboard of the hub, following its live height.
                Vector3 top = w.node.localPosition + new Vector3(-w.side * 0.115f, 0, 0);
                // Two struts meet at each hub from points 0.24 ahead of and 0.24 behind it on the
                // frame rail. A third runs from a higher point 0.32 toward the middle of the
                // rover.
                struts[i * 3 + 0].Set(OnChassis(new Vector3(w.side * 0.52f, 0.5f, w.local.z + 0.24f)), top);
                struts[i * 3 + 1].Set(OnChassis(new Vector3(w.side * 0.52f, 0.5f, w.local.z - 0.24f)), top);
                struts[i * 3 + 2].Set(OnChassis(new Vector3(w.side * 0.5f, 0.68f, w.local.z - dir * 0.32f)), top + Vector3.up * 0.05f);
                // The wheel index selects three consecutive strut slots: wheel 0 uses 0–2, wheel 1
                // uses 3–5, and so on up to 11.
                i++;
            }

            // Wave: swing the arm up for a few seconds when the rover passes the base, then lower it.
            if (waveT > 0)
            {
                waveT -= dt;
                // A ±22° side-to-side swing whose phase runs off the remaining wave time.
                float s = Mathf.Sin(waveT * 9f) * 22f;
                // Raises the arm 110° above its rest angle and eases toward it, so the wave
                // follows the sine smoothly.
                armWave.localRotation = Quaternion.Slerp(armWave.localRotation,
                    Quaternion.Euler(-55f - 110f, 0, 15f + s), 1f - Mathf.Exp(-dt * 10f));
            }
            else
            {
                // Eases back to the same rest pose set in BuildLRV, at half the rate of raising.
                armWave.localRotation = Quaternion.Slerp(armWave.localRotation, Quaternion.Euler(-55, 0, 0), 1f - Mathf.Exp(-dt * 5f));
            }
        }

        void Effects(float dt)
        {
            float mag = Mathf.Abs(speed);
            // The Mars dust emits 3 particles per unit of speed, so 1.5 speed gives 4.5 per
            // second.
            if (dust != null) { var e = dust.emission; e.rateOverTime = mag * 3f; }
            foreach (var p in tails)
            {
                var e = p.emission;
                // Rooster tails emit 14 per unit of speed, so 3 speed gives 42 per second. They
                // shut off while the rover is more than 0.05 in the air.
                e.rateOverTime = hop > 0.05f ? 0f : mag * 14f;
            }
            // Tracks are only laid while the wheels are on the ground, using the same 0.05 hop
            // threshold as the tails.
            if (tracks != null && hop <= 0.05f) tracks.Tick(mag, steerVis);
        }

        void OnDestroy()
        {
            // Releases every mesh baked into owned during the build.
            VehicleKit.Free(owned);
            // The label object is destroyed explicitly here as well.
            if (label != null) Destroy(label.gameObject);
        }
    }
}
