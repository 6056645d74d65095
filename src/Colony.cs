/*
 * Keeps each site's shortage flags, reports new shortages, runs Mars births and removes dead
 * colonists. Tick takes the current flags for a site and stores them for colonists to read through
 * Lack. It notifies only when a shortage begins. On Mars it also counts time toward a birth check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo {
/// Life support, food, births and deaths.
public class Colony {
    public struct Lacks { public bool o2, food, water; }
    readonly Dictionary<SiteId, Lacks> lacks = new Dictionary<SiteId, Lacks>();
    readonly Dictionary<SiteId, float> birth = new Dictionary<SiteId, float>();
    public int deaths, births;

    /// <summary>
    /// A site with no stored entry returns the default, with every flag false.
    /// </summary>
    public Lacks Lack(SiteId s) { Lacks l; lacks.TryGetValue(s, out l); return l; }

    public void Tick(Site s, float dt, bool o2, bool food, bool water) {
        // Read before overwriting so each alarm fires once, when a flag turns on.
        var prev = Lack(s.id);
        lacks[s.id] = new Lacks { o2 = o2, food = food, water = water };
        var gm = GameManager.I;
        if (o2 && !prev.o2) gm.Notify("OXYGEN DEPLETED on " + RH.SiteName(s.id) + "! Colonists are suffocating!", RH.Red, null, Sfx.Alarm);
        if (food && !prev.food) gm.Notify("Food has run out on " + RH.SiteName(s.id) + ".", RH.Red, null, Sfx.Alarm);
        if (water && !prev.water) gm.Notify("Water has run out on " + RH.SiteName(s.id) + ".", RH.Red, null, Sfx.Alarm);

        // the dream: on Mars, babies happen
        if (s.id == SiteId.Mars) {
            float bt;
            birth.TryGetValue(s.id, out bt);
            bt += dt;
            // Checked every 70 seconds; the timer resets whether or not a birth happens.
            if (bt > 70f) {
                bt = 0;
                // A birth needs morale above 62, a free bed, no shortage and at least two
                // colonists.
                if (s.morale > 62 && s.colonists.Count < s.housing && !o2 && !food && !water && s.colonists.Count >= 2) {
                    var at = s.Find(b => b.Working && b.def.housing > 0);
                    var pos = at != null ? at.transform.position : s.Origin;
                    // Placed at a random horizontal offset within 3 of a working housing building.
                    var c = Spawn(s, pos + RH.Flat(UnityEngine.Random.insideUnitSphere) * 3, RH.RandomName());
                    births++;
                    // Greets the baby by the first word of its name.
                    gm.Notify("A baby was born on Mars! Welcome, " + c.fullName.Split(' ')[0] + ".", RH.Green, null, Sfx.Baby);
                    if (gm.View == SiteId.Mars) {
                        FX.Confetti(c.transform.position + Vector3.up * 2f, 0.6f);
                        Juice.FloatText(c.transform.position + Vector3.up * 3f, "NEW MARTIAN!", RH.Green, 1.2f);
                    }
                }
            }
            birth[s.id] = bt;
        }
    }

    public Colonist Spawn(Site s, Vector3 pos, string name) => Colonist.Spawn(s, pos, name);

    public void Die(Colonist c, string how) {
        deaths++;
        // Removed from the site list at once, so counts and births see the loss immediately.
        c.site.colonists.Remove(c);
        GameManager.I.Notify(c.fullName + " " + how + " on " + RH.SiteName(c.site.id) + ".", RH.Red, null, Sfx.Alarm);
        if (GameManager.I.View == c.site.id) {
            FX.Sparks(c.transform.position + Vector3.up, RH.Red, 20, 3f);
            PostFX.I?.Pulse(0.8f);
        }
        Tween.Scale(c.transform, Vector3.one * 0.02f, 0.5f, Ease.InBack, false, () => UnityEngine.Object.Destroy(c.gameObject));
        // Disabling the component stops its Update from reaching Die again during the shrink.
        c.enabled = false;
        var cc = c.GetComponent<Collider>();
        if (cc) cc.enabled = false;
        // The timed Destroy also removes the object 0.8 s later, alongside the tween's callback.
        UnityEngine.Object.Destroy(c.gameObject, 0.8f);
    }
}
}
