/*
 * Holds the whole mutable state of a match. Clone returns a copy with its own board, players and
 * Rng, which lets Preview resolve a move without touching the live game.
 */
namespace DalneLio.Core
{
    /// <summary>対戦状態</summary>
    public sealed class GameState
    {
        public Board Board;
        public PlayerState[] Players = new PlayerState[2];
        public int Current;             // 現在手番（0 or 1）
        public int TurnNumber;          // 何手目か（1始まり）
        public int ConsecutivePasses;   // 連続パス数（2で決着）
        public bool IsOver;
        public int Winner = -1;         // 0 or 1。引き分け・未決着は -1
        public Rng Rng;
        public GameRules Rules = GameRules.Standard;

        public PlayerState CurrentPlayer { get { return Players[Current]; } }
        public PlayerState Opponent { get { return Players[1 - Current]; } }

        public GameState Clone()
        {
            // MemberwiseClone copies the plain values and shares Rules, whose properties are
            // read-only; the other reference fields are then replaced with their own clones.
            var s = (GameState)MemberwiseClone();
            s.Board = Board.Clone();
            s.Players = new[] { Players[0].Clone(), Players[1].Clone() };
            s.Rng = Rng.Clone();
            return s;
        }
    }
}
