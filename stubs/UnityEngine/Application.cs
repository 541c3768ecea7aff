// Stand-in for UnityEngine: Application, Screen, Display, QualitySettings, Debug, Resources, TextAsset and the attributes.
using System;
using System.IO;

namespace UnityEngine
{
    public enum UserAuthorization { WebCam = 1, Microphone = 2 }

    public static class Application
    {
        /// <summary>
        /// Always true here, whereas Unity gives false outside play mode in the editor.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// A fixed string here, whereas Unity returns the version set in the player settings.
        /// </summary>
        public static string version { get { return "1.0"; } }

        // TELVOMEX_DATA, default $HOME/.telvomex; created if missing.
        public static string persistentDataPath
        {
            get { return Folder("TELVOMEX_DATA", Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath(), ".telvomex")); }
        }

        // TELVOMEX_TEMP, default /tmp/telvomex; created if missing.
        public static string temporaryCachePath { get { return Folder("TELVOMEX_TEMP", "/tmp/telvomex"); } }

        static string Folder(string setting, string fallback)
        {
            var path = Environment.GetEnvironmentVariable(setting);
            if (string.IsNullOrEmpty(path)) path = fallback;
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Always true here, with none of the permission checks Unity makes on platforms that need
        /// them.
        /// </summary>
        public static bool HasUserAuthorization(UserAuthorization mode) { return true; }

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { return new AsyncOperation { isDone = true }; }

        /// <summary>
        /// Only logs the address here, whereas Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

        // Sends OnApplicationQuit to the behaviours, then Player.Quitting is true; the host stops its loop.
        public static void Quit() { Player.Quit(); }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the display's native resolution.
        /// </summary>
        public int systemWidth { get { return 1920; } }
        public int systemHeight { get { return 1080; } }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }
    }

    // One line on standard output per call, from any thread.
    public static class Debug
    {
        static readonly object gate = new object();

        static void Write(string prefix, object message)
        {
            lock (gate) Console.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
        }

        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public override string ToString() { return text; }
    }

    // Text assets from <program folder>/Resources/<path>.csv|.txt|.json|.bytes.
    public static class Resources
    {
        public static Object Load(string path)
        {
            foreach (var ext in new[] { ".csv", ".txt", ".json", ".bytes" })
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", path + ext);
                // Only text files read from disk become assets here, whereas Unity loads any asset
                // type built into the player.
                if (File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}
