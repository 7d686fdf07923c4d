/*
 * Checks news, the login bonus, campaigns and the update block. Each test starts a local server
 * process from a liveops.json written into its own temp folder, and the game is pointed at it with
 * -fc-server. Offline runs instead get a loopback address where nothing listens. Several tests
 * start the game more than once on one data folder, kept from the first run's DataDir. That shows
 * what persists across a restart: news read marks, the day's login claim and the coins. The
 * helpers take the login popup and read the news badge from the screen text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>
    /// The live-ops jobs against the stand-in server, each with its own --liveops file: news, the login bonus,
    /// campaigns (a gift and a coin boost) and the update-required block.
    /// </summary>
    public class LiveOpsJobTests
    {
        private static ServerProcess StartServer(string liveOps)
        {
            // Each call gets its own folder, so servers in different tests never share a liveops
            // file.
            string dir = Path.Combine(Path.GetTempPath(), "dalnelio-liveops-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "liveops.json");
            File.WriteAllText(file, liveOps);
            return ServerProcess.Start("--liveops", file);
        }

        /// <summary>An address on this machine where nothing listens (the game is offline).</summary>
        private static string DeadServer()
        {
            // Binding port 0 makes the OS pick an unused port. Once the port is read, the listener
            // stops, so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port;
        }

        /// <summary>Takes the login bonus that pops up on the title, and the tip that follows it.</summary>
        private static void TakeLoginBonus(GameProcess game)
        {
            // The popup appears only after the server answers, hence the longer 10 s wait.
            game.WaitFor("受け取る", 10);
            game.Click("受け取る");
            game.Click("閉じる");
            game.ReadTips();
        }

        /// <summary>The unread count on the title's おしらせ button (0 when the badge is hidden).</summary>
        private static int NewsBadge(GameProcess game)
        {
            // Multiline lets $ match at a line end. The count must be the line right after the
            // button, and no match counts as a hidden badge, 0.
            Match m = Regex.Match(game.Screen(), @"button: おしらせ\ntext: (\d+)$", RegexOptions.Multiline);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        [Fact]
        public void News_OfflineMessage_ThenReadItemsDropTheBadge_AndTheReadMarksOutliveARestart()
        {
            // Both items share one startsAtMs, so only priority decides their order; n-first, with
            // priority 2, is the one the test expects first.
            using var server = StartServer(@"{ ""news"": [
                { ""id"": ""n-first"", ""kind"": ""info"", ""title"": ""ようこそ"", ""body"": ""一つ目のおしらせです。"", ""startsAtMs"": 1767225600000, ""priority"": 2 },
                { ""id"": ""n-second"", ""kind"": ""event"", ""title"": ""イベント開催"", ""body"": ""二つ目のおしらせです。"", ""startsAtMs"": 1767225600000, ""priority"": 1 } ] }");
            string dataDir;
            // The first run is offline on a new folder: it gets through the tutorial and sees only
            // the offline message. Its folder is kept for the next runs.
            using (var offline = GameProcess.Start(null, "-fc-server", DeadServer()))
            {
                dataDir = offline.DataDir;
                offline.SkipTutorialToTitle();
                offline.Click("おしらせ");
                Assert.Contains("text: サーバーにつながると、おしらせを読めます", offline.Screen());
            }

            using (var game = GameProcess.Start(dataDir, "-fc-server", server.Url))
            {
                // The login bonus pops up on the title and must be taken before おしらせ can be
                // clicked.
                TakeLoginBonus(game);
                Assert.Equal(2, NewsBadge(game));
                // Opening the list shows the first unread item (priority order), which marks it read.
                game.Click("おしらせ");
                Assert.Contains("text: 一つ目のおしらせです。", game.Screen());
                // Item1 opens the second item, which marks it read as well.
                game.Click("Item1");
                Assert.Contains("text: 二つ目のおしらせです。", game.Screen());
                game.Click("閉じる");
                game.Do("wait 1.2");
                Assert.Equal(0, NewsBadge(game));
            }
            // Read marks persist in news-read.json under "ids". They are sorted ordinally before
            // the check because their written order is not part of the rule.
            var read = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "news-read.json"))).RootElement
                .GetProperty("ids").EnumerateArray().Select(e => e.GetString());
            Assert.Equal(new[] { "n-first", "n-second" }, read.OrderBy(s => s, StringComparer.Ordinal));

            // The third launch is the same day, so no login popup appears and the title is awaited
            // directly. A badge of 0 shows the read marks were loaded from the file.
            using (var again = GameProcess.Start(dataDir, "-fc-server", server.Url))
            {
                again.WaitFor("デッキ編集");
                again.Do("wait 1.2");
                Assert.Equal(0, NewsBadge(again));
                again.Click("おしらせ");
                Assert.Contains("イベント開催", again.Screen());
            }
        }

        [Fact]
        public void LoginBonus_OfflineNotice_ThenClaimedOnceADay_TheSecondLaunchOffersNoClaim()
        {
            // An empty liveops file: nothing in it drives the login bonus.
            using var server = StartServer("{}");
            string dataDir;
            int after;
            using (var offline = GameProcess.Start(null, "-fc-server", DeadServer()))
            {
                dataDir = offline.DataDir;
                offline.SkipTutorialToTitle();
                // Offline, the title shows a notice instead of the bonus popup.
                offline.WaitFor("ログインボーナスは、サーバーにつながると受け取れます", 5);
            }

            using (var game = GameProcess.Start(dataDir, "-fc-server", server.Url))
            {
                game.WaitFor("ログインボーナス", 10);
                // Read after the popup, so the coins from the tutorial are already part of the
                // base.
                int before = game.Coins;
                game.Click("受け取る");
                // Table[0] is the first-day amount, matching the streak of 1 checked below.
                Assert.Contains($"text: +{LoginBonus.Table[0]} コインを受け取りました（連続 1 日）", game.Screen());
                JsonElement save = game.ReadJson("save.json");
                after = save.GetProperty("Coins").GetInt32();
                Assert.Equal(before + LoginBonus.Table[0], after);
                Assert.Equal(1, save.GetProperty("LoginStreak").GetInt32());
                Assert.Equal(1, save.GetProperty("LoginTotal").GetInt32());
                Assert.Equal(GameDay.Of(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), save.GetProperty("LoginLastDay").GetInt32());
                game.Click("閉じる");
            }

            // A second launch on the same save and the same day offers no claim, and the coins
            // stay the same.
            using (var again = GameProcess.Start(dataDir, "-fc-server", server.Url))
            {
                again.WaitFor("デッキ編集");
                again.Do("wait 2");
                Assert.DoesNotContain("ログインボーナス", again.Screen());
                Assert.Equal(after, again.Coins);
            }
        }

        [Fact]
        public void Campaigns_GiftClaimedOnceFromTheTitleCard_CoinBoostDoublesASurrenderPay()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The window opened an hour ago (3,600,000 ms) and closes in a day (86,400,000 ms), so
            // both campaigns are live now.
            string window = $@"""startsAtMs"": {now - 3600_000}, ""endsAtMs"": {now + 86400_000}";
            using var server = StartServer($@"{{ ""campaigns"": [
                {{ ""id"": ""boost"", ""kind"": ""coin_boost"", ""title"": ""コイン2倍"", {window}, ""coinPercent"": 200 }},
                {{ ""id"": ""gift"", ""kind"": ""gift"", ""title"": ""プレゼント"", {window}, ""giftCoins"": 300, ""giftSchema"": 1 }} ] }}");
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            game.SkipTutorialToTitle();
            TakeLoginBonus(game);
            // The coins after the tutorial and the login bonus form the base for the gift and the
            // battle pay.
            int coins = game.Coins;

            game.Click("開催中");
            Assert.Contains("text: 対戦でもらえるコインが 2 倍", game.Screen());
            game.Click("受け取る");
            string board = game.Screen();
            Assert.Contains("text: 受け取りました　+300 コイン", board);
            Assert.Contains("button: 受け取り済み [disabled]", board);
            // Once claimed, the button is disabled, so Send returns "! disabled" instead of paying
            // again.
            Assert.StartsWith("! disabled", game.Send("click 受け取り済み"));
            Assert.Equal(coins + 300, game.Coins);
            // Claimed campaign ids persist in ClaimedCampaigns, which keeps the gift to one claim.
            Assert.Contains("gift", game.ReadJson("save.json").GetProperty("ClaimedCampaigns").EnumerateArray().Select(e => e.GetString()));
            game.Click("閉じる");

            // A CPU battle (ふつう) surrendered after five moves of one's own pays half the loss, doubled.
            foreach (string label in new[] { "おためし", "ふつう", "先攻", "対戦開始" }) game.Click(label);
            var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
            // The move count follows the game's SurrenderMinMoves constant, so the surrender
            // always counts as a late one.
            for (int i = 0; i < global::DalneLio.Game.GameRoot.SurrenderMinMoves; i++)
            {
                game.WaitFor("手札から駒を選んでください");
                game.PlayMove(stones);
            }
            game.Click("降参");
            game.Click("降参する");
            // The pay with a coinPercent of 200 must be twice the default pay. For example, a ふつう
            // surrender worth 15 pays 30 here.
            int pay = Rewards.Calculate(Difficulty.Normal, BattleOutcome.Surrender, false, 200);
            Assert.Equal(2 * Rewards.Calculate(Difficulty.Normal, BattleOutcome.Surrender), pay);
            game.WaitFor("降参しました　+" + pay + " コイン");
            Assert.Equal(coins + 300 + pay, game.Coins);
        }

        [Fact]
        public void UpdateRequired_MinAppVersionAboveTheGame_BlocksTheTitle_AndQuitEndsTheGame()
        {
            // A minimum version far above the game's own puts the update block in front of the
            // title.
            using var server = StartServer(@"{ ""minAppVersion"": ""99.0.0"" }");
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            game.WaitFor("更新が必要です", 10);
            string screen = game.Screen();
            // No BuildInfo resource: the game's version is Application.version, 1.0.0.
            Assert.Contains("このアプリの版（v1.0.0）では遊べなくなりました。v99.0.0 以降に更新すると", screen.Replace("\\n", ""));
            // While blocked, the title's buttons answer "! blocked".
            Assert.StartsWith("! blocked", game.Send("click はじめる"));
            // The reply is ignored; the check is that 終了 ends the process with exit code 0.
            game.Send("click 終了");
            Assert.Equal(0, game.WaitForExit(10));
        }
    }
}
