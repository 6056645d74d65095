/*
 * Shared static helpers for UI and game code: the resource list with its names, short labels and
 * colours, a colour palette, and per-site accent colours, names and map origins. It also covers
 * number and clock formatting, random colonist names, and transform search and layer helpers. None
 * of them hold changing state beyond Unity's Random.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelraTo
{
    public static class RH
    {
        /// <summary>
        /// Matches the eight entries of AllRes, and SaveSystem uses it as the upper bound when
        /// copying stock arrays.
        /// </summary>
        public const int ResCount = 8;
        public static readonly Res[] AllRes = { Res.Credits, Res.Ore, Res.Steel, Res.Propellant, Res.Ice, Res.Water, Res.Oxygen, Res.Food };

        public static readonly Color White = new Color(0.941f, 0.941f, 0.98f);
        public static readonly Color Ink = new Color(0f, 0f, 0f, 0.80f);
        public static readonly Color InkSoft = new Color(0.145f, 0.149f, 0.157f, 0.80f);
        public static readonly Color Line = new Color(0.941f, 0.941f, 0.98f, 0.25f);
        public static readonly Color TextHi = new Color(0.941f, 0.941f, 0.98f);
        public static readonly Color TextLo = new Color(0.60f, 0.60f, 0.63f);
        public static readonly Color Accent = new Color(0.941f, 0.941f, 0.98f);
        public static readonly Color Orange = new Color(1.00f, 0.42f, 0.17f);
        public static readonly Color Cyan = new Color(0.55f, 0.82f, 0.96f);
        public static readonly Color Green = new Color(0.45f, 0.88f, 0.58f);
        public static readonly Color Red = new Color(1.00f, 0.27f, 0.23f);
        public static readonly Color Gold = new Color(0.98f, 0.78f, 0.36f);
        public static readonly Color Ice = new Color(0.65f, 0.88f, 1.00f);

        /// <summary>
        /// Same RGB as White with the caller's alpha, so W(0.25f) equals Line.
        /// </summary>
        public static Color W(float a) => new Color(0.941f, 0.941f, 0.980f, a);

        /// <summary>
        /// Any site that is neither Earth nor Moon gets the Mars values in these three helpers.
        /// </summary>
        public static Color SiteAccent(SiteId s) => s == SiteId.Earth ? new Color(0.35f, 0.70f, 1f) : s == SiteId.Moon ? new Color(0.82f, 0.86f, 0.95f) : Orange;
        public static string SiteName(SiteId s) => s == SiteId.Earth ? "EARTH" : s == SiteId.Moon ? "MOON" : "MARS";

        public static string SiteSubtitle(SiteId s) => s == SiteId.Earth ? "STARBASE, TEXAS" : s == SiteId.Moon ? "SHACKLETON CRATER" : "JEZERO CRATER";

        /// <summary>
        /// Food and any unlisted value fall to the last arm.
        /// </summary>
        public static string ResName(Res r) => r switch
        {
            Res.Credits => "Credits",
            Res.Ore => "Ore",
            Res.Steel => "Steel",
            Res.Propellant => "Propellant",
            Res.Ice => "Ice",
            Res.Water => "Water",
            Res.Oxygen => "Oxygen",
            _ => "Food"
        };
        public static string ResShort(Res r) => r switch
        {
            Res.Credits => "$",
            Res.Ore => "ORE",
            Res.Steel => "STL",
            Res.Propellant => "PROP",
            Res.Ice => "ICE",
            Res.Water => "H2O",
            Res.Oxygen => "O2",
            _ => "FOOD"
        };
        public static Color ResColor(Res r) => r switch
        {
            Res.Credits => Gold,
            Res.Ore => new Color(0.85f, 0.55f, 0.40f),
            Res.Steel => new Color(0.78f, 0.84f, 0.92f),
            Res.Propellant => new Color(1f, 0.5f, 0.25f),
            Res.Ice => Ice,
            Res.Water => new Color(0.3f, 0.6f, 1f),
            Res.Oxygen => new Color(0.5f, 1f, 0.95f),
            _ => Green
        };

        // Site map offsets; sites are laid out along +x with generous spacing.
        public static Vector3 SiteOrigin(SiteId s) => new Vector3((int)s * 4000f, 0, 0);
        /// <summary>
        /// Sits 6000 units along +z, away from the x axis that SiteOrigin spreads sites along.
        /// </summary>
        public static readonly Vector3 MapOrigin = new Vector3(0, 0, 6000);

        public static string Fmt(float v)
        {
            // Compares the magnitude, so negative values get the same suffixes: -2500000 gives
            // -2.5M.
            float a = Mathf.Abs(v);
            if (a >= 1e6f) return (v / 1e6f).ToString("0.0") + "M";
            // Below 10,000 the whole integer is shown, so 9999.7 gives 9999 and 12345 gives 12.3k;
            // FloorToInt rounds down, so -3.2 gives -4.
            if (a >= 1e4f) return (v / 1e3f).ToString("0.0") + "k";
            return Mathf.FloorToInt(v).ToString();
        }

        public static string Clock(float seconds)
        {
            // Rounds up, so 59.2 s shows 1:00, and negatives clamp to 0:00; minutes never wrap
            // into hours, so 3700 s gives 61:40.
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int m = s / 60;
            return m.ToString("0") + ":" + (s % 60).ToString("00");
        }

        static readonly string[] First = { "Ava", "Leo", "Maya", "Kai", "Zara", "Eli", "Nova", "Ravi", "Iris", "Theo", "Luna", "Omar", "Sana", "Felix", "Yuki", "Ezra", "Amara", "Jonah", "Priya", "Niko", "Elena", "Mateo", "Hana", "Arjun", "Freya", "Dante", "Lin", "Sofia", "Kofi", "Mila" };
        static readonly string[] Last = { "Okafor", "Chen", "Silva", "Novak", "Reyes", "Tanaka", "Kowalski", "Haddad", "Mbeki", "Larsen", "Patel", "Moreau", "Ivanova", "Nguyen", "Fischer", "Costa", "Abara", "Kim", "Romero", "Walsh" };
        /// <summary>
        /// First and last names are drawn independently, so the same name can come up twice.
        /// </summary>
        public static string RandomName() => Pick(First) + " " + Pick(Last);

        public static T[] FindAll<T>() where T : Object => Object.FindObjectsByType<T>();
        /// <summary>
        /// Integer Random.Range excludes its upper bound, giving indices 0 to Count - 1; an empty
        /// list throws on the index.
        /// </summary>
        public static T Pick<T>(IList<T> list) => list[Random.Range(0, list.Count)];
        /// <summary>
        /// Drops height without renormalising, so the result can be shorter than v.
        /// </summary>
        public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0, v.z);
        public static Transform Child(this Transform t, string name)
        {
            // Checks t itself first, then children depth-first in child order, and returns the
            // first exact, case-sensitive match or null.
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i).Child(name);
                if (c != null) return c;
            }
            return null;
        }

        // Depth-first for the first transform whose name contains the given fragment.
        public static Transform FindDeep(Transform t, string contains)
        {
            // Contains is case-sensitive.
            if (t.name.Contains(contains)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), contains);
                if (r != null) return r;
            }
            return null;
        }

        public static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            // Enumerating a Transform also visits inactive children, so the whole hierarchy
            // changes layer.
            foreach (Transform t in go.transform) SetLayerRecursive(t.gameObject, layer);
        }
    }
}
