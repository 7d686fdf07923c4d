/*
 * Exercises GameEngine, a flipping-piece board game on an 8×8 board where each move that flips
 * pieces deals damage to the other player's HP. Mono decks make every hand predictable, and Game
 * swaps in an empty board with hand-placed pieces to set up edge, full-board and no-move endings.
 * It covers legal-move listing, preview versus play, element multipliers, poison ticks, the
 * game-over rules, and whether a stronger AI beats a weaker one across seeds and seats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests
{
    public class GameEngineTests
    {
        // 16 copies of one card, so the hand is known whatever the shuffle
        internal static DeckDefinition Mono(string id) => new DeckDefinition(id, id, id, Enumerable.Repeat(id, 16).ToList(), "");

        static BoardPos P(int x, int y) => new BoardPos(x, y);

        /// <summary>
        /// Builds a normal game, then replaces its board so only the listed pieces exist; they
        /// carry no card id.
        /// </summary>
        static GameState Game(string deck0, string deck1, params (int owner, int x, int y)[] pieces)
        {
            var s = GameEngine.CreateGame(Mono(deck0), Mono(deck1), 1, 0);
            s.Board = new Board();
            foreach (var p in pieces) s.Board.Set(P(p.x, p.y), new Piece(p.owner, null));
            return s;
        }

        [Fact]
        public void CpuBattle_CreatePreviewAndPlay_FlipsAndDamages()
        {
            var s = GameEngine.CreateGame(Mono("f_ryuu"), Mono("g_kogarashi"), 1, 0);
            Assert.Equal(new[] { 8000, 8400 }, s.Players.Select(p => p.Hp));   // 後攻 +400
            Assert.Equal(4, s.Players[0].Hand.Count);
            // The four opening squares are asserted in this exact order, so GetLegalMoves must
            // keep it.
            Assert.Equal(new[] { P(3, 2), P(2, 3), P(5, 4), P(4, 5) }, GameEngine.GetLegalMoves(s));
            Assert.True(GameEngine.IsLegalMove(s, 0, P(3, 2)));

            Assert.Equal(515, GameEngine.Preview(s, 0, P(3, 2)).Damage);        // 500 × 炎→風 1.03
            // Preview computes the damage without applying it, so HP is still 8400.
            Assert.Equal(8400, s.Players[1].Hp);

            var events = new List<BattleEvent>();
            var r = GameEngine.PlayMove(s, 0, P(3, 2), events);
            Assert.Equal(1, r.Flips);
            Assert.Equal(515, r.Damage);
            Assert.Equal(7885, s.Players[1].Hp);
            // A flipped piece changes owner but keeps its null card id; only the placed piece
            // carries the played card.
            Assert.Equal(0, s.Board.Get(P(3, 3)).Owner);
            Assert.Null(s.Board.Get(P(3, 3)).CardId);
            Assert.Equal("f_ryuu", s.Board.Get(P(3, 2)).CardId);
            // The hand is refilled to 4 after the card is played.
            Assert.Equal(4, s.Players[0].Hand.Count);
            // The turn passes to player 1, and the turn number moves from 1 to 2.
            Assert.Equal((1, 2), (s.Current, s.TurnNumber));
            Assert.Contains(events, e => e.Type == BattleEventType.Damage && e.Message == "CPUに515ダメージ（属性有利！）");
        }

        [Theory]
        [InlineData("a_toudo", 490)]   // 水は炎に有利 → 0.98
        [InlineData("f_garo", 500)]    // 同じ属性 → 1
        public void Damage_FollowsElementOfDefendingLeader(string defender, int damage)
        {
            // Only the defending deck varies, so the damage shows that deck's element multiplier:
            // 500 × 0.98 = 490 against water.
            var s = GameEngine.CreateGame(Mono("f_ryuu"), Mono(defender), 1, 0);
            Assert.Equal(damage, GameEngine.PlayMove(s, 0, P(3, 2)).Damage);
        }

        [Fact]
        public void TwoFlipsOnEdge_AddTenPercentAndEdgeSkill()
        {
            // Placing at (3,0) flips both player-1 pieces at (1,0) and (2,0) along the top edge.
            // The far pieces at (5,5) and (6,6) keep the game going afterwards.
            var s = Game("f_ryuu", "f_garo", (0, 0, 0), (1, 1, 0), (1, 2, 0), (1, 5, 5), (0, 6, 6));
            var events = new List<BattleEvent>();
            var r = GameEngine.PlayMove(s, 0, P(3, 0), events);
            Assert.Equal(2, r.Flips);
            // Two damage events: 500 raised by 10% for two flips gives 550, and the edge skill
            // adds 400, for 950 in all.
            Assert.Equal(new[] { 550, 400 }, events.Where(e => e.Type == BattleEventType.Damage).Select(e => e.Amount));
            Assert.Equal(8400 - 950, s.Players[1].Hp);
            Assert.False(s.IsOver);
        }

        [Fact]
        public void HpZero_EndsGameAndRefusesMoreMoves()
        {
            var s = GameEngine.CreateGame(Mono("f_ryuu"), Mono("g_kogarashi"), 1, 0);
            // The move's 515 damage exceeds the remaining 100; HP stops at 0 rather than going
            // negative.
            s.Players[1].Hp = 100;
            var events = new List<BattleEvent>();
            GameEngine.PlayMove(s, 0, P(3, 2), events);
            Assert.True(s.IsOver);
            Assert.Equal(0, s.Winner);
            Assert.Equal(0, s.Players[1].Hp);
            Assert.Equal("あなたの勝利！", events.Last().Message);
            Assert.False(GameEngine.IsLegalMove(s, 0, P(2, 3)));
            // After the game ends even a listed opening square is refused, with
            // InvalidOperationException rather than the ArgumentException used for bad moves.
            Assert.Throws<InvalidOperationException>(() => GameEngine.PlayMove(s, 0, P(2, 3)));
        }

        [Fact]
        public void PoisonAtTurnStart_CanKnockOut()
        {
            var s = GameEngine.CreateGame(Mono("f_ryuu"), Mono("g_kogarashi"), 1, 0);
            s.Players[1].Hp = 600;   // 515 from the move, then 170 poison
            s.Players[1].PoisonDamage = 170;
            s.Players[1].PoisonTurns = 3;
            var events = new List<BattleEvent>();
            GameEngine.PlayMove(s, 0, P(3, 2), events);
            Assert.Equal((true, 0), (s.IsOver, s.Winner));
            // After the move leaves 85 HP, the poison ticks at the start of player 1's turn and
            // its 170 knocks them out.
            Assert.Contains(events, e => e.Type == BattleEventType.PoisonTick && e.Target == 1 && e.Amount == 170);
        }

        [Fact]
        public void FullBoard_EndsWithPieceDifferenceDamage()
        {
            var s = Game("f_garo", "f_ryuu");
            // Fills all 64 squares for player 0, then empties (0,0) and gives (1,0) to player 1,
            // so playing (0,0) flips that piece and fills the board.
            for (int i = 0; i < 64; i++) s.Board.Set(P(i % 8, i / 8), new Piece(0, null));
            s.Board.Set(P(0, 0), Piece.Empty);
            s.Board.Set(P(1, 0), new Piece(1, null));
            var events = new List<BattleEvent>();
            GameEngine.PlayMove(s, 0, P(0, 0), events);
            Assert.Equal(3200, events.Single(e => e.Type == BattleEventType.BoardEndBonus).Amount);   // 64 枚差 × 50
            Assert.Equal(8400 - 560 - 3200, s.Players[1].Hp);
            Assert.Equal((true, 0), (s.IsOver, s.Winner));
        }

        [Fact]
        public void NeitherCanMove_TwoPassesEndTheGame()
        {
            // Playing (2,0) flips (1,0), leaving only player 0's three pieces, so neither side can
            // move and two passes end the game.
            var s = Game("f_garo", "f_ryuu", (0, 0, 0), (1, 1, 0));
            var events = new List<BattleEvent>();
            GameEngine.PlayMove(s, 0, P(2, 0), events);
            Assert.Equal(2, events.Count(e => e.Type == BattleEventType.Pass));
            // The board-end bonus is the piece difference times 50: 3 × 50 = 150.
            Assert.Equal(150, events.Single(e => e.Type == BattleEventType.BoardEndBonus).Amount);
            Assert.Equal((true, 0), (s.IsOver, s.Winner));
        }

        [Theory]
        [InlineData(4, 3, 2)]   // 手札の外
        [InlineData(0, 3, 3)]   // 埋まったマス
        [InlineData(0, 0, 0)]   // 挟めないマス
        public void IllegalMove_IsRefused(int hand, int x, int y)
        {
            var s = GameEngine.CreateGame(Mono("f_ryuu"), Mono("g_kogarashi"), 1, 0);
            Assert.False(GameEngine.IsLegalMove(s, hand, P(x, y)));
            // An illegal move previews as null instead of throwing.
            Assert.Null(GameEngine.Preview(s, hand, P(x, y)));
            // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException, which an
            // out-of-range hand index may raise.
            Assert.ThrowsAny<ArgumentException>(() => GameEngine.PlayMove(s, hand, P(x, y)));
        }

        [Theory]
        [InlineData(Difficulty.Normal, Difficulty.Easy)]
        [InlineData(Difficulty.Hard, Difficulty.Normal)]
        public void StrongerAi_WinsMostSeatBalancedGames(Difficulty strong, Difficulty weak)
        {
            // Three seeds, every preset deck mirrored on both sides, and both seats, so neither
            // the deck nor the seat order favours the strong AI.
            int wins = 0, games = 0;
            for (int seed = 1; seed <= 3; seed++)
                for (int d = 0; d < DeckPresets.All.Count; d++)
                    for (int seat = 0; seat < 2; seat++)
                    {
                        var deck = DeckPresets.All[d];
                        var r = seat == 0
                            ? AutoBattle.Run(deck, deck, strong, weak, seed * 31 + d, seed % 2)
                            : AutoBattle.Run(deck, deck, weak, strong, seed * 31 + d, seed % 2);
                        games++;
                        if (r.Winner == seat) wins++;
                    }
            // Requires at least two thirds of the games; for example, 24 games need 16 wins.
            Assert.True(wins * 3 >= games * 2, strong + " won " + wins + " of " + games + " against " + weak);
        }
    }
}
