// Stand-in for UnityEngine: the hierarchy copy behind Object.Instantiate (and NGUITools.AddChild).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class ByRef : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Returns the clone root with activeSelf false (the caller sets it); map: original -> clone.
        public static GameObject Clone(GameObject src, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(new ByRef());
            var root = Copy(src, map);
            foreach (var kv in map.Where(kv => kv.Key is Component && !(kv.Key is Transform)).ToList())
                CopyFields(kv.Key, kv.Value, map);
            return root;
        }

        static GameObject Copy(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { active = false, tag = src.tag, layer = src.layer };
            Transform st = src.transform, t = go.transform;
            map[src] = go;
            map[st] = t;
            t.localPosition = st.localPosition;
            t.localScale = st.localScale;
            t.localRotation = st.localRotation;
            foreach (var c in src.components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = go;
                go.components.Add(n);
                if (c is Behaviour b) ((Behaviour)n).enabledSelf = b.enabledSelf;
                map[c] = n;
            }
            foreach (var ch in st.children.ToList())
            {
                var cc = Copy(ch.go, map);
                cc.transform.SetParent(t, false);
                cc.active = ch.go.active;
            }
            return go;
        }

        // Copies the fields declared below the engine base classes (those keep their own state).
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsLiteral && Convert(f.GetValue(from), map, out var v)) f.SetValue(to, v);
        }

        // False: leave the clone's own (constructor) value, as Unity does for what it does not serialize.
        static bool Convert(object v, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (map.TryGetValue(v, out var known)) { result = known; return true; }
            if (v is Object) return true;
            // Delegates are copied here, and targets inside the copied hierarchy are moved to
            // their clones. Unity does not serialize delegate fields, so its clones keep the
            // constructor value.
            if (v is Delegate d)
            {
                Delegate r = null;
                foreach (var part in d.GetInvocationList())
                    r = Delegate.Combine(r, part.Target != null && map.TryGetValue(part.Target, out var nt)
                        ? Delegate.CreateDelegate(d.GetType(), nt, part.Method) : part);
                result = r;
                return true;
            }
            var type = v.GetType();
            if (v is Array a)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Convert(a.GetValue(i), map, out var e) ? e : a.GetValue(i), i);
                result = na;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) nl.Add(Convert(x, map, out var e) ? e : x);
                result = nl;
                return true;
            }
            // Here a plain object met twice gets one shared copy. Unity's serializer writes such
            // objects inline, so two fields that shared one object end up with separate copies.
            if (type.IsSerializable && !type.FullName.StartsWith("System."))
            {
                var n = New(type);
                map[v] = n;
                CopyFields(v, n, map);
                result = n;
                return true;
            }
            return false;
        }

        static object New(Type t)
        {
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
        }
    }
}
