// Stand-in for UnityEngine.JsonUtility: public and [SerializeField] fields; strings, numbers, bools, enums,
// arrays, List<T> and nested [Serializable] classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        sealed class Number
        {
            public string text;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly);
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
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static void Line(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()).Where(f => Supported(f.FieldType)))
            {
                if (!first) sb.Append(',');
                first = false;
                Line(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) Line(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(System.Convert.ToInt64(v, Inv).ToString(Inv));
            else if (t == typeof(float)) sb.Append(((float)v).ToString("R", Inv));
            else if (t == typeof(double)) sb.Append(((double)v).ToString("R", Inv));
            else if (t.IsPrimitive) sb.Append(System.Convert.ToString(v, Inv));
            else if (t.IsArray || IsList(t))
            {
                var items = ((IEnumerable)v ?? new object[0]).Cast<object>().ToList();
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Line(sb, pretty, depth + 1);
                    WriteValue(sb, items[i], et, pretty, depth + 1);
                }
                if (items.Count > 0) Line(sb, pretty, depth);
                sb.Append(']');
            }
            else WriteObject(sb, v ?? New(t), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var obj = New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            int pos = 0;
            if (!(Parse(json, ref pos) is Dictionary<string, object> tree)) throw new ArgumentException("JSON parse error: not an object");
            Fill(objectToOverwrite, tree);
        }

        static void Fill(object obj, Dictionary<string, object> tree)
        {
            foreach (var f in Fields(obj.GetType()))
                if (Supported(f.FieldType) && tree.TryGetValue(f.Name, out var v))
                    f.SetValue(obj, Convert(v, f.FieldType, f.GetValue(obj)));
        }

        static object Convert(object v, Type t, object existing)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? null : existing;
            if (t == typeof(string)) return v is Number n ? n.text : v.ToString();
            if (v is Number num)
            {
                if (t.IsEnum) return Enum.ToObject(t, long.Parse(num.text, Inv));
                if (t == typeof(float) || t == typeof(double)) return System.Convert.ChangeType(double.Parse(num.text, NumberStyles.Float, Inv), t, Inv);
                return System.Convert.ChangeType(decimal.Parse(num.text, NumberStyles.Float, Inv), t, Inv);
            }
            if (t == typeof(bool)) return (bool)v;
            if (v is List<object> list)
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var items = list.Select(x => Convert(x, et, null)).ToList();
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var l = (IList)New(t);
                foreach (var x in items) l.Add(x);
                return l;
            }
            var o = existing ?? New(t);
            Fill(o, (Dictionary<string, object>)v);
            return o;
        }

        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                Skip(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    var key = ParseString(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    d[key] = Parse(s, ref i);
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Skip(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Parse(s, ref i));
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return ParseString(s, ref i);
            foreach (var word in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0)
                {
                    i += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start) throw new ArgumentException("JSON parse error at " + i);
            return new Number { text = s.Substring(start, i - start) };
        }

        static string ParseString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)System.Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: sb.Append(c); break;
                }
            }
            i++;
            return sb.ToString();
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new ArgumentException("JSON parse error: expected '" + c + "' at " + i);
            i++;
        }
    }
}
