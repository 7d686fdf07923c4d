using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class BattleJobTests
    {
        private static int Coins(GameProcess game) =>
            int.Parse(Regex.Match(game.ReadFile("save.json"), "\"Coins\": (\\d+)").Groups[1].Value);

        /// <summary>
        /// One move as a user makes it on their turn: the rightmost hand card, then cells until the game takes one
        /// (no "そこには置けません"), empty cells next to a stone first. The stones come from the battle log.
        /// </summary>
        private static string PlayMove(GameProcess game, HashSet<string> stones)
        {
            foreach (Match m in Regex.Matches(game.Screen(), "を([a-h][1-8])に置いた")) stones.Add(m.Groups[1].Value);
            game.Click("Card");
            var cells = from y in "12345678" from x in "abcdefgh" let c = $"{x}{y}" where !stones.Contains(c)
                        orderby stones.Any(s => Math.Abs(s[0] - x) <= 1 && Math.Abs(s[1] - y) <= 1) descending select c;
            foreach (string cell in cells.ToList())
            {
                game.Click("Cell_" + cell);
                if (!game.Screen().Contains("そこには置けません")) { stones.Add(cell); return cell; }
            }
            throw new Xunit.Sdk.XunitException("no cell took the piece\n" + game.Screen());
        }

        [Fact]
        public void CpuBattle_HardSecond_PlayedByClicksToTheResult_PaysItsCoins_ThenRetryAndEarlySurrenderPaysNothing()
        {
            using var game = GameProcess.StartWithFrames(0.1f);
            game.SkipTutorialToTitle();
            Assert.Equal(100, Coins(game));
            foreach (string label in new[] { "おためし", "つよい", "後攻", "対戦開始", "速さ ×1" }) game.Click(label);
            game.WaitFor("CPU（黒）の先攻です");

            var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
            for (int turn = 0; !game.Screen().Contains("button: もう一度"); turn++)
            {
                Assert.True(turn < 200, "the battle did not end\n" + game.Screen());
                if (!game.Send("waitfor 手札から駒を選んでください 2").StartsWith("! ")) PlayMove(game, stones);
            }
            // つよい: 勝ち 150、負け・引き分け 40
            string result = game.Screen();
            int pay = result.Contains("text: 勝利！") ? 150 : 40;
            Assert.Contains("text: +" + pay, result);
            Assert.Equal(100 + pay, Coins(game));

            // もう一度 is the same setup; surrendering before 5 moves of one's own pays nothing.
            game.Click("もう一度");
            game.WaitFor("CPU（黒）の先攻です");
            Assert.Contains("CPU（黒）　つよい", game.Screen());
            game.Click("降参");
            game.Click("続ける");
            game.Click("降参");
            game.Click("降参する");
            game.WaitFor("降参しました（序盤の降参は報酬なし）");
            Assert.Equal(100 + pay, Coins(game));
        }

        [Fact]
        public void CpuBattle_NormalFirst_MistakesAndDetail_SurrenderAfterFiveMovesPaysHalfTheLoss()
        {
            using var game = GameProcess.StartWithFrames(0.1f);
            game.SkipTutorialToTitle();
            game.Click("マイデッキ");
            Assert.Contains("使えるマイデッキがありません。デッキ編集で16枚そろえよう", game.Screen());
            Assert.StartsWith("! disabled", game.Send("click 対戦開始"));
            foreach (string label in new[] { "おためし", "ふつう", "先攻", "対戦開始" }) game.Click(label);
            game.WaitFor("手札から駒を選んでください");
            Assert.Contains("あなた（白）の先攻です", game.Screen());

            game.Click("Cell_d3");
            Assert.Contains("text: 先に手札から駒を選んでください", game.Screen());
            game.Click("Card");
            game.Click("Cell_d4");
            Assert.Contains("text: そこには置けません", game.Screen());
            game.Do("rclick Cell_d4");
            game.WaitFor("手札から駒を選んでください");

            // Long press on a hand card, and on the cell of the first piece placed, opens that character's detail.
            game.Do("hold Card 0.8");
            game.WaitFor("キャラ詳細");
            game.Click("閉じる");
            var stones = new HashSet<string> { "d4", "e4", "d5", "e5" };
            string cell = PlayMove(game, stones);
            string card = Regex.Match(game.Screen(), "あなたは「(.+?)」を" + cell + "に置いた").Groups[1].Value;
            game.Do("hold Cell_" + cell + " 0.8");
            game.WaitFor("キャラ詳細");
            Assert.Contains("text: " + card + "\n", game.Screen());
            game.Click("閉じる");

            for (int i = 1; i < 5; i++)
            {
                game.WaitFor("手札から駒を選んでください");
                PlayMove(game, stones);
            }
            game.Click("降参");
            game.Click("降参する");
            // ふつう: 負け 30 の半分
            game.WaitFor("降参しました　+15 コイン");
            Assert.Equal(115, Coins(game));
        }
    }
}
