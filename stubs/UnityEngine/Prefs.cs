// Stand-in for Unity's PlayerPrefs, JsonUtility and QualitySettings (written for Neon Rain from how its scripts call them; not Unity's code).
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Small typed key/value store, kept in memory and written to prefs.json in persistentDataPath by Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, object> Values => values ??= Load();

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);

        // File layout: { "floats": { key: number }, "strings": { key: text } }.
        public static void Save()
        {
            var buf = new ArrayBufferWriter<byte>();
            using (var w = new Utf8JsonWriter(buf, JsonUtility.WriterOptions(true)))
            {
                w.WriteStartObject();
                foreach (var group in new[] { "floats", "strings" })
                {
                    w.WriteStartObject(group);
                    foreach (var kv in Values.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    {
                        if (kv.Value is float f && group == "floats") { w.WritePropertyName(kv.Key); JsonUtility.WriteFloat(w, f); }
                        else if (kv.Value is string s && group == "strings") w.WriteString(kv.Key, s);
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, buf.WrittenSpan.ToArray());
            // Unity keeps PlayerPrefs in platform storage, such as the registry on Windows or a
            // plist on macOS, not in a JSON file under persistentDataPath. This stub writes
            // prefs.json through a .tmp file that then replaces it.
            File.Move(tmp, FilePath, true);
        }

        /// <summary>Drops the in-memory copy; the next access reads the file again.</summary>
        internal static void Reload() => values = null;

        static Dictionary<string, object> Load()
        {
            var d = new Dictionary<string, object>();
            if (!File.Exists(FilePath)) return d;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                if (doc.RootElement.TryGetProperty("floats", out var floats))
                    foreach (var p in floats.EnumerateObject()) d[p.Name] = (float)JsonUtility.Read(p.Value, typeof(float));
                if (doc.RootElement.TryGetProperty("strings", out var strings))
                    foreach (var p in strings.EnumerateObject()) d[p.Name] = p.Value.GetString();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"PlayerPrefs: ignoring unreadable {FilePath}: {e.Message}");
                d.Clear();
            }
            return d;
        }
    }

    /// <summary>
    /// JSON for [Serializable] classes and structs: public instance fields (and [SerializeField] ones) of numbers, bools,
    /// strings, enums (as numbers), nested serializable objects, arrays and List&lt;T&gt; of these. No properties.
    /// </summary>
    public static class JsonUtility
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return "";
            var buf = new ArrayBufferWriter<byte>();
            using (var w = new Utf8JsonWriter(buf, WriterOptions(prettyPrint))) Write(w, obj);
            return Encoding.UTF8.GetString(buf.WrittenSpan);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return (T)Read(doc.RootElement, typeof(T));
            }
        }

        internal static JsonWriterOptions WriterOptions(bool indented) =>
            new JsonWriterOptions { Indented = indented, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // Non-finite numbers have no JSON form; they go out as strings and are read back from them.
        internal static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (float.IsFinite(f)) w.WriteNumberValue(f);
            else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
        }

        static void WriteDouble(Utf8JsonWriter w, double d)
        {
            if (double.IsFinite(d)) w.WriteNumberValue(d);
            else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
        }

        static FieldInfo[] Fields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var list = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                list.InsertRange(0, b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Supported(f.FieldType)));
            return list.ToArray();
        });

        static Type ElementType(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Supported(Type t)
        {
            if (t == typeof(string) || t == typeof(bool) || t == typeof(float) || t == typeof(double) || t.IsEnum) return true;
            if (t.IsPrimitive) return t != typeof(char) && t != typeof(IntPtr) && t != typeof(UIntPtr);
            var e = ElementType(t);
            if (e != null) return Supported(e);
            // Fields typed as UnityEngine.Object or its subclasses are left out here, whereas
            // Unity's JsonUtility writes such references as instance IDs.
            if (t.IsPointer || t.IsAbstract || typeof(IEnumerable).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void Write(Utf8JsonWriter w, object v)
        {
            switch (v)
            {
                case null: w.WriteNullValue(); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: WriteFloat(w, f); return;
                case double d: WriteDouble(w, d); return;
                case Enum e: w.WriteNumberValue(Convert.ToDecimal(e, CultureInfo.InvariantCulture)); return;
                case IList list:
                    w.WriteStartArray();
                    foreach (var item in list) Write(w, item);
                    w.WriteEndArray();
                    return;
            }
            if (v.GetType().IsPrimitive) { w.WriteNumberValue(Convert.ToDecimal(v, CultureInfo.InvariantCulture)); return; }
            w.WriteStartObject();
            foreach (var f in Fields(v.GetType()))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.GetValue(v));
            }
            w.WriteEndObject();
        }

        static ArgumentException Mismatch(JsonElement e, Type t) => new ArgumentException($"JSON {e.ValueKind} value doesn't fit type {t.Name}.");

        internal static object Read(JsonElement e, Type t)
        {
            if (e.ValueKind == JsonValueKind.Null && !t.IsValueType) return null;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : throw Mismatch(e, t);
            if (t == typeof(bool))
                return e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? false : throw Mismatch(e, t);
            if (t == typeof(float) || t == typeof(double))
            {
                // Numbers, or the strings non-finite values are written as.
                double d;
                if (e.ValueKind == JsonValueKind.Number) d = e.GetDouble();
                else if (e.ValueKind != JsonValueKind.String || !double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsFinite(d))
                    throw Mismatch(e, t);
                if (t == typeof(double)) return d;
                return e.ValueKind == JsonValueKind.Number ? e.TryGetSingle(out var f) ? f : throw Mismatch(e, t) : (float)d;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (e.ValueKind != JsonValueKind.Number || !e.TryGetDecimal(out var m) || m != decimal.Truncate(m)) throw Mismatch(e, t);
                try
                {
                    var n = Convert.ChangeType(m, t.IsEnum ? Enum.GetUnderlyingType(t) : t, CultureInfo.InvariantCulture);
                    return t.IsEnum ? Enum.ToObject(t, n) : n;
                }
                catch (OverflowException) { throw Mismatch(e, t); }
            }
            var et = ElementType(t);
            if (et != null)
            {
                if (e.ValueKind != JsonValueKind.Array) throw Mismatch(e, t);
                var items = e.EnumerateArray().Select(x => Read(x, et)).ToArray();
                IList list = t.IsArray ? Array.CreateInstance(et, items.Length) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Length; i++)
                    if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object) throw Mismatch(e, t);
            object o;
            try { o = Activator.CreateInstance(t, true); }
            catch (Exception x) when (x is MissingMethodException or MemberAccessException) { throw new ArgumentException($"Can't create a {t.Name}: {x.Message}"); }
            var fields = Fields(t);
            foreach (var p in e.EnumerateObject())
            {
                var f = Array.Find(fields, x => x.Name == p.Name);
                if (f != null) f.SetValue(o, Read(p.Value, f.FieldType));
            }
            return o;
        }
    }

    /// <summary>The project's quality levels; holds the chosen level and vSync count for the renderer to read.</summary>
    public static class QualitySettings
    {
        /// <summary>
        /// The three level names and the starting level (the last one) are fixed here, while Unity
        /// takes both the list and the default from the project's Quality settings.
        /// </summary>
        static readonly string[] levels = { "Performance", "Balanced", "High Fidelity" };
        static int level = levels.Length - 1, vSync = 1;

        public static string[] names => (string[])levels.Clone();
        public static int GetQualityLevel() => level;

        /// <summary>
        /// applyExpensiveChanges is ignored in this stub, whereas in Unity passing false holds back
        /// costly changes such as anti-aliasing.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < levels.Length) level = index;
        }

        public static int vSyncCount
        {
            get => vSync;
            set => vSync = Math.Clamp(value, 0, 4);
        }
    }
}
