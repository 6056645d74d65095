using System;
using UnityEngine;

namespace WelraTo
{
/// <summary>One cargo run between two overworld sites, optionally routed
/// through Moon Base with a refuel stop between its two legs.</summary>
[Serializable]
public class Flight
{
    public int id;
    public SiteId from;          // overworld site the cargo is loaded at
    public SiteId to;            // destination
    public bool viaMoon;         // routed through Moon Base
    public bool returning;       // return leg
    public bool moonBuilt;
    public float t;              // elapsed mission seconds
    public float leg1, refuel, leg2; // phase budgets (refuel: Moon-Base stop only)
    public string kit = "";      // rocket kit that flew this leg
    public int crew;             // crew that flew this leg
    public float[] cargo = new float[RH.ResCount]; // per-item count
    public bool waitingFuel;     // parked at Moon Base, refuelling for the second leg
    public bool refueled;        // already paid the Moon-Base refuel stop
    public string status = "In transit";
    public float Total => leg1 + refuel + leg2;
    /// <summary>
    /// A zero or negative total counts as finished, which avoids dividing by zero. For example,
    /// legs 40 + 10 + 50 with t = 25 gives 0.25.
    /// </summary>
    public float Progress => Total <= 0 ? 1 : Mathf.Clamp01(t / Total);
    /// <summary>
    /// "(via Moon)" appears only on the outbound leg.
    /// </summary>
    public string Name => (returning ? "Return to " : "") + RH.SiteName(from) + " > " + RH.SiteName(to)
                          + (viaMoon && !returning ? " (via Moon)" : "");
}
}
