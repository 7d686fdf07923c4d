// Stand-in for the Unity engine: time, application, screen, logging, preferences, input and resources.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_Time, s_Unscaled, s_Real, lastReal;
        private static float s_Delta, s_UnscaledDelta, s_Scale = 1f;
        private static int s_Frame;
        private static Stopwatch clock;

        /// <summary>Seconds per frame when frames run back to back (UNITY_FIXED_DT), else null.</summary>
        internal static float? FixedStep;

        internal static void Init()
        {
            if (clock != null) return;
            clock = Stopwatch.StartNew();
            var env = Environment.GetEnvironmentVariable("UNITY_FIXED_DT");
            if (!string.IsNullOrEmpty(env) && float.TryParse(env, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && f > 0f)
                FixedStep = f;
        }

        internal static void BeginFrame()
        {
            Init();
            double udt;
            if (FixedStep.HasValue)
            {
                udt = FixedStep.Value;
                s_Real += udt;
            }
            else
            {
                double now = clock.Elapsed.TotalSeconds;
                udt = s_Frame == 0 ? 1.0 / 60.0 : now - lastReal;
                lastReal = now;
            }
            s_Frame++;
            s_UnscaledDelta = (float)udt;
            s_Unscaled += udt;
            // The cap is a fixed constant in this stub; Unity exposes Time.maximumDeltaTime as a
            // settable property.
            s_Delta = (float)Math.Min(udt, maximumDeltaTime) * s_Scale;
            s_Time += s_Delta;
        }

        public static float time => (float)s_Time;
        public static float deltaTime => s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;

        public static float realtimeSinceStartup
        {
            get
            {
                Init();
                return (float)(FixedStep.HasValue ? s_Real : clock.Elapsed.TotalSeconds);
            }
        }

        public static int frameCount => s_Frame;
        public static int renderedFrameCount => s_Frame;
        /// <summary>Unity's default cap on one frame's scaled delta.</summary>
        private const double maximumDeltaTime = 1.0 / 3.0;

        public static float timeScale
        {
            get => s_Scale;
            set
            {
                if (value < 0f) { Debug.LogError("Time.timeScale can't be negative"); return; }
                s_Scale = value;
            }
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public enum FullScreenMode { Windowed = 3 }

    public static class Application
    {
        /// <summary>
        /// Company, product, version and platform are fixed values in this stub, whereas Unity
        /// reads them from the project's player settings and the running platform.
        /// </summary>
        public static string companyName => "DalneLio";
        public static string productName => "DalneLio";
        public static string version => "1.0.0";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        private static string persistent;

        /// <summary>UNITY_PERSISTENT_DATA_PATH when set, else Unity's Linux place
        /// (~/.config/unity3d/&lt;company&gt;/&lt;product&gt;).</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistent != null) return persistent;
                string p = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config))
                        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    p = Path.Combine(config, "unity3d", companyName, productName);
                }
                p = Path.GetFullPath(p);
                try { Directory.CreateDirectory(p); } catch (Exception) { }
                persistent = p;
                return p;
            }
        }

        /// <summary>&lt;player folder&gt;/&lt;product&gt;_Data, as a Linux player lays it out.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");


        /// <summary>Ends the player after the current frame: OnApplicationQuit, PlayerPrefs, exit code.</summary>
        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);
        public static void Quit() => Engine.RequestQuit(0);

        /// <summary>There is no browser: the URL is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);
    }

    /// <summary>A 1280x720 window.</summary>
    public static class Screen
    {
        public static int width => 1280;
        public static int height => 720;
        public static FullScreenMode fullScreenMode => FullScreenMode.Windowed;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Everything goes to standard error with its level; standard output belongs to the player.</summary>
    public static class Debug
    {
        /// <summary>
        /// This is always false in this stub; in Unity it is true in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => false;

        private static void Write(string level, object message) =>
            Console.Error.WriteLine("[" + level + "] " + (message == null ? "Null"
                : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString()));

        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    /// <summary>Saved as key/value lines in &lt;persistentDataPath&gt;/prefs (Unity's Linux place).</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static readonly object gate = new object();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                        {
                            // type \t key \t value (the key is escaped)
                            var parts = line.Split('\t');
                            if (parts.Length != 3) continue;
                            string key = Unescape(parts[1]);
                            switch (parts[0])
                            {
                                case "i": if (int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i; break;
                                case "f": if (float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[key] = f; break;
                            }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be read: " + e.Message); }
                return values;
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only int and float values exist in this stub; Unity's PlayerPrefs also stores strings
        /// and offers HasKey, DeleteKey and DeleteAll.
        /// </summary>
        public static int GetInt(string key, int defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                var sb = new StringBuilder();
                foreach (var kv in values)
                {
                    string t = kv.Value is int ? "i" : "f";
                    string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : ((int)kv.Value).ToString(CultureInfo.InvariantCulture);
                    // Each entry is one tab-separated text line, so the file is not in the XML
                    // layout that Unity's Linux player writes at this path.
                    sb.Append(t).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(v).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
        /// <summary>
        /// This is always Null in this stub; Unity reports the graphics API actually in use and
        /// gives Null only when it runs without graphics.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class GUIUtility
    {
        /// <summary>Kept in memory; there is no system clipboard here.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
    }

    /// <summary>Reads &lt;player folder&gt;/Resources/&lt;path&gt;.&lt;ext&gt;.</summary>
    public static class Resources
    {
        private static readonly string[] TextExts = { ".json", ".txt", ".bytes" };
        private static readonly string[] FontExts = { ".ttf", ".otf" };

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        private static string FindFile(string path, string[] exts)
        {
            foreach (var e in exts)
            {
                string f = Path.Combine(Root, path + e);
                if (File.Exists(f)) return f;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        private static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string f;
            if (type == typeof(TextAsset))
            {
                f = FindFile(path, TextExts);
                if (f != null) return new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileNameWithoutExtension(f) };
            }
            if (type == typeof(Font))
            {
                f = FindFile(path, FontExts);
                if (f != null) return new Font(Path.GetFileNameWithoutExtension(f));
            }
            // Any type other than TextAsset or Font gives null in this stub, whereas Unity loads
            // every asset type from its packed Resources.
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return (T)(Object)new Font(Path.GetFileNameWithoutExtension(path));
            return null;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer: writes a blank PNG of the screen size at the end of the frame.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            string path = Path.GetFullPath(filename);
            void Write()
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, BigGustave.PngBuilder.Create(w, h, false).Save());
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (Engine.InFrame) Engine.endOfFrameActions.Add(Write); else Write();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
