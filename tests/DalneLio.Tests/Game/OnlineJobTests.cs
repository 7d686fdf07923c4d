/*
 * Drives the game's online screens end to end: each test starts a local server process, launches
 * one or two game processes pointed at its URL, and checks the screen text, the saved online.json
 * and the process logs. OpenOnline brings a fresh save to the connected lobby, MyCode reads a
 * player's friend code off the screen, and PlayOneMove waits for the player's turn before moving.
 * The random-match test also brings in a bot with -fc-online-bot, and the last test plays two bots
 * against each other with no user game at all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>
    /// The online jobs against the stand-in server (stubs/GameServer) on a free loopback port: a random match, the
    /// name and follows, an invitation, and bot mode. Each game has its own data folder, so its own online account.
    /// </summary>
    public class OnlineJobTests
    {
        /// <summary>A new save past the tutorial, on the online screen, connected, with the guide's tip read.</summary>
        private static void OpenOnline(GameProcess game)
        {
            game.SkipTutorialToTitle();
            game.Click("オンライン");
            game.WaitFor("● オンライン");
            // Clicks ReadCatcher until a click comes back refused (a reply starting with "! "), at
            // most six times; the loop does not fail if no click is ever refused.
            for (int i = 0; i < 6 && !game.Send("click ReadCatcher").StartsWith("! "); i++) { }
        }

        /// <summary>
        /// Takes FC- followed by eight digits or capital letters, 11 characters in all, the length
        /// the follow form demands; with no match the result is an empty string.
        /// </summary>
        private static string MyCode(GameProcess game) => Regex.Match(game.Screen(), @"コード (FC-[0-9A-Z]{8})").Groups[1].Value;

        /// <summary>One move as a user makes it: wait for the turn, then <see cref="GameProcess.PlayMove"/>.</summary>
        private static void PlayOneMove(GameProcess game, HashSet<string> stones)
        {
            // The 120 limit leaves time for the other side's turn, which must finish before this
            // prompt returns.
            game.WaitFor("手札から駒を選んでください", 120);
            game.PlayMove(stones);
        }

        [Fact]
        public void RandomMatch_QueueAgainstBot_ResignAfterFiveMoves_PaysOnceAndRecordsTheMatch()
        {
            // Held in a plain variable rather than a using declaration because the test stops the
            // server partway through; the finally block disposes it only if that step was not
            // reached.
            var server = ServerProcess.Start();
            try
            {
                using var user = GameProcess.Start(null, "-fc-server", server.Url);
                OpenOnline(user);
                int coinsBefore = user.Coins;

                user.Click("相手を探す");
                // The cancel button shows the user is already queued before the bot is launched to
                // take the other seat.
                user.WaitFor("やめる");
                using var bot = GameProcess.Start(null, "-fc-online-bot", server.Url, "-fc-bot-name", "ボットA");
                user.WaitFor("降参", 120);
                user.Click("速さ ×1");
                var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
                // Exactly Rewards.OnlineMinMoves moves, which puts the test on the threshold; the
                // invitation test covers a resign below it, which pays nothing.
                for (int i = 0; i < Rewards.OnlineMinMoves; i++) PlayOneMove(user, stones);
                user.Click("降参");
                user.Click("降参する");
                user.WaitFor("あなたが降参しました", 60);
                user.WaitFor("獲得コイン");

                // A resign after five moves of one's own pays the flat resign amount, once, and records the match.
                int reward = Rewards.OnlineReward(false, false, Rewards.OnlineMinMoves, true);
                // OnlineReward with these arguments and the minimum move count must come to 15;
                // the screen and the coin total are then checked against that figure, so N coins
                // before become N + 15.
                Assert.Equal(15, reward);
                Assert.Contains("text: +" + reward, user.Screen());
                Assert.Equal(coinsBefore + reward, user.Coins);
                // The match id is 32 hex characters from the server's resign line; if that line is
                // missing, the group is empty and the next assert fails.
                string matchId = Regex.Match(server.Log, @"match ([0-9a-f]{32}) over: resign").Groups[1].Value;
                Assert.NotEqual("", matchId);
                // rewardedMatches must hold exactly this one id, so the match is recorded as paid
                // only once.
                Assert.Equal(new[] { matchId },
                    user.ReadJson("online.json").GetProperty("rewardedMatches").EnumerateArray().Select(e => e.GetString()));
                // The bot exits on its own with code 0 when the match ends, and from its seat the
                // user's resign counts as its win.
                Assert.Equal(0, bot.WaitForExit(60));
                Assert.Contains("[OnlineBot] result winner=me reason=resign", bot.Log);

                // Mistake: the server goes away; the lobby says so and offers a retry.
                user.Click("オンラインへ");
                user.WaitFor("● オンライン");
                server.Dispose();
                // Set to null so the finally block does not dispose the stopped server a second
                // time.
                server = null;
                user.WaitFor("× つながりません", 120);
                user.WaitFor("再試行");
                // Losing the connection must leave the coins at their total after the reward.
                Assert.Equal(coinsBefore + reward, user.Coins);
            }
            finally { server?.Dispose(); }
        }

        [Fact]
        public async Task Social_RenameAndFollowByCode_RefusesBadAndOwnCode()
        {
            // The friend account is created by a direct POST to /api/register with only a name;
            // the code field of the reply is the friend code followed later, and no game ever runs
            // for it.
            using var server = ServerProcess.Start();
            string friendCode;
            using (var http = new HttpClient())
            {
                var reply = await http.PostAsync(server.Url + "/api/register",
                    new StringContent("{\"name\":\"ともだち\"}", Encoding.UTF8, "application/json"));
                friendCode = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString();
            }
            using var game = GameProcess.Start(null, "-fc-server", server.Url);
            OpenOnline(game);

            game.Click("名前を変える");
            // An empty name is tried first and must be refused before a valid one is accepted.
            game.Do("type InputField \"\"");
            game.Click("決める");
            game.WaitFor("名前を入れてください");
            game.Do("type InputField ルナ");
            game.Click("決める");
            game.WaitFor("名前を変えました");
            Assert.Contains("text: ルナ", game.Screen());
            // The new name is stored in the first entry of accounts in online.json.
            Assert.Equal("ルナ", game.ReadJson("online.json").GetProperty("accounts")[0].GetProperty("name").GetString());

            // Three follow attempts in order: a malformed code, the player's own code, and then
            // the friend's code; only the last one is accepted.
            game.Do("type InputField abc");
            game.Click("フォローする");
            game.WaitFor("コードは FC- で始まる 11 文字です");
            game.Do("type InputField " + MyCode(game));
            game.Click("フォローする");
            game.WaitFor("自分はフォローできません");
            game.Do("type InputField " + friendCode);
            game.Click("フォローする");
            game.WaitFor("ともだち をフォローしました");
            // A new follow shows the code with a zero record; the separator is a full-width space.
            game.WaitFor(friendCode + "　0勝 0敗");
            // The friend never connects a game, so it is listed as offline.
            Assert.Contains("オフライン", game.Screen());
        }

        [Fact]
        public void Invite_DeclinedThenAccepted_StartsTheMatchOnBothSides()
        {
            using var server = ServerProcess.Start();
            using var a = GameProcess.Start(null, "-fc-server", server.Url);
            using var b = GameProcess.Start(null, "-fc-server", server.Url);
            // Both games are brought to the online lobby concurrently; then a follows b, using the
            // code read from b's screen.
            Parallel.Invoke(() => OpenOnline(a), () => OpenOnline(b));
            a.Do("type InputField " + MyCode(b));
            a.Click("フォローする");
            a.WaitFor("をフォローしました");
            a.Do("wait 1");

            a.Click("対戦を申し込む");
            a.WaitFor("の返事を待っています");
            b.WaitFor("対戦の申し込み");
            // The first invitation is declined, and the second one from the same player must still
            // go through and be accepted.
            b.Click("ことわる");
            a.WaitFor("申し込みをことわられました");
            a.Do("wait 1");
            a.Click("対戦を申し込む");
            b.WaitFor("対戦の申し込み");
            b.Click("受ける");
            a.WaitFor("降参", 60);
            // The resign button on both screens shows that the match has started for each player.
            b.WaitFor("降参", 60);

            // A resign before five moves ends the match with no reward on either side.
            a.Click("降参");
            a.Click("降参する");
            a.WaitFor("あなたが降参しました", 60);
            b.WaitFor("相手が降参しました", 60);
            // The resign comes at move zero; only the opponent's screen is checked for the
            // no-reward message.
            b.WaitFor("序盤（5 手未満）の決着のため報酬はありません");
        }

        [Fact]
        public void BotMode_TwoBotsPlayAFullMatch_BothExitZero()
        {
            using var server = ServerProcess.Start();
            using var first = GameProcess.Start(null, "-fc-online-bot", server.Url, "-fc-bot-name", "ボットA");
            using var second = GameProcess.Start(null, "-fc-online-bot", server.Url, "-fc-bot-name", "ボットB");
            // The first bot gets up to 180 for the whole match; the second is waited on only after
            // the first has exited, so its limit is shorter.
            Assert.Equal(0, first.WaitForExit(180));
            Assert.Equal(0, second.WaitForExit(30));

            // Winner seat -1 in the server's line marks a draw; the match must end by hp or end,
            // not by a resign.
            Match over = Regex.Match(server.Log, @"match [0-9a-f]{32} over: (hp|end), winner seat (-?\d)");
            Assert.True(over.Success, server.Log);
            // Each bot's reported winner is taken from its own log and sorted, so the seat order
            // does not matter: a win reads as me and then opponent, and a draw reads as draw
            // twice.
            string[] sides = new[] { first.Log, second.Log }
                .Select(l => Regex.Match(l, @"\[OnlineBot\] result winner=(\w+) reason=(hp|end)").Groups[1].Value).OrderBy(s => s).ToArray();
            Assert.Equal(over.Groups[2].Value == "-1" ? new[] { "draw", "draw" } : new[] { "me", "opponent" }, sides);
        }
    }
}
