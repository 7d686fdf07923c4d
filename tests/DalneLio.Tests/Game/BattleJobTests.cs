/*
 * Plays two CPU battles through the game's own controls and checks the coins that land in
 * save.json. The first battle is つよい with the player moving second. It is played to its result
 * screen, then replayed with もう一度 and surrendered at once. The second battle is ふつう with the
 * player moving first. It checks the refusals while placing a piece and the long-press detail,
 * then surrenders after five moves of the player's own. Both tests run at 0.1 s frames, and both
 * share one stones set with PlayMove across turns so the free cells can be worked out.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class BattleJobTests
    {
        [Fact]
        public void CpuBattle_HardSecond_PlayedByClicksToTheResult_PaysItsCoins_ThenRetryAndEarlySurrenderPaysNothing()
        {
            using var game = GameProcess.StartWithFrames(0.1f);
            game.SkipTutorialToTitle();
            // SkipTutorialToTitle leaves the new save at 100 coins, and every later coin check
            // adds the battle's pay to this base.
            Assert.Equal(100, game.Coins);
            foreach (string label in new[] { "おためし", "つよい", "後攻", "対戦開始", "速さ ×1" }) game.Click(label);
            // Moving second means the CPU plays first, so its announcement is awaited before the
            // move loop starts.
            game.WaitFor("CPU（黒）の先攻です");

            // The four middle cells hold stones at the start. PlayMove adds every cell named in
            // the battle log plus the cell it takes, so this one set keeps growing across the
            // turns.
            var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
            // The loop ends when the result screen's もう一度 button shows up. Each pass waits up to 2
            // s for the player's prompt.
            for (int turn = 0; !game.Screen().Contains("button: もう一度"); turn++)
            {
                // The cap of 200 passes turns a battle that never ends into a failure that prints
                // the screen, instead of a hang.
                Assert.True(turn < 200, "the battle did not end\n" + game.Screen());
                // Send is used instead of WaitFor because a timeout ("! " reply) is expected while
                // the CPU or an animation is busy. A move is made only when the prompt is up;
                // otherwise the loop just checks the screen again.
                if (!game.Send("waitfor 手札から駒を選んでください 2").StartsWith("! ")) game.PlayMove(stones);
            }
            // つよい: 勝ち 150、負け・引き分け 40
            string result = game.Screen();
            // Only a win pays 150, so the test need not know who won. For example, a loss pays 40
            // and leaves 140 coins.
            int pay = result.Contains("text: 勝利！") ? 150 : 40;
            Assert.Contains("text: +" + pay, result);
            Assert.Equal(100 + pay, game.Coins);

            // もう一度 is the same setup; surrendering before 5 moves of one's own pays nothing.
            game.Click("もう一度");
            game.WaitFor("CPU（黒）の先攻です");
            Assert.Contains("CPU（黒）　つよい", game.Screen());
            // The first 降参 is backed out with 続ける and the second is confirmed with 降参する. An
            // unchanged coin count then shows that the early surrender paid nothing.
            game.Click("降参");
            game.Click("続ける");
            game.Click("降参");
            game.Click("降参する");
            game.WaitFor("降参しました（序盤の降参は報酬なし）");
            Assert.Equal(100 + pay, game.Coins);
        }

        [Fact]
        public void CpuBattle_NormalFirst_MistakesAndDetail_SurrenderAfterFiveMovesPaysHalfTheLoss()
        {
            using var game = GameProcess.StartWithFrames(0.1f);
            game.SkipTutorialToTitle();
            // No saved deck has 16 cards, so マイデッキ shows a hint. Send is used for 対戦開始 because its
            // "! disabled" reply is the expected result.
            game.Click("マイデッキ");
            Assert.Contains("使えるマイデッキがありません。デッキ編集で16枚そろえよう", game.Screen());
            Assert.StartsWith("! disabled", game.Send("click 対戦開始"));
            foreach (string label in new[] { "おためし", "ふつう", "先攻", "対戦開始" }) game.Click(label);
            game.WaitFor("手札から駒を選んでください");
            Assert.Contains("あなた（白）の先攻です", game.Screen());

            // A cell clicked before a hand card is picked is refused with a hint.
            game.Click("Cell_d3");
            Assert.Contains("text: 先に手札から駒を選んでください", game.Screen());
            game.Click("Card");
            // d4 already holds a starting stone, so the picked card cannot go there.
            game.Click("Cell_d4");
            Assert.Contains("text: そこには置けません", game.Screen());
            // A right click on the cell drops the picked card, and the prompt comes back.
            game.Do("rclick Cell_d4");
            game.WaitFor("手札から駒を選んでください");

            // Long press on a hand card, and on the cell of the first piece placed, opens that character's detail.
            game.Do("hold Card 0.8");
            game.WaitFor("キャラ詳細");
            game.Click("閉じる");
            var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
            string cell = game.PlayMove(stones);
            // The card's name is read from the battle-log line for the cell PlayMove returned.
            string card = Regex.Match(game.Screen(), "あなたは「(.+?)」を" + cell + "に置いた").Groups[1].Value;
            game.Do("hold Cell_" + cell + " 0.8");
            game.WaitFor("キャラ詳細");
            // The trailing "\n" makes the name match a whole text line of the detail.
            Assert.Contains("text: " + card + "\n", game.Screen());
            game.Click("閉じる");

            // Starting at 1 adds four moves to the one already played, five of the player's own in
            // all, so this surrender is no longer an early one.
            for (int i = 1; i < 5; i++)
            {
                game.WaitFor("手札から駒を選んでください");
                game.PlayMove(stones);
            }
            game.Click("降参");
            game.Click("降参する");
            // ふつう: 負け 30 の半分
            game.WaitFor("降参しました　+15 コイン");
            // 100 + 15 = 115.
            Assert.Equal(115, game.Coins);
        }
    }
}
