// Stands in for the Unity engine: the player loop and its host API (UnityEngine.Headless.Player).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The player loop's lists, in creation order.</summary>
    internal static class Loop
    {
        internal static readonly List<MonoBehaviour> firstUpdates = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> updates = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> lateUpdates = new List<MonoBehaviour>();
        internal static List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<(double at, Object obj)> timedDestroys = new List<(double, Object)>();
        internal static bool behavioursDirty, coroutinesDirty, inEndOfFrame;

        /// <summary>
        /// Each frame here runs no FixedUpdate pass and no physics step, while Unity calls
        /// FixedUpdate at fixed intervals before Update, so scripts that move things only in
        /// FixedUpdate stay still in this loop.
        /// </summary>
        internal static void Frame()
        {
            Input.BeginFrame();
            Time.Advance();
            if (timedDestroys.Count > 0)
            {
                double now = Time.timeAsDouble;
                var due = timedDestroys.FindAll(d => d.at <= now);
                timedDestroys.RemoveAll(d => d.at <= now);
                foreach (var d in due) d.obj.DestroyNow();
            }
            RunStarts();
            RunUpdates(firstUpdates, false);
            RunUpdates(updates, false);
            RunCoroutines(false);
            RunStarts();
            RunUpdates(lateUpdates, true);
            for (int i = 0; i < pendingDestroys.Count; i++) pendingDestroys[i].DestroyNow();
            pendingDestroys.Clear();
            inEndOfFrame = true;
            RunCoroutines(true);
            inEndOfFrame = false;
            Compact();
        }

        /// <summary>Start runs once, just before the first Update, and only while active and enabled.</summary>
        static void RunStarts()
        {
            bool ran = true;
            while (ran && pendingStarts.Count > 0)
            {
                ran = false;
                var list = pendingStarts;
                pendingStarts = new List<MonoBehaviour>();
                foreach (var b in list)
                {
                    // A script already marked for destruction never starts.
                    if (b.dead || b.started || Dying(b)) continue;
                    if (!b.awoken || !b.en || !b.go.activeH) { pendingStarts.Add(b); continue; }
                    b.started = true;
                    ran = true;
                    b.Call(b.hooks.start);
                }
            }
        }

        static bool Dying(MonoBehaviour b)
        {
            if (b.dying) return true;
            for (var t = b.go.tr; t != null; t = t.parentT) if (t.go.dying) return true;
            return false;
        }

        static void RunUpdates(List<MonoBehaviour> list, bool late)
        {
            for (int i = 0, n = list.Count; i < n; i++)
            {
                var b = list[i];
                if (b.dead || !b.started || !b.en || !b.go.activeH) continue;
                b.Call(late ? b.hooks.lateUpdate : b.hooks.update);
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            for (int i = 0, n = coroutines.Count; i < n; i++)
            {
                var c = coroutines[i];
                if (c.done) continue;
                if (endOfFrame ? c.ReadyAtEndOfFrame() : c.Ready()) c.Step();
            }
        }

        static void Compact()
        {
            if (behavioursDirty)
            {
                behavioursDirty = false;
                firstUpdates.RemoveAll(b => b.dead);
                updates.RemoveAll(b => b.dead);
                lateUpdates.RemoveAll(b => b.dead);
            }
            if (coroutinesDirty)
            {
                coroutinesDirty = false;
                coroutines.RemoveAll(c => c.done);
            }
        }
    }
}

namespace UnityEngine.Headless
{
    /// <summary>What the Unity player does around the game: boot, then run frames.</summary>
    public static class Player
    {
        static readonly RuntimeInitializeLoadType[] Order =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        /// <summary>Calls the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order.</summary>
        public static void Boot(params Assembly[] game)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            if (game == null || game.Length == 0) game = new[] { Assembly.GetEntryAssembly() };
            var found = new List<(RuntimeInitializeLoadType when, MethodInfo m)>();
            foreach (var asm in game)
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((a.loadType, m));
                    }
            foreach (var when in Order)
                foreach (var (w, m) in found)
                {
                    if (w != when) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>One frame of 1/60 s; nothing once the game has quit.</summary>
        public static void Frame()
        {
            if (!Application.quitRequested) Loop.Frame();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !Application.quitRequested; i++) Loop.Frame();
        }

        public static void RunSeconds(float s) => RunFrames((int)Math.Ceiling(s / Time.Step - 1e-3));

        /// <summary>Whether Application.Quit was called.</summary>
        public static bool Quit => Application.quitRequested;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The game only imports this namespace; no scene is ever loaded.</summary>
    public struct Scene { }
}
