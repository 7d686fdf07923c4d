/*
 * Simulates the online service without a network: each request becomes a callback in a schedule
 * list, and Tick, which the caller must invoke repeatedly, runs the due entries in time order. A
 * generation counter raised by Disconnect makes every entry scheduled before it inert. Matches run
 * on a local MatchCore with the player in seat 0 and an AIPlayer in seat 1. Besides running
 * callbacks, Tick advances the match and schedules the AI's move after a random think delay
 * whenever seat 1 is to move. Results reach listeners through the events via
 * OnlineService.RaiseEvent, mostly as JSON round-tripped copies.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game.Online
{
    /// <summary>ネットワークを使わない <see cref="IOnlineService"/>。</summary>
    public sealed class FakeOnlineService : IOnlineService, IDisposable
    {
        /// <summary>接続を装う間。</summary>
        private const float ConnectDelay = 0.4f;
        /// <summary>マッチング成立までの待ち（「マッチング中」を見せるため）。</summary>
        private const float QueueDelay = 3f;
        /// <summary>
        /// Seconds before an outgoing invite from Invite is answered.
        /// </summary>
        private const float InviteAcceptDelay = 2f;
        /// <summary>
        /// Delay for list replies, errors and the delivery of play and resign results.
        /// </summary>
        private const float ReplyDelay = 0.15f;

        /// <summary>
        /// Pending callbacks in no particular order; Tick picks out the due ones by their At time.
        /// </summary>
        private readonly List<Scheduled> schedule = new();
        /// <summary>
        /// Seeded with sample users in the constructor; Follow appends to it and Unfollow removes
        /// from it.
        /// </summary>
        private readonly List<UserDto> following = new();
        private readonly List<UserDto> followers = new();
        /// <summary>
        /// Fixed seed, so the same order of calls gives the same rival decks, match seeds, first
        /// seats and think delays on every run.
        /// </summary>
        private readonly System.Random random = new(20261108);
        // 相手の手を考え込む長さの範囲（秒）。毎回同じ長さだと機械相手に見える
        private const float OpponentThinkMin = 1.2f;
        private const float OpponentThinkMax = 2.2f;

        private int generation;   // 切断で増やす。古い予約はここで捨てる
        private MatchCore core;
        private AIPlayer opponentAi;
        private bool opponentThinking;
        /// <summary>
        /// -1 means not queued; otherwise the Now at which Queue was called, read by InQueue and
        /// QueueSeconds.
        /// </summary>
        private float queueStarted = -1f;
        /// <summary>
        /// Raised in StartMatch; match ids and the queue rival are built from it.
        /// </summary>
        private int matchCount;
        /// <summary>
        /// Shared counter for outgoing invite ids and the ids of invites made by
        /// DebugReceiveInvite.
        /// </summary>
        private int inviteCount;
        private bool disposed;

        public string LastError { get; private set; } = "";

        public FakeOnlineService()
        {
            // The local profile; Rename and Deliver change it in place, while callers only ever
            // receive copies.
            Me = new UserDto { userId = "u_me", name = "あなた", code = "FC-7KQ2M9XA", status = "online", wins = 12, losses = 8 };
            following.Add(User("u_minato", "ミナト", "FC-3HD8WQ2N", "online", 31, 22));
            following.Add(User("u_yuzuha", "ユズハ", "FC-9PL4TX7R", "in_match", 18, 15));
            following.Add(User("u_kouga", "コウガ", "FC-6MV2KC8E", "offline", 7, 11));
            following.Add(User("u_ritsu", "リツ", "FC-2WN7JF5S", "online", 44, 40));
            following.Add(User("u_haruna", "ハルナ", "FC-8BZ3YU6G", "offline", 3, 2));
            // The first follower is also the first followed user, as a mutual follow.
            followers.Add(User("u_minato", "ミナト", "FC-3HD8WQ2N", "online", 31, 22));
            followers.Add(User("u_souma", "ソウマ", "FC-5RT9EA4K", "online", 9, 13));
            followers.Add(User("u_aoi", "アオイ", "FC-4QX6NB3V", "offline", 25, 19));
        }

        private static UserDto User(string id, string name, string code, string status, int w, int l)
            => new() { userId = id, name = name, code = code, status = status, wins = w, losses = l };
        /// <summary>
        /// Field-by-field copy handed to callers, so changes they make don't reach the stored lists
        /// or Me.
        /// </summary>
        private static UserDto Copy(UserDto u)
            => new() { userId = u.userId, name = u.name, code = u.code, status = u.status, wins = u.wins, losses = u.losses };

        public bool IsFake => true;
        public string ServerUrl => FakeUrl;
        private const string FakeUrl = "fake://capture";

        public OnlineConnection Connection { get; private set; }
        public UserDto Me { get; private set; }

        public event Action ConnectionChanged;
        public event Action MeChanged;
        public event Action<InviteReceivedMsg> InviteReceived;
        public event Action<InviteResultMsg> InviteResult;
        public event Action<MatchStartMsg> MatchStarted;
        public event Action<AppliedMsg> Applied;
        public event Action<GameOverMsg> GameOver;
        public event Action<OpponentStatusMsg> OpponentStatus;
        public event Action<ErrorMsg> ServerError;

        public bool InQueue => queueStarted >= 0f;
        public float QueueSeconds => InQueue ? Now - queueStarted : 0f;
        /// <summary>
        /// Null when there is no match or the current one is over.
        /// </summary>
        public string ActiveMatchId => core is { IsOver: false } ? core.MatchId : null;
        /// <summary>テストが対戦を動かすための窓。</summary>
        public MatchCore DebugMatch => core;

        /// <summary>
        /// Real time since startup, so scheduled delays are not affected by Time.timeScale.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;

        /// <summary>
        /// Each entry is stamped with the current generation; Tick skips entries whose generation
        /// no longer matches.
        /// </summary>
        private void After(float seconds, Action action)
            => schedule.Add(new Scheduled { At = Now + seconds, Action = action, Generation = generation });

        public void Connect()
        {
            if (disposed) return;
            // A second Connect while connecting or online is ignored, so at most one connect
            // callback is pending.
            if (Connection is OnlineConnection.Online or OnlineConnection.Connecting) return;
            SetConnection(OnlineConnection.Connecting);
            // After 0.4 seconds the state becomes Online and MeChanged fires; a Disconnect before
            // then discards this callback through the generation check.
            After(ConnectDelay, () => { SetConnection(OnlineConnection.Online); OnlineService.RaiseEvent(MeChanged); });
        }

        public void Disconnect()
        {
            // Raising the generation as well as clearing the list also stops entries that Tick has
            // already moved into its due list, if one of them calls Disconnect.
            generation++;
            schedule.Clear();
            queueStarted = -1f;
            core = null;
            opponentThinking = false;
            // Raises ConnectionChanged only if the state was not already Offline.
            SetConnection(OnlineConnection.Offline);
        }

        public void Dispose()
        {
            Disconnect();
            // Set after Disconnect, so later Connect calls return at once.
            disposed = true;
        }

        private void SetConnection(OnlineConnection c)
        {
            // Setting the same state again fires no event.
            if (Connection == c) return;
            Connection = c;
            OnlineService.RaiseEvent(ConnectionChanged);
        }

        public void Tick()
        {
            var now = Now;
            List<Scheduled> due = null;
            // Walks backwards so RemoveAt never shifts entries not yet visited.
            for (int i = schedule.Count - 1; i >= 0; i--)
                if (schedule[i].At <= now)
                {
                    // The list is only allocated when something is due.
                    due ??= new List<Scheduled>();
                    due.Add(schedule[i]);
                    schedule.RemoveAt(i);
                }
            if (due != null)
            {
                // Runs due entries oldest time first, e.g. entries due at 1.0 and 0.5 run the 0.5
                // one first; callbacks scheduled during this loop go into schedule and wait for a
                // later Tick.
                due.Sort((a, b) => a.At.CompareTo(b.At));
                foreach (var s in due)
                {
                    // Dispose と切断の後に残った予約は動かさない
                    if (s.Generation != generation) continue;
                    // A throwing callback is logged and the rest still run.
                    try { s.Action(); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }

            if (core is { IsOver: false })
            {
                // The match's own Tick can produce an update, delivered the same way as a play.
                var fx = core.Tick();
                if (fx != null) Deliver(fx);
                // Tick が対戦を終わらせている（放置切れ）かもしれないので、Tick から検査し直す
                if (core is { IsOver: false } && core.CurrentSeat == 1 && !opponentThinking)
                    ScheduleOpponentMove();
            }
        }

        /// <summary>
        /// Replies with a copy of Me after 0.1 seconds.
        /// </summary>
        public void RefreshMe(Action<OnlineResult<UserDto>> done)
            => After(0.1f, () => done?.Invoke(OnlineResult<UserDto>.Success(Copy(Me))));

        public void Rename(string name, Action<OnlineResult<UserDto>> done)
        {
            // Sanitized at once, but the empty check runs inside the callback, so the failure also
            // arrives after the delay.
            var clean = NetText.SanitizeName(name, NetText.MaxNameLength);
            After(0.2f, () =>
            {
                if (clean.Length == 0) { done?.Invoke(OnlineResult<UserDto>.Fail("名前を入れてください")); return; }
                Me.name = clean;
                OnlineService.RaiseEvent(MeChanged);
                done?.Invoke(OnlineResult<UserDto>.Success(Copy(Me)));
            });
        }

        public void Follow(string code, Action<OnlineResult<UserDto>> done)
        {
            // Null for a malformed code; that case is reported inside the callback.
            var normalized = NetText.NormalizeUserCode(code);
            After(0.25f, () =>
            {
                if (normalized == null) { done?.Invoke(OnlineResult<UserDto>.Fail("コードの形が違います（FC- と 8 文字）")); return; }
                if (normalized == Me.code) { done?.Invoke(OnlineResult<UserDto>.Fail("自分はフォローできません")); return; }
                var existing = following.Find(u => u.code == normalized);
                // Following someone already followed succeeds with the existing entry and adds no
                // duplicate.
                if (existing != null) { done?.Invoke(OnlineResult<UserDto>.Success(Copy(existing))); return; }
                var known = followers.Find(u => u.code == normalized);
                // A known follower is copied with their stats; an unknown code gets a new online
                // user with id "u_" plus the lowercased code, a name ending in the code's last
                // three characters, and zero wins and losses.
                var user = known != null ? Copy(known) : User("u_" + normalized.ToLowerInvariant(), "プレイヤー" + normalized[^3..], normalized, "online", 0, 0);
                following.Add(user);
                done?.Invoke(OnlineResult<UserDto>.Success(Copy(user)));
            });
        }

        public void Unfollow(string userId, Action<OnlineResult<bool>> done)
        {
            After(0.2f, () =>
            {
                // Reports success even when no user had that id.
                following.RemoveAll(u => u.userId == userId);
                done?.Invoke(OnlineResult<bool>.Success(true));
            });
        }

        /// <summary>
        /// ConvertAll(Copy) returns a new list of copies, not the stored one.
        /// </summary>
        public void GetFollowing(Action<OnlineResult<List<UserDto>>> done)
            => After(ReplyDelay, () => done?.Invoke(OnlineResult<List<UserDto>>.Success(following.ConvertAll(Copy))));

        public void GetFollowers(Action<OnlineResult<List<UserDto>>> done)
            => After(ReplyDelay, () => done?.Invoke(OnlineResult<List<UserDto>>.Success(followers.ConvertAll(Copy))));

        private bool IsOnline => Connection == OnlineConnection.Online;

        /// <summary>
        /// Returns false only when not online; true means accepted, with any error coming later
        /// through ServerError.
        /// </summary>
        public bool Queue(DeckDto deck)
        {
            if (!IsOnline) return false;
            if (!NetDeck.IsValid(deck))
            {
                // An invalid deck reports bad_deck after ReplyDelay and never enters the queue.
                After(ReplyDelay, () => RaiseError("bad_deck", NetDeck.Validate(deck).FirstMessage));
                return true;
            }
            // Calling Queue again while queued restarts the timer, but earlier callbacks stay
            // scheduled; the first one to find InQueue true starts the match and the rest return.
            queueStarted = Now;
            var scheduledDeck = deck;
            After(QueueDelay, () =>
            {
                // CancelQueue or Disconnect set queueStarted to -1, so a cancelled queue never
                // starts a match.
                if (!InQueue) return;
                queueStarted = -1f;
                // Uses matchCount before StartMatch raises it: with matchCount 0 the rival is
                // "u_rival0" with code "FC-RV100ZQK", 20 wins and the first name; names cycle
                // every four matches.
                var rival = User("u_rival" + matchCount, RivalNames[matchCount % RivalNames.Length], "FC-RV" + (100 + matchCount) + "ZQK", "in_match", 20 + matchCount, 17);
                StartMatch(scheduledDeck, rival);
            });
            return true;
        }

        /// <summary>
        /// Only clears the flag; the pending callback stays scheduled and returns at its InQueue
        /// check.
        /// </summary>
        public void CancelQueue() => queueStarted = -1f;

        public bool Invite(string toUserId, DeckDto deck)
        {
            if (!IsOnline) return false;
            // The invite id is fixed when Invite is called, before any reply.
            var inviteId = "fake_inv_" + (++inviteCount);
            // The target is found now, but its status is read only when the callback runs.
            var target = following.Find(u => u.userId == toUserId);
            var scheduled = deck;
            After(InviteAcceptDelay, () =>
            {
                // "not_following" when the id is not in following, "offline" for any status other
                // than "online", including "in_match".
                if (target == null || target.status != "online") { RaiseInviteResult(inviteId, false, target == null ? "not_following" : "offline"); return; }
                if (!NetDeck.IsValid(scheduled)) { RaiseInviteResult(inviteId, false, "bad_deck"); return; }
                RaiseInviteResult(inviteId, true, "");
                StartMatch(scheduled, Copy(target));
            });
            return true;
        }

        public bool ReplyInvite(string inviteId, bool accept, DeckDto deck)
        {
            if (!IsOnline) return false;
            // Declining sends nothing and schedules nothing.
            if (!accept) return true;
            var scheduled = deck;
            // 一瞬挟んで「支度中」を出す
            After(ReplyDelay + 0.3f, () =>
            {
                if (!NetDeck.IsValid(scheduled)) { RaiseError("bad_deck", NetDeck.Validate(scheduled).FirstMessage); return; }
                // The rival is the first followed user, or a fixed sample user when following is
                // empty; inviteId is not used to pick it.
                var rival = following.Count > 0 ? Copy(following[0]) : User("u_x", "ミナト", "FC-3HD8WQ2N", "online", 1, 1);
                StartMatch(scheduled, rival);
            });
            return true;
        }

        public bool Play(string matchId, int seq, int handIndex, int x, int y)
        {
            if (!IsOnline) return false;
            // With no match or a different id, not_in_match is reported after ReplyDelay.
            if (core == null || core.MatchId != matchId)
            {
                After(ReplyDelay, () => RaiseError("not_in_match", "その対戦は見つかりません"));
                return true;
            }
            // The move is applied to the core at once as seat 0 and only its delivery waits, so a
            // Tick in between can already schedule the opponent's reply, which comes at least 1.2
            // seconds later.
            var update = core.ApplyPlay(0, seq, handIndex, x, y);
            After(ReplyDelay, () => Deliver(update));
            return true;
        }

        public bool Resign(string matchId)
        {
            if (!IsOnline) return false;
            // Resigning when there is nothing to resign is accepted and does nothing.
            if (core == null || core.MatchId != matchId || core.IsOver) return true;
            var update = core.Resign(0);
            After(ReplyDelay, () => Deliver(update));
            return true;
        }

        /// <summary>テスト用。募集を受け取ったことにする。普段は使わない。</summary>
        public void DebugReceiveInvite()
        {
            var from = following.Count > 0 ? Copy(following[0]) : User("u_x", "ミナト", "FC-3HD8WQ2N", "online", 1, 1);
            // The fake invite carries a 30 second timeout.
            var msg = RoundTrip(new InviteReceivedMsg { inviteId = "fake_inv_in_" + (++inviteCount), from = from, timeoutSeconds = 30 });
            OnlineService.RaiseEvent(InviteReceived, msg);
        }

        /// <summary>テスト用。相手の接続状態を変える。</summary>
        public void DebugOpponentStatus(bool connected)
        {
            if (core == null) return;
            // A disconnect reports 30 grace seconds; a reconnect reports 0.
            var msg = RoundTrip(new OpponentStatusMsg { matchId = core.MatchId, connected = connected, graceSeconds = connected ? 0 : 30 });
            OnlineService.RaiseEvent(OpponentStatus, msg);
        }

        // ---- 内部 ----

        private void StartMatch(DeckDto myDeck, UserDto rival)
        {
            // Raised first, so the first match id is "fake_m1".
            matchCount++;
            // 相手のデッキ。プリセットの1つで代用する
            var rivalDeck = NetDeck.FromDefinition(DeckPresets.All[random.Next(DeckPresets.All.Count)]);
            // Random.Next excludes the upper bound, so the seed is between 1 and int.MaxValue - 1.
            var seed = random.Next(1, int.MaxValue);
            // 0 or 1: either side may move first.
            var firstSeat = random.Next(2);
            // A copy, so the "in_match" status doesn't touch Me.
            var me = Copy(Me);
            me.status = "in_match";
            // ClockMs is passed in as the match's source of wall-clock milliseconds.
            core = MatchCore.CreateGame("fake_m" + matchCount, me, myDeck, rival, rivalDeck, seed, firstSeat, ClockMs);
            // The AI's seed is derived from the match seed with a fixed XOR.
            opponentAi = new AIPlayer(Difficulty.Normal, seed ^ 0x5F3759DF);
            opponentThinking = false;
            // The start message is built from seat 0's view.
            OnlineService.RaiseEvent(MatchStarted, RoundTrip(core.BuildMatchStart(0)));
        }

        private static long ClockMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private void ScheduleOpponentMove()
        {
            // Set first so Tick does not schedule a second move while this one is pending.
            opponentThinking = true;
            // Captures the current match so the callback can tell whether core was replaced or
            // cleared meanwhile.
            var match = core;
            // E.g. NextDouble 0.5 gives 1.2 + 0.5 × 1.0 = 1.7 seconds.
            var delay = OpponentThinkMin + (float)random.NextDouble() * (OpponentThinkMax - OpponentThinkMin);
            After(delay, () =>
            {
                // Cleared on every path, so if the turn is still seat 1's after a rejected move,
                // the next Tick schedules another try.
                opponentThinking = false;
                if (core != match || match.IsOver || match.CurrentSeat != 1) return; // 切断や降参があった
                var ai = opponentAi.ChooseMove(match.State);
                // Plays at the match's current Seq as seat 1.
                var update = match.ApplyPlay(1, match.Seq, ai.HandIndex, ai.Pos.X, ai.Pos.Y);
                if (!update.Ok) { Debug.LogWarning("[FakeOnline] 相手の手が通りません: " + update.Error?.message); return; }
                Deliver(update);
            });
        }

        /// <summary>対戦結果をイベントに流す。送る先の座席から見た形に整えて出す。</summary>
        private void Deliver(MatchUpdate update)
        {
            if (update == null) return;
            // A failed update raises ServerError only when it carries an error.
            if (!update.Ok) { if (update.Error != null) OnlineService.RaiseEvent(ServerError, RoundTrip(update.Error)); return; }
            // Both messages are taken from seat 0's view.
            var applied = update.AppliedFor(0);
            if (applied != null) OnlineService.RaiseEvent(Applied, RoundTrip(applied));
            var over = update.GameOverFor(0);
            if (over != null)
            {
                // Winner 0 adds a win and winner 1 a loss; any other value changes neither.
                if (over.winner == 0) Me.wins++;
                else if (over.winner == 1) Me.losses++;
                OnlineService.RaiseEvent(GameOver, RoundTrip(over));
            }
        }

        private void RaiseError(string code, string message)
            => OnlineService.RaiseEvent(ServerError, new ErrorMsg { code = code, message = message ?? "" });

        private void RaiseInviteResult(string inviteId, bool accepted, string reason)
            => OnlineService.RaiseEvent(InviteResult, new InviteResultMsg { inviteId = inviteId, accepted = accepted, reason = reason });

        /// <summary>メッセージを JSON に通して返す。受け取る側が、相手の物とは別の値を触るように。</summary>
        private static T RoundTrip<T>(T msg) => JsonUtility.FromJson<T>(JsonUtility.ToJson(msg));

        /// <summary>
        /// Picked by matchCount modulo their count in Queue.
        /// </summary>
        private static readonly string[] RivalNames = { "ヒカゲ", "シオン", "カナタ", "ツムギ" };

        /// <summary>
        /// One pending callback: when it is due, what to run, and the generation it belongs to.
        /// </summary>
        private sealed class Scheduled
        {
            public float At;
            public Action Action;
            public int Generation;
        }
    }
}
