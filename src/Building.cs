/*
 * BuildingDef describes a kind of structure: tile footprint, costs, power, per-minute inputs and
 * outputs, storage and special roles. It also formats its cost and stats as rich text, and
 * Building is one placed copy of it. Create spawns the object, collider and visual, registers it
 * with the site and either finishes it at once or starts construction; AddWork then grows the
 * model until Complete switches it on and recalculates site caps. Once built, Damage and Repair
 * move hp between broken and working. Update adds off-foundation corrosion, smoke, frost and
 * occasional popups of output fed in through AccumulateOutput.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    /// <summary>Data definition for a placeable structure.</summary>
    public class BuildingDef
    {
        public string id, name, desc;
        public SiteId site;
        public Style style;
        public Vector2Int size = new Vector2Int(3, 3);
        public float credits, steel, work = 10f;
        public float power;                       // + produces / - upkeep
        public bool solar;                        // scales with daylight
        public float battery;                     // stored power cells
        public Dictionary<Res, float> input = new Dictionary<Res, float>();
        public Dictionary<Res, float> output = new Dictionary<Res, float>();
        public Dictionary<Res, float> storage = new Dictionary<Res, float>();
        public int bots, trucks;
        public int housing;
        public float morale;
        public float heatRadius;                  // habitat keep-warm
        public float defenseRange;                // PDC range vs meteors
        public float hp = 100f;
        public float height = 6f;
        public bool hq, highBay, tower, shipyard, launchPad, depot, unique;
        public bool hidden;
        public string requires;
        /// <summary>
        /// Tile size times Grid.Cell on x and z; height is already in world units. It is unrotated,
        /// so the placed footprint comes from RotatedSize.
        /// </summary>
        public Vector3 WorldSize => new Vector3(size.x * Grid.Cell, height, size.y * Grid.Cell);

        /// <summary>
        /// For credits 200 and steel 50 this gives "$200  50 STL"; with neither cost it returns
        /// "Free".
        /// </summary>
        public string CostText()
        {
            string s = "";
            if (credits > 0) s += "$" + credits;
            if (steel > 0) s += (s.Length > 0 ? "  " : "") + steel + " STL";
            return s.Length > 0 ? s : "Free";
        }

        /// <summary>
        /// Rich-text line with gains in green and costs in red; zero power adds nothing, and solar
        /// producers get a (day) tag.
        /// </summary>
        public string StatsText()
        {
            var sb = new System.Text.StringBuilder();
            if (power > 0) sb.Append("<color=#73E094>+" + power + " PWR" + (solar ? " (day)" : "") + "</color>   ");
            if (power < 0) sb.Append("<color=#FF6A60>" + power + " PWR</color>   ");
            foreach (var k in input) sb.Append("<color=#FF6A60>-" + k.Value + " " + RH.ResShort(k.Key) + "/min</color>   ");
            foreach (var k in output) sb.Append("<color=#73E094>+" + k.Value + " " + RH.ResShort(k.Key) + "/min</color>   ");
            foreach (var k in storage) sb.Append("+" + k.Value + " " + RH.ResShort(k.Key) + " cap   ");
            if (battery > 0) sb.Append("+" + battery + " battery   ");
            if (bots > 0) sb.Append("+" + bots + " Tesla Bots   ");
            if (trucks > 0) sb.Append("+" + trucks + " Cybertruck   ");
            if (housing > 0) sb.Append("Houses " + housing + "   ");
            if (heatRadius > 0) sb.Append("Heats r" + heatRadius + "m   ");
            if (defenseRange > 0) sb.Append("Intercepts meteors r" + defenseRange + "m   ");
            if (morale > 0) sb.Append("+" + morale + " morale   ");
            return sb.ToString();
        }
    }

    /// <summary>A placed structure instance with construction + durability state.</summary>
    public class Building : MonoBehaviour
    {
        static int nextUid = 1;
        public BuildingDef def;
        public Site site;
        public float progress;          // work applied (0..def.work)
        public float hp, maxHp;
        public float efficiency;        // 0..1 current production factor
        public float padCoverage = 1f; // 0..1 overlap with a powered concrete foundation
        public bool freezing;
        public bool enabledByPlayer = true;
        public int uid;                 // stable identity for saves/selection
        public Vector2Int footMin, footSize; // tile footprint
        public float yaw;
        public TeslaBot assigned;

        float boostUntil;

        GameObject visual;        // the rendered model
        GameObject scaffold;      // construction frame
        ParticleSystem smoke;
        ParticleSystem frost;
        float popTimer;

        /// <summary>
        /// Fractional output per resource, collected until Update shows and removes whole units.
        /// </summary>
        readonly Dictionary<Res, float> outAcc = new Dictionary<Res, float>();

        public static Building Create(BuildingDef def, Site site, Vector3 worldPos, float yaw, bool instant, int uid = 0)
        {
            var go = new GameObject(def.name);
            go.transform.SetParent(site.root, true);
            go.transform.position = worldPos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var b = go.AddComponent<Building>();
            b.def = def;
            b.site = site;
            // A uid above zero is kept as given; passing uid 42 moves nextUid to 43 so later
            // automatic uids do not reuse it.
            b.uid = uid > 0 ? uid : nextUid++;
            if (uid >= nextUid) nextUid = uid + 1;
            b.maxHp = def.hp;
            b.hp = def.hp;

            // collider (one)
            var box = go.AddComponent<BoxCollider>();
            // Collider is 95% of the footprint and full height, centred at half height so it rises
            // from the object's position.
            box.size = new Vector3(def.WorldSize.x * .95f, def.height, def.WorldSize.z * .95f);
            box.center = new Vector3(0, def.height / 2f, 0);

            b.visual = BuildingVisuals.Build(def, go.transform, site.id);

            // Registered before Complete runs, so the site.RecalcCaps call inside it sees this
            // building in the list.
            site.buildings.Add(b);
            // store footprint & pad coverage for gameplay logic
            b.yaw = yaw;
            b.footSize = RotatedSize(def, yaw);
            b.footMin = Site.FootprintMin((worldPos - site.Origin), b.footSize);
            b.padCoverage = site.PadCoverage((worldPos - site.Origin), b.footSize);
            // Instant placement completes with juice off, so no effects play and
            // GameManager.OnBuildingComplete is not called.
            if (instant) b.Complete(false);
            else b.BeginConstruction();
            return b;
        }

        public static Vector2Int RotatedSize(BuildingDef d, float yaw)
        {
            // Yaw is rounded to whole quarter turns and the low bit says whether width and depth
            // swap: 90 or 270 swaps, 180 gives 2 and keeps the size, and -90 gives -1 whose low
            // bit is also 1.
            int q = Mathf.RoundToInt(yaw / 90f) & 1;
            return q == 1 ? new Vector2Int(d.size.y, d.size.x) : d.size;
        }

        // ---- Construction ------------------------------------------------------------------

        void BeginConstruction()
        {
            Built = false;
            progress = 0;
            // The model starts flattened to 2% height with its animated parts stopped; AddWork
            // raises it as work arrives.
            visual.transform.localScale = new Vector3(1, 0.02f, 1);
            SetAnimated(false);

            // Scaffold frame
            scaffold = Kit.Node("Scaffold", transform, Vector3.zero);
            var yellow = Mats.Lit(new Color(1f, .7f, .1f), 0.3f, 0.4f, null, "scaffold");
            Vector3 ws = def.WorldSize;
            float sh = Mathf.Min(def.height, 14f);
            // Four corner posts: even i takes the negative x side and i below 2 the negative z
            // side, covering all four corners at 90% of the footprint.
            for (int i = 0; i < 4; i++)
            {
                float x = ((i % 2 == 0) ? -.5f : .5f) * ws.x * .9f;
                float z = ((i < 2) ? -.5f : .5f) * ws.z * .9f;
                Kit.Box(scaffold.transform, new Vector3(x, sh / 2f, z), new Vector3(.15f, sh, .15f), yellow);
            }
            for (int i = 1; i <= 3; i++)
            {
                float y = sh * i / 3f;
                Kit.Box(scaffold.transform, new Vector3(0, y, -ws.z * .45f), new Vector3(ws.x * .9f, .1f, .1f), yellow);
                Kit.Box(scaffold.transform, new Vector3(0, y, ws.z * .45f), new Vector3(ws.x * .9f, .1f, .1f), yellow);
                Kit.Box(scaffold.transform, new Vector3(-ws.x * .45f, y, 0), new Vector3(.1f, .1f, ws.z * .9f), yellow);
                Kit.Box(scaffold.transform, new Vector3(ws.x * .45f, y, 0), new Vector3(.1f, .1f, ws.z * .9f), yellow);
            }
            Kit.StripShadows(scaffold);
            scaffold.transform.localScale = new Vector3(1, 0.02f, 1);
            Tween.Scale(scaffold.transform, Vector3.one, 0.6f, Ease.OutBack);
        }

        void SetAnimated(bool on)
        {
            foreach (var s in visual.GetComponentsInChildren<Spinner>()) s.active = on;
            foreach (var b in visual.GetComponentsInChildren<Bobber>()) b.enabled = on;
            foreach (var s in visual.GetComponentsInChildren<SmokeStack>()) s.on = on;
        }

        /// <summary>
        /// A def with no work counts as fully built, which also avoids dividing by zero.
        /// </summary>
        public float BuildFrac => def.work <= 0 ? 1f : Mathf.Clamp01(progress / def.work);

        public bool Built { get; private set; }

        public void AddWork(float amount)
        {
            if (Built) return;
            progress += amount;
            float f = BuildFrac;
            // Height follows an eased curve from 5% to 100%; at work 10 and progress 5, f is 0.5.
            // Overshoot is allowed and Complete clamps progress back to def.work.
            visual.transform.localScale = new Vector3(1f, Mathf.Lerp(0.05f, 1f, Tween.Evaluate(Ease.OutQuad, f)), 1f);
            if (progress >= def.work) Complete(true);
        }

        void Complete(bool juice)
        {
            Built = true;
            progress = def.work;
            if (scaffold != null)
            {
                // The field is cleared before the shrink tween so the callback destroys its own
                // captured reference and a later Complete sees no scaffold.
                var sc = scaffold; scaffold = null;
                Tween.Scale(sc.transform, new Vector3(1, .02f, 1), 0.35f, Ease.InBack, false,
                    () => Destroy(sc));
            }
            SetAnimated(true);
            visual.transform.localScale = Vector3.one;
            // Caps are recalculated on every completion, instant or not; only a live completion,
            // with juice, plays effects and notifies GameManager.
            site.RecalcCaps();
            if (juice)
            {
                Tween.Punch(visual.transform, .18f, .6f);
                FX.Confetti(transform.position + Vector3.up * def.height * .6f, 1f);
                FX.Dust(transform.position, def.WorldSize.x * .5f, GameManager.I.DustColor(site.id), 30);
                Audio.Play(Sfx.Complete, 0.8f);
                Juice.FloatText(Top, def.name.ToUpper() + " ONLINE", RH.Green);
                GameManager.I.OnBuildingComplete(this);
            }
        }

        // ---- Durability --------------------------------------------------------------------

        public bool Broken => Built && hp <= 0.01f;
        /// <summary>
        /// Broken means hp at or below 0.01. A working building must also be enabled by the player,
        /// and repair is wanted once hp falls under 92% of max, below 92 of 100.
        /// </summary>
        public bool Working => Built && !Broken && enabledByPlayer;
        public bool NeedsRepair => Built && hp < maxHp * 0.92f;
        public bool NeedsWork => !Built || NeedsRepair;
        public bool TruckBoosted => Time.time < boostUntil;
        /// <summary>
        /// 1.25 while a truck boost lasts, times the site's Visits factor.
        /// </summary>
        public float BoostFactor => (TruckBoosted ? 1.25f : 1f) * Visits.Factor(site);

        public float HpFrac => maxHp > 0 ? hp / maxHp : 1f;

        /// <summary>
        /// Has no effect before completion; hp is capped at maxHp, and the back-online feedback
        /// plays only when this repair lifts hp out of Broken.
        /// </summary>
        public void Repair(float amount)
        {
            if (!Built) return;
            bool wasBroken = Broken;
            hp = Mathf.Min(maxHp, hp + amount);
            if (wasBroken && !Broken)
            {
                Juice.FloatText(Top, "BACK ONLINE", RH.Cyan);
                Audio.Play(Sfx.Pop, 1f);
                Tween.Punch(visual.transform, .12f, .4f);
            }
        }

        public void Damage(float amount, string cause, bool showText = true)
        {
            if (!Built || amount <= 0) return;
            // A foundation pad protects its own footprint; structures off the pad (or
            // only partially on it) corrode from the regolith.
            if (padCoverage < 0.99f) amount *= Mathf.Lerp(1.6f, 1f, padCoverage);
            // With half coverage the factor is Lerp(1.6, 1, 0.5) = 1.3, so 10 damage becomes 13;
            // with none it is 1.6. The 3-point text threshold below applies to the scaled amount.
            bool wasBroken = Broken;
            hp = Mathf.Max(0, hp - amount);
            lastDamageTime = Time.time;
            if (showText && amount >= 3f)
            {
                Juice.FloatText(Top, "-" + Mathf.CeilToInt(amount) + " " + cause, RH.Red, 0.9f);
                Tween.ShakePos(visual.transform, 0.25f, 0.35f);
            }
            // The alarm and breakdown notice fire once, on the transition into Broken, not on each
            // hit while broken.
            if (!wasBroken && Broken)
            {
                Audio.Play(Sfx.Alarm, 0.5f);
                FX.Sparks(transform.position + Vector3.up * def.height * .5f, new Color(1, .6f, .2f), 40, 9f);
                GameManager.I.Notify(def.name + " has broken down!", RH.Red, this, Sfx.Beep);
            }
        }

        /// <summary>
        /// Each call restarts the 30 s window from now rather than extending it.
        /// </summary>
        public void Boost() => boostUntil = Time.time + 30f;

        public void AccumulateOutput(Res r, float amt)
        {
            outAcc.TryGetValue(r, out float v);
            outAcc[r] = v + amt;
        }

        public float lastDamageTime = -99f;

        void Update()
        {
            if (!Built || GameManager.I == null || !GameManager.I.Playing) return;
            // Corrosion below is per second: with no pad it is 0.32 per second, raised to 0.512 by
            // Damage's own multiplier, so a 100 hp building fails in about 195 s. The HQ is
            // exempt.
            float dt = Time.deltaTime;

            // Off the foundation pad, structures corrode from regolith dust and fail.
            if (padCoverage < 0.99f && !def.hq)
                Damage((1f - padCoverage) * 0.32f * dt, "", false);

            bool needsSmoke = HpFrac < 0.5f;
            // Smoke and frost emitters are created once when first needed and afterwards only
            // toggled, so repair or warming stops emission without destroying them.
            if (needsSmoke && smoke == null)
                smoke = FX.SmokeColumn(transform, new Vector3(0, def.height * .7f, 0), 0.8f,
                    new Color(0.12f, 0.12f, 0.12f, 0.6f));
            if (smoke != null)
            {
                var em = smoke.emission; em.enabled = needsSmoke;
            }
            if (freezing && frost == null)
                frost = FX.Make("frost", transform.position + Vector3.up * def.height * .5f, new FX.P
                {
                    rate = 6, life = 1.5f, lifeVar = .3f, speed = .4f, size = .35f, sizeVar = .5f, sizeEnd = .2f,
                    duration = 2f, loop = true, c0 = new Color(.7f, .9f, 1f, .9f), c1 = new Color(1, 1, 1, 0),
                    additive = true, tex = Mats.Spark, shape = ParticleSystemShapeType.Box, boxSize = def.WorldSize,
                    worldSpace = true
                }, transform);
            if (frost != null) { var em = frost.emission; em.enabled = freezing; }

            // Output "+N" juice occasionally when visible
            popTimer += dt;
            if (popTimer > 8f && site.id == GameManager.I.View)
            {
                // Restarting at a random value between -2 and 0 makes the next check come 8 to 10
                // s later, so buildings do not all pop at once.
                popTimer = Random.Range(-2f, 0f);
                Vector3 camPos = GameManager.I.rig.cam.transform.position;
                bool nearPlayer = Vector3.Distance(camPos, transform.position) < 38f;
                // Text shows for the selected building, or for ones within 38 units of the camera
                // when popups are on; the punch and the deduction happen either way.
                bool forceShow = GameManager.I.selected == this
                              || (nearPlayer && Juice.PopupsOn);
                // Only the first resource in RH.AllRes order with at least one whole unit is
                // handled per check; credits are skipped.
                foreach (var r in RH.AllRes)
                {
                    if (r == Res.Credits) continue;
                    if (outAcc.TryGetValue(r, out float v) && v >= 1f)
                    {
                        if (forceShow)
                            Juice.FloatText(Top, "+" + Mathf.FloorToInt(v) + " " + RH.ResName(r), RH.ResColor(r), 0.7f);
                        // Whole units are removed and the fraction kept, so 3.7 shows +3 and
                        // leaves 0.7.
                        outAcc[r] = v - Mathf.Floor(v);
                        Tween.Punch(visual.transform, .05f, .3f);
                        break;
                    }
                }
            }
        }

        public Vector3 Top => transform.position + Vector3.up * (def.height + 1.5f);

        public void Demolish()
        {
            // Collider and component are disabled at once so the building stops receiving raycasts
            // and updates during its 0.4 s collapse; both the timed Destroy and the tween callback
            // destroy the object.
            var col = GetComponent<Collider>();
            if (col != null) col.enabled = false;
            enabled = false;
            Destroy(gameObject, 0.6f);
            // Built buildings refund half their credits and steel; unfinished ones refund the full
            // cost.
            float refund = 0.5f;
            if (Built)
            {
                site.Add(Res.Credits, def.credits * refund);
                site.Add(Res.Steel, def.steel * refund);
            }
            else { site.Add(Res.Credits, def.credits); site.Add(Res.Steel, def.steel); }
            // Removed from the list before RecalcCaps so the recalculation no longer includes it.
            site.buildings.Remove(this);
            site.RecalcCaps();
            FX.Dust(transform.position, def.WorldSize.x * .5f, GameManager.I.DustColor(site.id), 40);
            Audio.Play(Sfx.Impact, 0.7f);
            Tween.Scale(transform, new Vector3(1.1f, .02f, 1.1f), .4f, Ease.InBack, false, () => Destroy(gameObject));
            GameManager.I.OnBuildingRemoved(this);
        }

        public string StatusText()
        {
            // Checks run in priority order and the first match wins, so a broken building that is
            // also disabled reads BROKEN. Low power is reported only for consumers, those with
            // negative power.
            if (!Built) return "Under construction " + Mathf.RoundToInt(BuildFrac * 100) + "%";
            if (Broken) return "<color=#FF5A5A>BROKEN, awaiting repair</color>";
            if (!enabledByPlayer) return "<color=#9AA3B2>Disabled</color>";
            if (freezing) return "<color=#9FDBFF>FREEZING, build a heater nearby</color>";
            if (def.power < 0 && site.powerFactor < 0.99f)
                return "<color=#FFB84D>Low power (" + Mathf.RoundToInt(site.powerFactor * 100) + "%)</color>";
            if (def.output.Count > 0 && efficiency <= 0.01f) return "<color=#FFB84D>Idle: missing input or storage full</color>";
            if (padCoverage < 0.99f) return "<color=#FFB84D>Off foundation: decaying</color>";
            return "<color=#7CF29C>Operational</color>";
        }
    }
}
