/*
 * Drives one unattended online match. Init starts the Run coroutine, which waits for the title
 * screen, opens the online screen and waits for the server connection. It then picks a deck preset
 * from a hash of the bot name, queues a random match, and waits for the battle screen and then for
 * game over. Each wait polls once per frame against its own real-time limit, and each failed step
 * logs an error and quits with exit code 1 through Fail. On a result it logs the winner, reason
 * and move count, optionally saves a screenshot, then quits with code 0 after disconnecting.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using DalneLio.Core.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DalneLio.Game.Online
{
    // 確認用ボット。
    // `-fc-online-bot` で起動したとき、タイトルからオンラインの対戦を組んで 1 試合して抜ける。
    public sealed class OnlineBotDirector : MonoBehaviour
    {
        /// <summary>
        /// Switch names looked up with OnlineConfig.GetArg, which takes the argument after the
        /// switch as its value.
        /// </summary>
        public const string ArgServer = "-fc-online-bot";
        public const string ArgName = "-fc-bot-name";
        public const string ArgOut = "-fc-bot-out";

        public const string LogPrefix = "[OnlineBot]";

        /// <summary>
        /// Seconds of real time: 30 for the title screen and again for the connection, 120 for
        /// matchmaking, 1200 for the match itself.
        /// </summary>
        private const float ConnectTimeout = 30f;
        private const float MatchTimeout = 120f;
        private const float GameTimeout = 1200f;

        private GameRoot root;
        private string botName;
        private string outDir;

        // ボットの名前。無ければ毎回ちがうものを作る（同じ名前が重ならないように）
        public static string NameFromArgs()
        {
            string n = NetText.SanitizeName(OnlineConfig.GetArg(ArgName), NetText.MaxNameLength);
            if (n.Length > 0) return n;
            // Seeding with the tick count XORed with the process ID makes two bots started
            // together on one machine unlikely to share a seed. Next(100, 1000) gives a suffix
            // from 100 to 999.
            System.Random r = new System.Random(Environment.TickCount ^ Process.GetCurrentProcess().Id);
            return "ボット" + r.Next(100, 1000);
        }

        public void Init(GameRoot root, string name, string outDir)
        {
            this.root = root;
            // Init must run once before anything else, because Run reads root from the first frame
            // on.
            botName = string.IsNullOrEmpty(name) ? NameFromArgs() : name;
            this.outDir = outDir;
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            Debug.Log(LogPrefix + " start name=" + botName + " server=" + root.Online.ServerUrl);

            // タイトルが出るまで待つ
            float t0 = Time.realtimeSinceStartup;
            // realtimeSinceStartup keeps these timeouts independent of Time.timeScale.
            while (!(root.CurrentScreen is TitleScreen))
            {
                if (Time.realtimeSinceStartup - t0 > ConnectTimeout)
                {
                    Fail("タイトル画面が出ませんでした");
                    yield break;
                }
                yield return null;
            }
            root.ShowOnline();
            // Checked on the same frame as ShowOnline, so the run fails unless the online screen
            // becomes current at once.
            OnlineScreen screen = root.CurrentScreen as OnlineScreen;
            if (screen == null)
            {
                Fail("オンライン画面を開けませんでした");
                yield break;
            }

            // サーバーにつながるまで待つ
            t0 = Time.realtimeSinceStartup;
            while (root.Online.Connection != OnlineConnection.Online)
            {
                if (Time.realtimeSinceStartup - t0 > ConnectTimeout)
                {
                    Fail("サーバーにつながりませんでした: " + root.Online.LastError);
                    yield break;
                }
                yield return null;
            }

            // The same name always gives the same hash, so a given bot picks the same preset on
            // every run.
            screen.SelectPreset(StableHash(botName));
            yield return null; // 選んだデッキを反映させてから押す
            if (!screen.StartRandomMatch())
            {
                Fail("待ち行列に入れませんでした");
                yield break;
            }
            Debug.Log(LogPrefix + " queued deck=" + screen.SelectedDeckName);

            // 対戦画面が出るまで待つ
            t0 = Time.realtimeSinceStartup;
            BattleScreen battle;
            // The assignment in the condition leaves battle holding the screen that appeared, for
            // the game-over wait below.
            while ((battle = root.CurrentScreen as BattleScreen) == null)
            {
                if (Time.realtimeSinceStartup - t0 > MatchTimeout)
                {
                    Fail("対戦が組まれませんでした");
                    yield break;
                }
                yield return null;
            }
            Debug.Log(LogPrefix + " match opponent=" + battle.OnlineOpponentName);

            // 終わりまで待つ
            t0 = Time.realtimeSinceStartup;
            while (battle != null && !battle.IsGameOver)
            {
                if (Time.realtimeSinceStartup - t0 > GameTimeout)
                {
                    Fail("対戦が終わりませんでした");
                    yield break;
                }
                yield return null;
                // Checked after each frame, so a battle screen replaced before game over ends the
                // run at once instead of waiting out GameTimeout.
                if (root.CurrentScreen != battle)
                {
                    Fail("対戦の画面が閉じられました");
                    yield break;
                }
            }
            GameOverMsg result = battle != null ? battle.OnlineResult : null;
            if (result == null)
            {
                Fail("結果が届きませんでした");
                yield break;
            }
            // winner 0 is this client, 1 is the opponent, and any other value is logged as a draw.
            string side = result.winner == 0 ? "me" : result.winner == 1 ? "opponent" : "draw";
            Debug.Log(LogPrefix + " result winner=" + side + " reason=" + result.reason
                + " moves=" + result.myMoves);

            if (!string.IsNullOrEmpty(outDir))
            {
                // 少し待ってから結果の画面を書き出す
                float wait = Time.realtimeSinceStartup + 1.5f;
                while (Time.realtimeSinceStartup < wait) yield return null;
                // The capture runs only when an output directory was given; without one the bot
                // quits right after logging.
                yield return Capture("online_result_" + SafeFileName(botName) + ".png");
            }
            Quit(0);
        }

        private IEnumerator Capture(string fileName)
        {
            // If creating the directory fails, path stays null and no capture is made, but Run
            // still quits with code 0.
            string path = null;
            try
            {
                Directory.CreateDirectory(outDir);
                path = Path.Combine(outDir, fileName);
            }
            catch (Exception e) { Debug.LogWarning(LogPrefix + " 書き出し先を作れません: " + e.Message); }
            if (path == null) yield break;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(path);
            // Waits five more frames after the request, so Quit does not follow on the same frame
            // as the capture call.
            for (int i = 0; i < 5; i++) yield return null;
            Debug.Log(LogPrefix + " captured " + path);
        }

        private void Fail(string message)
        {
            UnityEngine.Debug.LogError(LogPrefix + " failed: " + message);
            Quit(1);
        }

        private void Quit(int code)
        {
            root.Online.Disconnect();
            Application.Quit(code);
        }

        // 実行ごとに変わらない安定ハッシュ（デッキ選びに使う）
        private static int StableHash(string s)
        {
            // Multiply-by-31 hash over the characters, with overflow allowed to wrap. For "ab":
            // 17*31+97 = 624, then 624*31+98 = 19442. The mask clears the sign bit so the result
            // is never negative.
            unchecked
            {
                int h = 17;
                string v = s ?? "";
                for (int i = 0; i < v.Length; i++) h = h * 31 + v[i];
                return h & 0x7fffffff;
            }
        }

        private static string SafeFileName(string s)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters and whitespace become '_'; a null or empty name becomes
            // "bot".
            char[] c = (s ?? "bot").ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (Array.IndexOf(invalid, c[i]) >= 0 || char.IsWhiteSpace(c[i])) c[i] = '_';
            }
            string r = new string(c);
            return r.Length > 0 ? r : "bot";
        }
    }
}
