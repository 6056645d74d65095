/*
 * Runs a scripted helicopter visit on the Earth site. Begin picks a landing pad and an approach
 * bearing, creates the object and builds its model from primitives. Update then steps a state
 * machine from approach to descent, landing, the visitor's tour, spool-up, climb and departure.
 * Position, velocity and yaw are integrated by hand each frame, not by physics, and a single rpm
 * value drives rotor spin, blur discs and ground dust. Boosting is raised when the visitor figure
 * appears and lowered when it finishes, disappears or the object is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    // A helicopter visit to Starbase. It lands on a clear pad near HQ and a VisitorFigure tours 3–4 buildings.
    // Then the rotors spool up and it climbs away and flies off. While he tours, Boosting is on (productivity ×1.25).
    public class ElonVisit : MonoBehaviour
    {
        /// <summary>
        /// Set only by Begin. Update, Build and TourStops read it without null checks, so the
        /// component must be created through Begin.
        /// </summary>
        public Site site;
        public const float Boost = 1.25f;
        public bool Boosting { get; private set; }
        /// <summary>
        /// Update only ever moves to the next state in this order, so the visit never goes back a
        /// step.
        /// </summary>
        enum St { Approach, Descend, Landed, Tour, Spool, Climb, Depart }
        St st;
        /// <summary>
        /// pos and vel are integrated by hand in Update. pad is the ground point the helicopter
        /// lands on, and door is where the visitor figure spawns.
        /// </summary>
        Vector3 pad, pos, vel, door, departDir;
        /// <summary>
        /// Angles are in degrees. t is a general timer, reset on touchdown and again when spool-up
        /// starts. rpm runs from 0.35 at idle to 1 at full speed.
        /// </summary>
        float yaw, finalYaw, pitch, bank, rpm, t, tourT, rotorAngle, tailAngle;
        VisitorFigure elon;
        bool announced;
        /// <summary>
        /// Height above the pad's ground where the approach ends and the vertical descent begins.
        /// </summary>
        const float HoverH = 24f;
        const float Scale = 1f;
        /// <summary>
        /// Returns the running visit, already placed and in the Approach state.
        /// </summary>
        public static ElonVisit Begin(Site s)
        {
            // Only Earth with an HQ gets a visit. Null means no visit started, which also
            // happens when no pad is found.
            if (s == null || s.id != SiteId.Earth || s.HQ == null) return null;
            // With no clear spot the visit is dropped before any object is created.
            if (!FindPad(s, out Vector3 pad)) return null;
            var go = new GameObject("ElonVisit"); go.transform.SetParent(s.root, false);
            var ev = go.AddComponent<ElonVisit>(); ev.site = s; ev.pad = pad;
            Vector3 hq = s.HQ.transform.position;
            // arrive from a bearing away from the launch tower
            Vector3 dir = AwayFromTower(s, pad);
            // Spawns 240 m out and 58 m up. 58 m is exactly the far-out cruise height Approach
            // aims for, so the helicopter starts level with no climb.
            ev.pos = pad + dir * 240f + Vector3.up * 58f;
            ev.yaw = VehicleKit.Heading(-dir);
            ev.finalYaw = VehicleKit.Heading(RH.Flat(hq - pad)) - 90f;   // the heli's nose is on its own local -Z
            // Arrives at full rotor speed, which is above the 0.55 threshold where the blur discs
            // replace the blades.
            ev.rpm = 1f;
            // Starts already moving toward the pad at 26 m/s, close to the 28 m/s cap, so the
            // first frames show no sudden acceleration.
            ev.vel = -dir * 26f;
            // Build creates heli, so its position can only be set after Build runs.
            ev.Build(); ev.st = St.Approach; ev.heli.position = ev.pos;
            return ev;
        }

        /// <summary>
        /// Returns a horizontal unit direction, used for both arrival and departure. It points away
        /// from the tower with up to 60° of random spread, or is fully random when there is no
        /// tower or the pad lies within 0.1 m of it.
        /// </summary>
        static Vector3 AwayFromTower(Site s, Vector3 pad)
        {
            var tower = s.Find(b => b.def.id == "tower");
            float bearing = Random.value * Mathf.PI * 2f;
            Vector3 fallback = new Vector3(Mathf.Cos(bearing), 0, Mathf.Sin(bearing));
            if (tower == null) return fallback;
            Vector3 away = RH.Flat(pad - tower.transform.position);
            if (away.sqrMagnitude < 0.01f) return fallback;
            return Quaternion.Euler(0, Random.Range(-60f, 60f), 0) * away.normalized;
        }

        // a clear patch of 7 m radius, 14–54 m out from HQ and away from the tower
        static bool FindPad(Site s, out Vector3 pad)
        {
            pad = Vector3.zero;
            Building hq = s.HQ;
            // Falls back to the site origin, although Begin already rejects a site without an HQ.
            Vector3 c = hq != null ? hq.transform.position : s.Origin;
            Building tower = s.Find(b => b.def.id == "tower");
            // Rings at 14, 18 … 54 m give 11 tries. The first ring with any clear spot wins, so
            // the pad is as close to HQ as possible.
            for (float r = 14f; r <= 54f; r += 4f)
            {
                var ok = new List<Vector3>();
                // Each ring is sampled at 24 points 15° apart, from a random starting angle so
                // repeated visits don't always pick the same side.
                float start = Random.value * 360f;
                for (int i = 0; i < 24; i++)
                {
                    float a = (start + i * 15f) * Mathf.Deg2Rad;
                    Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                    // Points more than 64 m from the site origin are skipped, as are points within
                    // 26 m of the tower.
                    if ((RH.Flat(p - s.Origin)).magnitude > 64f) continue;
                    if (tower != null && RH.Flat(tower.transform.position - p).magnitude < 26f) continue;
                    if (Clear(s, p, 7f)) ok.Add(p);
                }
                // Choosing at random among the clear points on the nearest ring varies the pad
                // between visits.
                if (ok.Count > 0) { pad = s.Ground(ok[Random.Range(0, ok.Count)]); return true; }
            }
            // pad stays at zero here, and Begin treats false as no visit.
            return false;
        }

        /// <summary>
        /// Checks a disc around p for flat, unblocked ground, plus a wider radius free of trucks.
        /// </summary>
        static bool Clear(Site s, Vector3 p, float rad)
        {
            // All heights in the disc are compared with the centre's height, not with each other.
            float y = s.HeightAt(p);
            // Cell-sized steps cover the disc, and the +0.01 keeps the last row despite float drift.
            // Any blocked cell, or a height more than 0.8 m off the centre, rejects the spot.
            for (float x = -rad; x <= rad + 0.01f; x += Grid.Cell)
                for (float z = -rad; z <= rad + 0.01f; z += Grid.Cell)
                {
                    // Grid samples in the square's corners, outside the circle, are skipped.
                    if (x * x + z * z > rad * rad) continue;
                    Vector3 q = p + new Vector3(x, 0, z);
                    if (Nav.IsBlocked(s, q, 0) || Mathf.Abs(s.HeightAt(q) - y) > 0.8f) return false;
                }
            // Trucks are tested only against the centre point, with a 5 m radius.
            foreach (var t in s.trucks) if (t != null && RH.Flat(t.transform.position - p).magnitude < 5f) return false;
            return true;
        }

        #region Build
        /// <summary>
        /// owned gathers every baked mesh so OnDestroy can free them. navLights holds only the
        /// steady lights, because the beacons blink on their own schedule.
        /// </summary>
        readonly List<Renderer> navLights = new List<Renderer>();
        readonly List<Mesh> owned = new List<Mesh>();
        Transform heli, rotor, tailRotor, rotorBlades, tailBlades;
        Material rotorBlur, tailBlur;
        Renderer beaconTop, beaconBottom;
        Light landingLight;
        ParticleSystem wash;

        /// <summary>
        /// One batch is filled and baked three times: body, main blades and tail blades. Each bake
        /// goes onto its own transform so the blades can spin and be hidden apart from the
        /// airframe.
        /// </summary>
        void Build()
        {
            heli = Kit.Node("Helicopter", transform, default).transform;
            Material body = VehicleKit.Paint("heli", new Color(0.05f, 0.052f, 0.058f), 0.55f, 0.78f);
            Material glass = VehicleKit.Paint("heliglass", new Color(0.02f, 0.03f, 0.04f), 0.6f, 0.96f);
            Material trim = Surf.Trim;
            Material dark = VehicleKit.Paint("helidark", new Color(0.09f, 0.09f, 0.1f), 0.4f, 0.4f);
            Material hot = VehicleKit.Paint("heliexhaust", new Color(0.18f, 0.16f, 0.15f), 0.7f, 0.3f);

            // ---------------- airframe ----------------
            var b = new MeshBatch();
            b.Ball(new Vector3(0, 1.6f, 0.2f), new Vector3(2.0f, 2.05f, 5.0f), body);      // fuselage
            b.Ball(new Vector3(0, 1.48f, 1.75f), new Vector3(1.7f, 1.5f, 2.3f), body);     // under-nose pod
            b.Ball(new Vector3(0, 1.75f, 1.75f), new Vector3(1.74f, 1.4f, 2.4f), glass);   // window band
            foreach (float sx in new[] { -1.0f, 1.0f })                                   // chin windows
            {
                b.Box(new Vector3(sx * 0.93f, 1.85f, 0.15f), new Vector3(0.12f, 0.55f, 1.6f), glass, new Vector3(0, 0, sx * 6f), 0.08f);
                b.Box(new Vector3(sx * 0.84f, 1.55f, -1.1f), new Vector3(0.1f, 0.35f, 0.6f), glass, new Vector3(0, sx * 12f, 0), 0.05f);
            }
            b.Box(new Vector3(0, 2.62f, -0.35f), new Vector3(1.1f, 0.5f, 2.2f), body, default, 0.2f); // spine behind the mast
            foreach (float sx in new[] { -1.0f, 1.0f })                                   // twin turboshafts
                b.Cyl(new Vector3(sx * 0.42f, 2.6f, -1.4f), 0.13f, 0.4f, hot, new Vector3(-100, 0, 0), 16);
            b.Add(VehicleKit.Taper(0.42f, 0.16f, 5.2f, 18), body, new Vector3(0, 1.95f, -1.6f), Quaternion.Euler(-88, 0, 0)); // tapering boom
            b.Box(new Vector3(0, 2.6f, -6.75f), new Vector3(0.1f, 1.5f, 0.9f), body, new Vector3(-22, 0, 0), 0.04f);          // fin
            b.Box(new Vector3(0, 2.05f, -6.0f), new Vector3(2.0f, 0.07f, 0.55f), body, default, 0.03f);                       // tail plane
            foreach (float sx in new[] { -1.0f, 1.0f })
                b.Box(new Vector3(sx * 1.0f, 2.15f, -6.0f), new Vector3(0.06f, 0.35f, 0.5f), body, default, 0.02f);            // winglets
            foreach (float sx in new[] { -1.0f, 1.0f })                                   // skids: rails + arched struts
            {
                b.Rod(new Vector3(sx * 1.05f, 0.06f, -1.3f), new Vector3(sx * 1.05f, 0.06f, 1.7f), 0.06f, trim);
                b.Rod(new Vector3(sx * 1.05f, 0.06f, 1.7f), new Vector3(sx * 1.05f, 0.30f, 2.1f), 0.06f, trim);
                foreach (float f in new[] { 1.0f, -0.7f })
                    b.Rod(new Vector3(sx * 1.05f, 0.06f, f), new Vector3(sx * 0.62f, 0.85f, f), 0.05f, trim);
            }
            b.Cyl(new Vector3(0, 2.85f, 0), 0.12f, 0.45f, dark);               // mast
            // Passing owned lets OnDestroy free the generated mesh.
            b.Bake(heli, "Body", owned);

            // ---------------- main rotor (+ a disc for when it's at speed) ----------------
            rotor = Kit.Node("Rotor", heli, new Vector3(0, 3.3f, 0)).transform;
            // Blades sit under their own node, so Update can hide them while the rotor node keeps
            // turning the disc.
            rotorBlades = Kit.Node("Blades", rotor, default).transform;
            b.Ball(Vector3.zero, new Vector3(0.5f, 0.25f, 0.5f), dark);        // grip
            for (int i = 0; i < 4; i++)
            {
                // Four blades 90° apart. Each 5.6 m blade is centred 3 m out, so it spans about
                // 0.2 m to 5.8 m from the hub.
                var q = Quaternion.Euler(0, i * 90, 0);
                b.Add(KitPro.BevelBoxMesh(new Vector3(0.30f, 0.05f, 5.6f), 0.02f), dark, q * new Vector3(0, 0, 3f),
                    q * Quaternion.Euler(0, 0, 4));                           // pitched a little
            }
            b.Bake(rotorBlades, "Blades", owned);
            // The disc starts fully transparent, and Update sets its alpha from rpm.
            VehicleKit.BlurDisc(rotor, Vector3.zero, Vector3.zero, 11.8f, new Color(0.06f, 0.06f, 0.07f, 0f), out rotorBlur);

            // ---------------- tail rotor (spins edge-on) ----------------
            tailRotor = Kit.Node("TailRotor", heli, new Vector3(-0.16f, 2.85f, -6.85f)).transform;
            // The tail rotor node turns about its local X axis in Update, so these blades spin
            // edge-on to the side.
            tailBlades = Kit.Node("Blades", tailRotor, default).transform;
            b.CylX(Vector3.zero, 0.08f, 0.12f, dark, 20);
            for (int i = 0; i < 2; i++)
            {
                var q = Quaternion.Euler(i * 180, 0, 0);
                // Two blades 180° apart about X, each offset along Y from the hub.
                b.Add(KitPro.BevelBoxMesh(new Vector3(0.03f, 0.75f, 0.14f), 0.01f), dark, q * new Vector3(-0.05f, 0.38f, 0), q);
            }
            b.Bake(tailBlades, "Blades", owned);
            VehicleKit.BlurDisc(tailRotor, new Vector3(-0.05f, 0, 0), new Vector3(0, 0, 90), 1.55f, new Color(0.06f, 0.06f, 0.07f, 0f), out tailBlur);

            // ---------------- nav lights (red / green / white) + red anti-collision beacons top and bottom ----------------
            navLights.Add(NavLight(new Vector3(-1.02f, 2.1f, -6.0f), VehicleKit.Glow("navred", new Color(1f, 0.08f, 0.05f), 10f)));
            navLights.Add(NavLight(new Vector3(1.02f, 2.1f, -6.0f), VehicleKit.Glow("navgreen", new Color(0.10f, 1f, 0.30f), 10f)));
            navLights.Add(NavLight(new Vector3(0, 2.2f, -7.25f), VehicleKit.Glow("navwhite", new Color(1f, 1f, 0.95f), 8f)));
            // Both beacons are kept in their own fields so Update can flash them alternately.
            beaconTop = NavLight(new Vector3(0, 2.9f, -0.9f), VehicleKit.Glow("beacon", new Color(1f, 0.12f, 0.06f), 16f));
            beaconBottom = NavLight(new Vector3(0, 0.6f, 0.2f), VehicleKit.Glow("beacon", new Color(1f, 0.12f, 0.06f), 16f));

            // landing light: a warm spot under the chin, lit at night while it flies
            var lg = new GameObject("LandingLight"); lg.transform.SetParent(heli, false);
            lg.transform.localPosition = new Vector3(0, 0.7f, 2.4f); lg.transform.localRotation = Quaternion.Euler(55, 0, 0);
            landingLight = lg.AddComponent<Light>();
            landingLight.type = LightType.Spot; landingLight.range = 60f; landingLight.spotAngle = 40f;
            // Starts at zero intensity and disabled. Update alone turns it on.
            landingLight.color = new Color(1f, 0.96f, 0.88f); RP.Setup(landingLight, false); RP.SetIntensity(landingLight, 0f);
            landingLight.enabled = false;

            // rotor wash on the ground: dust kicked up under the rotors
            Color wash_c = GameManager.I.DustColor(site.id);
            // Emission rate starts at 0, and Update sets it each frame from rpm and altitude.
            wash = FX.Make("rotorwash", pad, new FX.P
            {
                rate = 0, life = 1.6f, lifeVar = .35f, speed = 7, speedVar = .4f, size = 1.6f, sizeVar = .4f,
                sizeEnd = 3.2f, duration = 2f, loop = true, drag = 1.6f, c0 = new Color(wash_c.r, wash_c.g, wash_c.b, .4f),
                c1 = new Color(wash_c.r, wash_c.g, wash_c.b, 0), tex = Mats.Smoke,
                shape = ParticleSystemShapeType.Circle, radius = 2.5f, worldSpace = true
            }, transform);
            // Turns the circle emitter to lie flat on the ground instead of standing upright.
            wash.transform.rotation = Quaternion.Euler(-90, 0, 0);
            heli.localScale = Vector3.one * Scale;
        }

        /// <summary>
        /// Small sphere parented to heli so it follows pitch and bank. Shadows are off so the
        /// lights cast none.
        /// </summary>
        Renderer NavLight(Vector3 p, Material m)
        {
            var go = Kit.MeshObj("NavLight", heli, MeshBatch.Sphere, m);
            go.transform.localPosition = p; go.transform.localScale = Vector3.one * 0.13f;
            var r = go.GetComponent<MeshRenderer>(); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }
        #endregion

        /// <summary>
        /// True only while the player is looking at this site. It gates sounds, dust, banners and
        /// the landing light.
        /// </summary>
        bool Viewed => GameManager.I != null && GameManager.I.View == site.id;

        void Update()
        {
            if (GameManager.I == null || !GameManager.I.Playing) return;
            // A zero step is skipped because wish divides by dt further down.
            float dt = Time.deltaTime; if (dt <= 0) return;
            t += dt;
            // Ground height is read every frame, so pad3 follows terrain under the pad.
            float gy = site.HeightAt(pad);
            Vector3 pad3 = new Vector3(pad.x, gy + HoverH, pad.z);          // hover point above the pad

            // Only Approach and Depart set this. It feeds pitch and bank below.
            Vector3 wish = Vector3.zero; // acceleration applied this frame
            switch (st)
            {
                case St.Approach:
                {
                    Vector3 to = pad3 - pos; Vector3 flat = RH.Flat(to); float d = flat.magnitude;
                    // up to 58 m above the ground far out, easing down to hover height as he nears
                    float cy = gy + Mathf.Lerp(HoverH, 58f, Mathf.Clamp01((d - 10f) / 60f));
                    float maxS = 28f;
                    // sqrt(2·3.2·d) is the speed that a steady 3.2 m/s² braking brings to zero at
                    // the pad. At d = 50 it gives 17.9 + 0.3 = 18.2 m/s, and the 28 m/s cap
                    // applies beyond about 120 m.
                    float speed = Mathf.Min(maxS, Mathf.Sqrt(2 * 3.2f * d) + 0.3f);   // a deceleration profile to the pad
                    // Vertical speed is 0.8 m/s per metre of height error, clamped to ±5 m/s.
                    Vector3 wv = (d > 0.01f ? flat / d * speed : Vector3.zero) + Vector3.up * Mathf.Clamp((cy - pos.y) * 0.8f, -5f, 5f);
                    // Velocity turns toward the wanted velocity at no more than 6 m/s², and wish
                    // records the actual acceleration for attitude.
                    Vector3 nv = Vector3.MoveTowards(vel, wv, 6f * dt); wish = (nv - vel) / dt; vel = nv;
                    pos += vel * dt;
                    Vector3 fd = RH.Flat(vel);
                    // Above 3 m/s it faces its direction of travel. Slower, it turns to the
                    // landing heading.
                    if (fd.magnitude > 3f) yaw = Mathf.MoveTowardsAngle(yaw, VehicleKit.Heading(fd), 30f * dt);
                    else yaw = Mathf.MoveTowardsAngle(yaw, finalYaw, 20f * dt);
                    // Descent begins only when it is within 1.2 m of the pad horizontally, slower
                    // than 1.2 m/s, and within 3 m of hover height.
                    if (d < 1.2f && RH.Flat(vel).magnitude < 1.2f && Mathf.Abs(pos.y - pad3.y) < 3f)
                    {
                        st = St.Descend; vel = Vector3.zero; if (Viewed) Audio.Play(Sfx.Rumble, .35f, 1.7f, .06f);
                    }
                    break;
                }
                case St.Descend:
                {
                    // Eases onto the pad centre at a rate set by dt, correcting any drift left
                    // from the approach.
                    pos = new Vector3(Mathf.Lerp(pos.x, pad.x, dt * 2), pos.y, Mathf.Lerp(pos.z, pad.z, dt * 2));
                    // Sinks at 4.2 m/s from 15 m up or higher, slowing to 0.7 m/s within 1 m of
                    // the ground.
                    float tall = pos.y - gy; float drop = Mathf.Lerp(0.7f, 4.2f, Mathf.Clamp01((tall - 1f) / 14f));
                    pos.y -= drop * dt; yaw = Mathf.MoveTowardsAngle(yaw, finalYaw, 15f * dt);
                    // Resetting t makes the Landed wait count from touchdown.
                    if (pos.y <= gy) { pos.y = gy; st = St.Landed; t = 0; if (Viewed) FX.Dust(pad, 4f, GameManager.I.DustColor(site.id), 30); }
                    break;
                }
                case St.Landed:
                    pos.y = gy; rpm = Mathf.MoveTowards(rpm, .35f, dt / 4f);   // rotors idle on the pad
                    // After 2 s on the ground the visitor appears.
                    if (t > 2f)
                    {
                        // Elon steps out by the side door and starts touring
                        door = site.Ground(heli.TransformPoint(new Vector3(1.9f, 0, 0.6f)));
                        // The figure faces 90° off the helicopter's heading, toward the door side.
                        // It is parented to this object.
                        elon = VisitorFigure.Spawn(site, door, heli.rotation * Quaternion.Euler(0, 90, 0), TourStops(), transform);
                        Boosting = true; Announce(true);
                        st = St.Tour; tourT = 0;
                    }
                    break;
                case St.Tour:
                    pos.y = gy; rpm = Mathf.MoveTowards(rpm, .35f, dt / 4f);
                    tourT += dt;
                    if (elon == null) { Boosting = false; Announce(false); st = St.Spool; t = 0; break; } // the figure is gone
                    // From 90 s on, GoHome is called every frame until the figure reports Done.
                    if (tourT > 90f) elon.GoHome();                                            // time-box it
                    if (elon.Done)
                    {
                        Destroy(elon.gameObject); elon = null;                                  // he's back aboard
                        Boosting = false; Announce(false);
                        st = St.Spool; t = 0;
                    }
                    break;
                case St.Spool:
                    // At 1/3.5 per second, idle 0.35 reaches 1 in about 2.3 s, so the 3.5 s timer
                    // is what usually ends this state.
                    pos.y = gy; rpm = Mathf.MoveTowards(rpm, 1f, dt / 3.5f);
                    // A fresh departure bearing is drawn, so it need not leave the way it came.
                    if (rpm >= 1f && t > 3.5f) { st = St.Climb; departDir = AwayFromTower(site, pad); if (Viewed) Audio.Play(Sfx.Whoosh, .4f, .6f, .06f); }
                    break;
                case St.Climb:
                {
                    // At 1 m/s on the pad, rising to 3.5 m/s once 4 m up. Velocity is still zero
                    // from Descend.
                    pos.y += Mathf.Lerp(1f, 3.5f, Mathf.Clamp01((pos.y - gy) / 4f)) * dt;       // climbs faster as it gets off the ground
                    yaw = Mathf.MoveTowardsAngle(yaw, VehicleKit.Heading(departDir), 25f * dt);
                    // Depart begins at 20 m and accelerates from that zero velocity.
                    if (pos.y - gy > 20f) st = St.Depart;
                    break;
                }
                case St.Depart:
                {
                    // Aims at 28 m/s outward and 7 m/s up, reached at 4.5 m/s².
                    Vector3 target = departDir * 28f + Vector3.up * 7f; Vector3 nv = Vector3.MoveTowards(vel, target, 4.5f * dt);
                    wish = (nv - vel) / dt; vel = nv; pos += vel * dt;
                    yaw = Mathf.MoveTowardsAngle(yaw, VehicleKit.Heading(departDir), 25f * dt);
                    // Once 320 m out horizontally the visit removes itself, and return skips the
                    // rest of this frame.
                    if (RH.Flat(pos - pad).magnitude > 320f) { Destroy(gameObject); return; }
                    break;
                }
            }

            // body attitude: pitch from forward speed and acceleration, bank from sideways acceleration,
            // only while flying under power. Damped so it eases in and out.
            Vector3 fd2 = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            // Right-hand horizontal axis of the current heading, used to split acceleration into
            // sideways.
            Vector3 rt = Vector3.Cross(Vector3.up, fd2);
            float fwd = Vector3.Dot(RH.Flat(vel), fd2), fwdA = Vector3.Dot(RH.Flat(wish), fd2), rgtA = Vector3.Dot(RH.Flat(wish), rt);
            bool powered = st == St.Approach || st == St.Depart;
            // For example, 28 m/s forward with no acceleration gives about 7.8° of nose-down
            // pitch.
            float pr = powered ? Mathf.Clamp(fwd * 0.28f + fwdA * 1.6f, -14f, 16f) : 0f;
            float br = powered ? Mathf.Clamp(rgtA * 2f, -18f, 18f) : 0f;                  // bank right (+) / left (-)
            // Frame-rate independent easing. At 60 fps each frame covers about 4% of the gap.
            pitch = Mathf.Lerp(pitch, pr, 1f - Mathf.Exp(-dt * 2.5f));
            bank = Mathf.Lerp(bank, br, 1f - Mathf.Exp(-dt * 2.5f));
            heli.position = pos;
            // Bank is negated because a positive roll about Z tilts the model left.
            heli.rotation = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(pitch, 0, -bank);

            // rotors: both driven by the same spin state
            rotorAngle += rpm * 1700f * dt; tailAngle += rpm * 5200f * dt;
            rotor.localRotation = Quaternion.Euler(0, rotorAngle, 0);
            tailRotor.localRotation = Quaternion.Euler(tailAngle, 0, 0);
            // Above 0.55 rpm the blade meshes are hidden and only the discs show.
            bool discs = rpm > 0.55f;
            rotorBlades.gameObject.SetActive(!discs); tailBlades.gameObject.SetActive(!discs);
            // Alpha is 0 at rpm 0.3 and 0.38 from rpm 0.8. At the 0.35 idle it is about 0.04.
            float blur = Mathf.Clamp01((rpm - 0.3f) / 0.5f) * 0.38f;
            Color bc = new Color(0.06f, 0.06f, 0.07f, blur);
            // Both colour property names are set, so either a `_BaseColor` or a `_Color` shader
            // picks up the alpha.
            rotorBlur.SetColor("_BaseColor", bc); rotorBlur.SetColor("_Color", bc);
            tailBlur.SetColor("_BaseColor", bc); tailBlur.SetColor("_Color", bc);

            // lights: navs + beacons at night, landing light at night while viewed and not on the pad
            bool night = site.NightAmount > 0.25f;
            foreach (var l in navLights) l.enabled = night;
            // A 1.1 s cycle. The top beacon lights for 0.12 s at its start and the bottom for 0.12
            // s mid-cycle.
            float blink = Mathf.Repeat(Time.time, 1.1f);
            beaconTop.enabled = night && blink < 0.12f;                     // top and bottom flash in turn
            beaconBottom.enabled = night && blink > 0.55f && blink < 0.67f;
            // The landing light is off while parked on the pad.
            bool lit = night && Viewed && st != St.Tour && st != St.Landed;
            landingLight.enabled = lit; RP.SetIntensity(landingLight, lit ? 4f : 0f);

            // Altitude is taken above the ground under the helicopter, not above the pad.
            float alt = pos.y - site.HeightAt(pos);
            wash.transform.position = new Vector3(pos.x, site.HeightAt(pos) + 0.2f, pos.z);
            // Dust scales with rpm squared and fades to nothing at 22 m up. Idling on the pad
            // gives about 8.6 particles per second, and full rpm at 11 m gives 35.
            var em = wash.emission; em.rateOverTime = rpm * rpm * Mathf.Clamp01(1f - alt / 22f) * 70f;
        }

        /// <summary>
        /// Called once with true when the tour starts and once with false when it ends.
        /// </summary>
        void Announce(bool arriving)
        {
            var g = GameManager.I; if (g == null) return;
            if (arriving)
            {
                g.Notify("Elon is visiting Starbase: productivity +25%", RH.Gold, site.HQ, Sfx.Unlock);
                if (Viewed) { g.hud?.Banner("ELON IS VISITING STARBASE", "Productivity +25% while he tours the base", RH.Gold); if (site.HQ != null) Juice.FloatText(site.HQ.Top, "+25% PRODUCTIVITY", RH.Gold, 1.1f); }
            }
            else g.Notify("Elon has left Starbase. Productivity is back to normal.", RH.Cyan, null, Sfx.Beep);
        }

        // a few built, intact stops near the pad, picked at random from the nearest seven, then toured nearest-first so it isn't a zigzag.
        List<Building> TourStops()
        {
            // Candidates are built, unbroken buildings within 60 m of the pad.
            var cand = new List<Building>();
            foreach (var b in site.buildings)
                if (b != null && b.Built && !b.Broken && RH.Flat(b.transform.position - pad).magnitude < 60f) cand.Add(b);
            cand.Sort((x, y) => { var dx = (x.transform.position - pad).sqrMagnitude; return dx.CompareTo((y.transform.position - pad).sqrMagnitude); });
            // Only the nearest seven remain after the distance sort.
            if (cand.Count > 7) cand.RemoveRange(7, cand.Count - 7);
            // Picks 3 or 4 stops at random, or fewer when fewer candidates exist. The list can be
            // empty.
            int n = Mathf.Min(cand.Count, Random.value < 0.5f ? 3 : 4);
            var take = new List<Building>();
            while (take.Count < n && cand.Count > 0) { int k = Random.Range(0, cand.Count); take.Add(cand[k]); cand.RemoveAt(k); }
            // then order those stops by a rough nearest-neighbour pass from the pad
            var ordered = new List<Building>(); Vector3 from = pad;
            while (take.Count > 0)
            {
                int best = 0; float bs = float.MaxValue;
                // Greedy pass: the next stop is always the closest to the previous one, starting
                // from the pad.
                for (int i = 0; i < take.Count; i++) { float d = (take[i].transform.position - from).sqrMagnitude; if (d < bs) { bs = d; best = i; } }
                ordered.Add(take[best]); from = take[best].transform.position; take.RemoveAt(best);
            }
            return ordered;
        }

        /// <summary>
        /// Also clears the boost when the visit is destroyed early, then frees the baked meshes and
        /// the two blur materials.
        /// </summary>
        void OnDestroy()
        {
            Boosting = false;                                               // productivity goes back to normal
            VehicleKit.Free(owned);
            if (rotorBlur != null) Destroy(rotorBlur); if (tailBlur != null) Destroy(tailBlur);
        }
    }
}
