// Stand-in for Unity's serializer: which fields Unity keeps (for Instantiate), JsonUtility, and Resources (JSON assets and host-registered prefabs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal static class Serializer
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        /// <summary>
        /// The fields Unity serializes: public or [SerializeField], not static, const, readonly or [NonSerialized];
        /// on the engine's own types every field that is not [NonSerialized].
        /// </summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component)) yield break;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    bool engineType = t.Assembly == EngineAssembly;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && f.GetCustomAttribute<SerializeReference>() == null) continue;
                    yield return f;
                }
            }
        }

        private static readonly object Keep = new object();

        internal static void CopyFields(object src, object dst, Func<Object, Object> remap)
        {
            foreach (var f in SerializedFields(src.GetType()))
            {
                var v = CopyValue(f.GetValue(src), remap, 0, f.DeclaringType.Assembly == EngineAssembly);
                if (v != Keep) f.SetValue(dst, v);
            }
        }

        /// <summary>
        /// A copy as Unity's serializer makes it: asset and scene references remapped, lists and [Serializable]
        /// classes copied; other library types are shared on the engine's own components and left at their
        /// initial value on the game's (Unity does not serialize them).
        /// </summary>
        private static object CopyValue(object v, Func<Object, Object> remap, int depth, bool engineOwned)
        {
            switch (v)
            {
                // A null field stays null in the copy, whereas Unity's serializer turns a null
                // [Serializable] class field (outside SerializeReference) into a new instance.
                case null: return null;
                case Object o: return remap(o);
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Or(CopyValue(a.GetValue(i), remap, depth + 1, engineOwned), a.GetValue(i)), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(Or(CopyValue(item, remap, depth + 1, engineOwned), item));
                    return copy;
            }
            var type = v.GetType();
            // Past ten levels the same object is shared here, where Unity's serializer stops at
            // its depth limit and leaves deeper values out.
            if (type.IsPrimitive || type.IsEnum || depth > 10) return v;
            bool own = type.Assembly == EngineAssembly || !type.Assembly.GetName().Name.StartsWith("System") && type.Assembly != typeof(object).Assembly;
            if (!own || !type.IsSerializable || typeof(Delegate).IsAssignableFrom(type))
                return engineOwned || type.IsValueType ? v : Keep;
            // The clone takes the value's runtime type, while Unity (without SerializeReference)
            // rebuilds a field as its declared type, dropping a subclass.
            var clone = type.IsValueType ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                clone = Activator.CreateInstance(type, true);
            foreach (var f in SerializedFields(type))
            {
                var fv = CopyValue(f.GetValue(v), remap, depth + 1, f.DeclaringType.Assembly == EngineAssembly);
                if (fv != Keep) f.SetValue(clone, fv);
            }
            return clone;
        }

        private static object Or(object copied, object original) => copied == Keep ? original : copied;

        // ── JSON with Unity's rules ──

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
                => SerializedFields(objectType).Where(f => !typeof(Object).IsAssignableFrom(objectType) || f.DeclaringType.Assembly != EngineAssembly).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    c.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                return c;
            }
        }

        /// <summary>Asset references in JSON data: a name, resolved to a registered prefab or a blank placeholder of that name.</summary>
        private sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t) && !typeof(ScriptableObject).IsAssignableFrom(t);

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var obj = reader.TokenType == JsonToken.String ? null : Newtonsoft.Json.Linq.JObject.Load(reader);
                string name = obj == null ? (string)reader.Value : obj["name"]?.ToString();
                if (string.IsNullOrEmpty(name)) return null;
                var found = Resources.Load(name, type);
                if (found != null) return found;
                var placeholder = Placeholder(type, name);
                // The reference's other members fill the placeholder's public fields of those names (e.g. an AudioClip's length).
                if (placeholder != null && obj != null)
                    foreach (var p in obj.Properties())
                    {
                        var f = type.GetField(p.Name, BindingFlags.Public | BindingFlags.Instance);
                        if (f != null && !f.IsInitOnly) f.SetValue(placeholder, p.Value.ToObject(f.FieldType));
                    }
                return placeholder;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // A reference is written as the object's name, unlike Unity's JsonUtility, which
                // writes an instance ID.
                if (value is Object o && o) writer.WriteValue(o.name); else writer.WriteNull();
            }
        }

        internal static Object Placeholder(Type type, string name)
        {
            if (type.IsAbstract || typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) return null;
            var o = (Object)Activator.CreateInstance(type, true);
            o.name = name;
            return o;
        }

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            Converters = { new ObjectReferenceConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
            => obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Serializer.JsonSettings);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return JsonConvert.DeserializeObject(json, type, Serializer.JsonSettings);
        }
        public static void FromJsonOverwrite(string json, object target)
        {
            if (!string.IsNullOrEmpty(json)) JsonConvert.PopulateObject(json, target, Serializer.JsonSettings);
        }
    }

    public static class Resources
    {
        /// <summary>Other parts of the engine (UI Toolkit's VisualTreeAsset, ...) add their own asset loaders.</summary>
        internal static readonly List<Func<string, Type, Object>> Loaders = new List<Func<string, Type, Object>>();
        private static readonly Dictionary<(string, Type), Object> Cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (Cache.TryGetValue((path, type), out var cached) && cached) return cached;
            Object found = null;
            // Only registered prefabs, JSON files under Resources for ScriptableObjects, and the
            // added loaders are searched here; Unity loads any asset kind from every Resources
            // folder.
            var prefab = Engine.FindPrefab(path);
            if (prefab != null)
                found = type.IsAssignableFrom(typeof(GameObject)) ? prefab : typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : null;
            if (found == null && typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var file = Path.Combine(Application.dataPath, "Resources", path + ".json");
                if (File.Exists(file))
                {
                    var json = File.ReadAllText(file);
                    found = ScriptableObject.CreateLoaded(type, so => { JsonUtility.FromJsonOverwrite(json, so); so.name = Path.GetFileName(path); });
                }
            }
            if (found == null)
                foreach (var loader in Loaders)
                    if ((found = loader(path, type)) != null) break;
            if (found != null) Cache[(path, type)] = found;
            return found;
        }

        /// <summary>
        /// Nothing is freed and the cache keeps every loaded asset, while Unity unloads assets that
        /// are no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        internal static void ClearCache() => Cache.Clear();
    }
}
