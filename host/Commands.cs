/*
 * Turns text command lines into actions on the running scene: Execute splits a line into words and
 * dispatches call, set, key, wait, show or quit. call and set reach a component member through
 * reflection on the GameObject found by path. Parse converts each word to the member's type, and
 * Format prints any result. Tick and Run pace the player loop against one shared clock and
 * nextFrame, and wait and key advance the scene by calling them. Exceptions are caught in Execute
 * and returned as "> error:" lines, so one bad command does not stop the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

// The user's side of the player: the commands the README lists, run on the main thread.
public class Commands
{
    /// <summary>
    /// Covers instance and static members of any visibility. Callers add DeclaredOnly and walk
    /// BaseType themselves, because reflection on a derived type does not return the private
    /// members of its base classes.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    const double FrameSeconds = 1.0 / 60;
    static readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at which the next frame may start; every Tick call, from any command,
    /// shares it.
    /// </summary>
    static double nextFrame;

    // One frame of the player loop, paced at 60 frames a second of real time.
    public static void Tick()
    {
        // On time: nextFrame 1.000 and clock 0.990 give a 0.010 s sleep, and nextFrame becomes
        // 1.0167. Late: at clock 1.050 there is no sleep, and the Max below moves nextFrame to
        // 1.050, so missed frames are not replayed in a burst.
        var wait = nextFrame - clock.Elapsed.TotalSeconds;
        if (wait > 0)
        {
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        nextFrame = Math.Max(nextFrame + FrameSeconds, clock.Elapsed.TotalSeconds);
        Player.Frame();
    }

    // Keeps the player running for the given real time (stops early once the app quits).
    public static void Run(double seconds)
    {
        var end = clock.Elapsed.TotalSeconds + seconds;
        // The do-while runs at least one frame, so "wait 0" or a negative time still advances the
        // scene once.
        do
        {
            Tick();
        }
        while (clock.Elapsed.TotalSeconds < end && !Player.Quitting);
    }

    // "/Root/Child/..." by GameObject names, the first match at each step.
    public static GameObject Find(string path)
    {
        // Slashes at either end are optional: "/Canvas/Panel/" and "Canvas/Panel" both give
        // ["Canvas","Panel"]. The root test uses Unity's bool conversion, which skips null and
        // destroyed objects.
        var names = path.Trim('/').Split('/');
        var go = Player.Roots.FirstOrDefault(r => r && r.name == names[0]);
        foreach (var n in names.Skip(1))
        {
            // Once a step finds no child, go stays null for the remaining names and the throw
            // below reports the whole path.
            if (go == null)
            {
                break;
            }
            Transform next = null;
            // Stops at the first child with the name, so later siblings with the same name can't
            // be reached by path.
            for (int i = 0; i < go.transform.childCount && next == null; i++)
            {
                if (go.transform.GetChild(i).name == n)
                {
                    next = go.transform.GetChild(i);
                }
            }
            go = next?.gameObject;
        }
        if (go == null)
        {
            throw new ArgumentException("no object " + path);
        }
        return go;
    }

    // Runs one command line and returns what it prints (the last line starts with "> ").
    public string Execute(string line)
    {
        // Blank lines and lines whose first word starts with '#' return the empty string instead
        // of a "> " line.
        var words = Split(line);
        if (words.Count == 0 || words[0].StartsWith("#"))
        {
            return "";
        }
        try
        {
            switch (words[0])
            {
                case "call":
                    // A missing word makes words[n] throw ArgumentOutOfRangeException. The catch
                    // reports that as "missing arguments" when the line has fewer than 3 words,
                    // e.g. "call /A".
                    return Call(words[1], words[2], words.Skip(3).ToList());
                case "set":
                    // The value is the rest of the line rejoined with single spaces, so unquoted
                    // multi-word text works but runs of spaces collapse to one.
                    return Set(words[1], words[2], string.Join(" ", words.Skip(3)));
                case "key":
                    // No mode gives "", which Key treats as press then release.
                    return Key(words[1], words.Count > 2 ? words[2] : "");
                case "wait":
                    Run(double.Parse(words[1], CultureInfo.InvariantCulture));
                    return "> ok";
                case "show":
                    var sb = new StringBuilder();
                    // Without a depth the whole subtree is printed (int.MaxValue); "show /A 0"
                    // prints only /A.
                    Show(Find(words[1]), 0, words.Count > 2 ? int.Parse(words[2]) : int.MaxValue, sb);
                    // Each object line ends in '\n', so "> ok" lands on its own last line.
                    return sb + "> ok";
                case "quit":
                    Application.Quit();
                    return "> ok";
                default:
                    return "> error: unknown command " + words[0];
            }
        }
        catch (Exception e)
        {
            // MethodInfo.Invoke and PropertyInfo.SetValue wrap exceptions thrown inside the member
            // in TargetInvocationException. Unwrapping reports the member's own error.
            if (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            Console.Error.WriteLine(e);
            return "> error: " + (e is ArgumentOutOfRangeException && words.Count < 3 ? "missing arguments" : e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Quotes toggle quoting and are dropped, so spaces inside quotes stay in the word: `"a b"`
    /// gives one word, a b. `any` records that a quote was seen, so `""` still yields an empty
    /// word. There is no escape for a literal quote.
    /// </summary>
    static List<string> Split(string line)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in line.Trim())
        {
            if (ch == '"')
            {
                quoted = !quoted;
                any = true;
            }
            else if (ch == ' ' && !quoted)
            {
                if (any || cur.Length > 0)
                {
                    words.Add(cur.ToString());
                }
                cur.Clear();
                any = false;
            }
            else
            {
                cur.Append(ch);
            }
        }
        if (any || cur.Length > 0)
        {
            words.Add(cur.ToString());
        }
        return words;
    }

    // "Component.member" on the object at path: the component (or the GameObject itself) and the member name.
    static object Target(string path, string member, out string name)
    {
        var go = Find(path);
        // Splits at the last dot: "UILabel.text" gives type "UILabel" and member "text".
        var dot = member.LastIndexOf('.');
        var typeName = member.Substring(0, dot);
        name = member.Substring(dot + 1);
        if (typeName == "GameObject")
        {
            return go;
        }
        // The exact runtime class name is tried first. Scene.FindType plus GetComponent(Type) then
        // also finds a component whose class derives from the named type.
        var c = go.GetComponents<Component>().FirstOrDefault(x => x.GetType().Name == typeName);
        var t = Scene.FindType(typeName);
        if (c == null && t != null)
        {
            c = go.GetComponent(t);
        }
        if (c == null)
        {
            throw new ArgumentException("no " + typeName + " on " + path);
        }
        return c;
    }

    /// <summary>
    /// Collects every method with the name, from the runtime type up through its bases, derived
    /// classes first.
    /// </summary>
    string Call(string path, string member, List<string> args)
    {
        var target = Target(path, member, out var name);
        var methods = new List<MethodInfo>();
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            methods.AddRange(t.GetMethods(All | BindingFlags.DeclaredOnly).Where(m => m.Name == name));
        }
        // An exact parameter count wins; otherwise the first method whose extra parameters are all
        // optional is used. Example: Foo(int a, int b = 5) called with "3" gets values [3, 5].
        var method = methods.FirstOrDefault(m => m.GetParameters().Length == args.Count)
            ?? methods.FirstOrDefault(m => m.GetParameters().Length > args.Count
                && m.GetParameters().Skip(args.Count).All(p => p.IsOptional));
        if (method == null)
        {
            throw new ArgumentException("no method " + name + " taking " + args.Count + " arguments");
        }
        var ps = method.GetParameters();
        var values = ps.Select((p, i) => i < args.Count ? Parse(args[i], p.ParameterType) : p.DefaultValue).ToArray();
        // Static methods are invoked with a null target.
        var result = method.Invoke(method.IsStatic ? null : target, values);
        // An IEnumerator returned to a MonoBehaviour is started as a coroutine that runs over the
        // next frames, and only "> ok" is printed.
        if (result is IEnumerator routine && target is MonoBehaviour mb)
        {
            mb.StartCoroutine(routine);
            return "> ok";
        }
        return method.ReturnType == typeof(void) ? "> ok" : "> " + Format(result);
    }

    /// <summary>
    /// From the runtime type upward, each level tries a writable property before a field of that
    /// name, and the first hit wins. A read-only property falls through to a same-named field or
    /// base member.
    /// </summary>
    string Set(string path, string member, string text)
    {
        var target = Target(path, member, out var name);
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var p = t.GetProperty(name, All | BindingFlags.DeclaredOnly);
            if (p != null && p.CanWrite)
            {
                p.SetValue(target, Parse(text, p.PropertyType));
                return "> ok";
            }
            var f = t.GetField(name, All | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                f.SetValue(target, Parse(text, f.FieldType));
                return "> ok";
            }
        }
        throw new ArgumentException("no member " + name);
    }

    string Key(string keyName, string mode)
    {
        // Key names are case-insensitive: "space" parses as KeyCode.Space.
        var key = (KeyCode)Enum.Parse(typeof(KeyCode), keyName, true);
        // "hold" presses and ticks one frame, leaving the key down; "release" only releases. Any
        // other mode, "" included, presses and releases over two frames.
        if (mode != "release")
        {
            Player.SetKey(key, true);
            Tick();
        }
        if (mode != "hold")
        {
            Player.SetKey(key, false);
            Tick();
        }
        return "> ok";
    }

    /// <summary>
    /// The order of the tests matters. "null" only applies to reference types; string and object
    /// take the raw text; GameObjects and components are looked up by path; everything else goes
    /// through Convert with the invariant culture, e.g. "1.5" becomes 1.5f.
    /// </summary>
    static object Parse(string s, Type t)
    {
        if (s == "null" && !t.IsValueType)
        {
            return null;
        }
        if (t == typeof(string) || t == typeof(object))
        {
            return s;
        }
        if (t.IsEnum)
        {
            return Enum.Parse(t, s, true);
        }
        if (t == typeof(GameObject))
        {
            return Find(s);
        }
        // Interface-typed parameters get the first component on the object that implements them.
        if (typeof(Component).IsAssignableFrom(t) || t.IsInterface)
        {
            var go = Find(s);
            return go.GetComponents<Component>().FirstOrDefault(t.IsInstanceOfType)
                ?? throw new ArgumentException("no " + t.Name + " on " + s);
        }
        if (t == typeof(Vector3))
        {
            // "x,y,z": a position, as a drag leaves an object
            var v = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // Two numbers are accepted: "1.5,2" gives (1.5, 2, 0).
            return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
        // Nullable<T> is converted as T: "3" for an int? becomes a boxed 3.
        var u = Nullable.GetUnderlyingType(t) ?? t;
        return Convert.ChangeType(s, u, CultureInfo.InvariantCulture);
    }

    static string Format(object v)
    {
        // The order is fixed: a string must match before IEnumerable, or it would print as a list
        // of chars. IFormattable values print with invariant digits (1.5, not 1,5). Collections
        // recurse, e.g. "[1, 2, [3]]".
        switch (v)
        {
            case null:
                return "null";
            case string s:
                return s;
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            case IEnumerable e:
                return "[" + string.Join(", ", e.Cast<object>().Select(Format)) + "]";
            default:
                return v.ToString();
        }
    }

    // One line an object: indentation, name, [off] when inactive, the components and what they show.
    static void Show(GameObject go, int depth, int maxDepth, StringBuilder sb)
    {
        // Two spaces of indent per level below the object that show started from.
        sb.Append(' ', depth * 2).Append(go.name);
        if (!go.activeSelf)
        {
            sb.Append(" [off]");
        }
        // Transform is left out because every GameObject has one.
        var comps = go.GetComponents<Component>().Where(c => !(c is Transform)).ToList();
        if (comps.Count > 0)
        {
            sb.Append(" {").Append(string.Join(",", comps.Select(c => c.GetType().Name))).Append('}');
        }
        foreach (var c in comps)
        {
            switch (c)
            {
                case UILabel l:
                    // Newlines in label text become \n, so each object stays on one output line.
                    sb.Append(" text=\"").Append((l.text ?? "").Replace("\n", "\\n")).Append('"');
                    break;
                case UIInput i:
                    sb.Append(" value=\"").Append(i.value).Append('"');
                    break;
                case UIToggle t:
                    sb.Append(" value=").Append(t.value ? "true" : "false");
                    break;
                case UISprite s:
                    // Sprite color is printed only when it is not white.
                    if (s.color != Color.white)
                    {
                        sb.Append(" color=").Append(Format(s.color));
                    }
                    break;
            }
        }
        sb.Append('\n');
        // maxDepth counts levels below the start: 0 prints the object only, 1 adds its children.
        if (depth < maxDepth)
        {
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Show(go.transform.GetChild(i).gameObject, depth + 1, maxDepth, sb);
            }
        }
    }
}
