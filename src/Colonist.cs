/*
 * Runs one colonist per component. Each frame Update drains hunger, rest and fun, takes or
 * restores health according to the site shortages read from Colony.Lack, and passes death to
 * Colony.Die. A small state machine then picks a goal in Decide, walks there through Move, hides
 * inside a building while a need refills, and returns to deciding after Exit. Spawn must create
 * every colonist, because it sets the site and builds the body parts that Animate and SetVisible
 * use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo {
/// A named person with needs, a daily routine and a visible life.
/// Wanders the colony, eats, sleeps, works.
public class Colonist : MonoBehaviour {
    public Site site;
    public string fullName;
    /// <summary>
    /// Hunger, rest and fun are clamped to 0–100 every frame. Health is capped at 100 only while it
    /// recovers. Age counts seconds of active play.
    /// </summary>
    public float hunger = 80, rest = 80, fun = 70, health = 100, age;
    /// <summary>
    /// Besides being display text, the Inside state reads the Eat/Sleep/Relax prefix to choose
    /// which need refills, so the strings set in Decide drive behaviour.
    /// </summary>
    public string activity = "Arriving";
    /// <summary>
    /// Holds the building being walked to or occupied, and is null while wandering; a destroyed
    /// building compares equal to null in Unity, which makes the Inside state call Exit.
    /// </summary>
    Building target;
    Vector3 dest;
    readonly PathFollow path = new PathFollow();
    enum St { Think, Walk, Inside, Wander }
    St st = St.Think;
    /// <summary>
    /// timer counts down the stay inside; phase drives the walk cycle and starts random per
    /// colonist; bubbleCd is the seconds left until the next speech bubble.
    /// </summary>
    float timer, phase, bubbleCd;
    /// <summary>
    /// Ramped toward the cap in Move and read by Animate to scale limb swing.
    /// </summary>
    float speed;

    // parts
    Transform body, lLeg, rLeg, lArm, rArm, helmet;
    Renderer[] rends;
    /// <summary>
    /// Shared by all colonists and created on the first BuildModel call.
    /// </summary>
    static Material suit, visor, pack, stripe;

    /// <summary>
    /// Plain average of the four needs, e.g. 80, 60, 40 and 100 give 70.
    /// </summary>
    public float Mood => Mathf.Clamp((hunger + rest + fun + health) / 4f, 0, 100);
    /// <summary>
    /// Health under 40 overrides everything; otherwise the lowest need wins, with ties resolved
    /// hunger first, then rest, e.g. hunger 30, rest 30, fun 50 gives "Hungry".
    /// </summary>
    public string Need {
        get {
            if (health < 40) return "In distress!";
            float low = Mathf.Min(hunger, Mathf.Min(rest, fun));
            if (low > 45) return "Content";
            if (low == hunger) return "Hungry";
            if (low == rest) return "Exhausted";
            return "Bored";
        }
    }

    /// <summary>
    /// Builds the model before adding the collider, registers with the site, randomises the
    /// starting needs, and grows from 0.02 scale to full size.
    /// </summary>
    public static Colonist Spawn(Site s, Vector3 pos, string name) {
        var go = new GameObject("Colonist " + name);
        go.transform.SetParent(s.root);
        go.transform.position = s.Ground(pos);
        var c = go.AddComponent<Colonist>();
        c.site = s;
        c.fullName = name;
        c.BuildModel();
        var cc = go.AddComponent<CapsuleCollider>();
        cc.center = new Vector3(0, 0.9f, 0); cc.height = 1.9f; cc.radius = 0.45f;
        s.colonists.Add(c);
        c.hunger = UnityEngine.Random.Range(60f, 95f);
        c.rest = UnityEngine.Random.Range(60f, 95f);
        c.fun = UnityEngine.Random.Range(50f, 90f);
        c.phase = UnityEngine.Random.value * 10;
        go.transform.localScale = Vector3.one * 0.02f;
        Tween.Scale(go.transform, Vector3.one, 0.5f, Ease.OutBack);
        return c;
    }

    /// <summary>
    /// Legs and arms are empty pivots at hip and shoulder height with their box hanging below, so
    /// rotating the pivot swings the limb from the joint.
    /// </summary>
    void BuildModel() {
        if (suit == null) {
            suit = Mats.Lit(new Color(0.93f, 0.93f, 0.92f), 0.05f, 0.45f, null, "suit");
            visor = Mats.Lit(new Color(0.9f, 0.6f, 0.15f), 1f, 0.95f, null, "visor");
            pack = Mats.Lit(new Color(0.75f, 0.76f, 0.78f), 0.4f, 0.5f, null, "pack");
            stripe = Mats.Emissive(RH.Orange, RH.Orange, 1.5f, "suitstripe");
        }
        body = Kit.Node("Body", transform).transform;
        var torso = Kit.Box(body, new Vector3(0, 1.15f, 0), new Vector3(0.55f, 0.65f, 0.36f), suit);
        Kit.Box(body, new Vector3(0, 1.2f, -0.28f), new Vector3(0.48f, 0.6f, 0.22f), pack);
        Kit.Box(body, new Vector3(0, 1.3f, 0.185f), new Vector3(0.3f, 0.06f, 0.02f), stripe);
        helmet = Kit.Ball(body, new Vector3(0, 1.68f, 0), 0.46f, suit).transform;
        Kit.Ball(helmet, new Vector3(0, 0, 0.18f), 0.72f, visor).transform.localScale = new Vector3(0.75f, 0.55f, 0.6f);
        lLeg = Kit.Node("LLeg", body, new Vector3(-0.14f, 0.85f, 0)).transform;
        rLeg = Kit.Node("RLeg", body, new Vector3(0.14f, 0.85f, 0)).transform;
        Kit.Box(lLeg, new Vector3(0, -0.42f, 0), new Vector3(0.2f, 0.85f, 0.24f), suit);
        Kit.Box(rLeg, new Vector3(0, -0.42f, 0), new Vector3(0.2f, 0.85f, 0.24f), suit);
        lArm = Kit.Node("LArm", body, new Vector3(-0.36f, 1.42f, 0)).transform;
        rArm = Kit.Node("RArm", body, new Vector3(0.36f, 1.42f, 0)).transform;
        Kit.Box(lArm, new Vector3(0, -0.32f, 0), new Vector3(0.16f, 0.65f, 0.18f), suit);
        Kit.Box(rArm, new Vector3(0, -0.32f, 0), new Vector3(0.16f, 0.65f, 0.18f), suit);
        // Caches every renderer, visor and stripe included, for SetVisible; parts added after this
        // call would stay visible inside buildings.
        rends = GetComponentsInChildren<Renderer>();
        torso.name = "Torso";
    }

    void SetVisible(bool v) { foreach (var r in rends) r.enabled = v; }

    void Update() {
        // Returning here stops all need decay and movement while the game is not playing.
        if (GameManager.I == null || !GameManager.I.Playing) return;
        float dt = Time.deltaTime;
        age += dt;
        bool night = site.IsNight;
        hunger -= dt * 0.9f;
        // Rest drains nearly twice as fast at night (1.1 against 0.6 per second).
        rest -= dt * (night ? 1.1f : 0.6f);
        fun -= dt * 0.5f;
        var lack = GameManager.I.colony.Lack(site.id);
        if (lack.o2) health -= dt * 2.2f;
        // Holding hunger at 20 or below keeps Decide sending the colonist to eat.
        if (lack.food) { health -= dt * 0.35f; hunger = Mathf.Min(hunger, 20); }
        if (lack.water) health -= dt * 0.5f;
        // Healing at 1.5 per second happens only when the site has no shortage at all.
        if (!lack.o2 && !lack.food && !lack.water) health = Mathf.Min(100, health + dt * 1.5f);
        hunger = Mathf.Clamp(hunger, 0, 100); rest = Mathf.Clamp(rest, 0, 100); fun = Mathf.Clamp(fun, 0, 100);

        if (health <= 0) {
            // The reported cause checks oxygen first, then water, and falls back to starvation.
            GameManager.I.colony.Die(this, lack.o2 ? "suffocated" : lack.water ? "died of thirst" : "starved");
            return;
        }
        bubbleCd -= dt;
        // Bubbles show only on the viewed site and never while inside; the cooldown resets even
        // when the colonist is content and nothing is shown.
        if (bubbleCd <= 0 && st != St.Inside && GameManager.I.View == site.id) {
            bubbleCd = UnityEngine.Random.Range(18f, 30f);
            string n = Need;
            if (n != "Content")
                Juice.FloatText(transform.position + Vector3.up * 2.6f,
                    n == "In distress!" ? (lack.o2 ? "Can't breathe!" : n) : n + "!",
                    n == "In distress!" ? RH.Red : RH.Gold, 0.7f);
        }

        switch (st) {
            case St.Think: Decide(); break;
            case St.Walk:
            case St.Wander:
                // On arrival a Walk with a living target goes Inside, hidden for 7–14 seconds; a
                // Wander, or a Walk whose target is gone, goes back to Think.
                if (Move(dt)) {
                    if (st == St.Walk && target != null) { st = St.Inside; timer = UnityEngine.Random.Range(7f, 14f); SetVisible(false); }
                    else { st = St.Think; timer = 0; }
                }
                break;
            case St.Inside:
                timer -= dt;
                if (target == null) { Exit(); break; }
                // Eating refills 12 per second, sleeping 9 and relaxing 12; any other activity,
                // such as working, gives 1.5 fun. The clamp is applied on the next frame.
                if (activity.StartsWith("Eat")) hunger += dt * 12;
                else if (activity.StartsWith("Sleep")) rest += dt * 9;
                else if (activity.StartsWith("Relax")) fun += dt * 12;
                else fun += dt * 1.5f;
                // The stay ends on the timer even if the need is not full.
                if (timer <= 0) Exit();
                break;
        }
        Animate(dt);
    }

    void Exit() {
        SetVisible(true);
        // Reappears at 0.6 scale and pops back to full size.
        transform.localScale = Vector3.one * 0.6f;
        Tween.Scale(transform, Vector3.one, 0.35f, Ease.OutBack);
        st = St.Think;
        target = null;
    }

    /// <summary>
    /// Priority runs hunger under 45, then rest under 40 (or under 70 at night), then fun under 40,
    /// then a 70% chance of work; any branch that finds no building falls through to a walk.
    /// </summary>
    void Decide() {
        Building t = null;
        if (hunger < 45) { t = Nearest(b => b.def.style == Style.Greenhouse || b.def.hq); activity = "Eating"; }
        else if (rest < 40 || (site.IsNight && rest < 70)) { t = Nearest(b => b.def.housing > 0); activity = "Sleeping"; }
        else if (fun < 40) { t = Nearest(b => b.def.morale > 0); activity = "Relaxing"; if (t == null) activity = "Stargazing"; }
        else if (UnityEngine.Random.value < 0.7f) { t = RandomWork(); activity = t != null ? "Working at " + t.def.name : "Exploring"; }
        else activity = "Taking a walk";

        if (t != null) {
            target = t;
            Vector3 away = RH.Flat(transform.position - t.transform.position);
            // When standing on the building centre the direction is undefined, so a fixed back
            // direction is used instead.
            if (away.sqrMagnitude < 0.01f) away = Vector3.back;
            // Aims just outside the footprint on the colonist's side: a 4 by 6 building gives a
            // point 3.3 from its centre.
            dest = site.Ground(t.transform.position + away.normalized * (Mathf.Max(t.def.WorldSize.x, t.def.WorldSize.z) * 0.5f + 0.3f));
            st = St.Walk;
        } else {
            // A goal without a building, such as "Eating", is relabelled as a walk; "Stargazing"
            // keeps its label.
            if (activity != "Stargazing") activity = "Taking a walk";
            Building hq = site.HQ;
            Vector3 c = hq != null ? hq.transform.position : site.Origin;
            // Picks a random point in a 36 by 36 square around the HQ, or around the site origin
            // if there is none.
            dest = site.Ground(c + new Vector3(UnityEngine.Random.Range(-18f, 18f), 0, UnityEngine.Random.Range(-18f, 18f)));
            st = St.Wander;
        }
    }

    /// <summary>
    /// Returns the closest working building that passes the filter, by squared distance, or null if
    /// none does; on a tie the first found is kept.
    /// </summary>
    Building Nearest(Predicate<Building> p) {
        Building best = null; float bd = float.MaxValue;
        foreach (var b in site.buildings) {
            if (!b.Working || !p(b)) continue;
            float d = (b.transform.position - transform.position).sqrMagnitude;
            if (d < bd) { bd = d; best = b; }
        }
        return best;
    }
    Building RandomWork() {
        var list = new List<Building>();
        foreach (var b in site.buildings)
            if (b.Working && (b.def.output.Count > 0 || b.def.shipyard || b.def.depot)) list.Add(b);
        // Uniform pick among working buildings that have output or are a shipyard or depot.
        return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
    }

    /// <summary>
    /// Returns true once within 0.5 horizontally of dest; otherwise steps toward the next waypoint
    /// given by path.Next.
    /// </summary>
    bool Move(float dt) {
        float dist = RH.Flat(dest - transform.position).magnitude;
        Vector3 step = RH.Flat(path.Next(site, transform.position, dest) - transform.position);
        // The floor keeps the division below from hitting zero when already on the waypoint.
        float rem = Mathf.Max(0.001f, step.magnitude);
        // Speed cap: 2.6 on the Moon, 3.2 elsewhere, halved below 40 health.
        float maxSpeed = (site.id == SiteId.Moon ? 2.6f : 3.2f) * (health < 40 ? 0.5f : 1);
        if (dist < 0.5f) { speed = 0; return true; }
        // Accelerates at 6 per second squared, so from rest it reaches 3.2 in about 0.53 s.
        speed = Mathf.MoveTowards(speed, maxSpeed, dt * 6);
        Vector3 p = transform.position + step / rem * Mathf.Min(rem, speed * dt);
        // If the step enters a blocked cell from a free one while still over 2.5 away, the
        // colonist sidesteps at 2 per second instead; near the goal it may enter, since its
        // destination sits at a building edge.
        if (Nav.IsBlocked(site, p, 0) && !Nav.IsBlocked(site, transform.position, 0) && dist > 2.5f)
            p = transform.position + Vector3.Cross(Vector3.up, step.normalized) * dt * 2;
        p.y = site.HeightAt(p);
        transform.position = p;
        if (step.sqrMagnitude > 1e-4f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(step), 1 - Mathf.Exp(-dt * 8));
        return false;
    }

    void Animate(float dt) {
        // Normalised speed: 3 or more gives 1, so the 3.2 cap swings limbs fully.
        float s = Mathf.Clamp01(speed / 3f);
        bool bouncy = site.id == SiteId.Moon;
        // Advances at a minimum of 15% rate so idle colonists still drift slowly; the Moon uses a
        // slower cycle.
        phase += dt * (bouncy ? 5f : 8f) * Mathf.Max(s, 0.15f);
        float sw = Mathf.Sin(phase);
        // On the Moon the body hops up to 0.45 with the absolute sine; elsewhere it bobs up to
        // 0.06.
        float bob = bouncy ? Mathf.Abs(Mathf.Sin(phase)) * 0.45f * s : Mathf.Abs(Mathf.Cos(phase)) * 0.06f * s;
        body.localPosition = new Vector3(0, bob, 0);
        lLeg.localRotation = Quaternion.Euler(sw * 30 * s, 0, 0);
        rLeg.localRotation = Quaternion.Euler(-sw * 30 * s, 0, 0);
        lArm.localRotation = Quaternion.Euler(-sw * 25 * s, 0, -6);
        rArm.localRotation = Quaternion.Euler(sw * 25 * s, 0, 6);
        // The helmet looks around most when standing still, and the (1 - s) factor damps this to
        // nothing at full speed.
        helmet.localRotation = Quaternion.Euler(0, Mathf.Sin(Time.time * 0.6f + phase) * 20f * (1 - s), 0);
    }
}
}
