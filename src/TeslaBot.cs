/*
 * Drives one worker bot: while the game is playing, Update runs a three-state machine in which
 * Idle scans for work every 0.6 s and otherwise wanders around the HQ, Walk heads to a point on
 * the job's edge, and Work builds or repairs until the building no longer needs work, after which
 * Release returns the bot to Idle. MoveTowards writes speedNow, and both animation paths read it
 * each frame. When Spawn finds a valid humanoid Animator and all three clips, a Playables mixer
 * blends idle, walk and run and LateUpdate layers a hammer swing on top. Otherwise Animate swings
 * the bones procedurally, starting from the bind rotations captured by Rig.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace WelraTo
{
    /// <summary>The synthetic worker: wanders, answers build/repair calls,
    /// animates per-frame so it always looks alive.</summary>
    public class TeslaBot : MonoBehaviour
    {
        public Site site;
        public Building job; // building under construction/repair
        enum St { Idle, Walk, Work }
        St st;
        Vector3 dest;
        /// <summary>
        /// think counts down to the next job scan, workFx counts down to the next spark burst, and
        /// phase drives the procedural gait cycle.
        /// </summary>
        float think, workFx, phase;
        float wanderT = 0f;
        readonly PathFollow path = new PathFollow();
        const float Speed = 5.5f;
        /// <summary>
        /// Current ground speed, ramped by MoveTowards rather than set directly; both animation
        /// paths derive their blend from it.
        /// </summary>
        float speedNow;

        // Rigged mech hierarchy.
        Transform model, lUp, rUp, lLeg, rLeg, lArm, rArm, lFore, rFore, spine, head;
        /// <summary>
        /// Bind-pose local rotations captured by Bone; Swing restores these before rotating so
        /// angles never accumulate across frames.
        /// </summary>
        Quaternion qlUp, qrUp, qlLeg, qrLeg, qlArm, qrArm, qlFore, qrFore, qSpine, qHead;

        /// <summary>Internal state as a readable label.</summary>
        public string Status
        {
            get
            {
                // In Work, an unbuilt job reads "Building", a built one reads "Repairing", and a
                // null job falls back to "Working".
                if (st == St.Work) return job != null && !job.Built ? "Building " + job.def.name
                                        : job != null ? "Repairing " + job.def.name : "Working";
                if (st == St.Walk && job != null) return "Heading to " + job.def.name;
                return "Idle";
            }
        }

        /// <summary>
        /// Order matters here: the model must exist before Rig and SetupMocap look up its bones,
        /// and the bot starts at 2% scale before tweening up to full size.
        /// </summary>
        public static TeslaBot Spawn(Site s, Vector3 pos)
        {
            var go = new GameObject("TeslaBot");
            go.transform.SetParent(s.root, true);
            go.transform.position = s.Ground(pos);
            var tb = go.AddComponent<TeslaBot>();
            tb.site = s;
            var mi = ModelLib.TeslaBot(go.transform, 1.9f);
            tb.model = mi.transform;
            tb.Rig();
            tb.SetupMocap();
            // Ground contact — a soft drop shadow under the feet.
            KitPro.Blob(go.transform, 1.3f, s);
            var col = go.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0f, 0.95f, 0f);
            col.height = 1.9f; col.radius = 0.4f;
            s.bots.Add(tb);
            // Scale-in.
            go.transform.localScale = Vector3.one * 0.02f;
            Tween.Scale(go.transform, Vector3.one, 0.5f, Ease.OutBack);
            return tb;
        }

        /// <summary>
        /// Tries the underscore bone name first, then the colon form; a missing bone returns null
        /// with an identity bind, and Swing and SwingAdd skip null transforms.
        /// </summary>
        Transform Bone(string n, out Quaternion q)
        {
            var t = RH.FindDeep(model, "mixamorig_" + n);
            if (t == null) t = RH.FindDeep(model, "mixamorig:" + n);
            q = t != null ? t.localRotation : Quaternion.identity;
            return t;
        }

        void Rig()
        {
            lUp = Bone("LeftUpLeg",out qlUp);
            rUp = Bone("RightUpLeg",out qrUp);
            lLeg = Bone("LeftLeg",out qlLeg);
            rLeg = Bone("RightLeg",out qrLeg);
            lArm = Bone("LeftArm",out qlArm);
            rArm = Bone("RightArm",out qrArm);
            lFore = Bone("LeftForeArm",out qlFore);
            rFore = Bone("RightForeArm",out qrFore);
            spine = Bone("Spine1",out qSpine);
            head = Bone("Head",out qHead);
            // A random phase offset keeps several bots from stepping and hammering in unison.
            phase = Random.value * 10f;
        }

        // --- Mocap locomotion (Playables) ---------------------------------
        Animator anim;
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        AnimationClipPlayable pIdle, pWalk, pRun;
        bool mocap;
        const float WalkClipSpeed = 1.45f, RunClipSpeed = 4.1f;

        /// <summary>
        /// If any requirement is missing, this returns early with mocap still false, so Animate
        /// uses the procedural path instead.
        /// </summary>
        void SetupMocap()
        {
            if (model == null) return;
            anim = model.GetComponentInChildren<Animator>(true);
            var idle = ModelLib.BotClip("idle");
            var walk = ModelLib.BotClip("walk");
            var run = ModelLib.BotClip("run");
            if (anim == null || anim.avatar == null || !anim.avatar.isHuman || !anim.avatar.isValid ||
                idle == null || walk == null || run == null) return;
            anim.enabled = true; anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            graph = PlayableGraph.Create("TeslaBot");
            // Game time makes the clips follow Time.timeScale, so they freeze when the game is
            // paused.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            var output = AnimationPlayableOutput.Create(graph, "Anim", anim);
            // Mixer inputs are 0 for idle, 1 for walk and 2 for run; AnimateMocap sets its weights
            // using the same indices.
            mixer = AnimationMixerPlayable.Create(graph, 3);
            pIdle = AnimationClipPlayable.Create(graph, idle);
            pWalk = AnimationClipPlayable.Create(graph, walk);
            pRun = AnimationClipPlayable.Create(graph, run);
            graph.Connect(pIdle, 0, mixer, 0); graph.Connect(pWalk, 0, mixer, 1); graph.Connect(pRun, 0, mixer, 2);
            // Random start offsets keep bots that share these clips out of sync.
            pIdle.SetTime(Random.value * idle.length); pWalk.SetTime(Random.value * walk.length); pRun.SetTime(Random.value * run.length);
            mixer.SetInputWeight(0, 1f);
            output.SetSourcePlayable(mixer);
            graph.Play(); mocap = true;
            // Rig lookup must re-run against the (possibly skinned) avatar bones.
            Rig();
        }

        void OnDestroy()
        {
            // A graph that was never created is the default struct, which is invalid, so non-mocap
            // bots skip the destroy call.
            if (graph.IsValid()) graph.Destroy();
        }

        void Update()
        {
            // While the game is not playing, the bot neither thinks, moves nor animates.
            if (GameManager.I == null || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            think -= dt;
            switch (st)
            {
                case St.Idle:
                    // Jobs take priority over wandering.
                    if (think <= 0f) { think = 0.6f; FindJob(); }
                    // Wander near HQ.
                    wanderT -= dt;
                    // The state check matters because FindJob may have just switched to Walk, and
                    // in that case no wander point should overwrite dest.
                    if (st == St.Idle && wanderT <= 0f) { wanderT = Random.Range(4f, 9f);
                        var hq = site.HQ; var c = hq != null ? hq.transform.position : site.Origin;
                        dest = site.Ground(c + new Vector3(Random.Range(-10f, 10f), 0, Random.Range(-10f, 10f))); }
                    MoveTowards(dest, dt, 0.4f);
                    break;
                case St.Walk:
                    // The bot gives up its claim if the job vanished, finished, or belongs to
                    // another site.
                    if (job == null || !job.NeedsWork || job.site != site) { Release(); break; }
                    // Walking counts as arrived within 1 m, while idle wandering uses a tighter
                    // 0.4 m radius.
                    if (MoveTowards(dest, dt, 1f)) st = St.Work;
                    break;
                case St.Work:
                    if (job == null || !job.NeedsWork) { Release(); break; }
                    DoWork(dt);
                    break;
            }
            Animate(dt);
        }

        void FindJob()
        {
            // Nearest broken thing > nearest unbuilt thing.
            Building best = null; float bs = float.MaxValue;
            foreach (var b in site.buildings)
            {
                if (!b.NeedsWork) continue;
                // A claim only blocks other bots while the claiming bot still holds that building
                // as its job, so stale claims can be taken over.
                if (b.assigned != null && b.assigned != this && b.assigned.job == b) continue;
                // Broken outranks everything.
                float d = (b.transform.position - transform.position).magnitude
                        + (!b.Built ? 0f : b.Broken ? -30f : b.HpFrac < 0.5f ? 10f : 40f);
                if (d < bs) { bs = d; best = b; }
            }
            if (best == null) return;
            job = best; best.assigned = this;
            // Work from the building's nearest edge instead of its centre,
            // so the bot doesn't stand inside the model.
            Vector3 away = RH.Flat(transform.position - best.transform.position);
            // If the bot stands on the building's centre there is no direction away from it, so
            // forward is used instead.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            // This is half of the larger footprint side plus 0.6 m; a 4×6 footprint gives 3.6 m
            // from the centre, before up to 1.5 m of random scatter is added.
            float reach = Mathf.Max(best.def.WorldSize.x, best.def.WorldSize.z) * 0.5f + 0.6f;
            dest = site.Ground(best.transform.position + away.normalized * reach
                               + RH.Flat(Random.insideUnitSphere) * 1.5f);
            st = St.Walk;
        }

        void Release()
        {
            // Only clear the building's claim if it still points at this bot.
            if (job != null && job.assigned == this) job.assigned = null;
            // A short think timer means the next job scan comes 0.2 s after finishing rather than
            // 0.6 s.
            job = null; st = St.Idle; think = 0.2f;
        }

        /// <summary>
        /// Returns true without moving once the horizontal distance is under the arrive radius,
        /// braking speedNow at 10 units/s; otherwise it steps toward the next path waypoint and
        /// returns false.
        /// </summary>
        bool MoveTowards(Vector3 p, float dt, float arrive)
        {
            float d = RH.Flat(p - transform.position).magnitude;
            // Path around walls and other bots; glide to a stop on the arrival
            // ring so two bots can share one building side instead of swapping
            // positions forever.
            Vector3 wp = path.Next(site, transform.position, p);
            Vector3 rawDir = RH.Flat(wp - transform.position);
            // Clamping to 0.001 prevents a divide by zero when the waypoint coincides with the
            // bot.
            float raw = Mathf.Max(0.001f, rawDir.magnitude);
            if (d < arrive) { speedNow = Mathf.MoveTowards(speedNow, 0f, dt * 10f); return true; }
            // Wandering targets 35% of Speed (about 1.9 m/s), while jobs target the full 5.5 m/s,
            // accelerating at 8 units/s.
            speedNow = Mathf.MoveTowards(speedNow, st == St.Idle ? Speed * 0.35f : Speed, dt * 8f);
            // Each step is capped at the remaining distance to the waypoint so the bot never
            // overshoots it.
            var dir = rawDir / raw * Mathf.Min(raw, speedNow * dt);
            var np = transform.position + dir;
            // Belt-and-braces: never step into a blocked cell.
            if (Nav.IsBlocked(site, np, 0) && !Nav.IsBlocked(site, transform.position, 0) && d > 2.5f)
            { np = transform.position + Vector3.Cross(Vector3.up, rawDir.normalized) * dt * 2f; }
            // The bot snaps to the terrain height at its new horizontal position.
            np.y = site.HeightAt(np);
            transform.position = np;
            if (rawDir.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(rawDir), 1f - Mathf.Exp(-dt * 10f));
            return false;
        }

        void DoWork(float dt)
        {
            // Face the work.
            var ext = job.def.WorldSize;
            if (ext.sqrMagnitude > 0f)
            {
                // The tiny forward offset keeps LookRotation from receiving a zero vector when the
                // bot stands at the building's centre.
                var want = Quaternion.LookRotation(RH.Flat(job.transform.position - transform.position) + Vector3.forward*0.001f);
                transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-dt * 8f));
            }
            // Work runs at full rate when site power is above 0.2, and at 60% otherwise.
            float powerF = site.powerFactor > 0.2f ? 1f : 0.6f;
            if (!job.Built)
                job.AddWork(dt * powerF);
            else
            {
                // Repairs cost credits; without them the bot repairs at a
                // reduced rate.
                float unit = 9f * dt * powerF;
                // For example, with dt = 0.02 and full power, unit is 0.18 and cost is 0.027
                // credits; without enough credits the repair is 0.054 and nothing is charged.
                float cost = unit * 0.15f;
                if (GameManager.I.credits >= cost) { GameManager.I.credits -= cost; job.Repair(unit); }
                else job.Repair(unit * 0.3f);
            }
            workFx -= dt;
            // Sparks and sounds are produced only while the player is viewing this bot's site.
            if (workFx <= 0f && GameManager.I.View == site.id)
            {
                workFx = Random.Range(0.25f, 0.5f);
                var p = transform.position + transform.forward * 0.7f + Vector3.up * 1.2f;
                FX.Sparks(p, job.Built ? new Color(0.5f,0.85f,1f) : new Color(1f,0.75f,0.3f), 6, 4f);
                // Sound plays on about 35% of spark bursts, and only when the camera is within 90
                // units.
                if (Random.value < 0.35f && (GameManager.I.rig.cam.transform.position - p).magnitude < 90f)
                    Audio.Play(job.Built ? Sfx.Weld : Sfx.Build, 0.25f, Random.Range(0.9f,1.2f), 0.06f);
            }
        }

        // --- Skeleton animation (code-driven Mixamo rig) ---------------------
        void Animate(float dt)
        {
            // Mocap path: Playables blend idle↔walk↔run from speed; work is an
            // additive arm hammer on a LateUpdate overlay (below).
            if (mocap) { AnimateMocap(dt); return; }
            // Speed normalized to 0–1 scales every swing amplitude, so a stopped bot stands still
            // apart from breathing.
            float sp = Mathf.Clamp01(speedNow / Speed);
            phase += dt * Mathf.Lerp(3f, 11f, sp) * (sp > 0.05f ? 1f : 0.25f); // idle = slow breathe
            // Swing around the bot's right axis; the legs move in mirror phase.
            float sin = Mathf.Sin(phase), cos = Mathf.Cos(phase);
            Vector3 right = transform.right;
            bool working = st == St.Work;
            // The hammer value is a 0–1 pulse at about 1.4 Hz, offset by phase.
            float hammer = working ? Mathf.Abs(Mathf.Sin(Time.time * 9f + phase)) : 0f;

            // Body bob (Mixamo root moves nothing, so do it on the model).
            if (model != null) model.localPosition = new Vector3(0, Mathf.Abs(cos) * 0.06f * sp, 0);
            Swing(lUp, qlUp, right, sin * 32f * sp);
            Swing(rUp, qrUp, right, -sin * 32f * sp);
            // Max(0, …) lets each knee bend one way only, during its own half of the cycle.
            Swing(lLeg, qlLeg, right, Mathf.Max(0f, -sin) * 45f * sp);
            Swing(rLeg, qrLeg, right, Mathf.Max(0f, sin) * 45f * sp);
            if (working)
            {
                // Planted, one arm swinging.
                Swing(lArm, qlArm, right, -70f - hammer * 25f);
                Swing(rArm, qrArm, right, -80f + hammer * 30f);
                Swing(lFore, qlFore, right, -20f);
                Swing(rFore, qrFore, right, -30f);
                Swing(spine, qSpine, right, 12f);
            }
            else
            {
                Swing(lArm, qlArm, right, -sin * 26f * sp);
                Swing(rArm, qrArm, right, sin * 26f * sp);
                Swing(lFore, qlFore, right, -12f * sp - 4f);
                Swing(rFore, qrFore, right, -12f * sp - 4f);
                Swing(spine, qSpine, right, 4f * sp + Mathf.Sin(Time.time * 1.5f + phase) * 1.5f);
            }
            // The head yaws around the vertical axis, within ±5° while working and ±15° otherwise.
            if (head != null) Swing(head, qHead, transform.up, Mathf.Sin(Time.time*0.7f + phase) * (working ? 5f : 15f));
        }

        // --- Playables path ------------------------------------------------
        void AnimateMocap(float dt)
        {
            float sp = speedNow;
            // At 0.8 m/s, a is 0.5 and b is 0, giving idle 0.5 and walk 0.5; at 5.5 m/s both a and
            // b clamp to 1, giving pure run. The three weights always sum to 1.
            float a = Mathf.Clamp01((sp - 0.15f) / (WalkClipSpeed - 0.15f));   // idle -> walk
            float b = Mathf.Clamp01((sp - WalkClipSpeed) / (RunClipSpeed - WalkClipSpeed)); // walk -> run
            float wIdle = 1f - a, wWalk = a * (1f - b), wRun = a * b;
            mixer.SetInputWeight(0, wIdle); mixer.SetInputWeight(1, wWalk); mixer.SetInputWeight(2, wRun);
            // Tie playback rate to actual ground speed so feet match the tread.
            pWalk.SetSpeed(Mathf.Clamp(sp / WalkClipSpeed, 0.6f, 1.6f));
            pRun.SetSpeed(Mathf.Clamp(sp / RunClipSpeed, 0.7f, 1.5f));
            // This clears any body bob left over from the procedural path.
            if (model != null) model.localPosition = Vector3.zero;
        }

        // Work overlay MUST apply after the Animator writes its pose.
        void LateUpdate()
        {
            if (!mocap || st != St.Work || GameManager.I == null || !GameManager.I.Playing) return;
            Vector3 right = transform.right;
            float hammer = Mathf.Abs(Mathf.Sin(Time.time * 9f + phase));
            // These rotations add onto the pose the Animator wrote this frame, which is why there
            // is no reset to bind; the Animator overwrites it again next frame.
            SwingAdd(rArm, right, -75f + hammer * 30f);
            SwingAdd(lArm, right, -55f - hammer * 10f);
            SwingAdd(rFore, right, -35f);
            SwingAdd(lFore, right, -25f);
            SwingAdd(spine, right, 10f);
        }

        static void SwingAdd(Transform t, Vector3 axis, float deg)
        {
            if (t == null) return;
            // The rotation is pre-multiplied, so it turns the bone around a world-space axis.
            t.rotation = Quaternion.AngleAxis(deg, axis) * t.rotation;
        }

        static void Swing(Transform t, Quaternion bind, Vector3 axis, float deg)
        {
            if (t == null) return;
            // Resetting to the bind pose first makes deg an absolute offset from rest rather than
            // a running total.
            t.localRotation = bind;
            t.rotation = Quaternion.AngleAxis(deg, axis) * t.rotation;
        }
    }
}
