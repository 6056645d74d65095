// Stands in for the Unity engine: Component, Behaviour and MonoBehaviour (messages and coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        Component Alive() => dead ? throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.") : this;

        public GameObject gameObject => Alive().go;
        public Transform transform => Alive().go.tr;
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public bool CompareTag(string t) => gameObject.tag == t;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        /// <summary>Removes only this component; its GameObject stays.</summary>
        internal override void DestroyNow()
        {
            if (dead || this is Transform) return;
            if (go == null || go.dead) { dead = true; return; }
            if (this is MonoBehaviour mb)
            {
                mb.SendDisable();
                if (mb.awoken) mb.Call(mb.hooks.onDestroy);
                mb.StopAllCoroutines();
                Loop.behavioursDirty = true;
            }
            go.comps.Remove(this);
            dead = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool en = true;

        public bool enabled
        {
            get { return en; }
            set { if (en == value) return; en = value; EnabledChanged(); }
        }

        public bool isActiveAndEnabled => en && !dead && go != null && go.activeH;

        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal Hooks hooks;
        internal bool awoken, started, enableSent;
        internal List<Coroutine> routines;

        /// <summary>The script's own message methods, found once per type and compiled to delegates.</summary>
        internal sealed class Hooks
        {
            /// <summary>
            /// Only these seven messages are looked up, so a script's FixedUpdate, OnGUI,
            /// OnApplicationQuit, collision or trigger methods get no hook here, while Unity sends
            /// those too.
            /// </summary>
            public Action<MonoBehaviour> awake, onEnable, start, update, lateUpdate, onDisable, onDestroy;
            public bool first;

            static readonly Dictionary<Type, Hooks> s_Cache = new Dictionary<Type, Hooks>();

            public static Hooks For(Type type)
            {
                if (s_Cache.TryGetValue(type, out var h)) return h;
                h = new Hooks
                {
                    awake = Find(type, "Awake"), onEnable = Find(type, "OnEnable"), start = Find(type, "Start"),
                    update = Find(type, "Update"), lateUpdate = Find(type, "LateUpdate"),
                    onDisable = Find(type, "OnDisable"), onDestroy = Find(type, "OnDestroy"),
                };
                // The EventSystem updates before other scripts so pointer events land first.
                for (var k = type; k != null; k = k.BaseType) if (k.FullName == "UnityEngine.EventSystems.EventSystem") h.first = true;
                return s_Cache[type] = h;
            }

            static Action<MonoBehaviour> Find(Type type, string name)
            {
                for (var k = type; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                {
                    var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    var p = Expression.Parameter(typeof(MonoBehaviour), "b");
                    Expression call = Expression.Call(Expression.Convert(p, m.DeclaringType), m);
                    // A Start that returns IEnumerator runs as a coroutine, as in Unity.
                    if (typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
                        call = Expression.Call(p, typeof(MonoBehaviour).GetMethod(nameof(StartCoroutine), new[] { typeof(IEnumerator) }), Expression.Convert(call, typeof(IEnumerator)));
                    return Expression.Lambda<Action<MonoBehaviour>>(call, p).Compile();
                }
                return null;
            }
        }

        internal void Call(Action<MonoBehaviour> a)
        {
            if (a == null) return;
            try { a(this); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        /// <summary>Joins the player loop's lists; messages wait until the object is active.</summary>
        internal void Register()
        {
            hooks = Hooks.For(GetType());
            if (hooks.update != null) (hooks.first ? Loop.firstUpdates : Loop.updates).Add(this);
            if (hooks.lateUpdate != null) Loop.lateUpdates.Add(this);
            Loop.pendingStarts.Add(this);
        }

        /// <summary>The GameObject became active in the hierarchy: Awake once, then OnEnable if enabled.</summary>
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Call(hooks.awake);
                if (dead || !go.activeH) return;
            }
            if (en && !enableSent) { enableSent = true; Call(hooks.onEnable); }
        }

        internal void Deactivate()
        {
            SendDisable();
            StopAllCoroutines();
        }

        internal void SendDisable()
        {
            if (!enableSent) return;
            enableSent = false;
            Call(hooks.onDisable);
        }

        internal override void EnabledChanged()
        {
            if (dead || go == null || !go.activeH || !awoken) return;
            if (en && !enableSent) { enableSent = true; Call(hooks.onEnable); }
            else if (!en) SendDisable();
        }

        // ---- coroutines ----

        /// <summary>Runs the routine up to its first yield before returning.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (dead || !go.activeH)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            (routines ??= new List<Coroutine>()).Add(c);
            Loop.coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>A finished or null handle is ignored.</summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (!(routine is null)) routine.Finish();
        }

        public void StopAllCoroutines()
        {
            if (routines == null || routines.Count == 0) return;
            foreach (var c in routines.ToArray()) c.Finish();
        }
    }
}
