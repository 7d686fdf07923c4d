/*
 * Plays the first-run tutorial as a user would, reading each speech bubble and pressing whatever
 * the pointer marks, then checks the resulting save; a second test skips to the gacha and then
 * replays the guide from settings, which must change nothing. FollowTutorial loops until the
 * caller's condition holds: Overlay finds the guide layer from the dim line down, Bubble picks its
 * text, Clickables lists the names that can be pressed, and PlayAnyMove makes the battle moves the
 * guide leaves to the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class TutorialJobTests
    {
        [Fact]
        public void Tutorial_FirstRun_FollowsPointerThroughBattleGachaDeckToStory()
        {
            using var game = GameProcess.Start();
            game.WaitFor("はじめまして、旅の人。");
            Assert.Contains("button: はじめる", game.Screen());

            // スキップ → 続ける は何も変えない
            string before = game.ReadFile("save.json");
            game.Click("スキップ");
            game.WaitFor("案内を飛ばして、すぐガチャを引きますか？");
            game.Click("続ける");
            // Choosing to continue at the skip question must not write to the save, and the first
            // bubble must still be shown.
            Assert.Equal(before, game.ReadFile("save.json"));
            Assert.Equal("はじめまして、旅の人。わたしは灯火の巫女、リンです。", Bubble(game.Screen()));

            // Step 99 marks the tutorial as finished; the pointers seen along the way must include
            // both a hold and a tap.
            var pointers = FollowTutorial(game, () => game.ReadJson("save.json").GetProperty("TutorialStep").GetInt32() == 99);
            Assert.Contains("長押し", pointers);
            Assert.Contains("タップ", pointers);
            game.WaitFor("第1章 1-2");

            var save = game.ReadJson("save.json");
            Assert.False(save.GetProperty("TutorialSkipped").GetBoolean());
            Assert.Empty(save.GetProperty("TipsSeen").EnumerateArray());
            Assert.Equal(10, save.GetProperty("TotalPulls").GetInt32());
            // 200 in all: 1000 starting coins, plus 100 for the first clear of 1-1, minus 900 for
            // the ten-pull.
            Assert.Equal(1000 + 100 - 900, save.GetProperty("Coins").GetInt32()); // 1-1 の初回クリア、10 連
            var owned = save.GetProperty("Owned").EnumerateArray().Select(e => e.GetString()).ToList();
            // More than ten cards are owned, and every one of the sixteen deck cards, leader
            // included, must come from that owned set.
            Assert.True(owned.Count > 10, string.Join(",", owned));
            var deck = save.GetProperty("Decks")[0];
            var cards = deck.GetProperty("Cards").EnumerateArray().Select(e => e.GetString()).ToList();
            Assert.Equal(16, cards.Count);
            Assert.All(cards, c => Assert.Contains(c, owned));
            Assert.Contains(deck.GetProperty("LeaderId").GetString(), cards);
            Assert.Contains("1-1", save.GetProperty("StoryCleared").EnumerateArray().Select(e => e.GetString()));
        }

        [Fact]
        public void Tutorial_ReplayFromSettings_PaysNoReward()
        {
            using var game = GameProcess.Start();
            game.WaitFor("はじめまして、旅の人。");
            game.Click("スキップ");
            game.WaitFor("案内を飛ばして、すぐガチャを引きますか？");
            // The skip route still goes through the guided ten-pull, and the save records it as
            // skipped.
            game.Click("ガチャへ"); // 飛ばしても 10 連だけは案内する
            FollowTutorial(game, () => game.ReadJson("save.json").GetProperty("TutorialStep").GetInt32() == 99);
            Assert.True(game.ReadJson("save.json").GetProperty("TutorialSkipped").GetBoolean());
            game.Click("閉じる");
            // After the skip route ends, another guided stretch runs until the exchange tip is
            // recorded.
            FollowTutorial(game, () => game.ReadJson("save.json").GetProperty("TipsSeen").EnumerateArray().Any(t => t.GetString() == "exchange"));
            game.Click("← 戻る");

            string saved = game.ReadFile("save.json");
            game.Click("設定");
            game.Click("遊び方を見る");
            // The replay runs until the practice message appears; the save and the coins must stay
            // as they were, at 1000 - 900 = 100.
            var pointers = FollowTutorial(game, () => game.Screen().Contains("練習のため報酬はありません"));
            Assert.Contains("長押し", pointers);
            Assert.Equal(saved, game.ReadFile("save.json"));
            Assert.Equal(1000 - 900, game.Coins);
            game.Click("タイトルへ");
            game.WaitFor("対戦開始");
        }

        /// <summary>案内の層（暗幕から後ろ）の行。出ていなければ null。</summary>
        private static List<string> Overlay(string screen)
        {
            var lines = screen.Split('\n').ToList();
            // The guide layer starts at the first tap line whose name begins with [Dim and runs to
            // the end of the dump.
            int at = lines.FindIndex(l => l.StartsWith("tap: [Dim"));
            return at < 0 ? null : lines.Skip(at).ToList();
        }

        /// <summary>
        /// Guide lines that are pointer arrows, pointer labels or the speaker's name, which Bubble
        /// skips.
        /// </summary>
        private static readonly string[] GuideMarks = { "text: ▼", "text: ▲", "text: タップ", "text: 長押し", "text: リン" };

        /// <summary>吹き出しの文。</summary>
        private static string Bubble(string screen) =>
            Overlay(screen)?.Where(l => l.StartsWith("text: ") && !GuideMarks.Contains(l)).Select(l => l.Substring(6)).FirstOrDefault();

        /// <summary>
        /// 案内に従って進める：吹き出しを読み、指が「タップ」「長押し」と示すものを押す（暗幕に塞がれていない一つ）。
        /// 案内が無い対戦の番では、先頭の手札を置ける所に置く。見た指の種類を返す。
        /// </summary>
        private static List<string> FollowTutorial(GameProcess game, Func<bool> done)
        {
            var pointers = new List<string>();
            // At most 600 rounds; if done never holds, the final assert reports the screen.
            for (int i = 0; i < 600 && !done(); i++)
            {
                string screen = game.Screen();
                var overlay = Overlay(screen);
                if (overlay == null)
                {
                    // Character detail can open with no guide over it; its close button is retried
                    // each round until it is no longer disabled.
                    if (screen.Contains("text: キャラ詳細")) // 開き終わって押せるようになったら閉じる
                    {
                        if (game.Send("click 閉じる").StartsWith("! disabled")) game.Do("wait 0.1");
                        continue;
                    }
                    if (screen.Contains("button: 速さ ×1")) game.Click("速さ ×1"); // 案内の出ていない間に速める
                    // The turn is read before the 0.3 wait, but a move is made only if no guide
                    // has appeared during that wait.
                    bool myTurn = screen.Contains("text: 手札から駒を選んでください");
                    game.Do("wait 0.3"); // 自分の番でも、案内が出るなら先に出る
                    screen = game.Screen();
                    if (myTurn && Overlay(screen) == null) PlayAnyMove(game, screen);
                    continue;
                }
                // 吹き出しを読む：2 回押しても文が変わらなくなるまで（1 回目は文字送りを終える）
                for (string text = Bubble(screen); text != null;)
                {
                    // A refused click ends the reading. Otherwise each round clicks twice, because
                    // the first click may only finish typing out the text, and reading stops once
                    // the text no longer changes.
                    if (game.Send("click Bubble").StartsWith("! ")) break;
                    game.Send("click Bubble");
                    string now = Bubble(game.Screen());
                    if (now == text) break;
                    text = now;
                }
                screen = game.Screen();
                overlay = Overlay(screen);
                // Only the first tap or hold pointer in the guide layer is followed.
                string pointer = overlay?.FirstOrDefault(l => l == "text: タップ" || l == "text: 長押し");
                if (pointer == null) continue;
                pointers.Add(pointer.Substring(6));
                string verb = pointer.EndsWith("長押し") ? "hold " : "click ";
                // The candidates are the lines above the guide layer; for example, a 50-line dump
                // with a 12-line layer gives the first 38. Each candidate is tried in order until
                // one press is not refused.
                var targets = Clickables(screen.Split('\n').Take(screen.Split('\n').Length - overlay.Count));
                string pressed = targets.FirstOrDefault(t => !game.Send(verb + "\"" + t + "\"").StartsWith("! "));
                Assert.True(pressed != null, "nothing under the pointer\n" + screen);
            }
            Assert.True(done(), game.Screen());
            return pointers;
        }

        /// <summary>押せる物の名前（ラベルか、無ければ GameObject 名）。</summary>
        private static IEnumerable<string> Clickables(IEnumerable<string> lines) =>
            lines.Where(l => l.StartsWith("tap: ") || l.StartsWith("button: ")).Where(l => !l.EndsWith("[disabled]"))
                .Select(l => l.Substring(l.IndexOf(": ") + 2))
                .Select(l => l.StartsWith("[") && l.EndsWith("]") ? l.Substring(1, l.Length - 2) : l).Distinct();

        /// <summary>
        /// Ordered by distance from the point between columns d and e and rows 4 and 5: d4, d5, e4
        /// and e5 score 1 and come first, a1 and h8 score 7 and come last, and ties keep the
        /// column-then-row order.
        /// </summary>
        private static readonly string[] CellsFromCentre =
            (from c in "abcdefgh" from r in "12345678" orderby Math.Abs(c - 'd' - 0.5) + Math.Abs(r - '4' - 0.5) select "Cell_" + c + r).ToArray();

        /// <summary>先頭の手札を選び、置けるマスを真ん中から探して置く（置けないマスは「そこには置けません」）。</summary>
        private static void PlayAnyMove(GameProcess game, string screen)
        {
            // The first hand card is the first clickable name that begins with an element mark
            // followed by " / ".
            game.Do("click \"" + Clickables(screen.Split('\n')).First(l => l.StartsWith("炎 / ") || l.StartsWith("水 / ") || l.StartsWith("風 / ")) + "\"");
            foreach (string cell in CellsFromCentre)
            {
                game.Do("click " + cell);
                // If every cell shows the refusal, the method returns with the card selected and
                // nothing placed.
                if (!game.Screen().Contains("そこには置けません")) return;
            }
        }
    }
}
