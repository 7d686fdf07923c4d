/*
 * Runs one two-seat online match. CreateGame validates both decks and builds the GameState.
 * ApplyPlay checks a client's move against turn, seq, hand and board before Apply hands it to
 * GameEngine and wraps the outcome into per-seat AppliedMsg, adding GameOverMsg when the game
 * ends. Time comes only from the injected clock: DeadlineMs is reset after each applied move, and
 * Tick or ApplyTimeout plays a substitute move from an easy AIPlayer, forfeiting a seat on its
 * third consecutive timeout. Resign and Forfeit end the match directly.
 */
using System;
using System.Collections.Generic;

/*
 * ---------------------------------------------------------------------------
 * オンライン対戦の司会。
 *
 * 手番と席を数えて、クライアントが送った手を GameEngine に通し、結果を
 * StateCodec で包む。時計・ネットワークを持たないので単体試験が
 * 立てられます。時刻は constructor で受ける。
 * ---------------------------------------------------------------------------
 */

namespace DalneLio.Core.Net
{
    /// <summary>
    /// 試合の司会。クライアントの手をゲーム規則に通し
    /// （<see cref="GameEngine.IsLegalMove"/> → <see cref="GameEngine.PlayMove"/>）、
    /// 反映・時間切れ・終局の通知を席ごとの <see cref="AppliedMsg"/> に包む。
    /// 制限時間が切れた分は代役の手を打つ
    /// （<see cref="ApplyTimeout"/>）。
    /// <para>
    /// 時間切れが <see cref="MaxConsecutiveTimeouts"/> 回続いた席の負け。
    /// </para>
    /// </summary>
    public sealed class MatchCore
    {
        public const int TurnSeconds = 60;        // 1 手の持ち時間（秒）
        public const int MaxConsecutiveTimeouts = 3;

        // ---------------- 席と持ち時間 ----------------

        private readonly Func<long>          clock;
        /// <summary>
        /// Chooses substitute moves for timed-out turns; the constructor seeds it from the match
        /// seed.
        /// </summary>
        private readonly AIPlayer            timeoutAi;

        /// <summary>
        /// Indexed by seat in the order given to CreateGame, so users[1 - seat] is always a seat's
        /// opponent.
        /// </summary>
        private readonly UserDto[]           users;
        private readonly DeckDto[]           decks;
        private readonly List<BattleEvent>   startEvents;

        public string MatchId { get; }
        public GameState State { get; }

        /// <summary>
        /// 今の手番の締め切り。<c>clock</c> と同じ目盛り（ms）。終局後は 0。
        /// </summary>
        public long DeadlineMs { get; private set; }

        /// <summary>終局した理由</summary>
        public string EndReason { get; private set; } = "";

        public bool IsOver         { get { return State.IsOver; } }
        public int  Winner         { get { return State.Winner; } }
        public int  CurrentSeat    { get { return State.Current; } }

        /// <summary>手番の通し番号。<c>PlayMsg.seq</c> と照らす。</summary>
        public int  Seq            { get { return State.TurnNumber; } }

        /// <summary>
        /// Total moves from both seats; GameOverMsg reports it next to each seat's own count.
        /// </summary>
        public int  Moves          { get { return State.Players[0].MovesMade + State.Players[1].MovesMade; } }

        /// <summary>試合開始時に起こったイベント。初回の match_start だけに入る。</summary>
        public IReadOnlyList<BattleEvent> StartEvents { get { return startEvents; } }

        /// <summary>席 <paramref name="seat"/> のユーザー</summary>
        public UserDto User(int seat) { return users[CheckSeat(seat)]; }
        /// <summary>席 <paramref name="seat"/> のデッキ</summary>
        public DeckDto Deck(int seat) { return decks[CheckSeat(seat)]; }

        /// <summary>席 <paramref name="seat"/> の連続タイムアウト数（成立した手で 0 に戻る）</summary>
        public int ConsecutiveTimeouts(int seat) { return timeouts[CheckSeat(seat)]; }
        /// <summary>
        /// One counter per seat; only ApplyTimeout raises it, and only a legal move by that seat
        /// through ApplyPlay clears it.
        /// </summary>
        private readonly int[] timeouts = new int[2];

        private MatchCore(string matchId, GameState state, List<BattleEvent> startEvents,
                          UserDto[] users, DeckDto[] decks, int seed, Func<long> clock)
        {
            this.MatchId     = matchId;
            this.State       = state;
            this.startEvents = startEvents;
            this.users       = users;
            this.decks       = decks;
            this.clock       = clock;
            // unchecked lets seed * 31 + 7 wrap instead of throwing when overflow checking is on;
            // seed 1 gives 38.
            this.timeoutAi   = new AIPlayer(Difficulty.Easy, unchecked(seed * 31 + 7));

            // A game already over at creation gets no deadline; otherwise the first turn ends
            // TurnSeconds later, e.g. clock 1000 gives 61000.
            this.DeadlineMs  = state.IsOver ? 0 : clock() + TurnSeconds * 1000L;
        }

        /// <summary>
        /// 対局の始まりを作る。デッキ 2 つを検証し、開始時のイベントを集めて
        /// 盤面を作る。
        /// </summary>
        public static MatchCore CreateGame(string matchId,
                                           UserDto user0, DeckDto deck0,
                                           UserDto user1, DeckDto deck1,
                                           int seed, int firstSeat,
                                           Func<long> clock)
        {
            if (matchId == null) throw new ArgumentNullException("matchId");
            if (user0   == null) throw new ArgumentNullException("user0");
            if (user1   == null) throw new ArgumentNullException("user1");
            if (clock   == null) throw new ArgumentNullException("clock");
            // The seat check comes before any deck work, so a bad firstSeat fails with
            // ArgumentOutOfRangeException before validation runs.
            CheckSeat(firstSeat);

            DeckDefinition d0; DeckValidation v0;
            // A failed validation throws with only the first problem's message, prefixed by which
            // deck failed.
            if (!NetDeck.TryBuild(deck0, NetDeck.OnlineDeckId, out d0, out v0))
                throw new ArgumentException("deck0: " + v0.FirstMessage, "deck0");
            DeckDefinition d1; DeckValidation v1;
            if (!NetDeck.TryBuild(deck1, NetDeck.OnlineDeckId, out d1, out v1))
                throw new ArgumentException("deck1: " + v1.FirstMessage, "deck1");

            // Names are sanitized with NetText, and a name that ends up empty falls back to the
            // per-seat default.
            string name0 = DisplayName(user0, "プレイヤー1");
            string name1 = DisplayName(user1, "プレイヤー2");
            var startEvents = new List<BattleEvent>();
            // GameEngine.CreateGame fills startEvents, which are kept for non-resumed match_start
            // messages.
            var state = GameEngine.CreateGame(d0, d1, seed, firstSeat, name0, name1,
                                              false, false, startEvents, null);
            return new MatchCore(matchId, state, startEvents,
                                 new[] { user0, user1 }, new[] { deck0, deck1 },
                                 seed, clock);
        }

        /// <summary>
        /// プレイヤーの名前（なければ fallback）。
        /// </summary>
        private static string DisplayName(UserDto u, string fallback)
        {
            string name = NetText.SanitizeName(u.name, NetText.MaxNameLength);
            return name.Length > 0 ? name : fallback;
        }

        private static int CheckSeat(int seat)
        {
            // Returning the seat lets callers validate and index in one expression, as in
            // users[CheckSeat(seat)].
            if (seat != 0 && seat != 1)
                throw new ArgumentOutOfRangeException("seat", "席は 0 か 1");
            return seat;
        }

        /// <summary>
        /// match_start（初回・resume）。席 <paramref name="seat"/> から見た内容。
        /// </summary>
        public MatchStartMsg BuildMatchStart(int seat, bool resumed = false)
        {
            CheckSeat(seat);
            // The opponent is a fresh copy. deadlineMs minus serverNowMs gives the time left on
            // the turn, and both come from the same clock scale.
            var msg = new MatchStartMsg
            {
                matchId     = MatchId,
                opponent    = CopyUser(users[1 - seat]),
                state       = StateCodec.Encode(State, seat, true),
                turnSeconds = TurnSeconds,
                deadlineMs  = DeadlineMs,
                serverNowMs = clock(),
                resumed     = resumed,
            };
            // Resumed starts keep events as the empty default list; only a non-resumed start
            // carries the start events.
            if (!resumed) msg.events = StateCodec.EncodeEvents(startEvents, seat);
            // この対局の両デッキに現れる駒の図鑑情報。
            msg.cards = CardDefCodec.ForDecks(new[]
            {
                State.Players[seat].Deck,
                State.Players[1 - seat].Deck,
            });
            return msg;
        }

        /// <summary>席 <paramref name="seat"/> から見た今の盤面。</summary>
        public GameStateDto SnapshotFor(int seat)
        {
            return StateCodec.Encode(State, CheckSeat(seat), true);
        }

        private static UserDto CopyUser(UserDto u)
        {
            // Null strings become empty and the name is sanitized again; the copy sets only the
            // fields listed here.
            return new UserDto
            {
                userId = u.userId ?? "",
                name   = NetText.SanitizeName(u.name, NetText.MaxNameLength),
                code   = u.code ?? "",
                status = u.status ?? "",
                wins = u.wins, losses = u.losses,
            };
        }

        // ---------------- 指し手 ----------------

        /// <summary>
        /// プレイヤーの手を規則に照合して適用する
        /// （<see cref="GameEngine.IsLegalMove"/> → <see cref="GameEngine.PlayMove"/>）。
        /// 不正・順番外・古い手には <see cref="MatchUpdate.Error"/> で失敗を返す。
        /// </summary>
        public MatchUpdate ApplyPlay(int seat, int seq, int handIndex, int x, int y)
        {
            // Checks run in a fixed order, so the error code names the first problem: game over,
            // wrong seat, stale seq, hand index, then board position and legality.
            CheckSeat(seat);
            if (State.IsOver)       return MatchUpdate.Fail("game_over",   "対戦はもう終わっています");
            if (seat != State.Current) return MatchUpdate.Fail("not_your_turn", "相手の番です");
            // A client whose seq is older than State.TurnNumber gets bad_seq.
            if (seq != State.TurnNumber) return MatchUpdate.Fail("bad_seq", "盤面が古くなっています");

            List<string> hand = State.Players[seat].Hand;
            // The index is bounds-checked here so IsLegalMove never receives one outside the hand.
            if (handIndex < 0 || handIndex >= hand.Count)
                return MatchUpdate.Fail("illegal_move", "その駒は手札にありません");
            // InBounds short-circuits, so IsLegalMove is only called with on-board coordinates.
            if (!Board.InBounds(x, y) || !GameEngine.IsLegalMove(State, handIndex, new BoardPos(x, y)))
                return MatchUpdate.Fail("illegal_move", "そこには置けません");

            // Only a legal move by this seat clears its streak; after two timeouts, a legal play
            // resets the count to 0, so three new timeouts are needed to forfeit.
            timeouts[seat] = 0;
            return Apply(seat, handIndex, new BoardPos(x, y), false);
        }

        /// <summary>
        /// 時間切れ。<see cref="MaxConsecutiveTimeouts"/> 回続いた席は負け、
        /// それまでは代役の手を打つ。
        /// </summary>
        public MatchUpdate ApplyTimeout()
        {
            if (State.IsOver) return MatchUpdate.Fail("game_over", "対戦はもう終わっています");

            // The timed-out seat is whoever holds the turn. The counter rises before the check, so
            // counts 1 and 2 get a substitute move and the third forfeits.
            int seat = State.Current;
            timeouts[seat]++;
            if (timeouts[seat] >= MaxConsecutiveTimeouts) return Forfeit(seat, "timeout");

            // The substitute move goes through Apply with byTimeout true, and it does not reset
            // the streak.
            AIMove mv = timeoutAi.ChooseMove(State);
            return Apply(seat, mv.HandIndex, mv.Pos, true);
        }

        /// <summary>
        /// 今の席の持ち時間を使い切っていれば時間切れを適用する。まだなら null。
        /// </summary>
        public MatchUpdate Tick()
        {
            // Nothing happens until clock() reaches DeadlineMs, so clock 60999 against 61000
            // returns null. The class has no timer of its own, so a timeout is applied only when
            // Tick or ApplyTimeout is called.
            if (State.IsOver || clock() < DeadlineMs) return null;
            return ApplyTimeout();
        }

        /// <summary>投了。申し込んだ席を負けにする。</summary>
        public MatchUpdate Resign(int seat) { return Forfeit(seat, "resign"); }

        /// <summary>
        /// Any seat and reason can end the game here: the other seat wins, a null reason is stored
        /// as resign, and the result has GameOver but no Applied, with Seat at -1.
        /// </summary>
        public MatchUpdate Forfeit(int seat, string reason)
        {
            CheckSeat(seat);
            if (State.IsOver) return MatchUpdate.Fail("game_over", "対戦はもう終わっています");

            State.IsOver = true;
            State.Winner = 1 - seat;
            EndReason = reason ?? "resign";
            // A zero deadline marks the over state, as in the constructor and Apply.
            DeadlineMs = 0;
            return new MatchUpdate { Ok = true,
                                     GameOver = BuildGameOver() };
        }

        private MatchUpdate Apply(int seat, int handIndex, BoardPos pos, bool byTimeout)
        {
            // Read before PlayMove changes State, so AppliedMsg.seq is the number the move was
            // checked against in ApplyPlay.
            int seq = State.TurnNumber;     // これから適用する手の通し番号
            var events = new List<BattleEvent>();
            // The single events list is reused for every seat's encoding and for NaturalEndReason.
            GameEngine.PlayMove(State, handIndex, pos, events);
            long now      = clock();
            // One clock read supplies both the deadline and serverNowMs, so both seats get the
            // same pair.
            DeadlineMs    = State.IsOver ? 0 : now + TurnSeconds * 1000L;

            var result = new MatchUpdate { Ok = true, Seat = seat, ByTimeout = byTimeout, Events = events };
            result.Applied = new AppliedMsg[2];
            for (int p = 0; p < 2; p++)
            {
                // Each message is built for recipient p. Events and state are encoded per seat,
                // and actor is 0 in the mover's own message and 1 in the opponent's.
                result.Applied[p] = new AppliedMsg
                {
                    matchId  = MatchId,
                    seq      = seq,
                    actor    = p == seat ? 0 : 1,   // この手を出したのが自分か
                    events   = StateCodec.EncodeEvents(events, p),
                    state    = StateCodec.Encode(State, p, true),
                    deadlineMs = DeadlineMs,
                    serverNowMs = now,
                    byTimeout   = byTimeout,
                };
            }
            // EndReason is set before BuildGameOver because the game-over messages copy it.
            if (State.IsOver)
            {
                EndReason = NaturalEndReason(events);
                result.GameOver = BuildGameOver();
            }
            return result;
        }

        /// <summary>自然な終局の理由（盤の終了なら end、HP が尽きたら hp）。</summary>
        private string NaturalEndReason(List<BattleEvent> events)
        {
            // A BoardEndBonus event takes precedence, so a move that yields it and also leaves a
            // player dead reports end, not hp.
            foreach (var e in events) if (e.Type == BattleEventType.BoardEndBonus) return "end";
            if (State.Players[0].IsDead || State.Players[1].IsDead) return "hp";
            // If neither condition holds, the reason still defaults to end.
            return "end";
        }

        private GameOverMsg[] BuildGameOver()
        {
            var res = new GameOverMsg[2];
            for (int p = 0; p < 2; p++)
            {
                // Seat 0 gets State.Winner as stored, while seat 1 gets it passed through
                // StateCodec.MirrorSeat. myMoves is the recipient's own count, and moves is the
                // total from Moves.
                res[p] = new GameOverMsg
                {
                    matchId = MatchId,
                    winner  = p == 1 ? StateCodec.MirrorSeat(State.Winner) : State.Winner,
                    reason  = EndReason,
                    moves   = Moves,
                    myMoves = State.Players[p].MovesMade,
                };
            }
            return res;
        }
    }
}
