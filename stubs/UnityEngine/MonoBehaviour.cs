// Stand-in for UnityEngine: MonoBehaviour (messages, Invoke by name, coroutines) and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Engine messages by name, any access modifier, declared in the class or a base.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return cache[(type, name)] = m;
            }
        }

        public static void Send(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            // The value returned by the message is dropped here, so an Awake, Start or OnEnable
            // declared as IEnumerator only runs its body up to the first yield, as a plain call.
            // In Unity, a Start declared this way is run as a coroutine.
            if (m != null) Call(m, c);
        }

        // Like Unity, an exception in a script is logged and the loop goes on.
        public static object Call(MethodInfo m, object target)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        public static void print(object message) { Debug.Log(message); }

        public void Invoke(string methodName, float time) { AddInvoke(methodName, time, -1f); }

        public void InvokeRepeating(string methodName, float time, float repeatRate) { AddInvoke(methodName, time, repeatRate); }

        void AddInvoke(string methodName, float time, float rate)
        {
            var m = Messages.Find(GetType(), methodName);
            if (m == null) Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
            else Player.invokes.Add(new Player.Invocation { owner = this, method = m, due = Time.time + time, rate = rate });
        }

        public void CancelInvoke(string methodName)
        {
            Player.invokes.RemoveAll(i => i.owner == (object)this && i.method.Name == methodName);
        }

        // Runs at once up to the first yield, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            routines.Add(c);
            Player.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in routines) c.done = true;
            routines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// In Unity, WaitForSecondsRealtime derives from CustomYieldInstruction and is polled through
    /// keepWaiting. In this stub it is a plain YieldInstruction that Coroutine.Step handles by
    /// type.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool finished;
        public bool isDone { get { return finished; } internal set { finished = value; } }
        /// <summary>
        /// Progress here is only 0 until isDone and 1 afterwards. Unity reports fractional values
        /// between the two while the operation runs.
        /// </summary>
        public float progress { get { return finished ? 1f : 0f; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        int frame;
        float time = float.MinValue, realtime = float.MinValue;
        object waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready
        {
            get
            {
                if (done || endOfFrame) return false;
                if (waitFor is Coroutine c && !c.done) return false;
                if (waitFor is AsyncOperation op && !op.isDone) return false;
                return Time.frameCount >= frame && Time.time >= time && Time.realtimeSinceStartup >= realtime;
            }
        }

        // Runs the routine to its next yield; a yielded IEnumerator runs nested, to completion, before the outer one resumes.
        internal void Step()
        {
            endOfFrame = false;
            waitFor = null;
            frame = Time.frameCount + 1;
            time = realtime = float.MinValue;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    stack.Clear();
                }
                if (!more)
                {
                    if (stack.Count > 0) stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: time = Time.time + w.seconds; break;
                    case WaitForSecondsRealtime w: realtime = Time.realtimeSinceStartup + w.seconds; break;
                    case WaitForEndOfFrame _: endOfFrame = true; frame = 0; break;
                    case Coroutine c: waitFor = c; frame = 0; break;
                    case AsyncOperation op: waitFor = op; frame = 0; break;
                }
                return;
            }
        }

        void Finish()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }
}
