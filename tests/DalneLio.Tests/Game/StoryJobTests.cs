using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class StoryJobTests
    {
        private static string[] StoryRead(GameProcess game) =>
            game.ReadJson("save.json").GetProperty("StoryRead").EnumerateArray().Select(e => e.GetString()).ToArray();

        /// <summary>Reads the dialogue that is up by clicking, line by line, until it closes.</summary>
        private static void ReadByClicks(GameProcess game)
        {
            for (int i = 0; game.Screen().Contains("button: 早送り ▶▶"); i++)
            {
                Assert.True(i < 40, "the dialogue did not close\n" + game.Screen());
                game.Click("Dimmer");
            }
        }

        /// <summary>
        /// Plays the battle to its end as a user who reads the predictions: on each turn every hand card is tried on
        /// every cell the game lights for it (hover shows "予測　ダメージ …"), and the card and cell with the most damage
        /// and healing are played. The deck order is random, so a close game can be lost; like a user, the test then
        /// presses もう一度, which restarts the same stage. Returns the coins held when the won game began.
        /// </summary>
        private static int PlayToTheEnd(GameProcess game)
        {
            int coins = game.Coins;
            var cells = (from y in "12345678" from x in "abcdefgh" select $"{x}{y}").ToArray();
            for (int turn = 0; !game.Screen().Contains("text: 勝利！"); turn++)
            {
                Assert.True(turn < 300, "the battle was not won\n" + game.Screen());
                if (game.Screen().Contains("button: もう一度"))
                {
                    game.Click("もう一度");
                    game.WaitFor("手札から駒を選んでください");
                    coins = game.Coins;
                    continue;
                }
                if (game.Send("waitfor 手札から駒を選んでください 2").StartsWith("! ")) continue;
                var hand = Regex.Matches(game.Screen(), "^tap: [炎水風] / (.+?) / ", RegexOptions.Multiline)
                    .Select(m => m.Groups[1].Value).Distinct().ToList();
                game.Click("Card");
                var legal = cells.Where(c => { game.Do("hover Cell_" + c); return game.Screen().Contains("予測　ダメージ"); }).ToList();
                (int score, string card, string cell) best = (-1, null, null);
                foreach (string card in hand)
                {
                    game.Do("rclick Cell_a1");
                    game.Click(card);
                    foreach (string cell in legal)
                    {
                        game.Do("hover Cell_" + cell);
                        var m = Regex.Match(game.Screen(), @"予測　ダメージ (\d+)(?:　回復 (\d+))?");
                        int score = int.Parse(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
                        if (score > best.score) best = (score, card, cell);
                    }
                }
                game.Do("rclick Cell_a1");
                game.Click(best.card);
                game.Click("Cell_" + best.cell);
            }
            return coins;
        }

        [Fact]
        public void Story_FirstStage_LockedRefused_ChapterIntroTalkBattleTalkReward_SavesClearCoinsAndRead()
        {
            using var game = GameProcess.StartWithFrames(0.1f);
            game.SkipTutorialToTitle();
            int coins = game.Coins;
            game.Click("ストーリー");
            game.WaitFor("クリア 0 / 15");

            // 1-2 is locked until 1-1 is cleared.
            game.Click("Stage_1-2");
            Assert.Contains("text: 前のステージをクリアすると挑戦できます", game.Screen());
            Assert.StartsWith("! disabled", game.Send("click 挑戦する"));

            game.Click("Stage_1-1");
            Assert.Contains("button: 後の話 [disabled]", game.Screen());
            game.Click("挑戦する");
            game.WaitFor("炎の土地　全5ステージ");
            game.Click("クリックで進む");
            game.WaitFor("ここは、紋章（クレスト）がみんなの心を守る盤の国。");
            // 早送り runs through the chapter intro and on into the talk before the battle.
            game.Click("早送り ▶▶");
            game.WaitFor("あの火の精、いつもはみんなを元気にしてくれるのに……。");
            game.WaitFor("手札から駒を選んでください");
            Assert.Contains("ストーリー 第1章 1-1 くすぶる火の精", game.Screen());

            coins = PlayToTheEnd(game);
            game.WaitFor("あれ？　ぽかぽかする。ボクの火、もどったんだ！");
            ReadByClicks(game);
            game.WaitFor("はじめてのクリア！");
            string panel = game.Screen();
            Assert.Contains("text: +100", panel);
            Assert.Contains("text: 所持 " + (coins + 100).ToString("N0") + " コイン", panel);
            game.Click("ストーリーへ");
            game.WaitFor("クリア 1 / 15");

            var save = game.ReadJson("save.json");
            Assert.Equal(new[] { "1-1" }, save.GetProperty("StoryCleared").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(coins + 100, save.GetProperty("Coins").GetInt32());
            Assert.Equal(new[] { "c1:intro", "1-1:before", "1-1:after" }, StoryRead(game));
        }

        [Fact]
        public void Story_Rereading_OpensOnlyWhatWasPlayed_SkipLeavesUnread_ReadingToTheEndIsSaved()
        {
            // A player who has cleared chapter 1 and 2-1…2-4 (the boss tip already seen).
            string dataDir = Path.Combine(Path.GetTempPath(), "dalnelio-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "save.json"), "{\"Version\":1,\"Coins\":100,\"TutorialStep\":99," +
                "\"TipsSeen\":[\"boss\"],\"StoryCleared\":[\"1-1\",\"1-2\",\"1-3\",\"1-4\",\"1-5\",\"2-1\",\"2-2\",\"2-3\",\"2-4\"]}");
            using var game = GameProcess.Start(dataDir);
            game.WaitFor("デッキ編集");
            game.Click("ストーリー");
            game.WaitFor("第2章　潮の都の歌");

            // The map opens on 2-5, the boss not yet beaten: no after-talk, no chapter ending.
            string map = game.Screen();
            Assert.Contains("button: 後の話 [disabled]", map);
            Assert.Contains("button: おわりの話 [disabled]", map);

            // はじまりの話, skipped: the chapter card, then the intro, closed without reading it.
            game.Click("はじまりの話");
            game.WaitFor("水の土地　全5ステージ");
            game.Click("クリックで進む");
            game.WaitFor("button: スキップ");
            game.Click("スキップ");

            game.Click("前の話");
            game.WaitFor("早送り ▶▶");
            ReadByClicks(game);

            game.Click("Stage_2-4");
            game.Click("後の話");
            game.WaitFor("早送り ▶▶");
            game.Click("早送り ▶▶");
            game.Do("wait 2");
            Assert.DoesNotContain("早送り ▶▶", game.Screen());

            game.Click("第1章　灰の山の灯");
            game.Click("おわりの話");
            game.WaitFor("黒い紋章を、すべて白に戻した！");
            game.Click("クリックで進む");
            game.WaitFor("山に赤い火がもどりました。みんな、笑っています。");
            ReadByClicks(game);

            Assert.Equal(new[] { "2-5:before", "2-4:after", "c1:outro" }, StoryRead(game));
        }
    }
}
