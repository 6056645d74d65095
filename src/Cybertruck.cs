/*
 * Drives one truck around a site, alternating between a randomly chosen working building and the
 * HQ, and animates it. Spawn builds the model, wheels, collider, headlight, dust and tracks, then
 * registers the truck with the site. Each Update runs one of three modes: counting down a wait,
 * sliding toward an escape point, or following a path carrot with a bicycle-model steer. When the
 * wait ends, the next leg is chosen: after a building leg it heads to the HQ, otherwise PickTarget
 * runs. Blocked probes, stalled progress and missing routes feed timers that trigger reversing,
 * side-steps or dropping the leg through a short wait. After driving, the body pose, wheel spin
 * and steer, dust rate and tyre tracks are updated from speed and steer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public class Cybertruck : MonoBehaviour
    {
        public Site site;
        private Building target;
        private Vector3 dest;
        /// <summary>
        /// speed is signed and negative while reversing; steer is in degrees. wait, stuck,
        /// noProgress and reverseT are countdowns or accumulators in seconds. revStart holds the
        /// Time.time at which the current reverse began.
        /// </summary>
        private float speed, steer, wait, stuck, noProgress, reverseT, revStart;
        private const float Length = 4f, K = 2.5f / 3.5f; // model-to-rig scale factor
        private const float MaxSpeed = 9f, WheelBase = 2.5714285f, MaxSteer = 34f;
        private const float SteerRate = 95f, Accel = 3.2f, Brake = 7.5f, Grip = 4.5f;
        /// <summary>
        /// bestD is the closest flat distance to dest reached on this leg. It is reset to 1e9 at
        /// every new leg so that the first frame always counts as progress. jam accumulates time
        /// spent with the nose blocked.
        /// </summary>
        private float bestD = 1e9f, jam;
        /// <summary>
        /// pitchK and rollK are smoothed pose offsets in degrees, and spin is the accumulated wheel
        /// angle in degrees. escapeT is the side-step countdown, moveT times the 2.5 s stuck-check
        /// window, and noRouteT counts time the path has reported no route.
        /// </summary>
        private float pitchK, rollK, spin, prevSpeed, escapeT, moveT, noRouteT;
        private const float TightSpeed = 3.6f, TightWheelBase = 1.0285715f;
        /// <summary>
        /// Recomputed every driving frame; it switches to the shorter wheelbase, lower speeds,
        /// shorter carrot and shorter probe.
        /// </summary>
        private bool tight;
        private Vector3 escapeTo;
        private Vector3 lastPos;
        /// <summary>
        /// True while the leg heads to the HQ; both the wait expiry and Arrive branch on it.
        /// </summary>
        private bool toHQ;
        public float Speed => speed;
        private Transform body;
        private Light head;
        private float headI;
        private ParticleSystem dust;
        public TyreTracks tracks;
        private readonly PathFollow path = new PathFollow { clearance = 1 };
        /// <summary>
        /// These four lists are parallel: Spawn adds one entry to each in the same iteration, so
        /// the same index refers to the same wheel.
        /// </summary>
        private readonly List<Transform> wheels = new List<Transform>();
        private readonly List<Vector3> wheelAxes = new List<Vector3>();
        private readonly List<Quaternion> wheelRest = new List<Quaternion>();
        private readonly List<bool> wheelFront = new List<bool>();
        /// <summary>
        /// Kept only if no wheel mesh yields a radius between 0.2 and 1.2.
        /// </summary>
        private float wheelRadius = 0.45f;

        // Turn a body so its head glass (the front) faces the root's forward.
        private static void OrientForward(Transform body, Transform root)
        {
            // The combined bounds of every renderer give the body centre; with no renderers the
            // body is left as is.
            var rs = body.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return;
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            var toHead = Vector3.zero;
            // Finds the submesh whose material name contains "ct_head" and takes the world-space
            // vector from the body centre to it; if several match, the last one wins.
            foreach (var mr in body.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var m = mr.sharedMaterials;
                for (int j = 0; j < m.Length && j < mf.sharedMesh.subMeshCount; j++)
                {
                    if (m[j] != null && m[j].name.Contains("ct_head"))
                        toHead = mr.transform.TransformPoint(mf.sharedMesh.GetSubMesh(j).bounds.center) - b.center;
                }
            }
            toHead.y = 0;
            // A near-zero flattened vector falls back to the longer horizontal axis, e.g. size x 2
            // and z 1 picks right.
            if (toHead.sqrMagnitude < 0.01f) toHead = b.size.x > b.size.z ? Vector3.right : Vector3.forward;
            var rot0 = Quaternion.FromToRotation(toHead.normalized, root.forward);
            // The rotation is applied about the root's position, so the body's offset from the
            // root is rotated too, not just its facing.
            body.rotation = rot0 * body.rotation;
            body.position = root.position + rot0 * (body.position - root.position);
        }

        /// <summary>
        /// Builds an oriented model under parent, without wheels, collider or a driving component.
        /// </summary>
        public static Transform Body(Transform parent)
        {
            var t = ModelLib.Cybertruck(parent, Length).transform;
            OrientForward(t, parent);
            return t;
        }

        public static Cybertruck Spawn(Site s, Vector3 pos)
        {
            var go = new GameObject("Cybertruck");
            go.transform.SetParent(s.root, true);
            // The parent is set with world position kept, then the position is snapped to ground
            // height.
            go.transform.position = s.Ground(pos);
            var v = go.AddComponent<Cybertruck>();
            v.site = s;
            v.body = ModelLib.Cybertruck(go.transform, Length).transform;
            OrientForward(v.body, go.transform);
            // Every descendant whose name contains "wheel", in any case, becomes a candidate.
            foreach (Transform t in v.body.GetComponentsInChildren<Transform>())
            {
                if (!t.name.ToLower().Contains("wheel")) continue;
                // The thinnest extent of the wheel mesh is its axle.
                Vector3 axis = Vector3.right;
                var wmf = t.GetComponent<MeshFilter>();
                Bounds wb = default;
                if (wmf != null && wmf.sharedMesh != null)
                {
                    wb = wmf.sharedMesh.bounds;
                    var wsz = wb.size;
                    // Picks the axis of the smallest mesh extent, e.g. size (0.3, 0.9, 0.9) gives
                    // right.
                    axis = wsz.x <= wsz.y && wsz.x <= wsz.z ? Vector3.right
                        : wsz.y <= wsz.z ? Vector3.up : Vector3.forward;
                    // A mesh far off its own pivot is not a hub that can spin in place.
                    var wc = wb.center;
                    // Example: a centre 1 from the pivot with a size magnitude of 1.27 fails,
                    // since 1 > 0.32, so the node is skipped entirely.
                    if (wc.magnitude > wsz.magnitude * 0.25f) continue;
                }
                v.wheels.Add(t); v.wheelAxes.Add(axis); v.wheelRest.Add(t.localRotation);
                // A wheel counts as front when it lies at positive z in the root's local space,
                // after OrientForward has aligned the body.
                v.wheelFront.Add(v.transform.InverseTransformPoint(t.position).z > 0);
                if (wmf != null && wmf.sharedMesh != null)
                {
                    var sz = Vector3.Scale(wb.size, t.lossyScale);
                    // The radius is half the largest world-scaled extent; the last wheel in range
                    // overwrites earlier ones.
                    float r = Mathf.Max(sz.x, sz.y, sz.z) * 0.5f;
                    if (r > 0.2f && r < 1.2f) v.wheelRadius = r;
                }
            }

            // Solid body.
            var bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(2.2f, 2f, 5.8f) * K;
            bc.center = new Vector3(0, 1f, 0) * K;

            var hg = new GameObject("Headlight");
            hg.transform.SetParent(go.transform, false);
            hg.transform.localPosition = new Vector3(0, 1.2f, 2.8f) * K;
            hg.transform.localRotation = Quaternion.Euler(12, 0, 0);
            v.head = hg.AddComponent<Light>();
            v.head.type = LightType.Spot; v.head.range = 30; v.head.spotAngle = 60;
            v.head.intensity = 0; v.head.color = new Color(.9f, .95f, 1f);
            RP.Setup(v.head, false);

            v.dust = FX.Make("truckdust", go.transform.position, new FX.P
            {
                rate = 0, life = 1.6f, lifeVar = 0.3f, speed = 1, size = 1, sizeVar = 0.2857143f, sizeEnd = 1.7857144f,
                duration = 2, loop = true, c0 = new Color(.6f, .45f, .35f, .4f), c1 = new Color(.6f, .45f, .35f, 0),
                tex = Mats.Smoke, shape = ParticleSystemShapeType.Sphere, radius = 0.42857146f, worldSpace = true
            }, go.transform);
            // The emitter sits behind the truck and starts at rate 0; Update sets its rate from
            // speed.
            v.dust.transform.localPosition = new Vector3(0, 0.4f, -2.6f) * K;
            var dm = v.dust.main;
            var tint = GameManager.I.DustColor(s.id);
            // The site tint replaces the start colour, with alpha fixed at .45.
            dm.startColor = new Color(tint.r, tint.g, tint.b, .45f);

            s.trucks.Add(v);
            // The truck starts at 2% scale and grows to full size.
            go.transform.localScale = Vector3.one * 0.02f;
            Tween.Scale(go.transform, Vector3.one, 0.5f, Ease.OutBack);
            // Since target starts null, this first wait ends in PickTarget.
            v.wait = 1f;
            // Captured after OrientForward, so the pose applied in Update keeps that orientation.
            v.bodyRest = v.body.localRotation;
            v.tracks = TyreTracks.For(go.transform, s, K);
            return v;
        }

        // Set once the body exists; the pose is applied on top of it.
        private Quaternion bodyRest = Quaternion.identity;

        /// <summary>
        /// Candidates are working, non-HQ buildings with at least one output. With none, the truck
        /// wanders to a free spot near a random base point, and because target stays null the next
        /// wait picks again.
        /// </summary>
        private void PickTarget()
        {
            var targets = new List<Building>();
            foreach (var b in site.buildings)
                if (b.Working && b.def.output.Count > 0 && !b.def.hq) targets.Add(b);
            bestD = 1e9f; noProgress = 0;
            if (targets.Count == 0) { target = null; dest = Nav.FreeSpot(site, site.RandomBasePoint(25), 1); toHQ = false; return; }
            target = targets[Random.Range(0, targets.Count)];
            dest = Approach(target);
            toHQ = false;
        }

        // A spot just outside the building, on whichever side faces us.
        private Vector3 Approach(Building b)
        {
            // With no building, the spot is taken around site.Origin at a fixed distance of 8.
            var p = b != null ? b.transform.position : site.Origin;
            var away = RH.Flat(transform.position - p).normalized;
            if (away.sqrMagnitude < .01f) away = Vector3.right;
            // The distance is half the larger footprint side plus 3, e.g. a 6 by 4 building gives
            // 6.
            float half = b != null ? Mathf.Max(b.def.WorldSize.x, b.def.WorldSize.z) * 0.5f + 3f : 8f;
            var c = site.Ground(p + away * half);
            var lane = Nav.FreeSpot(site, c, 1);
            // The clearance-1 spot is preferred if it lies within 4 of c; otherwise the
            // clearance-0 spot is used.
            return RH.Flat(lane - c).magnitude < 4f ? lane : Nav.FreeSpot(site, c, 0);
        }

        // A side step to somewhere clear, used when forward is blocked: the nearest free spot if
        // we are off it, else the clear direction closest to where we want to go.
        private Vector3 EscapePoint(Vector3 towards)
        {
            var me = transform.position;
            var here = Nav.FreeSpot(site, me, 1);
            var mine = here - me;
            mine.y = 0;
            // If the nearest free spot is more than 0.5 away (squared .25), the truck goes
            // straight there.
            if (mine.sqrMagnitude > .25f) return here;
            var ahead = RH.Flat(towards - me).normalized;
            var fit = me;
            float best = -9f;
            // Tests 16 directions, 22.5° apart. A direction qualifies only if the points at 1.75
            // and 3.5 are clear at clearance 0 and the point at 3.5 is also clear at clearance 1.
            // If none qualify, the truck's own position is returned, which the caller rejects as
            // under 0.5 away.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8f;
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                if (Nav.IsBlocked(site, me + d * 1.75f, 0) || Nav.IsBlocked(site, me + d * 3.5f, 0) ||
                    Nav.IsBlocked(site, me + d * 3.5f, 1)) continue;
                float dot = Vector3.Dot(d, ahead);
                if (dot > best) { best = dot; fit = site.Ground(me + d * 3.5f); }
            }
            return fit;
        }

        private void Update()
        {
            if (GameManager.I == null || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            // The headlight eases toward intensity 3 only at night and only while this site is
            // being viewed.
            headI = Mathf.Lerp(headI, site.NightAmount > 0.5f && GameManager.I.View == site.id ? 3 : 0, dt * 3);
            RP.SetIntensity(head, headI);
            head.enabled = headI > 0.05f;

            // Both stay 0 during a wait, so the truck brakes to rest.
            float want = 0, wantSteer = 0;
            if (wait > 0)
            {
                wait -= dt;
                // Alternation point: after a building leg the truck heads to the HQ; after an HQ
                // or wander leg it picks a new target.
                if (wait <= 0) { if (toHQ || target == null) PickTarget(); else { var hq = site.HQ; target = hq; toHQ = true; bestD = 1e9f; noProgress = 0; dest = Approach(hq); } }
            }
            else if (escapeT > 0)
            {
                // Side-step clear of whatever has us blocked.
                escapeT -= dt;
                var esc = RH.Flat(escapeTo - transform.position);
                // The side-step ends on getting within 0.3 or on timeout, and every progress and
                // stuck counter restarts.
                if (esc.magnitude < 0.3f || escapeT <= 0)
                { escapeT = 0; path.Clear(); stuck = jam = 0; reverseT = 0; bestD = 1e9f; noProgress = 0; }
                else
                {
                    // The truck slides straight toward escapeTo at up to 1.8 m/s, outside the
                    // steering model. It turns toward dest at 28°/s, and wantSteer only sets the
                    // visible wheel lock.
                    var em = esc.normalized * Mathf.Min(esc.magnitude, 1.8f * dt);
                    var ep = transform.position + em;
                    ep.y = site.HeightAt(ep);
                    transform.position = ep;
                    var lk = RH.Flat(dest - transform.position);
                    if (lk.sqrMagnitude > 1) transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(lk), 28f * dt);
                    speed = 0;
                    wantSteer = Mathf.Clamp(Vector3.SignedAngle(transform.forward, em, Vector3.up), -MaxSteer, MaxSteer);
                }
            }
            else
            {
                tight = Nav.IsBlocked(site, transform.position, 1) || Nav.IsBlocked(site, transform.position + transform.forward * 5f, 1);
                float dd = RH.Flat(dest - transform.position).magnitude;
                // Progress has to beat the best distance by 0.5; smaller gains still add to
                // noProgress.
                if (dd < bestD - 0.5f) { bestD = dd; noProgress = 0; }
                else noProgress += dt;
                // The leg also ends through Arrive after 7 s without progress, or after 2.5 s when
                // tight and within 7.
                if (dd < 3.5f || path.Reached(transform.position) || noProgress > 7f
                    || (tight && dd < 7f && noProgress > 2.5f)) { noProgress = 0; bestD = 1e9f; path.Clear(); reverseT = 0; Arrive(); }
                else
                {
                    // The lookahead is 3 when tight, else 6 + 0.7·|speed| clamped to 6..13; e.g.
                    // speed 9 gives 12.3.
                    var tgt = path.Carrot(site, transform.position, dest, tight ? 3f : Mathf.Clamp(6f + Mathf.Abs(speed) * 0.7f, 6f, 13f));
                    // With no route, the truck aims 1 ahead and want is forced to 0 below.
                    if (path.NoRoute) { noRouteT += dt; tgt = transform.position + transform.forward; }
                    else noRouteT = 0;
                    // No route for a while: give up this leg; the wait handler heads the other way.
                    if (noRouteT > 3f) { noRouteT = 0; path.Clear(); wait = 0.5f; }
                    var loc = transform.InverseTransformDirection(RH.Flat(tgt - transform.position));
                    // In radians; positive means the carrot is to the right.
                    float ang = Mathf.Atan2(loc.x, loc.z); // signed steer toward carrot

                    // The floor stops a very near carrot from asking for an extreme steer.
                    float reach = Mathf.Max(loc.magnitude, tight ? 1.5f : 2.5f);
                    float wb = tight ? TightWheelBase : WheelBase;
                    // Minimum turn circle of this rig at full lock: R = wheelbase / tan(steerMax).
                    float minR = wb / Mathf.Tan(MaxSteer * Mathf.Deg2Rad);
                    // A carrot inside the full-lock circle on its side can't be reached driving forward.
                    bool needReverse = loc.magnitude > 1f
                        && new Vector2(loc.x - Mathf.Sign(loc.x) * minR, loc.z).magnitude < minR * 0.6f;
                    if (reverseT > 0)
                    {
                        // Backing off: hold the opposite lock, and stop once the carrot is reachable again.
                        reverseT -= dt;
                        // Reversing runs at least 0.9 s, then stops once the carrot is reachable
                        // and within 1.2 rad; otherwise it runs out after the timer.
                        want = tight ? -2f : -2.6f; wantSteer = -Mathf.Sign(ang) * MaxSteer;
                        if (Time.time - revStart > 0.9f && !needReverse && Mathf.Abs(ang) < 1.2f) reverseT = 0;
                    }
                    else if (needReverse)
                    {
                        // Stop with the lock reversed, then back up.
                        want = 0; wantSteer = -Mathf.Sign(ang) * MaxSteer;
                        // Reversing starts only once nearly stopped, so the gearbox never flips at
                        // speed.
                        if (Mathf.Abs(speed) < 0.4f) { reverseT = 2.4f; revStart = Time.time; }
                    }
                    else
                    {
                        // Ackermann steer to arrive on the carrot; past 90deg, full lock.
                        wantSteer = Mathf.Abs(ang) > 90 * Mathf.Deg2Rad
                            ? Mathf.Sign(ang) * MaxSteer
                            : Mathf.Clamp(Mathf.Atan(2 * wb * Mathf.Sin(ang) / reach) * Mathf.Rad2Deg, -MaxSteer, MaxSteer);
                        // The lateral acceleration asked of the tyres is v^2*tan(steer)/L, so this
                        // speed never asks more than Grip.
                        float latG = Mathf.Abs(Mathf.Tan(wantSteer * Mathf.Deg2Rad)) / wb;
                        // Example: a 13.8° steer gives latG ≈ 0.0956 and vGrip ≈ 6.9; full lock
                        // gives ≈ 4.1.
                        float vGrip = Mathf.Sqrt(Grip / Mathf.Max(latG, 0.001f));
                        // Slow down ahead of the arrive radius.
                        float vArr = Mathf.Sqrt(8.25f * Mathf.Max(0, dd - 3)) + 1.2f;
                        want = path.NoRoute ? 0 : Mathf.Min(tight ? TightSpeed : MaxSpeed, vGrip, vArr);
                        // Past about 63° off-axis, speed is capped at 4, or 2 when tight.
                        if (Mathf.Abs(ang) > 1.1f) want = Mathf.Min(want, tight ? 2f : 4f);
                    }
                }
            }
            steer = Mathf.MoveTowards(steer, wantSteer, SteerRate * dt);
            // Brake hard when slowing down or reversing direction.
            bool hard = Mathf.Abs(want) < Mathf.Abs(speed) || (Mathf.Sign(want) != Mathf.Sign(speed) && Mathf.Abs(speed) > 0.05f);
            speed = Mathf.MoveTowards(speed, want, (hard ? Brake : Accel) * dt);

            // Probe ahead of the nose in the direction of travel.
            float ds = Mathf.Abs(want) > 0.05f ? Mathf.Sign(want) : (speed < 0 ? -1f : 1f);
            // The probe turns by 0.6 of the steer, and the turn is mirrored when reversing.
            var dirv = Quaternion.AngleAxis(steer * 0.6f * ds, Vector3.up) * transform.forward;
            // At top speed, 2.514 + 0.25·9 ≈ 4.76 ahead.
            float along = tight ? 1.8642858f + Mathf.Abs(speed) * 0.1f : 2.5142856f + Mathf.Abs(speed) * 0.25f;
            var nose = transform.position + dirv * ds * along;
            if (Mathf.Abs(want) > 0.05f && Nav.IsBlocked(site, nose, 0))
            {
                // Braking at 15 m/s² happens only when moving toward the blocked probe.
                if (speed * ds > 0) speed = Mathf.MoveTowards(speed, 0, 15f * dt);
                stuck += dt; jam += dt;
                // After 0.8 s blocked going forward the truck reverses for 1.8 s; blocked going
                // backward cancels the reverse.
                if (stuck > 0.8f) { stuck = 0; path.Clear(); if (ds > 0) { reverseT = 1.8f; revStart = Time.time; } else reverseT = 0; }
                // Jam decays only at half rate and only above speed 2, so creeping doesn't clear
                // it. Past 9 s the leg is dropped and the wait handler heads the other way.
                if (jam > 9f) { jam = 0; reverseT = 0; path.Clear(); wait = 0.6f; }
            }
            else { stuck = Mathf.Max(0, stuck - dt); if (Mathf.Abs(speed) > 2) jam = Mathf.Max(0, jam - dt * 0.5f); }

            // Barely moved over the last stretch while jammed: side-step out.
            moveT += dt;
            // Every 2.5 s the window compares the position against the last sample; under 1 m
            // moved with jam above 1.5, outside a wait or escape, counts as stuck.
            if (moveT > 2.5f)
            {
                bool stuckNow = wait <= 0 && escapeT <= 0 && RH.Flat(transform.position - lastPos).magnitude < 1f
                    && jam > 1.5f;
                lastPos = transform.position; moveT = 0;
                if (stuckNow)
                {
                    escapeTo = EscapePoint(dest);
                    // An escape point under 0.5 away, including the own-position fallback, is
                    // ignored.
                    if (RH.Flat(escapeTo - transform.position).magnitude > 0.5f) { escapeT = 3f; reverseT = 0; speed = 0; }
                }
            }

            // Yaw rate in rad/s from the bicycle model, v/L·tan(steer); e.g. speed 9 at 13.8°
            // gives ≈ 0.86 rad/s.
            float arc = speed / (tight ? TightWheelBase : WheelBase) * Mathf.Tan(steer * Mathf.Deg2Rad);
            transform.rotation = Quaternion.AngleAxis(arc * Mathf.Rad2Deg * dt, Vector3.up) * transform.rotation;
            // The truck rotates first, then moves along the new forward with its height snapped to
            // terrain.
            var np = transform.position + transform.forward * speed * dt;
            np.y = site.HeightAt(np);
            transform.position = np;

            // ---- Body pose: pitch with drive/brake, roll with cornering, plus the ground slope. ----
            float dv = (speed - prevSpeed) / dt; prevSpeed = speed;
            float lat = speed * arc; // approx lateral accel sign
            // Braking (negative dv) gives a positive x angle, which in Unity tips the nose down;
            // the offset is clamped to ±3°.
            pitchK = Mathf.Lerp(pitchK, Mathf.Clamp(-dv * 0.35f, -3, 3), dt * 5);
            rollK = Mathf.Lerp(rollK, Mathf.Clamp(-lat * 0.9f, -4.5f, 4.5f), dt * 5);
            float hFront = site.HeightAt(np + transform.forward * 2.5f * K);
            float hBack = site.HeightAt(np - transform.forward * 2.5f * K);
            float hRight = site.HeightAt(np + transform.right * 1.1f * K);
            float hLeft = site.HeightAt(np - transform.right * 1.1f * K);
            // Positive when the front ground is lower, matching the nose-down sign of pitchK.
            float pitch = Mathf.Atan2(hBack - hFront, 3.5714288f) * Mathf.Rad2Deg;
            float roll = Mathf.Atan2(hRight - hLeft, 1.5714287f) * Mathf.Rad2Deg;
            // Applied over bodyRest, so the orientation from OrientForward is kept.
            body.localRotation = Quaternion.Euler(pitch + pitchK, 0, roll + rollK) * bodyRest;

            // ---- Wheels: hub spin + front-axle steer ----
            spin += speed / Mathf.Max(0.2f, wheelRadius) * Mathf.Rad2Deg * dt;
            for (int i = 0; i < wheels.Count; i++)
            {
                var w = wheels[i];
                if (w == null) continue;
                // Each wheel spins about its own detected axle, measured from its rest rotation.
                var local = wheelRest[i] * Quaternion.AngleAxis(spin, wheelAxes[i]);
                if (wheelFront[i] && w.parent != null)
                {
                    // Front wheels steer about the truck's up axis expressed in the wheel parent's
                    // space, applied outside the spin.
                    var sa = w.parent.InverseTransformDirection(transform.up);
                    local = Quaternion.AngleAxis(steer, sa) * local;
                }
                w.localRotation = local;
            }
            // Earth emits half as much dust.
            var e2 = dust.emission; e2.rateOverTime = Mathf.Abs(speed) * 2.2f * (site.id == SiteId.Earth ? 0.5f : 1f);
            // Tracks receive unsigned speed and the current steer every frame.
            if (tracks != null) tracks.Tick(Mathf.Abs(speed), steer);
        }

        private void Arrive()
        {
            // Every arrival, including a timed-out or wander leg, waits 1.6 s before the next leg.
            wait = 1.6f;
            if (target != null && !toHQ)
            {
                // Only building legs boost their target; the shockwave, sound and punch play only
                // when this site is viewed.
                target.Boost();
                if (GameManager.I.View == site.id)
                {
                    FX.Shockwave(target.transform.position + Vector3.up * .3f, 5, new Color(.3f, .85f, 1f, .5f));
                    Audio.Play(Sfx.Pop, 0.5f, 0.9f, 0.06f); Tween.Punch(transform, 0.12f, 0.35f);
                }
            }
            else if (toHQ && GameManager.I.View == site.id) Audio.Play(Sfx.Coin, 0.3f, 1, 0.06f);
        }
    }
}
