// Stand-in for the Unity player: boots the game ([RuntimeInitializeOnLoadMethod] in Unity's order),
// runs its frames, and is its screen and input. Commands come as lines on standard input; each reply
// ends with a line "#end", and failures start with "! ".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityPlayer
{
    /// <summary>Thrown out of a frame when the game has called Application.Quit.</summary>
    public sealed class PlayerQuitException : Exception
    {
        public int Code { get; }
        public PlayerQuitException(int code) : base("Application.Quit(" + code + ")") { Code = code; }
    }

    public sealed class Player
    {
        /// <summary>One visible thing on the screen.</summary>
        public sealed class Item
        {
            public string Kind;          // text, button, tap, input
            public string Label;         // what the screen shows
            public List<string> Texts = new List<string>();
            public GameObject Target;
            public bool Disabled;
            public string Extra = "";

            public override string ToString() => Kind + ": " + Label + Extra;
        }

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double nextFrameAt;
        private bool booted;

        public bool HasQuit { get; private set; }
        public int ExitCode { get; private set; }

        /// <summary>
        /// Unity also has AfterAssembliesLoaded and BeforeSplashScreen, which run between
        /// SubsystemRegistration and BeforeSceneLoad. This table has no entry for them, so First
        /// would throw for a method marked with either.
        /// </summary>
        private static readonly (RuntimeInitializeLoadType type, int order)[] LoadOrder =
        {
            (RuntimeInitializeLoadType.SubsystemRegistration, 0),
            (RuntimeInitializeLoadType.BeforeSceneLoad, 1),
            (RuntimeInitializeLoadType.AfterSceneLoad, 2),
        };

        /// <summary>Runs the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order, then one frame.</summary>
        public void Boot(params Assembly[] gameAssemblies)
        {
            if (booted) return;
            booted = true;
            Engine.Init();
            var methods = new List<(int order, MethodInfo m)>();
            foreach (var asm in gameAssemblies)
            {
                foreach (var type in SafeTypes(asm))
                {
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || m.GetParameters().Length != 0) continue;
                        int order = LoadOrder.First(o => o.type == a.loadType).order;
                        methods.Add((order, m));
                    }
                }
            }
            // OrderBy is stable, so methods of one load type run in the order reflection found
            // them, assembly by assembly and type by type. Unity promises no order among methods
            // of the same load type.
            foreach (var (_, m) in methods.OrderBy(x => x.order))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
                CheckQuit();
            }
            Engine.Settle();
            CheckQuit();
            Frame();
        }

        private static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>
        /// In Unity, Application.Quit ends the player. Here a requested quit is noticed only when
        /// this runs: after each init method, after Boot settles and after each frame. It shuts the
        /// engine down once and throws PlayerQuitException, which Main turns into the process exit
        /// code.
        /// </summary>
        private void CheckQuit()
        {
            if (!Engine.QuitRequested || HasQuit) return;
            HasQuit = true;
            ExitCode = Engine.QuitCode;
            Engine.Shutdown();
            throw new PlayerQuitException(ExitCode);
        }

        // ---------------- frames ----------------

        private static int FrameRate => Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;

        /// <summary>One frame: back to back at UNITY_FIXED_DT, else at the target frame rate in real time.</summary>
        public void Frame()
        {
            if (HasQuit) throw new PlayerQuitException(ExitCode);
            if (UnityEngine.Time.FixedStep.HasValue)
            {
                Engine.RunFrame();
                Thread.Sleep(1);
            }
            else
            {
                double now = clock.Elapsed.TotalSeconds;
                if (nextFrameAt > now) Thread.Sleep(TimeSpan.FromSeconds(nextFrameAt - now));
                // When targetFrameRate is 0 or below, frames are paced at 60 per second here.
                // Unity's desktop player at its default of -1 runs as fast as it can unless vSync
                // caps it.
                nextFrameAt = Math.Max(clock.Elapsed.TotalSeconds, nextFrameAt) + 1.0 / FrameRate;
                Engine.RunFrame();
            }
            CheckQuit();
        }

        /// <summary>Runs frames for that many seconds of unscaled game time.</summary>
        public void Wait(float seconds)
        {
            float end = UnityEngine.Time.unscaledTime + seconds;
            do Frame(); while (UnityEngine.Time.unscaledTime < end - 1e-4f);
        }

        // ---------------- the screen ----------------

        private static string Clean(string s)
        {
            s = TextMetrics.StripRich(s ?? "").Replace("\r", "");
            return s.Trim();
        }

        private static string Show(string s) => s.Replace("\n", "\\n");

        private static bool IsClickable(GameObject go)
        {
            foreach (var c in go.m_Components)
                if ((c is IPointerClickHandler || c is IPointerDownHandler) && c is Behaviour b && b.isActiveAndEnabled && !(c is InputField))
                    return true;
            return false;
        }

        /// <summary>The visible UI in draw order (back to front).</summary>
        public List<Item> Collect()
        {
            var items = new List<Item>();
            var screen = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
            foreach (var t in Engine.RootTransforms.ToArray()) Walk(t, 1f, screen, null, items, new HashSet<GameObject>());
            return items;
        }

        private static bool Visible(Transform t, Rect clip)
        {
            if (!(t is RectTransform rt)) return true;
            var r = rt.ScreenRect();
            if (r.width <= 0f && r.height <= 0f) return clip.Contains(r.center);
            return r.xMax >= clip.xMin && r.xMin <= clip.xMax && r.yMax >= clip.yMin && r.yMin <= clip.yMax;
        }

        private static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));

        private void Walk(Transform t, float alpha, Rect clip, Item owner, List<Item> items, HashSet<GameObject> skip)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            foreach (var c in go.m_Components)
                if (c is CanvasGroup g && g.enabled) alpha *= g.alpha;
            if (alpha <= 0.01f) return;

            var field = go.GetComponent<InputField>();
            if (field != null && field.isActiveAndEnabled && Visible(t, clip))
            {
                var item = new Item { Kind = "input", Label = go.name + " = " + Show(field.DisplayText), Target = go, Disabled = !field.IsInteractable() };
                if (field.textComponent != null) skip.Add(field.textComponent.gameObject);
                if (field.placeholder != null)
                {
                    skip.Add(field.placeholder.gameObject);
                    if (field.text.Length == 0 && field.placeholder is Text ph && Clean(ph.text).Length > 0)
                    {
                        item.Texts.Add(Clean(ph.text));
                        item.Extra = " [placeholder: " + Show(Clean(ph.text)) + "]";
                    }
                }
                if (item.Disabled) item.Extra += " [disabled]";
                items.Add(item);
                owner = item;
            }
            else if (IsClickable(go) && Visible(t, clip))
            {
                var sel = go.GetComponent<Selectable>();
                var item = new Item
                {
                    Kind = go.GetComponent<Button>() != null ? "button" : "tap", Target = go,
                    Disabled = sel != null && !sel.IsInteractable(),
                };
                items.Add(item);
                owner = item;
            }

            foreach (var c in go.m_Components)
            {
                if (!(c is Text text) || !text.isActiveAndEnabled || skip.Contains(go)) continue;
                string s = Clean(text.text);
                if (s.Length == 0 || text.color.a * alpha <= 0.01f || !Visible(t, clip)) continue;
                if (owner != null && owner.Kind != "input") owner.Texts.Add(s);
                else if (owner == null) items.Add(new Item { Kind = "text", Label = Show(s), Texts = { s }, Target = go });
            }

            if (t is RectTransform rt)
                foreach (var c in go.m_Components)
                    if ((c is Mask || c is RectMask2D) && ((Behaviour)c).isActiveAndEnabled) clip = Intersect(clip, rt.ScreenRect());

            foreach (var child in t.m_Children.ToArray()) Walk(child, alpha, clip, owner, items, skip);

            if (owner != null && owner.Target == go && owner.Kind != "input")
            {
                owner.Label = owner.Texts.Count > 0 ? Show(string.Join(" / ", owner.Texts)) : "[" + go.name + "]";
                if (owner.Disabled) owner.Extra = " [disabled]";
            }
        }

        public string ScreenText() => string.Join("\n", Collect().Select(i => i.ToString()));

        private static bool Matches(string text, string query) =>
            text == query || text.Replace("\n", "") == query || text.Replace("\n", " ") == query || Show(text) == query;

        private static bool Contains(string text, string query) =>
            text.Contains(query) || text.Replace("\n", "").Contains(query) || text.Replace("\n", " ").Contains(query) || Show(text).Contains(query);

        /// <summary>By visible label (a clickable's text, then any text), else by GameObject name; the topmost wins.</summary>
        private Item Find(string query, bool fieldsOnly = false)
        {
            var items = Collect();
            Item pick = null;
            if (fieldsOnly)
            {
                foreach (var i in items)
                    if (i.Kind == "input" && (i.Target.name == query || i.Texts.Any(x => Matches(x, query)))) pick = i;
                return pick;
            }
            foreach (var i in items)
                if ((i.Kind == "button" || i.Kind == "tap") && (i.Texts.Any(x => Matches(x, query)) || Matches(string.Join(" / ", i.Texts), query))) pick = i;
            if (pick != null) return pick;
            foreach (var i in items)
                if (i.Kind == "text" && i.Texts.Any(x => Matches(x, query))) pick = i;
            if (pick != null) return pick;
            foreach (var i in items)
                if (NameMatches(i.Target, query)) pick = i;
            if (pick != null) return pick;
            foreach (var go in Engine.AllGameObjects(false))
                if (NameMatches(go, query) && go.transform is RectTransform) pick = new Item { Kind = "object", Label = go.name, Target = go };
            return pick;
        }

        /// <summary>A GameObject name, or the end of its hierarchy path as Transform.Find takes it ("BGMRow/Down").</summary>
        private static bool NameMatches(GameObject go, string query)
        {
            var t = go.transform;
            string[] names = query.Split('/');
            for (int n = names.Length - 1; n >= 0; n--, t = t.parent)
                if (t == null || t.gameObject.name != names[n]) return false;
            return true;
        }

        // ---------------- input ----------------

        /// <summary>Points at the centre of the target as a pointer would: down, held, up (and click).</summary>
        public string Click(string query, int button = 0, float hold = 0f)
        {
            var item = Find(query);
            if (item == null) return "! not found: " + query;
            var target = item.Target;
            if (!(target.transform is RectTransform rt)) return "! not on the screen: " + query;
            Vector2 center = rt.ScreenRect().center;
            if (center.x < 0 || center.y < 0 || center.x > UnityEngine.Screen.width || center.y > UnityEngine.Screen.height)
                return "! off the screen: " + query;
            var hits = PointerInput.Raycast(center);
            var hit = hits.Count > 0 ? hits[0].gameObject : null;
            if (hit == null) return "! nothing to click at " + query;
            var own = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) ?? ExecuteEvents.GetEventHandler<IPointerDownHandler>(target);
            bool inside = hit.transform.IsChildOf(target.transform);
            if (!inside && own != null)
            {
                var hitHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit) ?? ExecuteEvents.GetEventHandler<IPointerDownHandler>(hit);
                if (hitHandler != own) return "! blocked by " + hit.name;
            }
            var sel = target.GetComponent<Selectable>();
            if (sel != null && !sel.IsInteractable()) return "! disabled: " + query;

            Input.QueueMove(center);
            Input.QueueButton(button, true);
            Frame();
            if (hold > 0f) Wait(hold);
            Input.QueueButton(button, false);
            Frame();
            Frame();
            return "ok";
        }

        /// <summary>Moves the pointer onto the centre of the target (hover), without pressing.</summary>
        public string Hover(string query)
        {
            var item = Find(query);
            if (item == null) return "! not found: " + query;
            if (!(item.Target.transform is RectTransform rt)) return "! not on the screen: " + query;
            Input.QueueMove(rt.ScreenRect().center);
            Frame();
            return "ok";
        }

        public string Type(string field, string text)
        {
            var item = Find(field, true);
            if (item == null) return "! not found: " + field;
            var f = item.Target.GetComponent<InputField>();
            if (!f.IsInteractable()) return "! disabled: " + field;
            f.ActivateInputField();
            f.text = text;
            f.DeactivateInputField();
            Frame();
            return "ok";
        }

        public string Key(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return "! unknown key: " + name;
            Input.QueueKey(key);
            Frame();
            Frame();
            return "ok";
        }

        public string WaitFor(string text, float timeout)
        {
            float end = UnityEngine.Time.unscaledTime + timeout;
            while (true)
            {
                if (Collect().Any(i => i.Texts.Any(x => Contains(x, text)) || Contains(i.ToString(), text))) return "ok";
                if (UnityEngine.Time.unscaledTime >= end) return "! timeout";
                Frame();
            }
        }

        public string Scroll(string name, float position)
        {
            ScrollRect pick = null;
            foreach (var go in Engine.AllGameObjects(false))
            {
                var s = go.GetComponent<ScrollRect>();
                if (s != null && s.isActiveAndEnabled && (go.name == name || (s.content != null && s.content.name == name))) pick = s;
            }
            if (pick == null) return "! not found: " + name;
            pick.verticalNormalizedPosition = position;
            Frame();
            return "ok";
        }

        public string Focus(bool focus)
        {
            // Application.isFocused is read-only in Unity. This player sets it directly before
            // sending the focus messages.
            Application.isFocused = focus;
            Engine.SendToAll(m => m.OnApplicationFocus, focus);
            if (!Application.runInBackground) Engine.SendToAll(m => m.OnApplicationPause, !focus);
            Frame();
            return "ok";
        }

        /// <summary>There is no sound device: lists the playing AudioSources with their clip's peak sample.</summary>
        public string Audio()
        {
            var lines = new List<string>();
            foreach (var go in Engine.AllGameObjects(false))
                foreach (var c in go.m_Components)
                {
                    if (!(c is AudioSource src) || !src.isPlaying) continue;
                    var data = new float[src.clip.samples * src.clip.channels];
                    src.clip.GetData(data, 0);
                    float peak = data.Length == 0 ? 0f : data.Max(Math.Abs);
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0}: clip={1} volume={2:0.###} loop={3} peak={4:0.###}",
                        go.name, src.clip.name, src.volume, src.loop ? "true" : "false", peak));
                }
            return string.Join("\n", lines);
        }

        // ---------------- commands ----------------

        private static string Unquote(string s)
        {
            s = s.Trim();
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
        }

        private static bool TryFloat(string s, out float f) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        /// <summary>Splits "label [number]": a trailing number counts only when the whole text is not itself a target.</summary>
        private (string text, float? number) SplitTrailingNumber(string rest, bool preferWhole)
        {
            rest = rest.Trim();
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close > 0)
                {
                    string label = rest.Substring(1, close - 1);
                    string tail = rest.Substring(close + 1).Trim();
                    return (label, TryFloat(tail, out float n) ? n : (float?)null);
                }
            }
            int sp = rest.LastIndexOf(' ');
            if (sp > 0 && TryFloat(rest.Substring(sp + 1), out float num) && !(preferWhole && Find(rest) != null))
                return (rest.Substring(0, sp).Trim(), num);
            return (rest, null);
        }

        /// <summary>Runs one command line and returns its reply (without the "#end" line).</summary>
        public string Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return "";
            int space = line.IndexOf(' ');
            string cmd = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (cmd)
            {
                case "screen":
                    return ScreenText();
                case "click":
                case "rclick":
                    if (rest.Length == 0) return "! usage: " + cmd + " <label or name>";
                    return Click(Unquote(rest), cmd == "rclick" ? 1 : 0);
                case "hover":
                    if (rest.Length == 0) return "! usage: hover <label or name>";
                    return Hover(Unquote(rest));
                case "hold":
                {
                    if (rest.Length == 0) return "! usage: hold <label> [seconds]";
                    var (label, secs) = SplitTrailingNumber(rest, true);
                    return Click(label, 0, secs ?? 1f);
                }
                case "type":
                {
                    string field, text;
                    if (rest.StartsWith("\""))
                    {
                        int close = rest.IndexOf('"', 1);
                        if (close < 0) return "! usage: type <field> <text>";
                        field = rest.Substring(1, close - 1);
                        text = rest.Substring(close + 1);
                    }
                    else
                    {
                        int sp = rest.IndexOf(' ');
                        field = sp < 0 ? rest : rest.Substring(0, sp);
                        text = sp < 0 ? "" : rest.Substring(sp + 1);
                    }
                    if (field.Length == 0) return "! usage: type <field> <text>";
                    return Type(field, Unquote(text));
                }
                case "key":
                    return Key(rest);
                case "wait":
                    if (!TryFloat(rest, out float w) || w < 0) return "! usage: wait <seconds>";
                    Wait(w);
                    return "ok";
                case "waitfor":
                {
                    if (rest.Length == 0) return "! usage: waitfor <text> [seconds]";
                    var (text, secs) = SplitTrailingNumber(rest, false);
                    return WaitFor(text, secs ?? 30f);
                }
                case "scroll":
                {
                    var (name, pos) = SplitTrailingNumber(rest, false);
                    if (pos == null) return "! usage: scroll <name> <0..1>";
                    return Scroll(name, pos.Value);
                }
                case "focus":
                    if (rest != "true" && rest != "false" && rest != "1" && rest != "0") return "! usage: focus true|false";
                    return Focus(rest == "true" || rest == "1");
                case "audio":
                    return Audio();
                case "color":
                {
                    // What the eye tells apart where no text changes (a selected 入/切): the target's own Graphic colour.
                    var item = rest.Length == 0 ? null : Find(Unquote(rest));
                    var g = item?.Target.GetComponent<Graphic>();
                    return g == null ? "! not found: " + rest : g.color.ToString();
                }
                case "sprite":
                {
                    // Which picture an Image shows (a portrait instead of an initial): its sprite's name, or "none".
                    var item = rest.Length == 0 ? null : Find(Unquote(rest));
                    var img = item?.Target.GetComponent<Image>();
                    return img == null ? "! not found: " + rest : img.sprite != null ? img.sprite.name : "none";
                }
                case "quit":
                    Application.Quit(0);
                    CheckQuit();
                    return "";
                default:
                    return "! unknown command: " + cmd;
            }
        }

        public static int Main(string[] args)
        {
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Console.SetOut(stdout);
            var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Console.SetError(stderr);
            var player = new Player();
            bool inCommand = false;
            try
            {
                // Lines are read on their own thread. Until the first command, frames run while none is waiting (a game that
                // drives itself, e.g. -fc-capture, runs the same with stdin open but idle); after it, time moves only inside
                // commands. At the end of the input, frames run until the game quits.
                var lines = new System.Collections.Concurrent.BlockingCollection<string>();
                new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
                player.Boot(typeof(DalneLio.Game.GameRoot).Assembly);
                bool driven = false;
                while (true)
                {
                    if (!lines.TryTake(out string line, driven && !lines.IsCompleted ? Timeout.Infinite : 0)) { player.Frame(); continue; }
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    driven = true;
                    inCommand = true;
                    string reply;
                    try { reply = player.Execute(line); }
                    catch (PlayerQuitException) { throw; }
                    catch (Exception e) { reply = "! error: " + e.Message; UnityEngine.Debug.LogException(e); }
                    if (!string.IsNullOrEmpty(reply)) stdout.WriteLine(reply);
                    stdout.WriteLine("#end");
                    inCommand = false;
                }
            }
            catch (PlayerQuitException q)
            {
                if (inCommand) stdout.WriteLine("#end");
                stdout.Flush();
                stderr.Flush();
                Environment.Exit(q.Code);
                return q.Code;
            }
        }
    }
}
