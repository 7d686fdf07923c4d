/*
 * Result holders that Simulation fills in: round-robin totals, a single-deck challenge and
 * per-card output. The derived rates fall back to 0.5 or 0 when their denominator is zero.
 * Warnings checks the round-robin figures against fixed target ranges.
 */
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// デッキごとの AI 対戦（総当たり）を集計した結果。
    /// </summary>
    public sealed class SimulationReport
    {
        public IReadOnlyList<DeckDefinition> Decks;
        public int GamesPerPair;               // 1 組の対戦数
        public Difficulty Difficulty0, Difficulty1;
        public long ElapsedMs;

        public int[] DeckGames;                // そのデッキが出た対戦数
        public int[] DeckWins;                 // そのデッキの勝ち数
        public int[,] PairWins;                // [i, j] = i 側の勝ち数
        public int[,] PairGames;               // [i, j] の対戦数

        public int Total;                      // 対戦総数
        public int FirstWins;                  // 先攻プレイヤーの勝ち数
        public int Decided;                    // 勝敗がついた数（引き分け除く）
        public int Draws;
        public int Knockouts;                  // HP0 での決着数
        public int BoardEnds;
        public int MoveLimits;                 // 手数打ち切り
        public int CrestVictories;             // Crest による勝ち数
        public GameRules Rules;                // 検証に使ったルール

        public long CrestLits;
        public long CrestSteals;
        public long CrestStrikeDamage;
        public long WinnerCrests;
        public long LoserCrests;
        public int CrestLeaderWins;
        public int CrestLeaderGames;

        public long MovesSum;                  // 手数の合計（平均を出すため）
        public long PassesSum;                 // パスの回数の合計

        /// <summary>
        /// With no decided games it is 0.5, inside the 40–60% band, so the first-player check stays
        /// quiet.
        /// </summary>
        public double FirstWinRate { get { return Decided == 0 ? 0.5 : (double)FirstWins / Decided; } }
        public double AverageMoves { get { return Total == 0 ? 0 : (double)MovesSum / Total; } }
        public double AveragePasses { get { return Total == 0 ? 0 : (double)PassesSum / Total; } }
        public double KnockoutRate { get { return Total == 0 ? 0 : (double)Knockouts / Total; } }

        public double DeckWinRate(int i)
        {
            // A deck with no games counts as 0.5, inside the 35–65% band, so it raises no warning.
            return DeckGames[i] == 0 ? 0.5 : (double)DeckWins[i] / DeckGames[i];
        }

        /// <summary>警告の一覧（目安の外にあるデッキなど）。</summary>
        public List<string> Warnings()
        {
            var list = new List<string>();
            for (int i = 0; i < Decks.Count; i++)
            {
                double wr = DeckWinRate(i);
                if (wr < 0.35 || wr > 0.65)
                    list.Add(Decks[i].Id + " の勝率が目安（35〜65%）の外");
            }
            if (FirstWinRate < 0.4 || FirstWinRate > 0.6) list.Add("先攻勝率が目安（40〜60%）の外");
            // Warns when knockouts are half or fewer: 5 of 10 warns, 6 of 10 does not, and zero
            // games also warns.
            if (Knockouts * 2 <= Total) list.Add("HP0 での決着が多数派になっていない");
            if (MoveLimits > 0) list.Add("手数上限に達した対戦がある（無限ループの疑い）");
            return list;
        }
    }

    /// <summary>
    /// ある 1 つのデッキを相手デッキ群と対戦させたときの集計。
    /// </summary>
    public sealed class ChallengeReport
    {
        public DeckDefinition Challenger;
        public int Games;          // 対戦数（引き分けを含む）
        public int Wins;
        public int Draws;          // 引き分け
        public long MovesSum;

        /// <summary>
        /// Draws are left out of the denominator: 6 wins and 2 draws in 10 games give 6/8 = 0.75.
        /// </summary>
        public double WinRate { get { return Games - Draws == 0 ? 0.5 : (double)Wins / (Games - Draws); } }
        public double AverageMoves { get { return Games == 0 ? 0 : (double)MovesSum / Games; } }
    }

    /// <summary>
    /// カード 1 枚ぶんの出力の集計。
    /// </summary>
    public sealed class CardOutput
    {
        public string CardId;
        public int Placements;          // 置かれた回数
        public long PlaceDamage;        // 置いたときの打撃
        public long ComboDamage;        // コンボの打撃
        public long Heal;               // 回復

        /// <summary>
        /// Combo and placement damage both count per placement.
        /// </summary>
        public double DamagePerPlacement { get { return Placements == 0 ? 0 : (double)(PlaceDamage + ComboDamage) / Placements; } }
        /// <summary>
        /// ValuePerPlacement adds this at 0.8 to the damage per placement.
        /// </summary>
        public double HealPerPlacement { get { return Placements == 0 ? 0 : (double)Heal / Placements; } }

        /// <summary>1 回あたりの出力（打撃と回復を合わせた値）。</summary>
        public double ValuePerPlacement { get { return DamagePerPlacement + HealPerPlacement * 0.8; } }
    }
}
