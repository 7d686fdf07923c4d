/*
 * Exercises the gacha and the shard exchange through the UI, reading save.json as raw text with
 * two regex helpers. The first test starts from a new save, does a ten-pull and then a single
 * pull, and checks the reveal summary against the saved coins, pull count, owned cards, shards and
 * pity. It also checks that both pulls are refused once the coins run out. The second test writes
 * a save.json into a fresh data folder before the game starts, so it opens with 100 shards and the
 * tutorial done. It then pages the exchange list, cancels and confirms a trade, and checks the
 * shard cost and that the card leaves the list.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class GachaJobTests
    {
        /// <summary>
        /// Takes the first "name": integer in the text. The pattern allows an optional space after
        /// the colon and a minus sign.
        /// </summary>
        private static int Field(string save, string name) =>
            int.Parse(Regex.Match(save, "\"" + name + "\": ?(-?\\d+)").Groups[1].Value);

        /// <summary>
        /// Cuts the text between "Owned": [ and the first ], counts its quote marks and halves the
        /// count, since each id is wrapped in two quotes. For example, ["f_rin","a_seire"] has 4
        /// quotes, giving 2. Singleline lets the array span several lines, and the pattern needs
        /// the space after the colon.
        /// </summary>
        private static int OwnedCount(string save) =>
            Regex.Matches(Regex.Match(save, "\"Owned\": \\[(.*?)\\]", RegexOptions.Singleline).Groups[1].Value, "\"").Count / 2;

        [Fact]
        public void Gacha_TenThenSingle_PaysCoinsKeepsCardsShardsAndPity_ThenRefusesWithoutCoins()
        {
            using var game = GameProcess.Start();
            game.WaitFor("フリップ・クレスト");
            game.Click("スキップ");
            game.Click("ガチャへ");
            Assert.Contains("button: 無料 1 回（通信待ち） / かけら3倍 [disabled]", game.Screen());

            // 10 回: 900 coins; the summary's NEW and かけら are what save.json now holds (10 starter cards, no shards before).
            game.Click("10 回引く");
            game.Click("スキップ ▶▶");
            game.WaitFor("閉じる");
            // Group 1 is the NEW count. Group 2, the shard gain, is optional because the summary
            // omits it when no shards came.
            var m = Regex.Match(game.Screen(), "NEW (\\d+) 体(?:　　かけら \\+(\\d+))?");
            string save = game.ReadFile("save.json");
            Assert.Equal(100, Field(save, "Coins"));
            Assert.Equal(10, Field(save, "TotalPulls"));
            // The 10 starter cards plus the NEW ones give the owned total.
            Assert.Equal(10 + int.Parse(m.Groups[1].Value), OwnedCount(save));
            // Shards start at 0, so a summary without かけら must leave 0 in the save.
            Assert.Equal(m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0, Field(save, "Shards"));
            int pity = Field(save, "PityCount");
            // Ten pulls can raise the pity count by at most 10.
            Assert.InRange(pity, 0, 10);
            game.Click("スキップ");
            game.Click("終わる");
            game.Click("閉じる");
            game.ReadTips();   // the exchange tip, the first time shards are held
            string screen = game.Screen();
            // The remaining count is 60 minus the saved pity; for example, a pity of 7 shows あと 53
            // 回.
            Assert.Contains("text: SSR 確定まであと " + (60 - pity) + " 回", screen);
            // With 100 coins left, the 900-coin ten-pull is disabled.
            Assert.Contains("button: 10 回引く / 900 / SR以上 保証 [disabled]", screen);
            Assert.Contains("text: 10 回引くには 900 コイン必要です", screen);

            // 1 回: the last 100 coins; then neither pull can be pressed.
            game.Click("1 回引く");
            game.Click("スキップ ▶▶");
            game.Click("閉じる");
            game.ReadTips();
            save = game.ReadFile("save.json");
            Assert.Equal(0, Field(save, "Coins"));
            Assert.Equal(11, Field(save, "TotalPulls"));
            screen = game.Screen();
            Assert.Contains("button: 1 回引く / 100 [disabled]", screen);
            Assert.Contains("text: コインが足りません。対戦で勝つとコインがもらえます", screen);
            // Send is used instead of Click because the "! disabled" reply is the expected result.
            Assert.StartsWith("! disabled", game.Send("click 1 回引く"));
        }

        [Fact]
        public void Exchange_PagesAndTradesShardsForAnUnownedCard_UnaffordableRowsDisabled()
        {
            // Prepared before start: the 10 starter cards, 100 shards, the tutorial and the shard tip behind it.
            string dir = Path.Combine(Path.GetTempPath(), "dalnelio-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The file is written before Start, so the game reads it on launch. 100 shards cover
            // the 60-shard SR but not the 150-shard SSRs.
            File.WriteAllText(Path.Combine(dir, "save.json"), "{\"Version\":1,\"Coins\":0,\"Owned\":[\"f_bors\",\"f_ryuu\",\"f_rin\","
                + "\"f_ember\",\"a_seire\",\"a_toudo\",\"a_popo\",\"g_kogarashi\",\"g_fuu\",\"g_kasumi\"],\"Shards\":100,"
                + "\"TotalPulls\":10,\"TutorialStep\":99,\"TutorialSkipped\":true,\"TipsSeen\":[\"exchange\"]}");
            using var game = GameProcess.Start(dir);
            game.WaitFor("デッキ編集");
            game.Click("ガチャ");
            game.WaitFor("交換所");

            // Page 1: six SSR (150) out of reach, 焔皇カエン (SR 60) last.
            string screen = game.Screen();
            // All six SSR rows cost 150, which is more than the 100 shards held, so each row's 交換
            // is disabled.
            Assert.Equal(6, Regex.Matches(screen, "text: 150\nbutton: 交換 \\[disabled\\]").Count);
            Assert.Contains("text: 焔皇カエン\ntext: 60\nbutton: 交換\n", screen);
            // The ◀ button is disabled on the first of the 4 pages.
            Assert.Contains("button: ◀ [disabled]\nbutton: ▶\ntext: 1 / 4", screen);
            game.Click("▶");
            Assert.Contains("button: ◀\nbutton: ▶\ntext: 2 / 4", game.Screen());
            // Back on page 1, the only enabled 交換 is カエン's, which is the one the next click hits.
            game.Click("◀");

            game.Click("交換");
            Assert.Contains("かけら 60 で\\n「焔皇カエン」と交換しますか？", game.Screen());
            game.Click("やめる");
            // Cancelling leaves the saved shards untouched.
            Assert.Equal(100, Field(game.ReadFile("save.json"), "Shards"));

            game.Click("交換");
            game.Click("交換する");
            game.WaitFor("交換しました");
            string save = game.ReadFile("save.json");
            // 100 − 60 = 40.
            Assert.Equal(40, Field(save, "Shards"));
            Assert.Contains("\"f_kaen\"", save);

            game.Click("スキップ ▶▶");
            game.Click("閉じる");
            screen = game.Screen();
            // カエン is now owned and leaves the list. With 40 shards no row is affordable, so no
            // enabled 交換 remains.
            Assert.DoesNotContain("焔皇カエン", screen);
            Assert.DoesNotContain("button: 交換\n", screen);
            Assert.StartsWith("! disabled", game.Send("click 交換"));
        }
    }
}
