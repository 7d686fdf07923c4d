/*
 * Picks a hand card and board cell for the player to move by scoring each distinct card on each
 * legal cell of a cloned game state. ChooseMove gathers candidates from Evaluate and returns the
 * best lethal one at once. Otherwise it sorts by score and takes the top move, or on Easy a random
 * move from the upper half. Evaluate adds damage, healing and StatusGain; Easy stops there with
 * noise, other levels add shape, mobility, kept-card, combo and Crest terms, and Hard subtracts
 * BestReplyValue. Besides Difficulty, the seeded rng is the only instance state.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// カードデュエルの AI。
    /// Easy（評価の上位半分から無作為に選ぶ）/ Hard（盤面の形・相手の応手まで見る）。
    /// </summary>
    public sealed class AIPlayer
    {
        /// <summary>
        /// Weights that bring each term to the damage scale: a cell's shape weight is multiplied by
        /// 4, each legal reply left to the foe costs 8, healing counts at 0.8 of damage, and the
        /// Hard reply and endgame piece terms count at 0.6.
        /// </summary>
        private const float PositionScale = 4f;
        private const float MobilityWeight = 8f;
        private const float HealWeight = 0.8f;
        private const float ReplyWeight = 0.6f;

        /// <summary>
        /// Base score of a winning move; the move's damage is added so that among several wins the
        /// hardest-hitting one is taken.
        /// </summary>
        private const float LethalScore = 1000000f;

        /// <summary>
        /// Scales for status skills and for keeping a card; on Hard only 0.4 of the shield estimate
        /// is counted, elsewhere all of it.
        /// </summary>
        private const float PoisonWeight = 0.9f;
        private const float BuffWeight = 0.8f;
        private const float ShieldWeight = 0.8f;
        private const float HardShieldShare = 0.4f;
        private const float KeepWeight = 0.8f;
        private const float ComboPotentialWeight = 0.5f;

        /// <summary>Crest の価値を見込む手数の上限。</summary>
        private const int CrestHorizon = 3;
        /// <summary>
        /// Half the Crest strike damage is credited per point of Crest balance change in Evaluate's
        /// swing estimate.
        /// </summary>
        private const float CrestStrikeShare = 0.5f;
        private const float CrestWeight = 1f;
        /// <summary>裏返し数に比例するスキルで見込む裏返し枚数。</summary>
        private const float TypicalFlips = 3f;
        /// <summary>カードの威力に掛ける補正。</summary>
        private const float TypicalFlipFactor = 1.2f;

        /// <summary>
        /// One scored option; HandIndex is the first index of its card ID in the hand, and Lethal
        /// marks moves that kill the foe or complete the Crest win.
        /// </summary>
        private struct Candidate
        {
            public int HandIndex;
            public BoardPos Pos;
            public float Score;
            public bool Lethal;
        }

        /// <summary>盤面の形の基本点。</summary>
        private static readonly int[] PositionWeights = {
            100, -20, 10, 5, 5, 10, -20, 100,
            -20, -50, -2, -2, -2, -2, -50, -20,
            10,  -2,  1,  1, 1, 1, -2,  10,
             5,  -2,  1,  0, 0, 1, -2,   5,
             5,  -2,  1,  0, 0, 1, -2,   5,
            10,  -2,  1,  1, 1, 1, -2,  10,
           -20, -50, -2, -2, -2, -2, -50, -20,
           100, -20, 10,  5, 5, 10, -20, 100
        };

        public Difficulty Difficulty { get; }

        /// <summary>
        /// Seeded in the constructor; it drives the Easy band draw and the noise that Evaluate adds
        /// to each score.
        /// </summary>
        private readonly Rng rng;

        public AIPlayer(Difficulty difficulty, int seed)
        {
            Difficulty = difficulty;
            rng = new Rng(seed);
        }

        /// <summary>現在手番のプレイヤーの手を選ぶ。必ず合法手を返す。</summary>
        public AIMove ChooseMove(GameState s)
        {
            if (s == null) throw new ArgumentNullException("s");
            if (s.IsOver) throw new InvalidOperationException("Game is already over.");

            int me = s.Current;
            List<BoardPos> legal = s.Board.GetLegalMoves(me);
            List<string> hand = s.Players[me].Hand;
            // Throws rather than returning a pass when no cell or no card is available.
            if (legal.Count == 0 || hand.Count == 0)
                throw new InvalidOperationException("No legal move for the current player.");

            var candidates = new List<Candidate>(legal.Count * hand.Count);
            foreach (int h in DistinctHandIndices(hand))   // 同じ ID のカードは同じ手になる
            {
                foreach (BoardPos pos in legal)
                {
                    candidates.Add(Evaluate(s, me, h, pos));
                }
            }

            // 詰みがあれば迷わない（点数も高いほうを選ぶ）。
            Candidate lethal = default(Candidate);
            bool found = false;
            foreach (Candidate c in candidates)
            {
                // Strict > keeps the first of equal lethal scores; lethal moves skip the sort and
                // the Easy draw, so every difficulty takes a kill.
                if (c.Lethal && (!found || c.Score > lethal.Score)) { lethal = c; found = true; }
            }
            if (found) return ToMove(lethal);

            // Descending order, so index 0 is the best move and the Easy band below is taken
            // from the top.
            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));

            if (Difficulty == Difficulty.Easy)
            {
                // 上位半分から無作為に選ぶ。
                int band = Math.Max(1, (candidates.Count + 1) / 2);
                return ToMove(candidates[rng.Next(band)]);
            }
            // Non-Easy levels take the top score; the sub-one noise added in Evaluate decides near
            // ties.
            return ToMove(candidates[0]);
        }

        private static AIMove ToMove(Candidate c)
        {
            return new AIMove { HandIndex = c.HandIndex, Pos = c.Pos, Score = c.Score };
        }

        /// <summary>
        /// Yields the first index of each card ID, so a hand [A, B, A] gives 0 and 1; the quadratic
        /// scan runs over the hand only.
        /// </summary>
        private static IEnumerable<int> DistinctHandIndices(List<string> hand)
        {
            for (int i = 0; i < hand.Count; i++)
            {
                bool seen = false;
                for (int j = 0; j < i; j++)
                    if (hand[j] == hand[i]) { seen = true; break; }
                if (!seen) yield return i;
            }
        }

        /// <summary>1 手を評価する（高い値が良い手）。</summary>
        private Candidate Evaluate(GameState s, int me, int handIndex, BoardPos pos)
        {
            int foe = 1 - me;
            CardDefinition card = CardDatabase.Get(s.Players[me].Hand[handIndex]);

            // Trial placements happen on a clone so the real state s is untouched; null means no
            // events are recorded.
            GameState after = s.Clone();
            MoveResult result = GameEngine.ResolvePlacement(after, handIndex, pos, null);

            var c = new Candidate { HandIndex = handIndex, Pos = pos };

            // 相手を倒せる手、Crest をすべて押さえる手は勝ち。
            GameRules rules = s.Rules ?? GameRules.Standard;
            // A Crest win needs CrestVictory on and every listed Crest held by me after the move.
            bool crestWin = rules.CrestVictory
                && rules.CrestsHeld(after.Board, me) == rules.Crests.Count;
            if (after.Players[foe].IsDead || crestWin)
            {
                c.Lethal = true;
                c.Score = LethalScore + result.Damage;
                return c;
            }

            // Base value is immediate damage plus healing at 0.8, e.g. 300 damage and 100 healing
            // give 380.
            float score = result.Damage + result.Heal * HealWeight;

            // 状態付きスキルの価値。
            score += StatusGain(s, after, me,
                Difficulty == Difficulty.Hard ? HardShieldShare : 1f);

            // 毒で倒しきれるなら、それを優先する。
            PlayerState foeAfter = after.Players[foe];
            // When one poison tick is at least the foe's HP, the move ranks at 500000 plus damage,
            // above everything but lethal moves; it is not flagged Lethal, so ChooseMove reaches
            // it through the sort rather than the lethal shortcut.
            if (foeAfter.PoisonTurns > 0 && foeAfter.Hp <= foeAfter.PoisonDamage)
            {
                c.Score = 500000f + result.Damage;
                return c;
            }

            if (Difficulty == Difficulty.Easy)
            {
                // Easy returns here with up to 50 points of noise, so shape, mobility and Crests
                // are weighed on Normal and Hard, and replies only on Hard.
                c.Score = score + (float)rng.NextDouble() * 50f;   // 同点帯での迷い
                return c;
            }

            // 盤面の形・このカードのスキルが生きるか・返ってくる手を見る。
            score += PositionValue(s.Board, pos) * PositionScale;
            // Subtracts part of the place skill's worth when its condition fails on this cell;
            // flips from the real resolution feed the FlipsAtLeast check.
            score -= ConditionalSkillWaste(card, pos, s, me, result.Flips);

            // カードを手元に残す価値。盤面が空いているほど大きく見る。
            int emptiesBefore = Empties(s.Board);
            // Integer halving, then /4, capped at 1: 20 empty cells give 0.8, 5 give (2/4)*0.8 =
            // 0.4, so spending a strong card early costs more.
            float freedom = KeepWeight * Math.Min(1f, (emptiesBefore / 2) / 4f);
            score -= TypicalValue(card) * freedom;

            // コンボスキルが生きる形に、味方の札を並べる手。
            score += (ComboBoardValue(after.Board, me) - ComboBoardValue(s.Board, me))
                     * ComboPotentialWeight;

            // Crest の持ち数の差が動く手は、その後の数手ぶんの価値を見込む。
            if (rules.HasCrests)
            {
                // Crest balance is my count minus the foe's, so taking a Crest from the foe moves
                // it by 2.
                int myBefore = rules.CrestsHeld(s.Board, me) - rules.CrestsHeld(s.Board, foe);
                int myAfter = rules.CrestsHeld(after.Board, me) - rules.CrestsHeld(after.Board, foe);
                if (myAfter != myBefore)
                {
                    // The number of moves the change is expected to count for: Empties/2 clamped
                    // to 1..3.
                    int lifetime = Math.Max(1, Math.Min(CrestHorizon, Empties(after.Board) / 2));
                    // With CrestPowerPercent 10, expected hand damage 600, lifetime 3 and strike
                    // 200, gain is 0.1*600*3 + 200*0.5 = 280 per point of balance change.
                    float gain = rules.CrestPowerPercent / 100f
                        * ExpectedHandDamage(after.Players[me]) * lifetime
                        + rules.CrestStrikeDamage * CrestStrikeShare;
                    score += (myAfter - myBefore) * gain * CrestWeight;
                }
            }

            // 相手に残る手の多さ。
            int foeLegal = after.Board.GetLegalMoves(foe).Count;
            // Each legal reply costs 8, e.g. 10 replies subtract 80; the next line adds 150 when
            // the foe is left with none.
            score -= foeLegal * MobilityWeight;
            if (foeLegal == 0) score += 150f;   // パスに追い込める手

            // 終盤に近い局面では枚数も見る。
            if (Empties(after.Board) <= 12)
                score += (after.Board.Count(me) - after.Board.Count(foe)) * 50 * ReplyWeight;

            // 相手の最善の応手の怖さ。
            if (Difficulty == Difficulty.Hard)
            {
                // Hard only: the foe's best reply is scaled by 0.6, and a reply that kills me
                // costs 500000, pushing this move below any non-losing option.
                float fear = BestReplyValue(after, me, out bool oppLethal);
                if (oppLethal) score -= 500000f;
                score -= fear * ReplyWeight;
            }

            // Noise below 1 from NextDouble separates equal scores while barely moving distinct
            // ones.
            c.Score = score + (float)rng.NextDouble();
            return c;
        }

        /// <summary>
        /// Counts cells held by neither player.
        /// </summary>
        private static int Empties(Board b) { return Board.CellCount - b.Count(0) - b.Count(1); }

        /// <summary>
        /// 毒・能力上昇・防御を乗せたスキルの見積もり（before と after の差）。
        /// </summary>
        private static float StatusGain(GameState before, GameState after, int me, float shieldShare)
        {
            // Compares before and after for poison on the foe, my attack buff and my shield,
            // counting only what can still apply in the moves left.
            int foe = 1 - me;
            PlayerState bme = before.Players[me], ame = after.Players[me];
            PlayerState bfoe = before.Players[foe], afoe = after.Players[foe];

            // 残りの空きマスから、それぞれが置ける手数を見積もる。
            int empties = Empties(after.Board);
            // With 7 empty cells the mover is assumed to place (7+1)/2 = 4 and the foe 3; the
            // mover always gets at least 1.
            int flipsLeft = Math.Max(1, (empties + 1) / 2);   // 本人が置く枚数
            int foeFlipsLeft = empties / 2;                    // 相手が置く枚数

            float value = 0f;

            // 毒。すでに出ている毒と比べて増えた分を、残り手数の中で入る分だけ。
            int oldPoison = bfoe.PoisonDamage * Math.Min(bfoe.PoisonTurns, flipsLeft);
            // Poison worth is damage times the ticks that fit, e.g. 50 over 3 turns with 4 moves
            // left is 150; the gain over the old poison is capped at the foe's HP and scaled by
            // 0.9.
            int newPoison = afoe.PoisonDamage * Math.Min(afoe.PoisonTurns, flipsLeft);
            if (newPoison > oldPoison)
                value += Math.Min(newPoison - oldPoison, afoe.Hp) * PoisonWeight;

            // 能力上昇。今の強化より多く見込めるときだけ。
            int oldMoves = Math.Max(0, bme.AttackBuffMoves - 1);
            float oldGain = (oldMoves > 0 ? bme.AttackBuffPercent : 0) * Math.Min(oldMoves, foeFlipsLeft);
            float newGain = ame.AttackBuffPercent * Math.Min(ame.AttackBuffMoves, foeFlipsLeft);
            if (newGain > oldGain)
                value += (newGain - oldGain) / 100f * ExpectedHandDamage(ame) * BuffWeight;

            // 防御。新たに積もった分が、相手の山札の期待ダメージを軽減する分。
            int addedScale = ame.ShieldPercent - bme.ShieldPercent;
            // Shield gain counts only while cells remain, valued against the foe's average deck
            // card and scaled by shieldShare.
            if (addedScale > 0 && empties > 0)
                value += addedScale / 100f * ExpectedDeckDamage(afoe) * ShieldWeight * shieldShare;

            return value;
        }

        /// <summary>今の手札で 1 枚出すときの期待ダメージ（スキル込み）。</summary>
        private static float ExpectedHandDamage(PlayerState p)
        {
            // An empty hand falls back to the deck average.
            if (p.Hand.Count == 0) return ExpectedDeckDamage(p);
            float sum = 0f;
            for (int i = 0; i < p.Hand.Count; i++)
                sum += ExpectedCardDamage(CardDatabase.Get(p.Hand[i]));
            return sum / p.Hand.Count;
        }

        /// <summary>山札から期待できる 1 枚の値（能力上昇の分も上乗せ）。</summary>
        private static float ExpectedDeckDamage(PlayerState p)
        {
            var deck = p.Deck.Cards;
            if (deck.Count == 0) return 600f;   // 山札が空のときの既定値
            float sum = 0f;
            for (int i = 0; i < deck.Count; i++) sum += ExpectedCardDamage(CardDatabase.Get(deck[i]));
            // Example: an average card of 500 with a 20% buff active gives 600.
            return sum / deck.Count * (1f + (p.AttackBuffMoves > 0 ? p.AttackBuffPercent / 100f : 0f));
        }

        private static float ExpectedCardDamage(CardDefinition c)
        {
            if (c.Role == Role.Heal) return 0f;   // 回復札は打撃を出さない
            float v = c.Power * TypicalFlipFactor;
            SkillDef s = c.PlaceSkill;
            if (s != null)
            {
                // Conditional skills count at 30%, so power 500 with a conditional 100-damage
                // skill gives 500*1.2 + 30 = 630; DamagePerFlip assumes 3 flips.
                float chance = s.Condition == SkillCondition.Always ? 1f : 0.3f;
                if (s.Effect == SkillEffect.Damage || s.Effect == SkillEffect.Drain) v += s.Value * chance;
                else if (s.Effect == SkillEffect.DamagePerFlip) v += s.Value * TypicalFlips * chance;
            }
            return v;
        }

        /// <summary>手元に残すカードの見込み価値。</summary>
        private static float TypicalValue(CardDefinition c)
        {
            // Heal cards are scaled by 0.8 twice (0.64), so power 500 is worth 384 to keep; only
            // Always place skills add their worth, and a combo skill adds an eighth of its worth.
            float v = c.Role == Role.Heal
                ? c.Power * TypicalFlipFactor * HealWeight * HealWeight
                : c.Power * TypicalFlipFactor;
            SkillDef s = c.PlaceSkill;
            if (s != null && s.Condition == SkillCondition.Always) v += SkillWorth(s);
            if (c.ComboSkill != null) v += SkillWorth(c.ComboSkill) * 0.25f * ComboPotentialWeight;
            return v;
        }

        /// <summary>盤上のコンボスキル付きカードの配置の良さ（自分の分は加算、相手の分は減算）。</summary>
        private static float ComboBoardValue(Board board, int me)
        {
            // Sums over occupied cells whose card has a combo skill: skill worth times condition
            // fit times cell weight, added for me and subtracted for the foe; Evaluate uses the
            // change across the move.
            float total = 0f;
            for (int i = 0; i < Board.CellCount; i++)
            {
                BoardPos p = new BoardPos(i % Board.Size, i / Board.Size);
                Piece piece = board.Get(p);
                CardDefinition def;
                if (piece.IsEmpty || !CardDatabase.TryGet(piece.CardId, out def)) continue;
                SkillDef sk = def.ComboSkill;
                if (sk == null) continue;
                float fit;
                switch (sk.Condition)
                {
                    case SkillCondition.OnCorner: fit = p.IsCorner ? 1f : 0f; break;
                    case SkillCondition.OnEdge: fit = p.IsEdge ? 1f : 0f; break;
                    case SkillCondition.Always: fit = 1f; break;
                    // Conditions not tied to the cell count at half.
                    default: fit = 0.5f; break;
                }
                // Corners weigh 1, edges 0.5, others 0.25; an OnCorner skill worth 200 on a corner
                // adds 200, and on a non-corner cell it adds 0.
                float spot = p.IsCorner ? 1f : p.IsEdge ? 0.5f : 0.25f;
                float v = SkillWorth(sk) * fit * spot;
                total += piece.Owner == me ? v : -v;
            }
            return total;
        }

        /// <summary>
        /// Rough damage-scale value of a skill, e.g. AttackBuff 20% for 2 turns gives 0.2*2*700*0.8
        /// = 224 and Poison 50 for 3 turns gives 135.
        /// </summary>
        private static float SkillWorth(SkillDef sk)
        {
            switch (sk.Effect)
            {
                case SkillEffect.Damage:
                case SkillEffect.Drain:
                    return sk.Value;
                case SkillEffect.DamagePerFlip:
                    return sk.Value * TypicalFlips;
                case SkillEffect.Heal:
                    return sk.Value * HealWeight;
                case SkillEffect.HealPerFlip:
                    return sk.Value * TypicalFlips * HealWeight;
                case SkillEffect.Poison:
                    return sk.Value * sk.Turns * PoisonWeight;
                case SkillEffect.AttackBuff:
                    return sk.Value / 100f * sk.Turns * 700f * BuffWeight;
                case SkillEffect.Shield:
                    return sk.Value / 100f * 700f * ShieldWeight;
                default:
                    return 0f;
            }
        }

        /// <summary>条件付きスキルが今の手では発動しないぶんの損失。</summary>
        private static float ConditionalSkillWaste(CardDefinition card, BoardPos pos, GameState s, int me, int flips)
        {
            // Loss for a place skill whose condition this move does not meet; zero for no skill or
            // an Always skill.
            SkillDef sk = card.PlaceSkill;
            if (sk == null || sk.Condition == SkillCondition.Always) return 0f;

            PlayerState self = s.Players[me];
            switch (sk.Condition)
            {
                case SkillCondition.OnCorner:
                    if (pos.IsCorner) return 0f;
                    // If a corner is legal now, playing elsewhere loses 0.6 of the worth; if
                    // corners are empty but not reachable now, only 0.08; if every corner is
                    // filled, nothing.
                    float cError = CanTakeCorner(s, me) ? ReplyWeight : (HasEmpty(s.Board, true) ? 0.08f : 0f);
                    return SkillWorth(sk) * cError;
                case SkillCondition.OnEdge:
                    if (pos.IsEdge) return 0f;
                    return (HasEmpty(s.Board, false) ? 0.3f : 0f) * SkillWorth(sk);
                case SkillCondition.OwnHpHalfOrLess:
                    // Met when HP is at most half: 50 of 100 passes, 51 does not.
                    if (self.Hp * 2 <= self.MaxHp) return 0f;
                    return 0.25f * SkillWorth(sk);
                case SkillCondition.FlipsAtLeast:
                    // flips comes from the real resolution in Evaluate.
                    if (flips >= sk.ConditionValue) return 0f;
                    return 0.2f * SkillWorth(sk);
            }
            return 0f;
        }

        private static bool CanTakeCorner(GameState s, int me)
        {
            // True when any of my legal cells is a corner.
            List<BoardPos> moves = s.Board.GetLegalMoves(me);
            for (int i = 0; i < moves.Count; i++)
                if (moves[i].IsCorner) return true;
            return false;
        }

        private static bool HasEmpty(Board board, bool cornersOnly)
        {
            for (int i = 0; i < Board.CellCount; i++)
            {
                BoardPos p = new BoardPos(i % Board.Size, i / Board.Size);
                // With cornersOnly false, cells where IsEdge is true are checked.
                if (cornersOnly ? !p.IsCorner : !p.IsEdge) continue;
                if (board.Get(p).IsEmpty) return true;
            }
            return false;
        }

        /// <summary>
        /// 盤面の形の価値。マスごとの基本点を使う。
        /// 隅の隣のマス（負の点）は、その隅がすでに埋まっていれば 0 とみなす。
        /// </summary>
        private static float PositionValue(Board board, BoardPos pos)
        {
            // Negative weights sit near corners; one drops to 0 once the nearest corner, chosen by
            // board half, is filled. Example: (1,1) weighs -50 but counts 0 when (0,0) is
            // occupied.
            int w = PositionWeights[pos.Index];
            if (w < 0)
            {
                int cx = pos.X < 4 ? 0 : 7;
                int cy = pos.Y < 4 ? 0 : 7;
                // A cell such as (3,1) weighs -2 but is three columns from its corner, so it keeps
                // that weight.
                bool neighbour = Math.Abs(pos.X - cx) <= 1 && Math.Abs(pos.Y - cy) <= 1;
                if (neighbour && !board.Get(cx, cy).IsEmpty) return 0f;
            }
            return w;
        }

        /// <summary>相手がいちばん痛い手を打ったときの最大利益（Hard 用）。詰ませる手があれば true。</summary>
        private static float BestReplyValue(GameState afterMyMove, int me, out bool oppLethal)
        {
            oppLethal = false;
            int foe = 1 - me;
            // Current is switched to the foe on the copy so the placements below are resolved as
            // the foe's.
            GameState probe = afterMyMove.Clone();
            probe.Current = foe;
            // 返答の試しは相手の防御なしで見る（防御の価値は StatusGain で別に足す）。
            probe.Players[foe].ShieldPercent = 0;

            List<BoardPos> moves = probe.Board.GetLegalMoves(foe);
            List<string> hand = probe.Players[foe].Hand;
            // No reply available means no threat.
            if (moves.Count == 0 || hand.Count == 0) return 0f;

            float best = float.MinValue;
            foreach (int h in DistinctHandIndices(hand))
            {
                foreach (BoardPos move in moves)
                {
                    GameState t = probe.Clone();
                    // Each reply gets its own clone of the probe.
                    MoveResult r = GameEngine.ResolvePlacement(t, h, move, null);
                    if (t.Players[me].IsDead)
                    {
                        oppLethal = true;
                        // The first reply that kills me ends the search.
                        return r.Damage;   // 倒される痛さをそのまま返す
                    }
                    // Mirrors Evaluate with healing at 0.5 and shape taken from the board before
                    // the reply; status is judged from the foe's side with half the shield share.
                    float v = r.Damage + r.Heal * 0.5f + PositionValue(probe.Board, move) * PositionScale
                              + StatusGain(probe, t, foe, 0.5f);   // 返答が残す状態の痛さ
                    if (v > best) best = v;
                }
            }
            // best is always set here, because moves and hand are both non-empty.
            return best;
        }
    }
}
