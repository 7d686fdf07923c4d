using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DalneLio.Core.Net;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>The jobs that talk to the stand-in server: the feedback box, metrics and the art download.</summary>
    public class ServicesJobTests
    {
        /// <summary>Runs frames until the condition holds (the game's replies arrive on its frames).</summary>
        private static void Until(GameProcess game, Func<bool> done, string what)
        {
            for (int i = 0; i < 150 && !done(); i++) game.Do("wait 0.1");
            Assert.True(done(), what + "\n" + game.Log);
        }

        /// <summary>
        /// With a server the title hands out today's login bonus, then suggests an account (あとで) and Rin tells of
        /// the bonus; a user takes it and reads on.
        /// </summary>
        private static void TakeLoginBonus(GameProcess game)
        {
            game.WaitFor("受け取る", 10);
            game.Click("受け取る");
            game.Click("閉じる");
            game.WaitFor("あとで", 10);
            game.Do("wait 0.3");   // the sheet slides in
            game.Click("あとで");
            game.ReadTips();
        }

        [Fact]
        public void Feedback_FromTitle_RefusesShortBodyThenShowsTheServersNumber()
        {
            using var server = ServerProcess.Start();
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            game.SkipTutorialToTitle();
            TakeLoginBonus(game);
            game.Click("要望");

            game.Do("type TextField あいう");
            game.Click("送る");
            string refused = FeedbackRules.Validate(new FeedbackRequest { kind = "request", text = "あいう", source = "game", website = "" });
            Assert.Equal("本文を 5 文字以上で書いてください", refused);
            Assert.Contains("text: " + refused, game.Screen());

            const string body = "盤の角が押せないことがあります";
            game.Click("不具合");
            game.Do("type TextField " + body);
            game.Click("送る");
            game.WaitFor("受付番号", 10);
            string id = Regex.Match(game.Screen(), @"受け付けました。ありがとうございます（受付番号 (\d+)）").Groups[1].Value;
            Assert.NotEqual("", id);
            Until(game, () => server.Log.Contains("feedback #" + id + " (game, "), "the server did not number it " + id + "\n" + server.Log);
            Assert.Contains("): " + FeedbackRules.IssueTitle("bug", body), server.Log);
        }

        [Fact]
        public void Metrics_EventsTrackedInPlay_ReachTheServerAndLeaveTheQueue()
        {
            using var server = ServerProcess.Start();
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            game.SkipTutorialToTitle();
            string queuePath = Path.Combine(game.DataDir, "metrics-queue.json");
            // The tutorial skip and its 10-pull are queued (app_start went with the first title).
            var kinds = Regex.Matches(game.ReadFile("metrics-queue.json"), "\"kind\":\"(\\w+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("gacha_pull", kinds);

            // Leaving the window sends them (the title's own send is at most every 5 s).
            game.Do("wait 5");
            game.Do("focus false");
            Until(game, () => !File.Exists(queuePath), "the queue was not sent\n" + server.Log);
            game.Do("focus true");
            Assert.Contains("metrics: " + kinds.Count + " events (" + string.Join(",", kinds.Distinct()) + ")", server.Log);
        }

        [Fact]
        public void Art_FromServer_IsSavedAndShownAsPortraitInCharacterDetail()
        {
            string art = Path.Combine(Path.GetTempPath(), "dalnelio-art-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(art, "portraits"));
            // A 1×1 RGBA PNG.
            byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");
            File.WriteAllBytes(Path.Combine(art, "portraits", "a_seire.png"), png);
            using var server = ServerProcess.Start("--art", art);
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            game.SkipTutorialToTitle();
            string saved = Path.Combine(game.DataDir, "Art", "portraits", "a_seire.png");
            Until(game, () => File.Exists(saved), "the portrait was not downloaded");
            Assert.Equal(png, File.ReadAllBytes(saved));
            TakeLoginBonus(game);

            game.Click("駒図鑑");
            game.WaitFor("▼");
            game.Click("ReadCatcher");
            game.Click("Tab2");
            game.Click("深淵の歌姫セイレ");
            game.Click("詳しく見る");
            game.WaitFor("キャラ詳細");
            // No poses, so the detail shows the portrait disc: the downloaded picture instead of the initial.
            Assert.Equal("portraits/a_seire.png", game.Do("sprite Disc/Picture"));
        }
    }
}
