/*
 * Runs a two-player match on the shared Board. CreateGame builds both players from their decks
 * using one seeded Rng. PlayMove checks a placement, hands it to ResolvePlacement, refills the
 * hand, tests each way the game can end and then passes the turn through StartTurn.
 * ResolvePlacement discards the card, places and flips pieces, lights crests, applies the card's
 * damage or heal, then its place skill and any combo skills; each step gets its own ResolveContext
 * built from the same values, and BattleEvent records are appended only when an event list is
 * given. StartTurn repeats over passes and poison until someone can act or the game ends, and
 * every ending goes through EndGame. Preview runs the same ResolvePlacement on a cloned state, so
 * its numbers match a real move.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// ゲーム進行の核。
    /// </summary>
    public static class GameEngine
    {
        /// <summary>
        /// Starting max HP before any MaxHpUp leader multiplier is applied.
        /// </summary>
        public const int BaseHp = 8000;
        /// <summary>
        /// Added to the second player's max HP after the leader multiplier, so a second player with
        /// a 1.1 MaxHpUp leader starts at 8800 + 400 = 9200.
        /// </summary>
        public const int SecondPlayerHpBonus = 400;
        /// <summary>
        /// Cards dealt at the start and refilled after each move; DrawInternal does nothing once
        /// the hand holds this many.
        /// </summary>
        public const int HandSize = 4;

        /// <summary>返した駒1枚ごと（1枚目を除く）の追加倍率</summary>
        public const float FlipBonusPerPiece = 0.10f;

        /// <summary>終局時、駒の差1枚につき相手の本人HPへのダメージ</summary>
        public const int EndBonusPerPiece = 50;

        /// <summary>
        /// When events is non-null it receives the first TurnStart and any passes or poison ticks
        /// from StartTurn; a null rules argument means GameRules.Standard.
        /// </summary>
        public static GameState CreateGame(
            DeckDefinition deck0,
            DeckDefinition deck1,
            int seed,
            int firstPlayer,
            string name0 = "あなた",
            string name1 = "CPU",
            bool ai0 = false,
            bool ai1 = true,
            List<BattleEvent> events = null,
            GameRules rules = null)
        {
            if (deck0 == null) throw new ArgumentNullException("deck0");
            if (deck1 == null) throw new ArgumentNullException("deck1");
            if (firstPlayer != 0 && firstPlayer != 1) throw new ArgumentOutOfRangeException("firstPlayer");

            var s = new GameState();
            s.Board = Board.CreateInitial();
            // Both players' opening shuffles and every later reshuffle draw from this single Rng,
            // player 0 first, so the same seed, decks and first player replay the same game.
            s.Rng = new Rng(seed);
            s.Current = firstPlayer;
            s.TurnNumber = 1;
            s.Rules = rules ?? GameRules.Standard;

            s.Players[0] = CreatePlayer(name0, ai0, deck0, s.Rng);
            s.Players[1] = CreatePlayer(name1, ai1, deck1, s.Rng);

            // 後攻ボーナス（最大HPに加算）
            var second = s.Players[1 - firstPlayer];
            // Hp is reset to the raised MaxHp so the second player also starts at full health.
            second.MaxHp += SecondPlayerHpBonus;
            second.Hp = second.MaxHp;

            // The first turn start runs here, so a first player with no legal move has already
            // passed when CreateGame returns.
            StartTurn(s, events);
            return s;
        }

        private static PlayerState CreatePlayer(string name, bool isAI, DeckDefinition deck, Rng rng)
        {
            var p = new PlayerState { Name = name, IsAI = isAI, Deck = deck };
            float mult = 1f;
            var ls = deck.Leader.LeaderSkill;
            // Only a MaxHpUp leader changes max HP; for example a 1.25 multiplier gives
            // Math.Round(8000 × 1.25) = 10000.
            if (ls != null && ls.Effect == LeaderEffect.MaxHpUp) mult = ls.Multiplier;
            p.MaxHp = (int)Math.Round(BaseHp * mult);
            p.Hp = p.MaxHp;

            p.DrawPile.AddRange(deck.Cards);
            rng.Shuffle(p.DrawPile);   // 山札をシャッフル
            // The opening draws pass null events and index 0 because nothing observes them; a deck
            // with fewer than HandSize cards just leaves a shorter hand, since DrawInternal
            // returns when both piles are empty.
            for (int i = 0; i < HandSize; i++) DrawInternal(p, rng, null, 0);
            return p;
        }

        // ---- 合法手 ----

        public static List<BoardPos> GetLegalMoves(GameState s)
        {
            return s.Board.GetLegalMoves(s.Current);
        }

        public static bool CanAct(GameState s, int player)
        {
            // A player can act only with at least one card in hand and at least one legal cell for
            // their side; otherwise StartTurn makes them pass.
            return s.Players[player].Hand.Count > 0 && s.Board.HasLegalMove(player);
        }

        public static bool IsLegalMove(GameState s, int handIndex, BoardPos pos)
        {
            // These are the same checks PlayMove throws on, returned as false so UI code can test
            // a move without catching exceptions.
            if (s.IsOver) return false;
            var p = s.CurrentPlayer;
            if (handIndex < 0 || handIndex >= p.Hand.Count) return false;
            return s.Board.IsLegal(pos, s.Current);
        }

        /// <summary>
        /// その場所に置いたときの一手を試算する（UI のプレビュー用）。
        /// 元の状態は変えない。Clone して本物と同じ解決を流す。
        /// </summary>
        public static MoveResult Preview(GameState s, int handIndex, BoardPos pos)
        {
            if (!IsLegalMove(s, handIndex, pos)) return null;
            // Null events means nothing is logged, and the clone has its own board, players and
            // Rng, so the hand, HP and random state of s stay as they were.
            return ResolvePlacement(s.Clone(), handIndex, pos, null);
        }

        // ---- 指し手 ----

        public static MoveResult PlayMove(
            GameState s,
            int handIndex,
            BoardPos pos,
            List<BattleEvent> events = null)
        {
            // Full validation happens here; ResolvePlacement itself only rejects a cell that flips
            // nothing.
            if (s.IsOver) throw new InvalidOperationException("Game is already over.");
            var p = s.CurrentPlayer;
            if (handIndex < 0 || handIndex >= p.Hand.Count) throw new ArgumentOutOfRangeException("handIndex");
            if (!s.Board.IsLegal(pos, s.Current))
                throw new ArgumentException("Illegal move: " + pos, "pos");

            var result = ResolvePlacement(s, handIndex, pos, events);

            // 山札から1枚補充
            DrawInternal(p, s.Rng, events, s.Current);
            // Any real placement breaks a pass streak, so the game ends by board count only after
            // two passes in a row inside StartTurn.
            s.ConsecutivePasses = 0;

            // 決着判定（HP全損は即終局）
            if (CheckKnockout(s, events)) return result;
            if (CheckCrestVictory(s, events)) return result;
            if (s.Board.IsFull) { FinishByBoard(s, events); return result; }

            // The turn changes only after a move that ended nothing; StartTurn then handles the
            // new player's shield reset, poison and possible pass.
            s.Current = 1 - s.Current;
            s.TurnNumber++;
            StartTurn(s, events);
            return result;
        }

        /// <summary>置く・返す・カードの効果を解決する（手札を捨てて配置まで。山札からの補充は含まない）</summary>
        public static MoveResult ResolvePlacement(
            GameState s,
            int handIndex,
            BoardPos pos,
            List<BattleEvent> events)
        {
            // player is the mover for the whole resolution, because s.Current is not changed until
            // PlayMove switches turns afterwards.
            int player = s.Current;
            var me = s.Players[player];
            var opp = s.Players[1 - player];

            // Each line is a run of opposing pieces that ends at an Anchor cell held by the mover;
            // an empty list means nothing would flip, so the move is illegal.
            var lines = s.Board.GetFlipLines(pos, player);
            if (lines.Count == 0) throw new ArgumentException("Illegal move: " + pos, "pos");

            string cardId = me.Hand[handIndex];
            CardDefinition card = CardDatabase.Get(cardId);
            // The card goes to the discard pile at once, so a reshuffle during the refill that
            // follows can bring it straight back.
            me.Hand.RemoveAt(handIndex);
            me.Discard.Add(cardId);

            var rules = s.Rules ?? GameRules.Standard;
            // Crest owners are recorded before the piece is placed, so ResolveCrests can tell a
            // newly won crest from one the mover already held.
            int[] crestOwners = null;
            if (rules.HasCrests)
            {
                crestOwners = new int[rules.Crests.Count];
                for (int i = 0; i < crestOwners.Length; i++)
                    crestOwners[i] = s.Board.Get(rules.Crests[i]).Owner;
            }

            s.Board.Set(pos, new Piece(player, cardId));
            var flipped = new List<BoardPos>();
            foreach (var line in lines)
                foreach (var c in line.Cells)
                {
                    var pc = s.Board.Get(c);
                    pc.Owner = player;
                    pc.CardId = null;   // 裏返った駒のカードは消える
                    s.Board.Set(c, pc);
                    // flipped becomes the Positions of the Flipped event, and its count feeds the
                    // flip multiplier, DamagePerFlip, HealPerFlip and the FlipsAtLeast condition.
                    flipped.Add(c);
                }

            var result = new MoveResult { CardId = cardId, Pos = pos, Flips = flipped.Count };
            // The buff is read before its counter drops, so the move that uses up the last buffed
            // move still gets the bonus. A buff granted by a skill later in this same move does
            // not raise this move's damage, because BuffPercent is already fixed in every context.
            int buffPercent = me.AttackBuffMoves > 0 ? me.AttackBuffPercent : 0;
            if (me.AttackBuffMoves > 0)
            {
                me.AttackBuffMoves--;
                if (me.AttackBuffMoves == 0) me.AttackBuffPercent = 0;
            }

            events?.Add(new BattleEvent
            {
                Type = BattleEventType.Placed,
                Actor = player,
                Pos = pos,
                CardId = cardId,
                Message = me.Name + "は「" + card.Name + "」を" + pos + "に置いた",
            });
            events?.Add(new BattleEvent
            {
                Type = BattleEventType.Flipped,
                Actor = player,
                Pos = pos,
                Positions = flipped,
                Amount = flipped.Count,
                Message = flipped.Count + "枚裏返した",
            });

            // 紋章：この一手で自分のものになったマスだけが灯る
            // 灯した瞬間だけ発動。元から自分の紋章なら再点灯しない。
            // カードのダメージより先に解決する
            if (crestOwners != null) ResolveCrests(ctx: new ResolveContext
            {
                State = s, Player = player, Me = me, Opp = opp, Events = events,
                Flips = flipped.Count, Result = result, BuffPercent = buffPercent,
                CrestPercent = rules.HasCrests ? rules.CrestsHeld(s.Board, player) * rules.CrestPowerPercent : 0,
            }, rules: rules, ownersBefore: crestOwners);

            // Each flipped piece after the first adds 10%. Flipping 3 gives 1 + 0.10 × 2 = 1.2, so
            // a Power 500 card hits for a raw 600 before ApplyDamage's own multipliers.
            float multiplier = 1f + FlipBonusPerPiece * (flipped.Count - 1);

            // Heal-role cards restore the mover's HP with the same flip multiplier, and every
            // other role deals damage. CrestPercent is counted after the piece is placed, so
            // crests lit by this move already add power.
            if (card.Role == Role.Heal)
                ApplyHeal(ctx: new ResolveContext
                {
                    State = s, Player = player, Me = me, Opp = opp, Events = events,
                    Flips = flipped.Count, Result = result, BuffPercent = buffPercent,
                    CrestPercent = rules.HasCrests ? rules.CrestsHeld(s.Board, player) * rules.CrestPowerPercent : 0,
                }, source: card, raw: card.Power * multiplier, isCombo: false, cell: pos);
            else
                ApplyDamage(ctx: new ResolveContext
                {
                    State = s, Player = player, Me = me, Opp = opp, Events = events,
                    Flips = flipped.Count, Result = result, BuffPercent = buffPercent,
                    CrestPercent = rules.HasCrests ? rules.CrestsHeld(s.Board, player) * rules.CrestPowerPercent : 0,
                }, source: card, raw: card.Power * multiplier, isCombo: false, cell: pos);

            // 自分の着陣スキル（置いたマスで。カード固有の発動条件を置いた側で満たすかを見る）
            if (card.PlaceSkill != null && ConditionMet(card.PlaceSkill, pos, me, flipped.Count))
            {
                ApplySkill(ctx: new ResolveContext
                {
                    State = s, Player = player, Me = me, Opp = opp, Events = events,
                    Flips = flipped.Count, Result = result, BuffPercent = buffPercent,
                    CrestPercent = rules.HasCrests ? rules.CrestsHeld(s.Board, player) * rules.CrestPowerPercent : 0,
                }, source: card, skill: card.PlaceSkill, isCombo: false, cell: pos);
            }

            // 仲間の共鳴スキル（裏返した線の端にある自分の駒で）
            foreach (var line in lines)
            {
                // The anchor is the mover's own piece that closed the line. Flipping clears a
                // piece's CardId, so an anchor that was captured earlier carries no card id.
                var anchorPiece = s.Board.Get(line.Anchor);
                CardDefinition anchorCard;
                if (CardDatabase.TryGet(anchorPiece.CardId, out anchorCard)
                    && anchorCard.ComboSkill != null
                    && ConditionMet(anchorCard.ComboSkill, line.Anchor, me, flipped.Count))
                {
                    // The combo condition is checked at the anchor cell, so OnCorner and OnEdge
                    // describe where the ally sits, not where the new piece was placed.
                    result.CombosTriggered++;
                    ApplySkill(ctx: new ResolveContext
                    {
                        State = s, Player = player, Me = me, Opp = opp, Events = events,
                        Flips = flipped.Count, Result = result, BuffPercent = buffPercent,
                        CrestPercent = rules.HasCrests ? rules.CrestsHeld(s.Board, player) * rules.CrestPowerPercent : 0,
                    }, source: anchorCard, skill: anchorCard.ComboSkill, isCombo: true, cell: line.Anchor);
                }
            }

            // These statistics are also updated on the clone during Preview. BestMoveDamage
            // compares the move's full total, including crest strikes and skill damage.
            me.MovesMade++;
            if (result.Damage > me.BestMoveDamage) me.BestMoveDamage = result.Damage;
            return result;
        }

        // ---- 紋章 ----

        private static void ResolveCrests(ResolveContext ctx, GameRules rules, int[] ownersBefore)
        {
            // A crest lights only when the mover owns it now and did not own it before the move,
            // whether it was empty or the opponent's. For example, flipping an opponent crest
            // while placing on an empty crest lights two and, with the default 300 strike and no
            // shield, deals 600.
            var s = ctx.State;
            for (int i = 0; i < rules.Crests.Count; i++)
            {
                var c = rules.Crests[i];
                if (s.Board.Get(c).Owner != ctx.Player) continue;
                if (ownersBefore[i] == ctx.Player) continue;  // 元から自分の紋章＝点灯し直しは起きない

                ctx.Result.CrestsLit++;
                ctx.Events?.Add(new BattleEvent
                {
                    Type = BattleEventType.CrestLit,
                    Actor = ctx.Player, Target = ownersBefore[i], Pos = c,
                    Message = ctx.Me.Name + "が" + c + "の紋章を灯した" + (ownersBefore[i] == Piece.NoOwner ? "" : "（奪った）"),
                });

                // With a strike of zero the crest is still counted and logged, but no damage is
                // dealt.
                if (rules.CrestStrikeDamage <= 0) continue;
                // The strike skips affinity, leader skills, attack buffs and crest power; only the
                // opponent's shield reduces it, so a 30% shield turns 300 into 210.
                int dmg = Math.Max(0, (int)Math.Round(
                    rules.CrestStrikeDamage * (1f - ctx.Opp.ShieldPercent / 100f)));
                ctx.Opp.Hp = Math.Max(0, ctx.Opp.Hp - dmg);
                ctx.Me.TotalDamageDealt += dmg;
                ctx.Result.Damage += dmg;
                ctx.Events?.Add(new BattleEvent
                {
                    Type = BattleEventType.CrestStrike,
                    Actor = ctx.Player, Target = 1 - ctx.Player, Pos = c,
                    Amount = dmg, HpAfter = ctx.Opp.Hp,
                    Message = "紋章の一撃！ " + ctx.Opp.Name + "に" + dmg + "ダメージ",
                });
            }
        }

        private static bool CheckCrestVictory(GameState s, List<BattleEvent> events)
        {
            // This reads s.Rules directly and fires only when the mover holds every crest after
            // the move. CrestVictory is never true without crests, so an empty layout cannot win
            // here.
            var rules = s.Rules;
            if (rules == null || !rules.CrestVictory) return false;
            if (rules.CrestsHeld(s.Board, s.Current) < rules.Crests.Count) return false;
            events?.Add(new BattleEvent
            {
                Type = BattleEventType.CrestVictory, Actor = s.Current,
                Message = s.CurrentPlayer.Name + "が紋章をすべて灯した！",
            });
            EndGame(s, s.Current, events);
            return true;
        }

        // ---- スキル ----

        private static bool ConditionMet(SkillDef skill, BoardPos cell, PlayerState me, int flips)
        {
            // Any condition not listed here counts as met.
            switch (skill.Condition)
            {
                case SkillCondition.OnCorner: return cell.IsCorner;
                case SkillCondition.OnEdge: return cell.IsEdge;
                // This is integer arithmetic: at MaxHp 8400 the condition holds from Hp 4200
                // downward.
                case SkillCondition.OwnHpHalfOrLess: return me.Hp * 2 <= me.MaxHp;
                // This compares all pieces flipped by the move, not only the pieces on the
                // anchor's own line.
                case SkillCondition.FlipsAtLeast: return flips >= skill.ConditionValue;
                default: return true;
            }
        }

        private static void ApplySkill(ResolveContext ctx, CardDefinition source, SkillDef skill,
                                       bool isCombo, BoardPos cell)
        {
            // The SkillActivated event always comes before the Damage, Heal or StatusApplied
            // events that the skill produces.
            ctx.Events?.Add(new BattleEvent
            {
                Type = BattleEventType.SkillActivated,
                Actor = ctx.Player, Pos = cell, CardId = source.Id, IsCombo = isCombo,
                Message = "「" + source.Name + "」の" + (isCombo ? "共鳴スキル" : "着陣スキル")
                          + "発動！ " + skill.DescribeEffect(),
            });

            switch (skill.Effect)
            {
                case SkillEffect.Damage:
                    ApplyDamage(ctx, source, skill.Value, isCombo, cell);
                    break;
                case SkillEffect.DamagePerFlip:
                    // This scales with all pieces flipped by the move: Value 100 with 4 flips
                    // gives a raw 400 before ApplyDamage's multipliers.
                    ApplyDamage(ctx, source, skill.Value * ctx.Flips, isCombo, cell);
                    break;
                case SkillEffect.Heal:
                    ApplyHeal(ctx, source, skill.Value, isCombo, cell);
                    break;
                case SkillEffect.HealPerFlip:
                    ApplyHeal(ctx, source, skill.Value * ctx.Flips, isCombo, cell);
                    break;
                case SkillEffect.Drain:
                    // The heal is half of the damage actually dealt, after all multipliers and the
                    // shield. It passes isCombo false, so a ComboUp leader boosts the hit but not
                    // this heal, while a HealUp leader still boosts it.
                    int d = ApplyDamage(ctx, source, skill.Value, isCombo, cell);
                    ApplyHeal(ctx, source, d * 0.5f, false, cell);
                    break;
                case SkillEffect.AttackBuff:
                    // Buffs keep the larger of the old and new values instead of stacking: an
                    // active 20% with 1 move left plus a new 15% for 2 moves becomes 20% for 2
                    // moves.
                    ctx.Me.AttackBuffPercent = Math.Max(ctx.Me.AttackBuffPercent, skill.Value);
                    ctx.Me.AttackBuffMoves = Math.Max(ctx.Me.AttackBuffMoves, skill.Turns);
                    AddStatus(ctx, ctx.Player, ctx.Me.Name + "の攻撃力アップ！（次の"
                              + ctx.Me.AttackBuffMoves + "手 +" + ctx.Me.AttackBuffPercent + "%）");
                    break;
                case SkillEffect.Shield:
                    // The shield lasts until StartTurn clears it at the holder's next turn, so it
                    // protects through the opponent's next move.
                    ctx.Me.ShieldPercent = Math.Max(ctx.Me.ShieldPercent, skill.Value);
                    AddStatus(ctx, ctx.Player, ctx.Me.Name + "は守りを固めた（受けるダメージ-"
                              + ctx.Me.ShieldPercent + "%）");
                    break;
                case SkillEffect.Poison:
                    // Poison on the opponent also keeps the larger values; it ticks in StartTurn
                    // at the start of each of the opponent's turns.
                    ctx.Opp.PoisonDamage = Math.Max(ctx.Opp.PoisonDamage, skill.Value);
                    ctx.Opp.PoisonTurns = Math.Max(ctx.Opp.PoisonTurns, skill.Turns);
                    AddStatus(ctx, 1 - ctx.Player, ctx.Opp.Name + "は毒を受けた（"
                              + ctx.Opp.PoisonDamage + "ダメージ×" + ctx.Opp.PoisonTurns + "回）");
                    break;
            }
        }

        private static void AddStatus(ResolveContext ctx, int target, string message)
        {
            ctx.Events?.Add(new BattleEvent
            {
                Type = BattleEventType.StatusApplied, Actor = ctx.Player, Target = target, Message = message,
            });
        }

        /// <summary>攻撃（自分のHPは減らない）。属性倍率はここだけ</summary>
        private static int ApplyDamage(ResolveContext ctx, CardDefinition source,
                                       float raw, bool isCombo, BoardPos cell)
        {
            // Multipliers apply in this order: affinity, a matching-element or combo leader bonus,
            // attack buff, crest power, then the opponent's shield. With raw 600, affinity 1, a
            // 20% buff, two crests at 6% and a 30% shield: 600 × 1.2 × 1.12 × 0.7 = 564.48,
            // rounded to 564.
            var me = ctx.Me;
            var opp = ctx.Opp;

            float affinity = ElementRules.Multiplier(source.Element, opp.Leader.Element);
            float mult = affinity;
            var ls = me.LeaderSkill;
            if (ls != null)
            {
                if (ls.Effect == LeaderEffect.ElementPowerUp && ls.Element == source.Element) mult *= ls.Multiplier;
                if (ls.Effect == LeaderEffect.ComboUp && isCombo) mult *= ls.Multiplier;
            }
            mult *= 1f + ctx.BuffPercent / 100f;
            if (ctx.CrestPercent > 0) mult *= 1f + ctx.CrestPercent / 100f;
            mult *= 1f - opp.ShieldPercent / 100f;

            // Opponent HP is floored at 0, but the returned and recorded damage is the full
            // rounded value even when it exceeds the HP that was left.
            int dmg = Math.Max(0, (int)Math.Round(raw * mult));
            opp.Hp = Math.Max(0, opp.Hp - dmg);
            me.TotalDamageDealt += dmg;
            ctx.Result.Damage += dmg;

            // Only the affinity factor, not the full multiplier, chooses the note and is stored on
            // the event.
            string note = affinity > 1f ? "（属性有利！）" : affinity < 1f ? "（属性不利）" : "";
            ctx.Events?.Add(new BattleEvent
            {
                Type = BattleEventType.Damage, Actor = ctx.Player, Target = 1 - ctx.Player, Pos = cell,
                CardId = source.Id, Amount = dmg, HpAfter = opp.Hp, IsCombo = isCombo, Affinity = affinity,
                Message = opp.Name + "に" + dmg + "ダメージ" + note,
            });
            return dmg;
        }

        /// <summary>回復（最大HPで頭打ち）</summary>
        private static int ApplyHeal(ResolveContext ctx, CardDefinition source,
                                     float raw, bool isCombo, BoardPos cell)
        {
            var me = ctx.Me;
            float mult = 1f;
            var ls = me.LeaderSkill;
            if (ls != null)
            {
                if (ls.Effect == LeaderEffect.HealUp) mult *= ls.Multiplier;
                if (ls.Effect == LeaderEffect.ComboUp && isCombo) mult *= ls.Multiplier;
            }

            // The heal is capped at the missing HP, so at 7900 of 8000 a raw 300 heals 100. At
            // full HP it returns 0 and logs no Heal event.
            int heal = Math.Min(Math.Max(0, (int)Math.Round(raw * mult)), me.MaxHp - me.Hp);
            if (heal <= 0) return 0;
            me.Hp += heal;
            me.TotalHealed += heal;
            ctx.Result.Heal += heal;

            ctx.Events?.Add(new BattleEvent
            {
                Type = BattleEventType.Heal, Actor = ctx.Player, Target = ctx.Player, Pos = cell,
                CardId = source.Id, Amount = heal, HpAfter = me.Hp, IsCombo = isCombo,
                Message = me.Name + "のHPが" + heal + "回復",
            });
            return heal;
        }

        // ---- 手札・合法手 ----

        private static void DrawInternal(PlayerState p, Rng rng, List<BattleEvent> events, int playerIndex)
        {
            // When both piles are empty the hand just stays short. A reshuffle moves the whole
            // discard pile back, including the card that ResolvePlacement just discarded.
            if (p.Hand.Count >= HandSize) return;
            if (p.DrawPile.Count == 0)
            {
                if (p.Discard.Count == 0) return;
                p.DrawPile.AddRange(p.Discard);
                p.Discard.Clear();
                rng.Shuffle(p.DrawPile);
                events?.Add(new BattleEvent
                {
                    Type = BattleEventType.Reshuffle, Actor = playerIndex,
                    Message = p.Name + "の山札が尽きたので、使った駒を山札に戻した",
                });
            }
            // Cards are always drawn from index 0, the top of the shuffled pile.
            p.Hand.Add(p.DrawPile[0]);
            p.DrawPile.RemoveAt(0);
        }

        private static void StartTurn(GameState s, List<BattleEvent> events)
        {
            // This loops because a pass hands the turn to the other player, whose turn start must
            // be handled the same way. It stops when the current player can act, when poison
            // knocks someone out, or when two passes in a row end the game.
            while (true)
            {
                int player = s.Current;
                var p = s.Players[player];

                events?.Add(new BattleEvent
                {
                    Type = BattleEventType.TurnStart, Actor = player, Amount = s.TurnNumber,
                    Message = "― " + s.TurnNumber + "手目：" + p.Name + "の番 ―",
                });

                // Clearing the shield here means it lasts exactly through the opponent's turn in
                // between.
                p.ShieldPercent = 0;   // 守りは次の自分の番が始まるとき解除

                if (p.PoisonTurns > 0)
                {
                    // Poison ticks even on a turn that then passes. The event credits the opponent
                    // as Actor, but the damage is not added to their TotalDamageDealt.
                    int dmg = p.PoisonDamage;
                    p.Hp = Math.Max(0, p.Hp - dmg);
                    p.PoisonTurns--;
                    if (p.PoisonTurns == 0) p.PoisonDamage = 0;
                    events?.Add(new BattleEvent
                    {
                        Type = BattleEventType.PoisonTick, Actor = 1 - player, Target = player,
                        Amount = dmg, HpAfter = p.Hp, Message = p.Name + "は毒で" + dmg + "ダメージ",
                    });
                    if (CheckKnockout(s, events)) return;
                }

                if (CanAct(s, player)) return;

                // 行動できない＝パスして相手の番へ
                events?.Add(new BattleEvent
                {
                    Type = BattleEventType.Pass, Actor = player,
                    Message = p.Name + "は置ける場所がないのでパス",
                });
                s.ConsecutivePasses++;
                // A pass by each side in a row means neither can move, so the board count decides.
                // A passed turn still advances TurnNumber.
                if (s.ConsecutivePasses >= 2) { FinishByBoard(s, events); return; }
                s.Current = 1 - player;
                s.TurnNumber++;
            }
        }

        // ---- 決着 ----

        private static bool CheckKnockout(GameState s, List<BattleEvent> events)
        {
            bool d0 = s.Players[0].IsDead, d1 = s.Players[1].IsDead;
            if (!d0 && !d1) return false;
            // If both players are at 0 HP the result is a draw, with winner -1.
            int winner = d0 && d1 ? -1 : (d1 ? 0 : 1);
            EndGame(s, winner, events);
            return true;
        }

        /// <summary>
        /// Example: 34 pieces against 30 costs player 1 4 × 50 = 200 HP and adds 200 to player 0's
        /// damage total.
        /// </summary>
        private static void FinishByBoard(GameState s, List<BattleEvent> events)
        {
            // 終局：駒の差に応じて相手の本人HPを減らす
            int n0 = s.Board.Count(0), n1 = s.Board.Count(1);
            if (n0 != n1)
            {
                int loser = n0 > n1 ? 1 : 0;
                int diff = Math.Abs(n0 - n1);
                int dmg = diff * EndBonusPerPiece;
                var pl = s.Players[loser];
                pl.Hp = Math.Max(0, pl.Hp - dmg);
                s.Players[1 - loser].TotalDamageDealt += dmg;
                events?.Add(new BattleEvent
                {
                    Type = BattleEventType.BoardEndBonus,
                    Actor = 1 - loser, Target = loser, Amount = dmg, HpAfter = pl.Hp,
                    Message = "終局！ 駒の差" + diff + "枚 → " + pl.Name + "に" + dmg + "ダメージ",
                });
            }
            var p0 = s.Players[0];
            var p1 = s.Players[1];

            int winner;
            // The winner is the only survivor first, then the player with more HP, then the one
            // with more pieces, else a draw. If both have fallen to 0, HP ties because every
            // reduction floors at 0, so the piece count decides.
            if (p0.IsDead && !p1.IsDead) winner = 1;
            else if (p1.IsDead && !p0.IsDead) winner = 0;
            else if (p0.Hp != p1.Hp) winner = p0.Hp > p1.Hp ? 0 : 1;           // 残りHPの多い方
            else if (n0 != n1) winner = n0 > n1 ? 0 : 1;               // 駒の数の多い方
            else winner = -1;                                         // 引き分け
            EndGame(s, winner, events);
        }

        private static void EndGame(GameState s, int winner, List<BattleEvent> events)
        {
            // Once IsOver is set, PlayMove throws and IsLegalMove returns false.
            s.IsOver = true;
            s.Winner = winner;
            events?.Add(new BattleEvent
            {
                Type = BattleEventType.GameOver, Actor = winner,
                Message = winner < 0 ? "引き分け！" : s.Players[winner].Name + "の勝利！",
            });
        }

        // ---- 内部 ----

        /// <summary>一手の解決中に共有する状態</summary>
        private sealed class ResolveContext
        {
            public GameState State;
            public int Player;
            public PlayerState Me;
            public PlayerState Opp;
            public List<BattleEvent> Events;
            /// <summary>
            /// Total pieces flipped by the whole move, shared by every skill in it.
            /// </summary>
            public int Flips;
            /// <summary>
            /// Attack buff percent fixed before the counter drops, so it stays the same for every
            /// step of the move.
            /// </summary>
            public int BuffPercent;
            /// <summary>
            /// Crests held after the placement times CrestPowerPercent; for example 3 crests at the
            /// default 6 gives 18.
            /// </summary>
            public int CrestPercent;
            /// <summary>
            /// The same MoveResult across every step, so damage, heal, combos and crests lit add up
            /// over the move.
            /// </summary>
            public MoveResult Result;
        }
    }
}
