/*
 * Plays one game between two AI players until it ends or reaches MoveLimit, then summarises it
 * from the final state and the event log. Run creates the game with the events list, loops
 * ChooseMove then PlayMove for the current player, and scans the events to count passes and
 * classify the ending.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// AI 同士の 1 戦の結果。
    /// </summary>
    public sealed class AutoBattleResult
    {
        public int Winner;
        public int FirstPlayer;
        public int Moves;
        public int Passes;
        public AutoBattleEnd End;
        public int Hp0;
        public int Hp1;
    }

    public static class AutoBattle
    {
        /// <summary>手数がこれに達したら打ち切る（無限ループの対策）。</summary>
        public const int MoveLimit = 200;

        /// <summary>AI を両者に付けて 1 戦する。events に進行を記録できる。</summary>
        public static AutoBattleResult Run(DeckDefinition deck0, DeckDefinition deck1,
            Difficulty diff0, Difficulty diff1, int seed, int firstPlayer, List<BattleEvent> events = null,
            GameRules rules = null)
        {
            // A supplied list is cleared, so it holds only this game's events and callers can
            // reuse one list across games.
            if (events == null) events = new List<BattleEvent>(); else events.Clear();
            GameState state = GameEngine.CreateGame(deck0, deck1, seed, firstPlayer,
                "P0", "P1", true, true, events, rules);
            // Each side's AI gets its own seed derived from the game seed, so both sides are
            // reproducible.
            var ais = new[] { new AIPlayer(diff0, seed * 7 + 1), new AIPlayer(diff1, seed * 13 + 2) };

            int moves = 0;
            while (!state.IsOver && moves < MoveLimit)
            {
                AIMove pick = ais[state.Current].ChooseMove(state);
                // Legality is checked again before playing; an illegal pick throws instead of
                // being played.
                if (!GameEngine.IsLegalMove(state, pick.HandIndex, pick.Pos))
                    throw new InvalidOperationException("AI chose an illegal move: " + pick.Pos);   // AI の不具合
                GameEngine.PlayMove(state, pick.HandIndex, pick.Pos, events);
                moves++;
            }

            int passes = 0;
            bool boardEnd = false, crest = false;
            foreach (BattleEvent e in events)
            {
                if (e.Type == BattleEventType.CrestVictory) crest = true;
                if (e.Type == BattleEventType.Pass) passes++;
                if (e.Type == BattleEventType.BoardEndBonus) boardEnd = true;
            }

            // End priority: an unfinished game is MoveLimit with Winner -1; otherwise a
            // CrestVictory event wins; otherwise a BoardEndBonus event or both players alive means
            // BoardEnd; only a finished game with a dead player and neither event is Knockout.
            return new AutoBattleResult
            {
                Winner = state.IsOver ? state.Winner : -1,
                FirstPlayer = firstPlayer,
                Moves = moves,
                Passes = passes,
                End = !state.IsOver
                    ? AutoBattleEnd.MoveLimit
                    : crest ? AutoBattleEnd.CrestVictory
                    : boardEnd || (!state.Players[0].IsDead && !state.Players[1].IsDead)
                        ? AutoBattleEnd.BoardEnd
                        : AutoBattleEnd.Knockout,
                Hp0 = state.Players[0].Hp,
                Hp1 = state.Players[1].Hp
            };
        }
    }
}
