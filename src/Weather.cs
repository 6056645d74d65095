/*
 * Runs timed hazards for each unlocked site. A countdown moves it from calm to a 20-second warning
 * to a storm and back to calm. During a storm, Earth gets lightning strikes, the Moon gets meteors
 * and Mars takes continuous dust damage; off Earth, buildings also take frost damage at night.
 * Meteors can be shot down by DefenseTurret instances, which keep themselves in a static list
 * while enabled; the meteor coroutine picks the nearest ready turret, puts it on cooldown and
 * steers a spawned interceptor. Effects, post-processing and sound run only while the site is the
 * one being viewed, while damage applies either way.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public class Waves : MonoBehaviour
    {
        /// <summary>
        /// Captured in Start so the bob is an offset from the object's starting local position
        /// rather than from the world origin.
        /// </summary>
        Vector3 basePosition;
        void Start() { basePosition = transform.localPosition; }
        void Update()
        {
            // Sine amplitude 0.15 with angular rate 0.6 rad/s gives one full bob about every 10.5
            // seconds.
            transform.localPosition = basePosition + Vector3.up * Mathf.Sin(Time.time * 0.6f) * 0.15f;
        }
    }

    /// <summary>Per-site environmental hazards: lightning (Earth), meteor showers (Moon), dust storms (Mars), plus night frost off-Earth.</summary>
    public class SiteWeather : MonoBehaviour
    {
        /// <summary>
        /// The cycle is Calm, then Warning once timer drops to 20, then Storm when it reaches 0,
        /// then Calm again with a fresh random timer.
        /// </summary>
        public enum State { Calm, Warning, Storm }
        public Site site;
        public State state = State.Calm;
        /// <summary>
        /// One countdown shared by every state; in Calm it counts toward the storm, in Warning it
        /// counts the last 20 seconds, and in Storm it counts the storm's remaining length.
        /// </summary>
        public float timer;
        /// <summary>
        /// strikeTimer counts down to the next lightning bolt or meteor; freezeTick adds up seconds
        /// between FREEZING labels.
        /// </summary>
        float strikeTimer, freezeTick;
        ParticleSystem storm, storm2;
        Light flash;
        /// <summary>
        /// Refreshed every Update, so effects switch on or off as soon as the player changes view.
        /// </summary>
        bool viewed;
        public int stormsSurvived, intercepts;

        public bool StormActive => state == State.Storm;
        /// <summary>
        /// Solar output multiplier during a storm: 0.2 on Mars, 0.45 on Earth, and 1 on the Moon,
        /// so meteor showers do not dim the sun.
        /// </summary>
        public float SolarFactor => state == State.Storm ? (site.id == SiteId.Mars ? 0.2f : site.id == SiteId.Earth ? 0.45f : 1f) : 1f;
        public string StormName => site.id == SiteId.Earth ? "THUNDERSTORM" : site.id == SiteId.Moon ? "METEOR SHOWER" : "DUST STORM";
        /// <summary>
        /// 0.5 in a storm, 0.15 during the warning, 0.03 when calm.
        /// </summary>
        public float LaunchRisk => state == State.Storm ? 0.5f : state == State.Warning ? 0.15f : 0.03f;

        void Start()
        {
            // First storm timing per site; for example, Earth warns at 190 s and the storm starts
            // at 210 s.
            timer = site.id == SiteId.Earth ? 210f : site.id == SiteId.Moon ? 170f : 150f;
            var go = new GameObject("Flash");
            go.transform.SetParent(transform, false);
            flash = go.AddComponent<Light>();
            flash.type = LightType.Directional; flash.intensity = 0f; flash.shadows = LightShadows.None; flash.enabled = false;
            // The flash light stays disabled at zero intensity until a lightning bolt lights it.
            RP.Setup(flash, false);
            go.transform.rotation = Quaternion.Euler(70f, 30f, 0f);
        }

        void Update()
        {
            // Returning early pauses every timer while the site is locked or the game is not
            // playing.
            if (!site.unlocked || GameManager.I == null || !GameManager.I.Playing) return;
            float dt = Time.deltaTime;
            viewed = GameManager.I.View == site.id;
            timer -= dt;

            switch (state)
            {
                case State.Calm:
                    // When hazards are disabled for the site, the timer is reset to 60 instead, so
                    // the check comes back 40 seconds later rather than firing a warning.
                    if (timer <= 20f && GameManager.I.HazardsEnabled(site.id))
                    {
                        state = State.Warning;
                        GameManager.I.Notify(StormName + " incoming on " + RH.SiteName(site.id) + " in 20s!", RH.Gold, null, Sfx.Alarm);
                    }
                    else if (timer <= 20f) timer = 60f;
                    break;
                case State.Warning:
                    // The warning lasts exactly the 20 seconds left on the timer.
                    if (timer <= 0f) BeginStorm();
                    break;
                case State.Storm:
                    StormTick(dt);
                    if (timer <= 0f) EndStorm();
                    break;
            }
            // Frost and visuals update in every state, not only during storms.
            FreezeTick(dt);
            UpdateVisuals(dt);
        }

        void BeginStorm()
        {
            state = State.Storm;
            // Storm length: Mars 45 s, Earth 35 s, Moon 22 s.
            timer = site.id == SiteId.Mars ? 45f : site.id == SiteId.Earth ? 35f : 22f;
            // The first strike comes 2 seconds into the storm.
            strikeTimer = 2f;
            if (viewed)
            {
                Juice.Shake(0.5f);
                Audio.Play(site.id == SiteId.Earth ? Sfx.Thunder : Sfx.Impact, 1f, 1f, 0.06f);
                GameManager.I.hud.Banner(StormName, "Brace for impact", site.id == SiteId.Earth ? RH.Cyan : site.id == SiteId.Moon ? RH.Gold : RH.Orange);
            }
            // The Moon gets no particle emitter; its meteors are the visible effect.
            CreateStormFX();
        }

        void EndStorm()
        {
            state = State.Calm;
            // The next warning therefore comes 150–240 seconds later, 20 seconds before this new
            // timer runs out.
            timer = Random.Range(170f, 260f);
            stormsSurvived++;
            // Stopping emission and destroying the object 4 seconds later lets particles already
            // in flight fade out naturally; clearing the field stops UpdateVisuals from moving it.
            if (storm != null) { var e = storm.emission; e.enabled = false; Object.Destroy(storm.gameObject, 4f); storm = null; }
            if (storm2 != null) { var e = storm2.emission; e.enabled = false; Object.Destroy(storm2.gameObject, 4f); storm2 = null; }
            GameManager.I.Notify(StormName + " has passed on " + RH.SiteName(site.id) + ".", RH.Green, null, Sfx.Beep);
            GameManager.I.OnStormSurvived(site);
        }

        void CreateStormFX()
        {
            var t = transform;
            if (site.id == SiteId.Earth)
            {
                storm = FX.Weather(t, new Color(0.85f, 0.9f, 1f, 0.9f), 1800f, 0.22f, new Vector3(-9f, -42f, 3f), false, Mats.SoftDot, 1.2f);
                // Stretch render mode lengthens each particle along its velocity.
                var r = storm.GetComponent<ParticleSystemRenderer>(); r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.1f; r.lengthScale = 4f;
            }
            else if (site.id == SiteId.Mars)
            {
                storm = FX.Weather(t, new Color(0.75f, 0.42f, 0.22f, 0.35f), 160f, 14f, new Vector3(28f, 0f, 8f), false, Mats.Smoke, 4f);
                storm2 = FX.Weather(t, new Color(0.9f, 0.6f, 0.35f, 0.8f), 500f, 0.15f, new Vector3(40f, -2f, 10f), false, Mats.SoftDot, 2f);
            }
        }

        void StormTick(float dt)
        {
            // The timer runs down on every site, but only Earth and the Moon reset it; Mars deals
            // damage every frame instead.
            strikeTimer -= dt;
            if (site.id == SiteId.Earth && strikeTimer <= 0f)
            {
                strikeTimer = Random.Range(2.5f, 5.5f);
                Lightning();
            }
            else if (site.id == SiteId.Moon && strikeTimer <= 0f)
            {
                strikeTimer = Random.Range(0.8f, 2.2f);
                Meteor();
            }
            else if (site.id == SiteId.Mars)
            {
                // Dust damage per second is 0.55 when padCoverage is below 0.99, otherwise 0.08;
                // over a 45 s storm that is about 24.8 versus 3.6 per building. The HQ is exempt.
                foreach (var b in site.buildings)
                    if (b.Built && !b.def.hq)
                        b.Damage((b.padCoverage < 0.99f ? 0.55f : 0.08f) * dt, "DUST", false);
            }
        }

        Building RandomTarget(float chance)
        {
            // The chance roll comes first, then a random building is picked; if that building is
            // not built the result is still null, so the real hit rate falls below chance while
            // unbuilt buildings are in the list.
            if (site.buildings.Count == 0 || Random.value > chance) return null;
            var t = site.buildings[Random.Range(0, site.buildings.Count)];
            return t.Built ? t : null;
        }

        void Lightning()
        {
            // 55% of bolts try to hit a building and the rest land somewhere within
            // RandomBasePoint(60). Damage is applied even when the site is not viewed; everything
            // after the viewed check is presentation.
            var t = RandomTarget(0.55f);
            Vector3 p = t != null ? t.Top : site.RandomBasePoint(60f);
            if (t != null) t.Damage(Random.Range(18f, 32f), "LIGHTNING", true);
            if (!viewed) return;

            // jagged multi-segment bolt
            var go = new GameObject("Bolt");
            var lr = go.AddComponent<LineRenderer>();
            int segs = 12;
            lr.positionCount = segs;
            // The bolt starts 90 units above the strike point, shifted up to 20 units
            // horizontally.
            Vector3 from = p + new Vector3(Random.Range(-20, 20f), 90f, Random.Range(-20, 20f));
            for (int i = 0; i < segs; i++)
            {
                // f runs from 0 to 1 across the 12 points; the first and last points are not
                // jittered, so the bolt always joins the sky point to the strike point.
                float f = i / (float)(segs - 1);
                Vector3 pos = Vector3.Lerp(from, p, f);
                if (i > 0 && i < segs - 1) pos += Random.insideUnitSphere * 4f;
                lr.SetPosition(i, pos);
            }
            lr.widthMultiplier = 0.6f;
            lr.material = Mats.Unlit(new Color(0.8f, 0.9f, 1f, 1f), true, true);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Object.Destroy(go, 0.18f);
            // branches
            for (int b = 0; b < 3; b++)
            {
                // With the exclusive upper bound of segs-3 = 9, branches start at points 2 through
                // 8, away from both ends.
                int si = Random.Range(2, segs - 3);
                Vector3 s = lr.GetPosition(si);
                Vector3 dir = new Vector3(Random.Range(-1f, 1f), -0.8f, Random.Range(-1f, 1f)).normalized;
                var bg = new GameObject("Branch");
                var bl = bg.AddComponent<LineRenderer>();
                int bs = 6; bl.positionCount = bs;
                float len = Random.Range(12f, 26f);
                // Each branch steps along its mostly downward direction up to len, with jitter on
                // every point except its root, so the branch stays attached to the bolt.
                for (int i = 0; i < bs; i++) bl.SetPosition(i, s + dir * len * (i / (float)(bs - 1)) + (i > 0 ? Random.insideUnitSphere * 2.5f : Vector3.zero));
                bl.widthMultiplier = 0.25f;
                // Branches reuse the bolt's material instead of creating another.
                bl.material = lr.material;
                bl.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Object.Destroy(bg, 0.14f);
            }
            FX.Sparks(p, new Color(0.7f, 0.85f, 1f), 50, 14f);
            flash.color = new Color(0.8f, 0.85f, 1f);
            flash.enabled = true;
            // A short 0.08 s linear tween is chained to a 0.4 s OutQuad fade, whose completion
            // disables the light; the flash check guards against the light being destroyed first.
            Tween.Value(flash, 0, 7f, 1f, 0.08f, Ease.Linear, v => RP.SetIntensity(flash, v), false,
                () => Tween.Value(flash, 0, 6f, 0f, 0.4f, Ease.OutQuad, v => RP.SetIntensity(flash, v), false, () => { if (flash) flash.enabled = false; }, 0f), 0f);
            Juice.Shake(0.35f);
            // Thunder comes 0.1–0.6 s after the flash.
            Tween.Delay(Random.Range(0.1f, 0.6f), () => Audio.Play(Sfx.Thunder, 1f, Random.Range(0.8f, 1.1f), 0.06f), false);
        }

        void Meteor()
        {
            // Run as a coroutine so each meteor animates over several frames; with strikes every
            // 0.8–2.2 s and flights of up to 1.6 s, several meteors can be in the air at once.
            StartCoroutine(MeteorRoutine());
        }

        IEnumerator MeteorRoutine()
        {
            // Only 35% of meteors aim at a building; the rest fall within 70 units of the base.
            var t = RandomTarget(0.35f);
            Vector3 p = t != null ? t.transform.position : site.RandomBasePoint(70f);
            Vector3 from = p + new Vector3(Random.Range(-80, 80f), 120f, Random.Range(-80, 80f));

            var rock = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the rock is purely visual.
            Object.Destroy(rock.GetComponent<Collider>());
            rock.transform.position = from;
            rock.transform.localScale = Vector3.one * 1.2f;
            rock.GetComponent<MeshRenderer>().sharedMaterial = Mats.Emissive(Color.black, new Color(1f, 0.6f, 0.3f), 6f, "meteor");
            var trail = rock.AddComponent<TrailRenderer>();
            trail.time = 0.6f; trail.widthMultiplier = 1.2f;
            trail.material = Mats.Unlit(new Color(1f, 0.7f, 0.4f, 0.8f), true, true, Mats.SoftDot);
            trail.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
            if (viewed) Audio.Play(Sfx.Whoosh, 0.5f, Random.Range(0.8f, 1.3f), 0.06f);

            // nearest interceptor covering this impact point
            DefenseTurret gun = null;
            {
                // Turrets engage only when some built building lies within 9 flat units of the
                // impact point.
                bool nearBase = false;
                foreach (var b in site.buildings)
                    if (b.Built && RH.Flat(b.transform.position - p).magnitude < 9f) { nearBase = true; break; }
                if (nearBase)
                {
                    float best = 1e9f;
                    foreach (var g in DefenseTurret.All)
                    {
                        var o = g.Owner;
                        // Skips turrets whose owner is missing, at another site, not working, or
                        // still cooling down.
                        if (o == null || o.site != site || !o.Working || g.cooldown > 0f) continue;
                        float d = RH.Flat(o.transform.position - p).magnitude;
                        // Keeps the closest turret whose owner's defenseRange covers the impact
                        // point.
                        if (d <= o.def.defenseRange && d < best) { best = d; gun = g; }
                    }
                }
            }
            // The hit roll (85%) is made up front. The cooldown of 2.4 s is set immediately, so
            // the same turret cannot take another meteor during that time.
            bool willHit = gun != null && Random.value < 0.85f;
            if (gun != null) gun.cooldown = 2.4f;
            // Defended meteors fly for 1.6 s instead of 1.1 s, which gives the missile time to
            // reach them.
            float dur = gun != null ? 1.6f : 1.1f; float t0 = 0f;
            float mspeed = 45f;
            Transform missile = null;
            bool fired = false;
            while (t0 < dur)
            {
                float dt = Time.deltaTime; t0 += dt;
                float f = Mathf.Clamp01(t0 / dur);
                // Squaring makes the rock speed up as it falls: halfway through the time it has
                // covered only a quarter of the distance.
                f = f * f;
                rock.transform.position = Vector3.Lerp(from, p, f);
                if (gun != null)
                {
                    gun.Aim(rock.transform.position);
                    // The missile launches 0.3 s into the flight.
                    if (!fired && t0 >= 0.3f)
                    {
                        fired = true;
                        missile = DefenseTurret.Interceptor(gun.muzzle);
                        if (viewed) { Audio.Play(Sfx.Whoosh, 0.7f, 1.7f, 0.06f); FX.Sparks(gun.muzzle.position, new Color(1, 0.8f, 0.5f), 14, 6f); }
                    }
                    if (missile != null)
                    {
                        // Missile speed starts at 45 and grows by 240 per second, reaching 285 one
                        // second after launch.
                        mspeed += dt * 240f;
                        Vector3 d = rock.transform.position - missile.position;
                        // Turns at most 900 degrees per second toward the rock's current position.
                        missile.rotation = Quaternion.RotateTowards(missile.rotation, Quaternion.LookRotation(d), dt * 900f);
                        missile.position += missile.forward * mspeed * dt;
                        // The outcome is settled on contact within 3 units or after 86% of the
                        // flight (1.376 s of 1.6 s), whichever comes first, so it is always
                        // decided before impact.
                        if (d.magnitude < 3f || t0 > dur * 0.86f)
                        {
                            // A hit explodes at the rock; a miss explodes at the missile, and the
                            // rock keeps falling to impact.
                            var at = willHit ? rock.transform.position : missile.position;
                            Fizzle(missile.gameObject); missile = null;
                            if (willHit)
                            {
                                intercepts++;
                                Fizzle(rock);
                                if (viewed)
                                {
                                    FX.Explosion(at, 0.8f); FX.Sparks(at, new Color(1, 0.65f, 0.3f), 60, 22f);
                                    Audio.Play(Sfx.Explosion, 0.6f, 1.4f, 0.06f);
                                    Juice.FloatText(at + Vector3.up * 2f, "INTERCEPTED", RH.Cyan, 0.9f);
                                    Juice.Shake(0.12f);
                                }
                                // Ending here skips the impact damage below.
                                yield break;
                            }
                            else if (viewed) { FX.Explosion(at, 0.4f); Audio.Play(Sfx.Pop, 0.5f, 0.8f, 0.06f); Juice.FloatText(at, "MISSED", RH.Gold, 0.7f); }
                        }
                    }
                }
                yield return null;
            }
            if (missile != null) Fizzle(missile.gameObject);
            Fizzle(rock);

            // impact
            foreach (var b in site.buildings)
                if (b.Built && RH.Flat(b.transform.position - p).magnitude < 7f)
                    b.Damage(Random.Range(22f, 38f), "METEOR", true);
            if (GameManager.I.View == site.id)
            {
                FX.Explosion(p, 0.5f); FX.Dust(p, 5f, GameManager.I.DustColor(site.id), 40);
                Audio.Play(Sfx.Impact, 0.9f, 1f, 0.06f); Juice.Shake(0.4f);
                Crater(p);
            }
        }

        // hides the object at once, lets its trails fade out, then destroys it
        static void Fizzle(GameObject go)
        {
            if (go == null) return;
            // linger becomes the longest trail time, so the object is destroyed only after its
            // trails have faded, plus 0.1 s.
            float linger = 0f;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                if (r is TrailRenderer tr) { tr.emitting = false; linger = Mathf.Max(linger, tr.time); }
                else r.enabled = false;
            Object.Destroy(go, linger + 0.1f);
        }

        void Crater(Vector3 p)
        {
            float rad = Random.Range(4f, 7f);
            var d = Kit.Flat("Crater", site.root, Vector3.zero, rad, Kit.GlowMat(new Color(0.08f, 0.08f, 0.09f, 0.75f), false), false);
            // Placed 0.06 above the surface height that SurfaceTop samples at 45% of the crater
            // radius; the crater is removed after 120 s.
            d.transform.position = new Vector3(p.x, site.SurfaceTop(p, rad * 0.45f, false) + 0.06f, p.z);
            Object.Destroy(d, 120f);
        }

        void FreezeTick(float dt)
        {
            // Earth has no frost.
            if (site.id == SiteId.Earth) return;
            // Night counts only when NightAmount is above 0.85 and hazards are enabled for the
            // site.
            bool night = site.NightAmount > 0.85f && GameManager.I.HazardsEnabled(site.id);
            freezeTick += dt;
            foreach (var b in site.buildings)
            {
                // HQs, heat sources and unbuilt buildings never freeze; their flag is cleared so
                // it cannot stay set from an earlier frame.
                if (!b.Built || b.def.hq || b.def.heatRadius > 0f) { b.freezing = false; continue; }
                b.freezing = night && !site.InHeat(b.transform.position);
                // Frost damage per second is 0.5 on the Moon and 0.35 on Mars for buildings
                // outside any heat area.
                if (b.freezing) b.Damage((site.id == SiteId.Moon ? 0.5f : 0.35f) * dt, "FROST", false);
            }
            // freezeTick also builds up during the day, so labels can appear at once when night
            // falls and then about every 8 seconds.
            if (freezeTick > 8f && night)
            {
                freezeTick = 0f;
                foreach (var b in site.buildings)
                    if (b.freezing && viewed) Juice.FloatText(b.Top, "FREEZING", RH.Ice, 0.8f);
            }
        }

        void UpdateVisuals(float dt)
        {
            float intensity = state == State.Storm ? 1f : 0f;
            // Emitters follow the camera rig focus 12 units up; when the site is not viewed only
            // the renderer is hidden, and the particles keep simulating.
            if (storm != null) { storm.transform.position = GameManager.I.rig.Focus + Vector3.up * 12f; storm.GetComponent<ParticleSystemRenderer>().enabled = viewed; }
            if (storm2 != null) { storm2.transform.position = GameManager.I.rig.Focus + Vector3.up * 12f; storm2.GetComponent<ParticleSystemRenderer>().enabled = viewed; }
            if (viewed)
            {
                float nite = site.NightAmount;
                Color tint = site.id == SiteId.Mars ? new Color(1f, 0.6f, 0.35f) : site.id == SiteId.Earth ? new Color(0.6f, 0.7f, 0.85f) : new Color(1f, 0.8f, 0.6f);
                // Outside storms, non-Earth sites get a cold night tint of 0.6 × NightAmount.
                float storminess = site.id == SiteId.Earth ? 0f : nite * 0.6f;
                if (PostFX.I != null)
                {
                    if (intensity > 0f) PostFX.I.SetStorm(intensity, tint);
                    else PostFX.I.SetStorm(storminess, new Color(0.7f, 0.85f, 1.1f));
                }
                // The Moon gets a fixed low ambience; other sites go from 0.12 to 0.72 volume in a
                // storm.
                Audio.I?.SetAmbience(site.id == SiteId.Moon ? 0.02f : 0.12f + intensity * 0.6f, 1f + intensity * 0.2f);
                // Fog eases toward 1 or 0 at 0.4 per second, so a full change takes 2.5 s; it is
                // updated only while this site is viewed.
                GameManager.I.stormFog = Mathf.MoveTowards(GameManager.I.stormFog, intensity, dt * 0.4f);
            }
        }
    }

    /// <summary>Yaw/pitch turret animation and interceptor launches for base defenses.</summary>
    public class DefenseTurret : MonoBehaviour
    {
        public Transform yaw, pitch, muzzle;
        public float cooldown;
        Vector3 aim;
        float aimT;
        Building owner;
        /// <summary>
        /// Resolved lazily from the parents on first use and cached after that.
        /// </summary>
        public Building Owner { get { if (owner == null) owner = GetComponentInParent<Building>(); return owner; } }
        /// <summary>
        /// Static registry kept in step with enable and disable; MeteorRoutine scans it to find an
        /// interceptor.
        /// </summary>
        public static readonly List<DefenseTurret> All = new List<DefenseTurret>();
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>Spawns an interceptor missile at the muzzle, facing along the barrel.</summary>
        public static Transform Interceptor(Transform muzzle)
        {
            // The root transform carries the motion and the trail; the body capsule is rotated 90
            // degrees on X so its long axis lies along forward.
            var m = new GameObject("Interceptor").transform;
            m.position = muzzle.position; m.rotation = muzzle.rotation;
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(m, false);
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = new Vector3(0.22f, 0.55f, 0.22f);
            var rr = body.GetComponent<MeshRenderer>(); rr.sharedMaterial = ModelLib.StainlessSteel; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var nose = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(nose.GetComponent<Collider>());
            nose.transform.SetParent(m, false);
            // Sits at local z -0.6, behind the root, since the missile flies along +z.
            nose.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            nose.transform.localScale = Vector3.one * 0.35f;
            var nr = nose.GetComponent<MeshRenderer>();
            nr.sharedMaterial = Mats.Emissive(Color.black, new Color(1f, 0.7f, 0.35f), 8f, "interceptorflame");
            nr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var trail = m.gameObject.AddComponent<TrailRenderer>();
            trail.time = 1.2f; trail.widthMultiplier = 0.55f;
            trail.material = Mats.Unlit(new Color(0.9f, 0.92f, 0.95f, 0.55f), true, false, Mats.SoftDot);
            trail.widthCurve = AnimationCurve.Linear(0f, 0.4f, 1f, 1.4f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return m;
        }

        /// <summary>
        /// The explicit aim holds for 1.2 s after the last call, then the turret goes back to idle
        /// sweeping.
        /// </summary>
        public void Aim(Vector3 world) { aim = world; aimT = 1.2f; }

        void Update()
        {
            float dt = Time.deltaTime;
            // The cooldown is allowed to go negative; readiness is checked with cooldown > 0.
            cooldown -= dt;
            aimT -= dt;
            if (yaw == null || pitch == null) return;
            // When idle, the turret tracks a point circling 20 units out and 9 units up at 25
            // degrees per second.
            Vector3 target = aimT > 0f ? aim : (yaw.position + Quaternion.Euler(0f, Time.time * 25f, 0f) * Vector3.forward * 20f + Vector3.up * 9f);
            Vector3 d = target - yaw.position;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            // Tracks at 420 degrees per second when aiming and 60 when idle.
            float speed = aimT > 0f ? 420f : 60f;
            if (flat.sqrMagnitude > 0.01f) yaw.rotation = Quaternion.RotateTowards(yaw.rotation, Quaternion.LookRotation(flat), dt * speed);
            // The elevation angle is clamped to 8–85 degrees and negated, because a positive X
            // rotation tips the barrel downward.
            float pitchT = Mathf.Atan2(d.y, flat.magnitude) * Mathf.Rad2Deg;
            pitch.localRotation = Quaternion.RotateTowards(pitch.localRotation, Quaternion.Euler(-Mathf.Clamp(pitchT, 8f, 85f), 0, 0), dt * speed);
        }
    }
}
