// Stands in for the Unity engine: GameObject (components, activation, primitives).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> s_All = new List<GameObject>();
        internal static bool s_AllDirty;

        internal readonly List<Component> comps = new List<Component>(4);
        internal Transform tr;
        internal bool selfActive = true;
        /// <summary>Cached activeInHierarchy, kept current by SetActive and SetParent.</summary>
        internal bool activeH = true;
        internal bool keep;

        /// <summary>
        /// Any int is kept here, while Unity logs an error and rejects a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }

        public GameObject(string name, params Type[] components)
            : this(name, Array.Find(components, t => t != null && typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            foreach (var t in components) if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>Used by Instantiate, which activates the copies itself once they are complete.</summary>
        internal GameObject(string name, Type transformType, bool active)
        {
            this.name = name;
            activeH = active;
            tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.go = this;
            comps.Add(tr);
            s_All.Add(this);
        }

        /// <summary>Live GameObjects in creation order.</summary>
        internal static List<GameObject> Live()
        {
            if (s_AllDirty) { s_All.RemoveAll(g => g.dead); s_AllDirty = false; }
            return s_All;
        }

        GameObject Alive() => dead ? throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.") : this;

        public Transform transform => Alive().tr;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => activeH;
        public bool CompareTag(string t) => tag == t;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Mesh mesh;
            switch (type)
            {
                case PrimitiveType.Sphere: mesh = PrimitiveMeshes.Sphere(); break;
                case PrimitiveType.Capsule: mesh = PrimitiveMeshes.Capsule(); break;
                case PrimitiveType.Cylinder: mesh = PrimitiveMeshes.Cylinder(); break;
                case PrimitiveType.Plane: mesh = PrimitiveMeshes.Plane(); break;
                case PrimitiveType.Quad: mesh = PrimitiveMeshes.Quad(); break;
                default: mesh = PrimitiveMeshes.Cube(); break;
            }
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            // The colliders Unity gives each primitive; the cylinder gets a capsule.
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>().radius = 0.5f; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: { var c = g.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; break; }
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>().size = Vector3.one; break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }

        // ---- components ----

        static readonly Dictionary<Type, Type[]> s_Required = new Dictionary<Type, Type[]>();

        static Type[] Required(Type type)
        {
            if (s_Required.TryGetValue(type, out var r)) return r;
            var list = new List<Type>();
            foreach (RequireComponent a in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { a.m_Type0, a.m_Type1, a.m_Type2 }) if (t != null) list.Add(t);
            return s_Required[type] = list.ToArray();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Required components come first; Awake and OnEnable run before this returns.</summary>
        public Component AddComponent(Type componentType)
        {
            Alive();
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType != tr.GetType() && componentType.IsSubclassOf(tr.GetType())) ReplaceTransform(componentType);
                return tr;
            }
            foreach (var req in Required(componentType))
                if (GetComponent(req) == null) AddComponent(req);
            // Nothing checks DisallowMultipleComponent here, so a second instance of such a type
            // is added, while Unity logs an error and returns null.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) { mb.Register(); if (activeH) mb.Activate(); }
            return c;
        }

        /// <summary>A plain Transform becomes a RectTransform with the same place in the hierarchy.</summary>
        void ReplaceTransform(Type type)
        {
            var old = tr;
            var nt = (Transform)Activator.CreateInstance(type, true);
            nt.go = this;
            nt.lp = old.lp; nt.lr = old.lr; nt.ls = old.ls;
            nt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = nt;
            nt.children.AddRange(old.children);
            foreach (var ch in old.children) ch.parentT = nt;
            old.children.Clear();
            old.parentT = null;
            comps[comps.IndexOf(old)] = nt;
            tr = nt;
            old.dead = true;
        }

        public T GetComponent<T>()
        {
            Alive();
            for (int i = 0; i < comps.Count; i++) if (comps[i] is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            Alive();
            for (int i = 0; i < comps.Count; i++) if (type.IsInstanceOfType(comps[i])) return comps[i];
            return null;
        }

        public T[] GetComponents<T>()
        {
            Alive();
            var res = new List<T>();
            for (int i = 0; i < comps.Count; i++) if (comps[i] is T t) res.Add(t);
            return res.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Alive();
            return FirstInChildren<T>(this, includeInactive);
        }

        static T FirstInChildren<T>(GameObject g, bool inactive)
        {
            if (!inactive && !g.activeH) return default;
            for (int i = 0; i < g.comps.Count; i++) if (g.comps[i] is T t) return t;
            var ch = g.tr.children;
            for (int i = 0; i < ch.Count; i++)
            {
                var r = FirstInChildren<T>(ch[i].go, inactive);
                if (r != null) return r;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            Alive();
            var res = new List<T>();
            AllInChildren(this, includeInactive, res);
            return res.ToArray();
        }

        static void AllInChildren<T>(GameObject g, bool inactive, List<T> res)
        {
            if (!inactive && !g.activeH) return;
            for (int i = 0; i < g.comps.Count; i++) if (g.comps[i] is T t) res.Add(t);
            var ch = g.tr.children;
            for (int i = 0; i < ch.Count; i++) AllInChildren(ch[i].go, inactive, res);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Alive();
            for (var t = tr; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeH) continue;
                for (int i = 0; i < t.go.comps.Count; i++) if (t.go.comps[i] is T c) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            Alive();
            var res = new List<T>();
            for (var t = tr; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.go.activeH) continue;
                for (int i = 0; i < t.go.comps.Count; i++) if (t.go.comps[i] is T c) res.Add(c);
            }
            return res.ToArray();
        }

        // ---- activation ----

        public void SetActive(bool value)
        {
            Alive();
            if (selfActive == value) return;
            selfActive = value;
            UpdateActive();
        }

        /// <summary>
        /// Recomputes activeInHierarchy for this subtree, then sends Awake/OnEnable to what became
        /// active or OnDisable to what became inactive (whose coroutines stop).
        /// </summary>
        internal void UpdateActive()
        {
            bool want = selfActive && (tr.parentT == null || tr.parentT.go.activeH);
            if (want == activeH) return;
            var changed = new List<GameObject>();
            Collect(this, want, changed);
            foreach (var g in changed)
            {
                var cs = g.comps.ToArray();
                foreach (var c in cs)
                {
                    if (!(c is MonoBehaviour mb) || mb.dead || g.activeH != want) continue;
                    if (want) mb.Activate(); else mb.Deactivate();
                }
            }
        }

        static void Collect(GameObject g, bool want, List<GameObject> changed)
        {
            g.activeH = want;
            changed.Add(g);
            foreach (var ch in g.tr.children)
            {
                var cg = ch.go;
                bool cw = want && cg.selfActive;
                if (cg.activeH != cw) Collect(cg, cw, changed);
            }
        }

        // ---- destroy ----

        internal override void DestroyNow() => Kill(true);

        /// <summary>Children first; then OnDisable for every enabled script, then OnDestroy.</summary>
        void Kill(bool detach)
        {
            if (dead) return;
            foreach (var ch in tr.children.ToArray()) ch.go.Kill(false);
            var cs = comps.ToArray();
            foreach (var c in cs) if (c is MonoBehaviour mb && !mb.dead) mb.SendDisable();
            foreach (var c in cs) if (c is MonoBehaviour mb && !mb.dead && mb.awoken) mb.Call(mb.hooks.onDestroy);
            foreach (var c in cs)
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c.dead = true;
            }
            dead = true;
            s_AllDirty = true;
            Loop.behavioursDirty = true;
            tr.children.Clear();
            if (detach && tr.parentT != null) tr.parentT.children.Remove(tr);
        }
    }
}
