// Stand-in for the Unity engine: JsonUtility with Unity's rules, done by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Unity's rules: public fields and [SerializeField] fields of [Serializable] classes and structs;
    /// primitives, strings, enums, arrays and List&lt;T&gt;; no properties, dictionaries or other
    /// collections. Null strings are written as "", null lists as [], null nested classes as objects
    /// with default values. Keys missing from the JSON keep the values the constructor gave.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            Culture = CultureInfo.InvariantCulture,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (type.IsPrimitive || obj is string || obj is IEnumerable || type.IsEnum) return "{}";
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw))
            {
                w.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                w.Indentation = 4;
                serializer.Serialize(w, obj);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            // Unity throws the same ArgumentException for these types, so callers see the same
            // failure for primitives, strings, abstract types and collections.
            if (type.IsPrimitive || type == typeof(string) || type.IsAbstract || typeof(IEnumerable).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            try
            {
                using (var r = new JsonTextReader(new StringReader(json)))
                {
                    if (!r.Read() || r.TokenType != JsonToken.StartObject) throw new ArgumentException("JSON must represent an object type.");
                    object target = Activator.CreateInstance(type, true);
                    serializer.Populate(r, target);
                    return target;
                }
            }
            catch (ArgumentException) { throw; }
            catch (Exception e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var props = new List<JsonProperty>();
                foreach (var t in chain)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (!IsSupported(f.FieldType)) continue;
                        var p = CreateProperty(f, memberSerialization);
                        p.Readable = true;
                        p.Writable = true;
                        p.Ignored = false;
                        p.ValueProvider = new NullFilling(p.ValueProvider, f.FieldType);
                        props.Add(p);
                    }
                }
                return props;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                c.MemberSerialization = MemberSerialization.Fields;
                return c;
            }
        }

        /// <summary>
        /// Fields that refer to a UnityEngine.Object are left out here, whereas Unity's JsonUtility
        /// writes such a field as an object holding its instance ID.
        /// </summary>
        private static bool IsSerializableClass(Type t) =>
            (t.IsClass || (t.IsValueType && !t.IsPrimitive && !t.IsEnum)) && !t.IsAbstract
            && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t)
            && !typeof(Object).IsAssignableFrom(t);

        private static bool IsElement(Type t) =>
            t.IsPrimitive || t == typeof(string) || t.IsEnum || IsSerializableClass(t);

        internal static bool IsSupported(Type t)
        {
            if (IsElement(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElement(t.GetGenericArguments()[0]);
            return false;
        }

        /// <summary>Writes what Unity writes for nulls: "" for strings, [] for lists, an object for classes.</summary>
        private sealed class NullFilling : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public NullFilling(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }

            public object GetValue(object target)
            {
                var v = inner.GetValue(target);
                if (v != null) return v;
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                // A null nested class gets a fresh instance whose own null class fields are filled
                // in turn, with no depth limit, while Unity stops filling at a nesting depth of
                // ten.
                try { return Activator.CreateInstance(type, true); }
                catch (Exception) { return null; }
            }

            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }
    }
}
