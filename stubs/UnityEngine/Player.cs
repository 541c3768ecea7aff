// Stand-in for UnityEngine: the player loop (Player, for the host), Time and Input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        internal sealed class Invocation
        {
            public MonoBehaviour owner;
            public MethodInfo method;
            public float due, rate;
        }

        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<Action> posted = new List<Action>();

        public static List<GameObject> Roots { get { return roots; } }
        public static bool Quitting { get; internal set; }

        public static void Post(Action a)
        {
            lock (posted) posted.Add(a);
        }

        public static void SetKey(KeyCode key, bool down) { Input.Set(key, down); }

        internal static void DestroyLater(Object obj)
        {
            if (!doomed.Contains(obj)) doomed.Add(obj);
        }

        // Active behaviours in hierarchy order (depth-first from the roots).
        internal static List<Behaviour> ActiveBehaviours()
        {
            var list = new List<Behaviour>();
            foreach (var go in roots.ToList()) Collect(go, list);
            return list;
        }

        static void Collect(GameObject go, List<Behaviour> list)
        {
            if (!go.active || go.destroyed) return;
            list.AddRange(go.components.OfType<Behaviour>());
            foreach (var c in go.transform.children.ToList()) Collect(c.go, list);
        }

        /// <summary>
        /// Each frame here sends only Start and Update, then runs invokes, coroutines, posted
        /// actions and end-of-frame coroutines. Unity's loop also sends FixedUpdate and LateUpdate,
        /// and this stub never calls them.
        /// </summary>
        public static void Frame()
        {
            Time.Advance();
            Input.NextFrame();
            var list = ActiveBehaviours();
            foreach (var b in list)
                if (!b.started && b.awoken && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Messages.Send(b, "Start");
                }
            foreach (var b in list)
                if (b.started && b.isActiveAndEnabled) Messages.Send(b, "Update");

            foreach (var i in invokes.ToList())
            {
                if (i.owner.destroyed) { invokes.Remove(i); continue; }
                // Kept, not run, while the object is inactive.
                if (Time.time < i.due || !invokes.Contains(i) || !i.owner.gameObject.activeInHierarchy) continue;
                if (i.rate < 0) invokes.Remove(i); else i.due += Math.Max(i.rate, 0.0001f);
                Messages.Call(i.method, i.owner);
            }

            foreach (var c in coroutines.ToList())
                if (c.Ready) c.Step();

            List<Action> actions;
            lock (posted)
            {
                actions = posted.ToList();
                posted.Clear();
            }
            foreach (var a in actions)
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            foreach (var c in coroutines.Where(c => c.endOfFrame && !c.done).ToList()) c.Step();
            coroutines.RemoveAll(c => c.done);

            foreach (var o in doomed.ToList()) Object.DestroyImmediate(o);
            doomed.Clear();
        }

        internal static void Quit()
        {
            foreach (var b in ActiveBehaviours()) Messages.Send(b, "OnApplicationQuit");
            Quitting = true;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double last;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        /// <summary>
        /// This always equals time because nothing resets it. In Unity it counts from the last
        /// scene load.
        /// </summary>
        public static float timeSinceLevelLoad { get { return time; } }

        // Scaled time moves by the real clock between frames.
        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The step is not capped here, so a long pause gives one large deltaTime. Unity limits
            // deltaTime by Time.maximumDeltaTime.
            deltaTime = (float)(now - last) * timeScale;
            last = now;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), heldNext = new HashSet<KeyCode>();
        static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static HashSet<KeyCode> downNext = new HashSet<KeyCode>(), upNext = new HashSet<KeyCode>();
        static readonly LocationService service = new LocationService();

        public static LocationService location { get { return service; } }
        /// <summary>
        /// This is a fixed value. Unity gives the mouse's pixel position.
        /// </summary>
        public static Vector3 mousePosition { get { return Vector3.zero; } }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }

        internal static void Set(KeyCode key, bool isDown)
        {
            lock (heldNext)
            {
                if (isDown) { heldNext.Add(key); downNext.Add(key); }
                else { heldNext.Remove(key); upNext.Add(key); }
            }
        }

        // A press shows in GetKeyDown (and GetKey) for the one frame after it; a release in GetKeyUp.
        internal static void NextFrame()
        {
            lock (heldNext)
            {
                down = downNext;
                up = upNext;
                downNext = new HashSet<KeyCode>();
                upNext = new HashSet<KeyCode>();
                held.Clear();
                held.UnionWith(heldNext);
                held.UnionWith(down);
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306
    }

    public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }
        public float longitude { get; internal set; }
    }

    // Coordinates from TELVOMEX_GPS ("lat,lon"), default Moscow.
    public class LocationService
    {
        /// <summary>
        /// This is always true here, whatever the device setting, unlike Unity.
        /// </summary>
        public bool isEnabledByUser { get { return true; } }
        public LocationServiceStatus status { get; private set; }
        public LocationInfo lastData { get; private set; }

        /// <summary>
        /// The status goes straight to Running or Failed in this call and skips Initializing, which
        /// Unity passes through while the service starts.
        /// </summary>
        public void Start()
        {
            var parts = (Environment.GetEnvironmentVariable("TELVOMEX_GPS") ?? "55.7558,37.6173").Split(',');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (parts.Length == 2 && float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, inv, out var lat)
                && float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, inv, out var lon))
            {
                lastData = new LocationInfo { latitude = lat, longitude = lon };
                status = LocationServiceStatus.Running;
            }
            else status = LocationServiceStatus.Failed;
        }

        public void Stop() { status = LocationServiceStatus.Stopped; }
    }
}
