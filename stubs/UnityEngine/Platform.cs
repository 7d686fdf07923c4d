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
            s_Delta = (float)Math.Min(udt, maximumDeltaTime) * s_Scale;
            s_Time += s_Delta;
        }

        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float deltaTime => s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float smoothDeltaTime => s_Delta;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;

        public static double realtimeSinceStartupAsDouble
        {
            get
            {
                Init();
                return FixedStep.HasValue ? s_Real : clock.Elapsed.TotalSeconds;
            }
        }

        public static int frameCount => s_Frame;
        public static int renderedFrameCount => s_Frame;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float fixedDeltaTime { get; set; } = 0.02f;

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

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8,
        Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Application
    {
        public static string companyName => "DalneLio";
        public static string productName => "DalneLio";
        public static string version => "1.0.0";
        public static string unityVersion => "6000.0.0f1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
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

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);

        /// <summary>Ends the player after the current frame: OnApplicationQuit, PlayerPrefs, exit code.</summary>
        public static void Quit(int exitCode) => Engine.RequestQuit(exitCode);
        public static void Quit() => Engine.RequestQuit(0);

        /// <summary>There is no browser: the URL is logged.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application] OpenURL " + url);
            OpenedUrls.Add(url);
        }

        internal static readonly List<string> OpenedUrls = new List<string>();
    }

    public static class Screen
    {
        private static int w = 1280, h = 720;
        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { w = width; h = height; fullScreenMode = mode; }
        public static void SetResolution(int width, int height, bool fullscreen) { w = width; h = height; fullScreen = fullscreen; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Everything goes to standard error with its level; standard output belongs to the player.</summary>
    public static class Debug
    {
        public static bool isDebugBuild => false;

        private static void Write(LogType type, string text)
        {
            string level = type == LogType.Log ? "Log" : type == LogType.Warning ? "Warning" : type == LogType.Exception ? "Exception" : "Error";
            Console.Error.WriteLine("[" + level + "] " + text);
        }

        private static string S(object o) => o == null ? "Null" : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();

        public static void Log(object message) => Write(LogType.Log, S(message));
        public static void Log(object message, Object context) => Write(LogType.Log, S(message));
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(CultureInfo.InvariantCulture, format, args));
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
                            // type \t key \t value (key and string value are escaped)
                            var parts = line.Split('\t');
                            if (parts.Length != 3) continue;
                            string key = Unescape(parts[1]);
                            switch (parts[0])
                            {
                                case "i": if (int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i; break;
                                case "f": if (float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[key] = f; break;
                                case "s": values[key] = Unescape(parts[2]); break;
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

        public static int GetInt(string key, int defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static string GetString(string key, string defaultValue) { lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (gate) Values[key] = value ?? ""; }
        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }

        public static void Save()
        {
            lock (gate)
            {
                if (values == null) return;
                var sb = new StringBuilder();
                foreach (var kv in values)
                {
                    string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                    string v = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                        : kv.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : Escape((string)kv.Value);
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
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string deviceModel => "PC";
        public static string deviceName => Environment.MachineName;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class GUIUtility
    {
        /// <summary>Kept in memory; there is no system clipboard here.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class TextAsset : Object
    {
        private readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    /// <summary>Reads &lt;player folder&gt;/Resources/&lt;path&gt;.&lt;ext&gt;.</summary>
    public static class Resources
    {
        private static readonly string[] TextExts = { ".json", ".txt", ".bytes", ".csv", ".xml", ".md" };
        private static readonly string[] FontExts = { ".ttf", ".otf" };
        private static readonly string[] ImageExts = { ".png" };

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

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string f;
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                f = FindFile(path, TextExts);
                if (f != null) return new TextAsset(File.ReadAllBytes(f)) { name = Path.GetFileNameWithoutExtension(f) };
            }
            if (type == typeof(Font))
            {
                f = FindFile(path, FontExts);
                if (f != null) return new Font(Path.GetFileNameWithoutExtension(f));
            }
            if (type == typeof(Texture2D) || type == typeof(Sprite))
            {
                f = FindFile(path, ImageExts);
                if (f != null)
                {
                    var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(f) };
                    if (!tex.LoadImage(File.ReadAllBytes(f))) return null;
                    if (type == typeof(Texture2D)) return tex;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return (T)(Object)new Font(Path.GetFileNameWithoutExtension(path));
            return null;
        }

        public static void UnloadUnusedAssets() { }
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer: writes a blank PNG of the screen size at the end of the frame.</summary>
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            int w = Screen.width * s, h = Screen.height * s;
            string path = Path.GetFullPath(filename);
            void Write()
            {
                try
                {
                    var px = new Color32[w * h];
                    var bg = new Color32(0, 0, 0, 255);
                    for (int i = 0; i < px.Length; i++) px[i] = bg;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, Png.Encode(px, w, h, false));
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (Engine.InFrame) Engine.endOfFrameActions.Add(Write); else Write();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21,
    }
}
