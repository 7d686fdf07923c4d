using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>
    /// The game as a user starts it: the Unity stand-in player (stubs/UnityPlayer) as a child process, with its own
    /// data folder, driven line by line over standard input. Frames run back to back (UNITY_FIXED_DT).
    /// </summary>
    public sealed class GameProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();
        public string DataDir { get; }

        private GameProcess(string dataDir, string[] args, float frameSeconds = 0.02f)
        {
            DataDir = dataDir;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            foreach (string a in args) info.ArgumentList.Add(a);
            info.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataDir;
            info.Environment["UNITY_FIXED_DT"] = frameSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            process = Process.Start(info);
            process.StandardInput.AutoFlush = true;
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
        }

        /// <summary>Starts the game on a new data folder (or the given one, to restart on the same save).</summary>
        public static GameProcess Start(string dataDir = null, params string[] args)
        {
            dataDir ??= Path.Combine(Path.GetTempPath(), "dalnelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            return new GameProcess(dataDir, args);
        }

        /// <summary>
        /// Starts the game on a new data folder as on a slow device: each frame is that many seconds, so long
        /// animations (a whole battle) take fewer frames.
        /// </summary>
        public static GameProcess StartWithFrames(float frameSeconds)
        {
            string dataDir = Path.Combine(Path.GetTempPath(), "dalnelio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            return new GameProcess(dataDir, new string[0], frameSeconds);
        }

        /// <summary>Sends one command and returns its reply (the lines before "#end").</summary>
        public string Send(string command)
        {
            process.StandardInput.WriteLine(command);
            var reply = new List<string>();
            while (true)
            {
                string line = process.StandardOutput.ReadLine();
                if (line == null) throw new InvalidOperationException("the game ended during '" + command + "'\n" + Log);
                if (line == "#end") return string.Join("\n", reply);
                reply.Add(line);
            }
        }

        /// <summary>Sends a command that must succeed (no "! " reply).</summary>
        public string Do(string command)
        {
            string reply = Send(command);
            if (reply.StartsWith("! ") || reply.Contains("\n! ")) Assert.Fail(command + " → " + reply + "\n" + Screen());
            return reply;
        }

        public string Screen() => Send("screen");
        public void Click(string label) => Do("click " + label);
        public void WaitFor(string text, int seconds = 30) => Do("waitfor " + text + " " + seconds);

        /// <summary>
        /// A new save's way past the first-run tutorial, as a user takes it: スキップ → ガチャへ, the one 10-pull the
        /// skipped tutorial still points at, スキップ → 終わる, close the reveal (and the shard tip that follows when the
        /// pull gave shards), ← 戻る to the title.
        /// </summary>
        public void SkipTutorialToTitle()
        {
            WaitFor("フリップ・クレスト");
            foreach (string label in new[] { "スキップ", "ガチャへ", "10 回引く", "スキップ ▶▶", "スキップ", "終わる", "閉じる" }) Click(label);
            ReadTips();
            Click("← 戻る");
            WaitFor("デッキ編集");
        }

        public string ReadFile(string name) => File.ReadAllText(Path.Combine(DataDir, name));

        /// <summary>A JSON file of the data folder (save.json, online.json, account.json).</summary>
        public JsonElement ReadJson(string file) => JsonDocument.Parse(ReadFile(file)).RootElement;

        /// <summary>The coins in save.json.</summary>
        public int Coins => ReadJson("save.json").GetProperty("Coins").GetInt32();

        /// <summary>Reads Rin's tip, line by line, while one is up (a line types in under 2 s).</summary>
        public void ReadTips()
        {
            while (!Send("waitfor ▼ 2").StartsWith("! ")) Click("ReadCatcher");
        }

        /// <summary>
        /// One move as a user makes it on their turn: the rightmost hand card, then cells until the game takes one
        /// (no "そこには置けません"), empty cells next to a stone first. The stones (the four in the middle at the
        /// start) grow from the battle log and the move made; returns the cell taken.
        /// </summary>
        public string PlayMove(HashSet<string> stones)
        {
            foreach (Match m in Regex.Matches(Screen(), "を([a-h][1-8])に置いた")) stones.Add(m.Groups[1].Value);
            Click("Card");
            var cells = from y in "12345678" from x in "abcdefgh" let c = $"{x}{y}" where !stones.Contains(c)
                        orderby stones.Any(s => Math.Abs(s[0] - x) <= 1 && Math.Abs(s[1] - y) <= 1) descending select c;
            foreach (string cell in cells.ToList())
            {
                Click("Cell_" + cell);
                if (!Screen().Contains("そこには置けません")) { stones.Add(cell); return cell; }
            }
            throw new Xunit.Sdk.XunitException("no cell took the piece\n" + Screen());
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>Waits for the game to end by itself and returns its exit code.</summary>
        public int WaitForExit(int seconds)
        {
            Assert.True(process.WaitForExit(seconds * 1000), "the game did not exit\n" + Log);
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
                if (!process.WaitForExit(10000)) process.Kill(true);
            }
            process.Dispose();
        }
    }
}
