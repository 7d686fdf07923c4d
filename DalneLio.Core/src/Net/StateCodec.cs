/*
 * Converts a GameState to a GameStateDto and back, and BattleEvents to and from their DTOs, in the
 * frame of a viewing seat. When the viewer is seat 1, every seat number is swapped so the viewer
 * appears as seat 0 and is listed first. Encode builds the viewer-relative DTO and by default
 * calls Redact, which blanks the opponent's hand, both draw piles and the rng state while keeping
 * the counts. Decode checks board size, seats and every card id against CardDatabase without
 * swapping seats back, and refills hidden piles with dummy ids. The Mirror overloads swap seats on
 * states and events afterwards.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// GameState <-> GameStateDto の 入れ替え。
    ///
    /// 視野は 主語の 物差しで 決める。自分が 席 1 の ときだけ 席の番号を
    /// 入れ替えて，送る側では 常に 自分が 0 に見えるようにする。
    ///
    /// 伏せるのは 相手の手札・両者の山・rngState。
    /// </summary>
    public static class StateCodec
    {
        /// <summary>
        /// 64 cells on an 8-wide board. Index i maps to x = i % 8, y = i / 8, so index 10 is (2,
        /// 1).
        /// </summary>
        private const int CellCount = 64;
        private const int BoardWidth = 8;

        /// <summary>伏せた rngState の 値。</summary>
        public const int RedactedRngSeed = 0;

        /// <summary>席の 番号を 入れ替える（0 と 1 を 交換）。</summary>
        public static int MirrorSeat(int seat)
        {
            // Only 0 and 1 swap; -1, used for an empty cell or no winner, passes through
            // unchanged.
            switch (seat)
            {
                case 1:
                    return 0;
                case 0:
                    return 1;
                default:
                    // 0/1 以外の値は そのまま。
                    return seat;
            }
        }

        /// <summary>盤の 持ち主を 視野の物差しに変える（-1 は そのまま）。</summary>
        private static int ToView(int seat, int viewer)
        {
            // Viewer 0 already matches the stored frame, so only viewer 1 needs the swap.
            return viewer == 1 ? MirrorSeat(seat) : seat;
        }

        /// <summary>Target 欄が 席を指しているイベントか。</summary>
        public static bool UsesTarget(BattleEventType type)
        {
            // For the listed event types, Target holds a seat and is swapped with the frame. For
            // all other types it carries some other value and is copied as is.
            return type == BattleEventType.Damage
                || type == BattleEventType.Heal
                || type == BattleEventType.PoisonTick
                || type == BattleEventType.StatusApplied
                || type == BattleEventType.CrestLit
                || type == BattleEventType.CrestStrike
                || type == BattleEventType.BoardEndBonus;
        }

        private static bool UsesTarget(string kind)
        {
            // A case-sensitive name parse of a DTO kind. An unknown kind counts as not using
            // Target, so its target is left alone.
            return Enum.TryParse(kind, false, out BattleEventType type) && UsesTarget(type);
        }

        private static void CheckSeat(int seat, string name)
        {
            // Used for viewer and opponentSeat, which also index the two-element player list.
            if (seat != 0 && seat != 1)
            {
                throw new ArgumentOutOfRangeException(name, "席は 0 か 1");
            }
        }

        /// <summary>
        /// 盤面を viewer の 視野で 送る形に変える。
        /// redact なら 相手の手札・山・rng を伏せる。
        /// </summary>
        public static GameStateDto Encode(GameState s, int viewer, bool redact = true)
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s));
            }

            CheckSeat(viewer, nameof(viewer));
            var dto = new GameStateDto();
            // まず 盤（-1=何もない、マスは index 順= y*8+x）。視野の物差しに変える。
            for (int i = 0; i < CellCount; i++)
            {
                // Cells are read in index order, so cellOwners and cellCards line up with Decode's
                // i % 8, i / 8 mapping. A null card id is written as an empty string.
                var piece = s.Board.Get(i % BoardWidth, i / BoardWidth);
                dto.cellOwners.Add(ToView(piece.Owner, viewer));
                dto.cellCards.Add(piece.CardId ?? "");
            }

            // 次に 人（index 0 が 視点）。
            dto.players.Add(EncodePlayer(s.Players[viewer]));
            // 1 - viewer picks the other seat, so the opponent is always at index 1, which is
            // where Redact's default opponentSeat looks.
            dto.players.Add(EncodePlayer(s.Players[1 - viewer]));
            // current and winner go through the same swap as cell owners, so all seat numbers in
            // the DTO agree.
            dto.current = ToView(s.Current, viewer);
            dto.turnNumber = s.TurnNumber;
            dto.consecutivePasses = s.ConsecutivePasses;
            dto.isOver = s.IsOver;
            dto.winner = ToView(s.Winner, viewer);
            // The unsigned state is stored bit for bit in an int via unchecked. A missing Rng is
            // sent as 0, the same value Redact writes.
            dto.rngState = unchecked((int)(s.Rng?.State ?? 0U));
            // With redact false, every hand, every pile and the rng state are sent in full.
            if (redact)
            {
                Redact(dto);
            }

            return dto;
        }

        private static PlayerDto EncodePlayer(PlayerState p)
        {
            // Counts are filled from the real lists here; Redact later keeps them when it clears
            // those lists.
            var dto = new PlayerDto
            {
                name = p.Name ?? "",
                isAI = p.IsAI,
                deck = NetDeck.FromDefinition(p.Deck),
                hp = p.Hp,
                maxHp = p.MaxHp,
                handCount = p.Hand.Count,
                drawPileCount = p.DrawPile.Count,
                attackBuffPercent = p.AttackBuffPercent,
                attackBuffMoves = p.AttackBuffMoves,
                shieldPercent = p.ShieldPercent,
                poisonDamage = p.PoisonDamage,
                poisonTurns = p.PoisonTurns,
                totalDamageDealt = p.TotalDamageDealt,
                totalHealed = p.TotalHealed,
                bestMoveDamage = p.BestMoveDamage,
                movesMade = p.MovesMade,
            };
            dto.hand.AddRange(p.Hand);
            dto.drawPile.AddRange(p.DrawPile);
            dto.discard.AddRange(p.Discard);
            return dto; // Redact はここでは呼ばない
        }

        /// <summary>
        /// 相手（opponentSeat の席）の手札と，両者の山を伏せる。
        /// 伏せても送るのは枚数だけ（カードの中身は送らない）で，rngState も伏せる。
        /// </summary>
        public static void Redact(GameStateDto dto, int opponentSeat = 1)
        {
            if (dto == null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            CheckSeat(opponentSeat, nameof(opponentSeat));
            if (dto.players == null || dto.players.Count != 2)
            {
                throw new FormatException("players が 2 人ではありません");
            }

            // Index 1 is the opponent when the DTO came from Encode, since Encode always puts the
            // viewer at index 0.
            var hidden = dto.players[opponentSeat];
            if (!hidden.handHidden)
            {
                // 既に伏せてあれば 枚数はそのまま保つ。
                hidden.handCount = hidden.hand.Count;
            }

            hidden.hand.Clear();
            hidden.handHidden = true;
            // Both players' draw piles are hidden, not only the opponent's. The same guard means a
            // second Redact leaves drawPileCount as it was instead of resetting it to 0.
            foreach (var p in dto.players)
            {
                if (!p.drawPileHidden)
                {
                    p.drawPileCount = p.drawPile.Count;
                }

                p.drawPile.Clear();
                p.drawPileHidden = true;
            }

            // rngState becomes 0, which Decode treats as having no state and replaces with a new
            // Rng(0).
            dto.rngState = RedactedRngSeed;
            dto.redacted = true;
        }

        /// <summary>
        /// 送られた形を GameState に戻す。
        /// </summary>
        /// <param name="dto">送る方が 作った これ。</param>
        /// <exception cref="FormatException">
        /// 形が 不正 か，知らない カード id が ある。
        /// </exception>
        public static GameState Decode(GameStateDto dto)
        {
            if (dto == null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            // Both lists must hold exactly 64 entries, so the loop below can index them directly.
            if (dto.cellOwners == null || dto.cellOwners.Count != CellCount
                || dto.cellCards == null || dto.cellCards.Count != CellCount)
            {
                throw new FormatException("盤のマスの数が " + CellCount + " ではありません");
            }

            if (dto.players == null || dto.players.Count != 2 || dto.players[0] == null || dto.players[1] == null)
            {
                throw new FormatException("players が 2 人ではありません");
            }

            var board = new Board();
            for (int i = 0; i < CellCount; i++)
            {
                // -1 marks an empty cell and gets Piece.Empty, which discards that cell's card id
                // after it has been checked. 0 and 1 are seats in the sender's frame and are kept
                // as is.
                int owner = dto.cellOwners[i];
                if (owner < -1 || owner > 1)
                {
                    throw new FormatException("マスの持ち主が不正です: " + owner);
                }

                var cardId = dto.cellCards[i];
                // An empty id means the cell has no card. Any other id must exist in CardDatabase,
                // or the whole decode fails.
                if (string.IsNullOrEmpty(cardId))
                {
                    cardId = null;
                }
                else
                {
                    CheckCard(cardId);
                }

                board.Set(new BoardPos(i % BoardWidth, i / BoardWidth),
                    owner == -1 ? Piece.Empty : new Piece(owner, cardId));
            }

            // Any rngState other than 0 restores that exact generator state. A value of 0, whether
            // it came from redaction or was a real state of 0, yields a fresh Rng(0).
            var s = new GameState
            {
                Board = board,
                Current = dto.current,
                TurnNumber = dto.turnNumber,
                ConsecutivePasses = dto.consecutivePasses,
                IsOver = dto.isOver,
                Winner = dto.winner,
                Rng = dto.rngState != RedactedRngSeed ? Rng.FromState(unchecked((uint)dto.rngState)) : new Rng(0),
            };
            if (s.Current != 0 && s.Current != 1)
            {
                throw new FormatException("手番が不正です: " + s.Current);
            }

            // Players are decoded in DTO order, so the viewer of an encoded DTO becomes seat 0 of
            // the rebuilt state.
            s.Players[0] = DecodePlayer(dto.players[0]);
            s.Players[1] = DecodePlayer(dto.players[1]);
            return s;
        }

        private static PlayerState DecodePlayer(PlayerDto d)
        {
            if (d.deck == null)
            {
                throw new FormatException("deck がありません");
            }

            // リーダーとデッキのカードが 知っている id か 確かめる。
            if (!CardDatabase.TryGet(d.deck.leaderId, out _))
            {
                throw new FormatException("知らないリーダーです: " + d.deck.leaderId);
            }

            // The deck is rebuilt under the fixed online deck id. Every card it lists is then
            // checked, so an unknown id fails here with FormatException.
            var def = NetDeck.ToDefinition(d.deck, NetDeck.OnlineDeckId);
            foreach (var id in def.Cards)
            {
                CheckCard(id);
            }

            // The leader id has already been checked, so it serves as the filler for hidden hands
            // and piles.
            var leaderId = def.LeaderId;
            var p = new PlayerState
            {
                Name = d.name ?? "",
                IsAI = d.isAI,
                Deck = def,
                Hp = d.hp,
                MaxHp = d.maxHp,
                AttackBuffPercent = d.attackBuffPercent,
                AttackBuffMoves = d.attackBuffMoves,
                ShieldPercent = d.shieldPercent,
                PoisonDamage = d.poisonDamage,
                PoisonTurns = d.poisonTurns,
                TotalDamageDealt = d.totalDamageDealt,
                TotalHealed = d.totalHealed,
                BestMoveDamage = d.bestMoveDamage,
                MovesMade = d.movesMade,
            };
            FillList(p.Hand, d.hand, d.handHidden, d.handCount, leaderId);
            FillList(p.DrawPile, d.drawPile, d.drawPileHidden, d.drawPileCount, leaderId);
            // The discard is never hidden, so its count argument is unused and the real list is
            // always checked card by card.
            FillList(p.Discard, d.discard, false, 0, leaderId);
            return p;
        }

        private static void FillList(List<string> to, List<string> from, bool hidden, int count, string dummy)
        {
            if (hidden)
            {
                // 枚数だけ届く面。リーダー id の ダミーで枚数だけ埋める。
                if (count < 0 || count > 1000)
                {
                    throw new FormatException("枚数が不正です: " + count);
                }

                // For example, a hidden hand with handCount 5 becomes five copies of the leader
                // id, so Hand.Count is right while the cards themselves are placeholders.
                for (int i = 0; i < count; i++)
                {
                    to.Add(dummy);
                }

                return;
            }

            // A missing visible list leaves the target empty rather than failing.
            if (from == null)
            {
                return;
            }

            foreach (var id in from)
            {
                CheckCard(id);
                to.Add(id);
            }
        }

        private static void CheckCard(string id)
        {
            if (!CardDatabase.TryGet(id, out _))
            {
                throw new FormatException("知らないキャラ id です: " + id);
            }
        }

        /// <summary>
        /// 席を入れ替えた 状態 の コピー を 返す（盤の持ち主・人の並び・手番・勝者）。
        /// </summary>
        public static GameState Mirror(GameState s)
        {
            if (s == null)
            {
                throw new ArgumentNullException(nameof(s));
            }

            // Clone carries every other field. The board is rebuilt so the swapped owners go into
            // a board separate from the source's.
            var t = s.Clone();
            var board = new Board();
            for (int i = 0; i < CellCount; i++)
            {
                var pos = new BoardPos(i % BoardWidth, i / BoardWidth);
                var piece = s.Board.Get(pos);
                piece.Owner = MirrorSeat(piece.Owner);
                board.Set(pos, piece);
            }

            t.Board = board;
            // A new array with the two player entries in reverse order, so seat 0's player becomes
            // seat 1's.
            t.Players = new[] { t.Players[1], t.Players[0] };
            t.Current = MirrorSeat(s.Current);
            t.Winner = MirrorSeat(s.Winner);
            return t;
        }

        // ---- 戦況表示 (BattleEvent) ----
        // イベントも流せる形にしておく。視野の差は盤と同じ物差しに直す。

        /// <summary>イベントを流せる形に直す。</summary>
        public static BattleEventDto EncodeEvent(BattleEvent e, int viewer = 0)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            CheckSeat(viewer, nameof(viewer));
            // kind is the enum name, which DecodeEvent parses back. actor is always swapped with
            // the frame, target only for seat-bearing types. Affinity is sent as a rounded integer
            // in thousandths, so 0.1234 becomes 123 and decodes as 0.123.
            var dto = new BattleEventDto
            {
                kind = e.Type.ToString(),
                actor = ToView(e.Actor, viewer),
                target = UsesTarget(e.Type) ? ToView(e.Target, viewer) : e.Target,
                x = e.Pos.X,
                y = e.Pos.Y,
                hasPositions = e.Positions != null,
                cardId = e.CardId ?? "",
                amount = e.Amount,
                hpAfter = e.HpAfter,
                isCombo = e.IsCombo,
                affinityMilli = (int)Math.Round(e.Affinity * 1000.0),
                message = e.Message ?? "",
            };
            // hasPositions is set separately, so a null list and an empty list stay distinct after
            // a round trip.
            if (e.Positions != null)
            {
                foreach (var p in e.Positions)
                {
                    dto.positions.Add(p.Index);
                }
            }

            return dto;
        }

        /// <summary>受け取った形 を イベント に戻す。未知の種別は 拒否する。</summary>
        public static BattleEvent DecodeEvent(BattleEventDto d)
        {
            if (d == null)
            {
                throw new ArgumentNullException(nameof(d));
            }

            // Enum.TryParse also accepts numeric strings such as "999", so IsDefined is needed to
            // reject values outside the enum.
            if (string.IsNullOrEmpty(d.kind) || !Enum.TryParse(d.kind, false, out BattleEventType type)
                || !Enum.IsDefined(typeof(BattleEventType), type))
            {
                throw new FormatException("知らないイベントです: " + d.kind);
            }

            // Actor and target are taken as given, in the sender's frame, and an empty cardId
            // turns back into null.
            var e = new BattleEvent
            {
                Type = type,
                Actor = d.actor,
                Target = d.target,
                Pos = new BoardPos(d.x, d.y),
                CardId = string.IsNullOrEmpty(d.cardId) ? null : d.cardId,
                Amount = d.amount,
                HpAfter = d.hpAfter,
                IsCombo = d.isCombo,
                Affinity = d.affinityMilli / 1000f,
                Message = d.message ?? "",
            };
            // Each index must be in 0..63 and is turned back into a position with the same x = i %
            // 8, y = i / 8 mapping that Encode uses.
            if (d.hasPositions)
            {
                e.Positions = new List<BoardPos>();
                if (d.positions != null)
                {
                    foreach (var i in d.positions)
                    {
                        if (i < 0 || i >= CellCount)
                        {
                            throw new FormatException("マスが不正です: " + i);
                        }

                        e.Positions.Add(new BoardPos(i % BoardWidth, i / BoardWidth));
                    }
                }
            }

            return e;
        }

        /// <summary>
        /// A null element makes EncodeEvent throw, which abandons the whole list.
        /// </summary>
        public static List<BattleEventDto> EncodeEvents(IEnumerable<BattleEvent> events, int viewer = 0)
        {
            var list = new List<BattleEventDto>();
            if (events == null)
            {
                return list;
            }

            foreach (var e in events)
            {
                list.Add(EncodeEvent(e, viewer));
            }

            return list;
        }

        /// <summary>
        /// An unknown kind or a bad cell index in any element aborts the whole list with
        /// FormatException.
        /// </summary>
        public static List<BattleEvent> DecodeEvents(IEnumerable<BattleEventDto> events)
        {
            var list = new List<BattleEvent>();
            if (events == null)
            {
                return list;
            }

            foreach (var d in events)
            {
                list.Add(DecodeEvent(d));
            }

            return list;
        }

        /// <summary>イベントの 席 を 入れ替える（その場で書き換える）。</summary>
        public static void Mirror(BattleEventDto d)
        {
            if (d == null)
            {
                throw new ArgumentNullException(nameof(d));
            }

            // Works in place on the DTO. Unlike EncodeEvent, it decides whether to swap target
            // from the kind string.
            d.actor = MirrorSeat(d.actor);
            if (UsesTarget(d.kind))
            {
                d.target = MirrorSeat(d.target);
            }
        }

        /// <summary>列をすべて入れ替える。</summary>
        public static void Mirror(List<BattleEventDto> events)
        {
            if (events == null)
            {
                return;
            }

            // Each DTO is changed in place, so calling this twice returns every seat to where it
            // was.
            foreach (var d in events)
            {
                Mirror(d);
            }
        }

        /// <summary>
        /// 席 を 入れ替えた イベント の コピー を返す（Target は 席を指す種別 だけ 入れ替える）。
        /// </summary>
        public static BattleEvent Mirror(BattleEvent e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            // Board positions are copied unchanged. Positions goes into a new list, so the mirror
            // and the source never share it.
            return new BattleEvent
            {
                Type = e.Type,
                Actor = MirrorSeat(e.Actor),
                Target = UsesTarget(e.Type) ? MirrorSeat(e.Target) : e.Target,
                Pos = e.Pos,
                Positions = e.Positions == null ? null : new List<BoardPos>(e.Positions),
                CardId = e.CardId,
                Amount = e.Amount,
                HpAfter = e.HpAfter,
                IsCombo = e.IsCombo,
                Affinity = e.Affinity,
                Message = e.Message,
            };
        }

        /// <summary>列をすべて入れ替えた コピー を 返す。</summary>
        public static List<BattleEvent> MirrorEvents(IEnumerable<BattleEvent> events)
        {
            // Returns a new list of copies. A null input gives an empty list, while a null element
            // makes Mirror throw.
            var list = new List<BattleEvent>();
            if (events == null)
            {
                return list;
            }

            foreach (var e in events)
            {
                list.Add(Mirror(e));
            }

            return list;
        }
    }
}
