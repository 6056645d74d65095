// Stands in for the Unity engine: Object (instance ids, destroyed-equals-null, Destroy, Instantiate, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class MissingReferenceException : SystemException
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        static int s_NextId;
        int m_Id = ++s_NextId;
        string m_Name = "";
        /// <summary>Set once the object is destroyed; from then on it compares equal to null.</summary>
        internal bool dead;
        /// <summary>Queued for the end-of-frame destroy, so a second Destroy is not queued twice.</summary>
        internal bool dying;

        public string name
        {
            // A component shares its GameObject's name, as in Unity.
            get { return this is Component c && c.go != null ? c.go.m_Name : m_Name; }
            set { if (this is Component c && c.go != null) c.go.m_Name = value ?? ""; else m_Name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_Id;
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o && o.m_Id == m_Id;
        public override string ToString() => dead ? "null" : name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !(o is null) && !o.dead;

        /// <summary>A destroyed object equals null, as Unity's overloaded operators do.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.dead;
            if (b is null) return a.dead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            // Destroying a Transform is ignored without a message here, while Unity logs an error
            // telling the caller to destroy the GameObject instead.
            if (obj is null || obj.dead || obj is Transform) return;
            if (t > 0f) { Loop.timedDestroys.Add((Time.timeAsDouble + t, obj)); return; }
            if (obj.dying) return;
            obj.dying = true;
            Loop.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { if (!(obj is null) && !(obj is Transform)) obj.DestroyNow(); }
        /// <summary>
        /// The flag is ignored and every object is destroyed, while Unity refuses to destroy a
        /// project asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>Assets (meshes, materials, textures) are only marked dead.</summary>
        internal virtual void DestroyNow() { dead = true; }

        /// <summary>
        /// Any GameObject is marked here, while Unity warns that DontDestroyOnLoad only works for
        /// root GameObjects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // No scene is ever unloaded, so this only records the wish.
            if (target is GameObject g) g.keep = true;
            else if (target is Component c && c.go != null) c.go.keep = true;
        }

        // ---- find ----

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var res = new List<T>();
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var all = GameObject.Live();
            for (int i = 0; i < all.Count; i++)
            {
                var g = all[i];
                if (g.dead || (!inactive && !g.activeH)) continue;
                if (g is T tg) { res.Add(tg); continue; }
                var cs = g.comps;
                for (int k = 0; k < cs.Count; k++) if (cs[k] is T tc && !cs[k].dead) res.Add(tc);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) res.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
            return res.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            var r = FindObjectsByType<T>();
            return r.Length > 0 ? r[0] : null;
        }

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null)
            {
                // An asset: a shallow copy with a new id.
                var a = (Object)original.MemberwiseClone();
                // MemberwiseClone leaves arrays and other reference fields shared between the
                // original and the copy, while Unity's copy of a mesh or material owns its own
                // data.
                a.m_Id = ++s_NextId; a.dying = false;
                a.m_Name = original.m_Name + "(Clone)";
                return a;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component s, Component d)>();
            var root = CloneTree(src, null, map, pairs);
            root.m_Name = src.m_Name + "(Clone)";
            // Every instance field below the core types is copied, private and non-serialized ones
            // included, while Unity's Instantiate carries over only serialized fields.
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            var st = src.tr; var t = root.tr;
            if (parent == null)
            {
                t.lp = st.position; t.lr = st.rotation;
            }
            else
            {
                t.parentT = parent; parent.children.Add(t);
                if (worldStays) { t.position = st.position; t.rotation = st.rotation; t.ls = Transform.Div(st.lossyScale, parent.lossyScale); }
            }
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            foreach (var (s, d) in pairs) if (d is MonoBehaviour mb) mb.Register();
            root.UpdateActive();
            return map[original];
        }

        static GameObject CloneTree(GameObject s, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(s.m_Name, s.tr.GetType(), false);
            g.tag = s.tag; g.layer = s.layer; g.selfActive = s.selfActive;
            var t = g.tr;
            t.lp = s.tr.lp; t.lr = s.tr.lr; t.ls = s.tr.ls;
            if (parent != null) { t.parentT = parent; parent.children.Add(t); }
            map[s] = g; map[s.tr] = t; pairs.Add((s.tr, t));
            for (int i = 0; i < s.comps.Count; i++)
            {
                var c = s.comps[i];
                if (c is Transform || c.dead) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g; g.comps.Add(n);
                if (c is Behaviour b) ((Behaviour)n).en = b.en;
                map[c] = n; pairs.Add((c, n));
            }
            foreach (var ch in s.tr.children) CloneTree(ch.go, t, map, pairs);
            return g;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Fields declared below the core types; the core's own bookkeeping is never copied.</summary>
        static FieldInfo[] CopyableFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var k = type; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(Transform) && k != typeof(Object); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_Fields[type] = list.ToArray();
        }

        static void CopyFields(Component s, Component d, Dictionary<Object, Object> map)
        {
            foreach (var f in CopyableFields(s.GetType())) f.SetValue(d, Remap(f.GetValue(s), map));
        }

        /// <summary>References into the copied hierarchy point at the copies; arrays and lists are new containers.</summary>
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var r) ? r : o;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                if (typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) nl.Add(e is Object eo ? Remap(eo, map) : e);
                return nl;
            }
            // An instance of a plain [Serializable] class is returned as the same reference, so
            // the original and the clone share it, while Unity copies such an instance by value.
            return v;
        }
    }
}
