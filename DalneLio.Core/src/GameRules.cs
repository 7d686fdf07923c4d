/*
 * Holds a crest setup that GameEngine reads during each move: which cells are crests, the damage
 * bonus per crest held, the strike damage dealt on lighting a crest, and whether holding every
 * crest wins. The constructor checks and copies the cell list, and all properties are read-only
 * after construction. CrestLayout turns the names in LayoutNames into fixed four-cell patterns
 * that can be passed to the constructor. CrestsHeld supplies both the damage bonus and the victory
 * check.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// 試合の勝敗と仕掛けに関わる決まり。
    ///
    /// 通常戦は「本人のHPを0にする」か「終局時に残りHPが多い」で勝つ。
    /// それとは別に紋章（crest）のルールを足せる。紋章は盤の上の何マスか。
    /// 一手でそのマスが自分のものになったら「点灯」する（すでに自分の紋章なら何も起きない）。
    ///
    /// ・紋章の力：持っている紋章1つにつき、自分が出すダメージが CrestPowerPercent% 上がる
    /// ・紋章の一撃：点灯すると相手に CrestStrikeDamage ダメージ（守りで減る）
    /// ・紋章の制覇：CrestVictory なら、紋章をすべて自分のものにした側がその場で勝つ
    ///
    /// 標準（既定）は紋章を置かず、勝敗も従来どおり。
    /// </summary>
    public sealed class GameRules
    {
        public const int DefaultCrestPowerPercent = 6;
        public const int DefaultCrestStrikeDamage = 300;

        /// <summary>
        /// Standard has no crests, so HasCrests is false and GameEngine skips the crest snapshot,
        /// strikes and victory check entirely.
        /// </summary>
        public static readonly GameRules Standard = new GameRules(
            crests: new List<BoardPos>(),
            crestPowerPercent: DefaultCrestPowerPercent,
            crestStrikeDamage: DefaultCrestStrikeDamage,
            crestVictory: false);

        /// <summary>
        /// These are the same names that CrestLayout accepts.
        /// </summary>
        public static readonly string[] LayoutNames = { "inner", "x", "edge" };

        public IReadOnlyList<BoardPos> Crests { get; }
        public int CrestPowerPercent { get; }
        public int CrestStrikeDamage { get; }
        public bool CrestVictory { get; }

        public bool HasCrests { get { return Crests.Count > 0; } }

        public GameRules(IReadOnlyList<BoardPos> crests,
                         int crestPowerPercent = DefaultCrestPowerPercent,
                         int crestStrikeDamage = DefaultCrestStrikeDamage,
                         bool crestVictory = false)
        {
            if (crests == null) throw new ArgumentNullException("crests");
            // The cells are copied into a new list, so later changes to the caller's collection do
            // not affect these rules. Off-board and duplicate cells are rejected, so each crest
            // counts once.
            var list = new List<BoardPos>();
            foreach (var c in crests)
            {
                if (!Board.InBounds(c.X, c.Y))
                    throw new ArgumentOutOfRangeException("crests", "盤の外: " + c);
                if (list.Contains(c)) throw new ArgumentException("同じマスが 2 回: " + c, "crests");
                list.Add(c);
            }
            if (crestPowerPercent < 0) throw new ArgumentOutOfRangeException("crestPowerPercent");
            if (crestStrikeDamage < 0) throw new ArgumentOutOfRangeException("crestStrikeDamage");
            Crests = list;
            CrestPowerPercent = crestPowerPercent;
            CrestStrikeDamage = crestStrikeDamage;
            // Victory is forced off without crests, because holding all of zero crests would
            // otherwise satisfy the victory check at once.
            CrestVictory = crestVictory && list.Count > 0;
        }

        /// <summary>
        /// 紋章の置き方（呼び名）。内側四隅／外周X字角／辺中央十字。知らない名前なら null。
        /// </summary>
        public static BoardPos[] CrestLayout(string name)
        {
            switch (name)
            {
                case "inner": // 内側四隅 (2,2)(5,2)(2,5)(5,5)
                    return new[] { P(2, 2), P(5, 2), P(2, 5), P(5, 5) };
                case "x": // 外周X字角 (1,1)(6,1)(1,6)(6,6)
                    return new[] { P(1, 1), P(6, 1), P(1, 6), P(6, 6) };
                case "edge": // 辺中央十字 (3,0)(7,3)(4,7)(0,4)
                    return new[] { P(3, 0), P(7, 3), P(4, 7), P(0, 4) };
                default:
                    return null;
            }
        }

        static BoardPos P(int x, int y) { return new BoardPos(x, y); }

        public bool IsCrest(BoardPos p)
        {
            // This is a linear scan using BoardPos equality.
            for (int i = 0; i < Crests.Count; i++) if (Crests[i] == p) return true;
            return false;
        }

        public int CrestsHeld(Board b, int player)
        {
            // Example: in the inner layout, owning (2,2) and (5,5) gives 2, which at the default
            // 6% adds 12% crest power.
            int n = 0;
            for (int i = 0; i < Crests.Count; i++)
                if (b.Get(Crests[i]).Owner == player) n++;
            return n;
        }
    }
}
