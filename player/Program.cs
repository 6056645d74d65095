using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Headless;
using UnityEngine.UI;

namespace WelraTo.Player
{
    /// <summary>
    /// The start: boots the game as the Unity player would (its Bootstrap through
    /// [RuntimeInitializeOnLoadMethod]) and feeds it the player's typed commands, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            Commands.Boot();
            string line;
            while (!UnityEngine.Headless.Player.Quit && (line = Console.ReadLine()) != null)
                if (!Commands.Run(line)) break;
            return 0;
        }
    }

    /// <summary>The typed commands; tests drive the game through the same calls.</summary>
    public static class Commands
    {
        public static void Boot() => UnityEngine.Headless.Player.Boot(typeof(Bootstrap).Assembly);

        /// <summary>Runs one command line; false on quit.</summary>
        public static bool Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var a = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            string arg = a.Length > 1 ? a[1].Trim() : "";
            var n = arg.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => i < n.Length ? float.Parse(n[i], CultureInfo.InvariantCulture) : throw new FormatException("a number is missing");
            KeyCode K() => n.Length > 0 && Enum.TryParse(n[0], true, out KeyCode k) ? k : throw new FormatException("no key is named \"" + n.FirstOrDefault() + "\"");
            // A mistyped line says what was wrong and the next one is read.
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "wait": UnityEngine.Headless.Player.RunSeconds(F(0)); break;
                    case "frames": UnityEngine.Headless.Player.RunFrames((int)F(0)); break;
                    case "key": Key(K(), 0f); break;
                    case "hold": Key(K(), F(1)); break;
                    case "down": HostInput.SetKey(K(), true); Step(); break;
                    case "up": HostInput.SetKey(K(), false); Step(); break;
                    case "mouse": Move(new Vector2(F(0), F(1))); break;
                    case "aim":
                        var s = Camera.main.WorldToScreenPoint(new Vector3(F(0), F(1), F(2)));
                        Move(new Vector2(s.x, s.y));
                        break;
                    case "click": Click(Button(arg)); break;
                    case "drag": Drag(new Vector2(F(0), F(1)), Button(n.Length > 2 ? n[2] : "")); break;
                    case "scroll": HostInput.Scroll(F(0)); Step(); break;
                    case "press": Press(arg); break;
                    case "screen": foreach (var l in Screen()) Console.WriteLine(l); break;
                    case "where": Console.WriteLine(Where(arg)); break;
                    case "quit": return false;
                    default: Console.WriteLine("unknown command: " + a[0]); break;
                }
            }
            catch (FormatException e) { Console.WriteLine(a[0] + ": " + e.Message); }
            return !UnityEngine.Headless.Player.Quit;
        }

        static int Button(string b) => b == "right" ? 1 : b == "middle" ? 2 : 0;

        static void Step() => UnityEngine.Headless.Player.RunFrames(1);

        /// <summary>Pointer position as the player last set it.</summary>
        static Vector2 pointer;

        public static void Key(KeyCode k, float seconds)
        {
            HostInput.SetKey(k, true);
            Step();
            if (seconds > 0f) UnityEngine.Headless.Player.RunSeconds(seconds);
            HostInput.SetKey(k, false);
            Step();
        }

        public static void Move(Vector2 p)
        {
            pointer = p;
            HostInput.MoveMouse(p);
            Step();
        }

        public static void Click(int button)
        {
            HostInput.SetMouseButton(button, true);
            Step();
            HostInput.SetMouseButton(button, false);
            Step();
        }

        /// <summary>Holds a button (0 left, 1 right, 2 middle) from the pointer to the target over a few frames.</summary>
        public static void Drag(Vector2 to, int button = 0)
        {
            var from = pointer;
            HostInput.SetMouseButton(button, true);
            Step();
            for (int i = 1; i <= 10; i++) Move(Vector2.Lerp(from, to, i / 10f));
            HostInput.SetMouseButton(button, false);
            Step();
        }

        /// <summary>
        /// Points at the centre of the visible label that reads the text, then clicks there. Of
        /// labels that read the same, one on a control that takes the click comes first.
        /// </summary>
        public static bool Press(string label)
        {
            var t = Visible().Where(v => string.Equals(Plain(v.text), label.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(v => v.canvas.rootCanvas.sortingOrder)
                .ThenByDescending(v => v.GetComponentInParent<IPointerClickHandler>() != null).FirstOrDefault();
            if (t == null) { Console.WriteLine("nothing reads \"" + label + "\""); return false; }
            Move(Centre(t.rectTransform));
            Click(0);
            return true;
        }

        /// <summary>Each visible Text with its screen position, top to bottom.</summary>
        public static List<string> Screen() => Visible()
            .Select(t => (t, c: Centre(t.rectTransform)))
            .OrderByDescending(p => Mathf.Round(p.c.y)).ThenBy(p => p.c.x)
            .Select(p => string.Format(CultureInfo.InvariantCulture, "{0,5:0} {1,5:0}  {2}", p.c.x, p.c.y, Plain(p.t.text).Replace("\n", " | ")))
            .ToList();

        public static string Where(string name)
        {
            var t = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
            return t == null ? name + ": not found" : string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.00} {2:0.00} {3:0.00}", name, t.position.x, t.position.y, t.position.z);
        }

        static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();

        static Vector2 Centre(RectTransform r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            return (Vector2)(c[0] + c[2]) * 0.5f;
        }

        /// <summary>Texts that are active, on an enabled canvas and on the screen, with alpha above 0 through their groups.</summary>
        static IEnumerable<Text> Visible()
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (!t.isActiveAndEnabled || t.canvas == null || !t.canvas.isActiveAndEnabled || string.IsNullOrWhiteSpace(t.text)) continue;
                float alpha = t.color.a;
                foreach (var g in t.GetComponentsInParent<CanvasGroup>())
                {
                    alpha *= g.alpha;
                    if (g.ignoreParentGroups) break;
                }
                var c = Centre(t.rectTransform);
                // Off the screen (a slid-away sidebar) is not shown.
                if (alpha > 0f && c.x >= 0f && c.y >= 0f && c.x <= UnityEngine.Screen.width && c.y <= UnityEngine.Screen.height) yield return t;
            }
        }
    }
}
