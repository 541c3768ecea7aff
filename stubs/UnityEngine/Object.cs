// Stand-in for UnityEngine: Object, GameObject, Component, Behaviour, Transform, ScriptableObject (the object model).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        string objName = "";
        internal bool destroyed;

        public virtual string name { get { return objName; } set { objName = value; } }

        static bool Dead(Object o) { return (object)o == null || o.destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            if (Dead(x) || Dead(y)) return Dead(x) && Dead(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object o) { return !Dead(o); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Deferred to the end of the current (or next) frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (obj) Player.DestroyLater(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            // Any other Object, including a ScriptableObject or a Transform, is only flagged
            // destroyed here and then compares equal to null, and it gets no OnDisable or
            // OnDestroy. Unity sends those messages to a ScriptableObject, and it refuses to
            // destroy a Transform component and logs an error.
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c && !(c is Transform)) c.Kill();
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        // Also what NGUITools.AddChild uses: clones the hierarchy, re-points references inside it.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // Only a GameObject or a Component can be cloned here. Unity's Instantiate also copies
            // other objects such as a ScriptableObject.
            if (src == null) throw new ArgumentException("Instantiate: not a GameObject or Component");
            GameObject copy = Cloner.Clone(src, out var map);
            copy.name = src.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.active = src.active;
            if (copy.activeInHierarchy) copy.Activate();
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        /// <summary>
        /// Any string is accepted here. Unity throws when the assigned tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag = "Untagged";
        /// <summary>
        /// Any int is accepted here. Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.go = this;
            components.Add(t);
            Player.roots.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.go.active || t.go.destroyed) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (was == activeInHierarchy) return;
            if (value) Activate(); else Deactivate();
        }

        // This object just became active in hierarchy: Awake (once) and OnEnable, then the active children.
        internal void Activate()
        {
            foreach (var b in components.OfType<Behaviour>().ToList())
            {
                if (!activeInHierarchy) return;
                b.Wake();
                if (b.enabledSelf && !b.destroyed) Messages.Send(b, "OnEnable");
            }
            foreach (var c in transform.children.ToList())
                if (c.go.active && activeInHierarchy) c.go.Activate();
        }

        internal void Deactivate()
        {
            foreach (var b in components.OfType<Behaviour>().ToList())
            {
                (b as MonoBehaviour)?.StopAllCoroutines();
                if (b.awoken && b.enabledSelf) Messages.Send(b, "OnDisable");
            }
            foreach (var c in transform.children.ToList())
                if (c.go.active) c.go.Deactivate();
        }

        internal void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) Deactivate();
            KillTree();
            transform.SetParent(null, false);
            Player.roots.Remove(this);
        }

        void KillTree()
        {
            foreach (var c in transform.children.ToList()) c.go.KillTree();
            foreach (var b in components.OfType<Behaviour>().ToList())
                if (b.awoken) Messages.Send(b, "OnDestroy");
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.Wake();
                if (b.enabledSelf && !b.destroyed && activeInHierarchy) Messages.Send(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        // The object itself is searched, active or not; its inactive children only when asked for.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T own = GetComponent<T>();
            return own != null ? own : GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        // Depth-first, self first; inactive objects are skipped unless asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            list.AddRange(components.OfType<T>());
            foreach (var c in transform.children)
                if (includeInactive || c.go.active) c.go.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public override string name { get { return go.name; } set { go.name = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }

        internal void Kill()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.awoken)
            {
                if (b.enabledSelf && go.activeInHierarchy) Messages.Send(b, "OnDisable");
                (b as MonoBehaviour)?.StopAllCoroutines();
                Messages.Send(b, "OnDestroy");
            }
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true, awoken, started;

        public bool enabled
        {
            get { return enabledSelf; }
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (awoken && !destroyed && go.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return enabledSelf && !destroyed && go.activeInHierarchy; } }

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Messages.Send(this, "Awake");
        }
    }

    public class ScriptableObject : Object { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get { return parentT; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            for (var t = p; !ReferenceEquals(t, null); t = t.parentT)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("SetParent: a transform cannot become its own descendant");
            var world = position;
            bool was = go.activeInHierarchy;
            if (parentT != null) parentT.children.Remove(this); else Player.roots.Remove(go);
            parentT = p;
            if (p != null) p.children.Add(this); else if (!go.destroyed) Player.roots.Add(go);
            if (worldPositionStays) position = world;
            bool now = go.activeInHierarchy;
            if (was && !now) go.Deactivate();
            else if (!was && now) go.Activate();
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                return parentT == null ? s : Vector3.Scale(parentT.lossyScale, s);
            }
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        /// <summary>
        /// Rotation is ignored throughout this stub, so points are only scaled by lossyScale and
        /// offset. Unity also applies each parent's rotation, so position, TransformPoint and
        /// InverseTransformPoint match Unity only for unrotated chains.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { return position + Vector3.Scale(p, lossyScale); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var d = p - position;
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
    }
}
