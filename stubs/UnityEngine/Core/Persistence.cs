// Stands in for the Unity engine: PlayerPrefs (kept in a file) and JsonUtility (on System.Text.Json).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Kept in persistentDataPath/prefs.json, written on every Set and on Save so a save made in
    /// one run is there in the next even if the process dies.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Data;
        static readonly string[] Kinds = { "int", "float", "string" };

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Dictionary<string, object> Data
        {
            get
            {
                if (s_Data != null) return s_Data;
                s_Data = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject root)
                        foreach (var kind in Kinds)
                            if (root[kind] is JsonObject o)
                                foreach (var kv in o)
                                    s_Data[kv.Key] = kind == "int" ? kv.Value.GetValue<int>() : kind == "float" ? kv.Value.GetValue<float>() : (object)kv.Value.GetValue<string>();
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: unreadable " + FilePath + ": " + e.Message); }
                return s_Data;
            }
        }

        static void Write()
        {
            var root = new JsonObject();
            foreach (var kind in Kinds) root[kind] = new JsonObject();
            foreach (var kv in Data)
            {
                if (kv.Value is int i) root["int"][kv.Key] = i;
                else if (kv.Value is float f) root["float"][kv.Key] = f;
                else root["string"][kv.Key] = (string)kv.Value;
            }
            Directory.CreateDirectory(Application.persistentDataPath);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(JsonUtility.Options(true)));
            File.Move(tmp, FilePath, true);
        }

        static void Set(string key, object value) { Data[key] = value; Write(); }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        // A key of another type reads as the default, as in Unity.
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) { if (Data.Remove(key)) Write(); }
        public static void Save() => Write();
    }

    /// <summary>
    /// Unity's rules: public fields and [SerializeField] private ones (no properties, readonly or
    /// [NonSerialized]), nested [Serializable] classes, arrays and List&lt;T&gt;, Unity structs as
    /// their fields, enums as numbers; FromJson keeps field initialisers for absent keys and never
    /// leaves a string, array, list or nested class null.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static JsonSerializerOptions s_Compact, s_Pretty;

        internal static JsonSerializerOptions Options(bool pretty)
        {
            if (s_Compact == null)
            {
                s_Compact = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                s_Pretty = new JsonSerializerOptions(s_Compact) { WriteIndented = true, IndentSize = 4 };
            }
            return pretty ? s_Pretty : s_Compact;
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsArray || IsList(t)) return "{}";
            return WriteObject(obj, 0).ToJsonString(Options(prettyPrint));
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Any type is constructed here, while Unity throws an ArgumentException when asked to
            // create a MonoBehaviour or ScriptableObject from JSON.
            return ReadObject(Parse(json), Activator.CreateInstance(type, true), 0);
        }

        static JsonObject Parse(string json)
        {
            try { return JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("JSON must be an object."); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // ---- which fields ----

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                var e = ElementOf(t);
                return !e.IsArray && !IsList(e) && Serializable(e);
            }
            // Fields holding engine objects are left out entirely here, while Unity's JsonUtility
            // writes them as an instanceID.
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericType || t.IsArray) return false;
            // Unity's own structs (Vector3, Color, ...) serialize as their fields.
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false);
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fs)) return fs;
            var chain = new List<Type>();
            for (var k = type; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType) chain.Insert(0, k);
            var list = new List<FieldInfo>();
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType))
                        list.Add(f);
            return s_Fields[type] = list.ToArray();
        }

        // ---- writing ----

        static JsonObject WriteObject(object o, int depth)
        {
            var j = new JsonObject();
            if (depth > MaxDepth) return j;
            foreach (var f in Fields(o.GetType())) j[f.Name] = WriteValue(f.GetValue(o), f.FieldType, depth);
            return j;
        }

        static JsonNode WriteValue(object v, Type t, int depth)
        {
            if (t == typeof(string)) return JsonValue.Create((string)v ?? "");
            if (t == typeof(bool)) return JsonValue.Create((bool)v);
            if (t == typeof(float)) return JsonValue.Create((float)v);
            if (t == typeof(double)) return JsonValue.Create((double)v);
            if (t == typeof(ulong)) return JsonValue.Create((ulong)v);
            if (t.IsEnum || t.IsPrimitive) return JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (t.IsArray || IsList(t))
            {
                var a = new JsonArray();
                var e = ElementOf(t);
                if (v != null) foreach (var item in (IEnumerable)v) a.Add(WriteValue(item, e, depth + 1));
                return a;
            }
            // A null nested class is written with its default values, as Unity does.
            return WriteObject(v ?? Activator.CreateInstance(t, true), depth + 1);
        }

        // ---- reading ----

        static object ReadObject(JsonObject j, object target, int depth)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (j.TryGetPropertyValue(f.Name, out var n)) f.SetValue(target, ReadValue(n, f.FieldType, f.GetValue(target), depth));
                else if (!f.FieldType.IsValueType && f.GetValue(target) == null) f.SetValue(target, Empty(f.FieldType, depth));
            }
            return target;
        }

        static object Empty(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            return depth < MaxDepth ? ReadObject(new JsonObject(), Activator.CreateInstance(t, true), depth + 1) : null;
        }

        static double Number(JsonNode n)
        {
            var v = n.AsValue();
            if (v.GetValueKind() == JsonValueKind.String) return double.Parse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return v.GetValue<double>();
        }

        static object ReadValue(JsonNode n, Type t, object current, int depth)
        {
            try
            {
                if (n == null) return t.IsValueType ? Activator.CreateInstance(t) : Empty(t, depth);
                if (t == typeof(string)) return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
                if (t == typeof(bool)) return n.GetValue<bool>();
                if (t.IsEnum)
                    return n.GetValueKind() == JsonValueKind.String ? Enum.Parse(t, n.GetValue<string>(), true) : Enum.ToObject(t, (long)Number(n));
                if (t == typeof(float)) return (float)Number(n);
                if (t == typeof(double)) return Number(n);
                if (t == typeof(long) || t == typeof(ulong)) return Convert.ChangeType(n.GetValue<decimal>(), t, CultureInfo.InvariantCulture);
                if (t.IsPrimitive) return Convert.ChangeType(Number(n), t, CultureInfo.InvariantCulture);
                if (t.IsArray || IsList(t))
                {
                    var e = ElementOf(t);
                    var items = n as JsonArray ?? new JsonArray();
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(e, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(ReadValue(items[i], e, null, depth + 1), i);
                        return arr;
                    }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var item in items) list.Add(ReadValue(item, e, null, depth + 1));
                    return list;
                }
                if (!(n is JsonObject o)) return current ?? Empty(t, depth);
                return ReadObject(o, current ?? Activator.CreateInstance(t, true), depth + 1);
            }
            catch (Exception e) when (!(e is ArgumentException))
            {
                throw new ArgumentException("JSON value does not fit " + t.Name + ": " + e.Message, e);
            }
        }
    }
}
