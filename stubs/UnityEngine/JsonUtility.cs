// Stand-in for UnityEngine.JsonUtility, handed on to Newtonsoft.Json with Unity's rules: public and
// [SerializeField] fields of strings, numbers, bools, enums, arrays, List<T> and nested [Serializable] classes;
// a null string is written as "" and a null array, list or class as an empty one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && Supported(f.FieldType))
                    .Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.ValueProvider = new NullAsEmpty(p.ValueProvider, p.PropertyType);
                return p;
            }
        }

        sealed class NullAsEmpty : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;

            public NullAsEmpty(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public object GetValue(object target)
            {
                return inner.GetValue(target) ?? (type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : New(type));
            }

            public void SetValue(object target, object value)
            {
                inner.SetValue(target, value);
            }
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        static bool Supported(Type t)
        {
            if (t == typeof(string) || t.IsPrimitive || t.IsEnum) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
            if (IsList(t)) return Supported(t.GetGenericArguments()[0]);
            return !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract
                && t.IsSerializable && !t.FullName.StartsWith("System.");
        }

        static object New(Type t) { return Activator.CreateInstance(t, true); }

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(settings).Serialize(writer, obj);
            return sw.ToString();
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // The type is built with its parameterless constructor even when it derives from
            // MonoBehaviour or ScriptableObject, whereas Unity's FromJson throws for such types.
            var obj = New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }
    }
}
