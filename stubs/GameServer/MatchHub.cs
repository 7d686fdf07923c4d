// Stand-in for the game's server (DalneLio): not the real server. The WebSocket match protocol (/ws):
// queue, invites, matches refereed by Core's MatchCore, disconnect grace and resume.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Core.Update;
using Microsoft.AspNetCore.Http;

namespace DalneLio.GameServer
{
    /// <summary>
    /// 対戦の窓口。手の判定・時間切れ・席ごとの見え方は MatchCore に任せ、ここは人と席と接続を結ぶだけ。
    /// </summary>
    public static class MatchHub
    {
        /// <summary>切れた人を待つ秒数（過ぎたら負け）。</summary>
        private const int GraceSeconds = 45;
        /// <summary>申し込みの返事を待つ秒数（InviteReceivedMsg.timeoutSeconds）。過ぎて 5 秒で取り消す。</summary>
        private const int InviteSeconds = 30;
        private const int MaxMessageBytes = 1024 * 1024;
        /// <summary>同じアカウントが別の場所でつながったときの終了の番号。</summary>
        private const int ReplacedCloseStatus = 4000;

        private sealed class Conn
        {
            public readonly string UserId;
            private readonly WebSocket ws;
            private readonly Channel<object> outbox = Channel.CreateUnbounded<object>();

            public Conn(string userId, WebSocket ws) { UserId = userId; this.ws = ws; }

            public void Send(object msg) { outbox.Writer.TryWrite(JsonSerializer.Serialize(msg, msg.GetType(), Program.Json)); }

            /// <summary>たまった分を送ってから、status で閉じる。</summary>
            public void Close(int status)
            {
                outbox.Writer.TryWrite(status);
                outbox.Writer.TryComplete();
            }

            public async Task Pump()
            {
                try
                {
                    await foreach (object item in outbox.Reader.ReadAllAsync())
                    {
                        if (item is string text)
                            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
                        else
                            await ws.CloseOutputAsync((WebSocketCloseStatus)(int)item, (int)item == ReplacedCloseStatus ? "replaced" : "bye", CancellationToken.None);
                    }
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is OperationCanceledException)
                {
                }
            }

            /// <summary>次のメッセージ。閉じられたら null。</summary>
            public async Task<string> Receive()
            {
                var buffer = new byte[16 * 1024];
                using var ms = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(buffer, 0, r.Count);
                    if (ms.Length > MaxMessageBytes) return null;
                    if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }

            public async Task Finish(Task pump)
            {
                outbox.Writer.TryComplete();
                await pump;
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
                }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
                {
                }
            }
        }

        private sealed class Match
        {
            public MatchCore Core;
            public string[] UserIds;
            /// <summary>切れた席の待ちの終わり（ms）。つながっていれば 0。</summary>
            public readonly long[] GraceUntil = new long[2];
        }

        private sealed class Waiting
        {
            public string UserId;
            public DeckDto Deck;
            public int Protocol;
            public string Catalog;
        }

        private sealed class Invite
        {
            public string Id, From, To;
            public DeckDto Deck;
            public long ExpiresAtMs;
        }

        private static readonly Dictionary<string, Conn> conns = new Dictionary<string, Conn>();
        private static readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
        private static readonly List<Waiting> queue = new List<Waiting>();
        private static readonly Dictionary<string, Invite> invites = new Dictionary<string, Invite>();

        // ---------------- ほかから使う（錠の中で） ----------------

        public static string StatusOf(string userId)
        {
            return MatchOf(userId) != null ? "in_match" : conns.ContainsKey(userId) ? "online" : "offline";
        }

        /// <summary>消されたアカウントの接続を閉じる。</summary>
        public static void Kick(string userId)
        {
            if (conns.TryGetValue(userId, out Conn c)) c.Close((int)WebSocketCloseStatus.NormalClosure);
        }

        /// <summary>持ち時間（MatchCore.Tick）・切断の待ち・申し込みの期限を 250 ms ごとに見る。</summary>
        public static void StartClock()
        {
            Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
                while (await timer.WaitForNextTickAsync())
                {
                    lock (Program.Gate)
                    {
                        try { Tick(Program.NowMs()); }
                        catch (Exception e) { Console.WriteLine("tick: " + e); }
                    }
                }
            });
        }

        // ---------------- 接続 ----------------

        public static async Task Accept(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                await Program.Error(400, "bad_request", "WebSocket でつないでください").ExecuteAsync(ctx);
                return;
            }
            int v = int.TryParse(ctx.Request.Query["v"], out int pv) ? pv : NetProtocol.MinSupported;
            Accounts.User user;
            lock (Program.Gate) user = Accounts.UserOfToken(ctx.Request.Query["token"]);
            if (user == null)
            {
                await Program.Error(401, "unauthorized", "ログインが切れています").ExecuteAsync(ctx);
                return;
            }
            if (!NetProtocol.Accepts(v, NetProtocol.MinSupported, NetProtocol.Version))
            {
                await Program.Error(400, "bad_protocol", "通信の版が合いません").ExecuteAsync(ctx);
                return;
            }

            var conn = new Conn(user.Id, await ctx.WebSockets.AcceptWebSocketAsync());
            Task pump = conn.Pump();
            lock (Program.Gate)
            {
                if (conns.TryGetValue(user.Id, out Conn old))
                {
                    old.Close(ReplacedCloseStatus);
                    Gone(user.Id, true);
                }
                conns[user.Id] = conn;
                Console.WriteLine("ws: " + user.Name + " (" + user.Code + ") connected" + (old != null ? ", replacing the old connection" : ""));
            }
            try
            {
                string text;
                while ((text = await conn.Receive()) != null)
                {
                    lock (Program.Gate)
                    {
                        try { Handle(conn, text); }
                        catch (Exception e) { Console.WriteLine("ws: error on " + text + ": " + e); }
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
            {
            }
            lock (Program.Gate)
            {
                if (conns.TryGetValue(user.Id, out Conn current) && current == conn)
                {
                    conns.Remove(user.Id);
                    Gone(user.Id, false);
                    Console.WriteLine("ws: " + user.Name + " disconnected");
                }
            }
            await conn.Finish(pump);
        }

        /// <summary>
        /// 接続がなくなった人の後片づけ。待ち行列と申し込みは取り消す。
        /// 対戦中なら（別の場所からのつなぎ直しでないかぎり）相手に知らせて待つ。
        /// </summary>
        private static void Gone(string userId, bool replaced)
        {
            queue.RemoveAll(w => w.UserId == userId);
            foreach (Invite i in invites.Values.Where(i => i.From == userId || i.To == userId).ToList()) Cancel(i, "offline");
            Match m = MatchOf(userId);
            if (m == null || replaced) return;
            int seat = Array.IndexOf(m.UserIds, userId);
            m.GraceUntil[seat] = Program.NowMs() + GraceSeconds * 1000L;
            SendTo(m.UserIds[1 - seat], new OpponentStatusMsg { matchId = m.Core.MatchId, connected = false, graceSeconds = GraceSeconds });
        }

        // ---------------- メッセージ ----------------

        private static void Handle(Conn conn, string json)
        {
            MsgHeader header = Parse<MsgHeader>(json);
            switch (header?.type)
            {
                case MsgType.Ping:
                    conn.Send(new PongMsg());
                    break;
                case MsgType.Queue:
                    OnQueue(conn, Parse<QueueMsg>(json));
                    break;
                case MsgType.CancelQueue:
                    queue.RemoveAll(w => w.UserId == conn.UserId);
                    break;
                case MsgType.Invite:
                    OnInvite(conn, Parse<InviteMsg>(json));
                    break;
                case MsgType.InviteReply:
                    OnInviteReply(conn, Parse<InviteReplyMsg>(json));
                    break;
                case MsgType.Play:
                {
                    PlayMsg p = Parse<PlayMsg>(json);
                    int seat = SeatIn(conn, p?.matchId, out Match m);
                    if (seat >= 0) Deliver(m, m.Core.ApplyPlay(seat, p.seq, p.handIndex, p.x, p.y), conn);
                    break;
                }
                case MsgType.Resign:
                {
                    int seat = SeatIn(conn, Parse<ResignMsg>(json)?.matchId, out Match m);
                    if (seat >= 0) Deliver(m, m.Core.Resign(seat), conn);
                    break;
                }
                case MsgType.Resume:
                {
                    int seat = SeatIn(conn, Parse<ResumeMsg>(json)?.matchId, out Match m);
                    if (seat < 0) break;
                    m.GraceUntil[seat] = 0;
                    conn.Send(m.Core.BuildMatchStart(seat, true));
                    SendTo(m.UserIds[1 - seat], new OpponentStatusMsg { matchId = m.Core.MatchId, connected = true });
                    break;
                }
            }
        }

        /// <summary>
        /// 待ち行列・申し込み・返事で共通の確かめ（デッキ・キャラ一覧の版・アプリの最低版）。通れば null。
        /// </summary>
        private static ErrorMsg Refuse(DeckDto deck, int protocol, string catalog, string appVersion)
        {
            DeckValidation v = NetDeck.Validate(deck);
            if (!v.IsValid) return Error("bad_deck", v.FirstMessage);
            if (!Catalog.Accepts(protocol, catalog)) return Error(Catalog.MismatchCode(catalog), Catalog.MismatchMessage);
            if (UpdateRules.IsBelowMinimum(NetProtocol.EffectiveAppVersion(protocol, appVersion), Program.LiveOps.minAppVersion))
                return Error("update_required", "このアプリの版では遊べなくなりました。アプリを更新してください");
            return null;
        }

        private static void OnQueue(Conn conn, QueueMsg q)
        {
            if (q == null) return;
            ErrorMsg refused = Refuse(q.deck, q.protocol, q.catalogVersion, q.appVersion);
            if (refused != null) { conn.Send(refused); return; }
            if (Busy(conn.UserId)) { conn.Send(Error("busy", "もう対戦を待っているか、対戦中です")); return; }

            Waiting other = queue.FirstOrDefault(w => Catalog.CanPair(w.Protocol, w.Catalog, q.protocol, q.catalogVersion));
            if (other == null)
            {
                queue.Add(new Waiting { UserId = conn.UserId, Deck = q.deck, Protocol = q.protocol, Catalog = q.catalogVersion });
                return;
            }
            queue.Remove(other);
            Start(other.UserId, other.Deck, conn.UserId, q.deck);
        }

        private static void OnInvite(Conn conn, InviteMsg m)
        {
            if (m == null) return;
            ErrorMsg refused = Refuse(m.deck, m.protocol, m.catalogVersion, m.appVersion);
            if (refused != null) { conn.Send(refused); return; }
            if (Busy(conn.UserId)) { conn.Send(Error("busy", "もう対戦を待っているか、対戦中です")); return; }
            Accounts.User me = Accounts.Find(conn.UserId), to = Accounts.Find(m.toUserId);
            if (to == null) { conn.Send(Error("not_found", "相手が見つかりません")); return; }

            string id = Guid.NewGuid().ToString("N");
            string reason = !me.Following.Contains(to.Id) ? "not_following"
                          : !conns.ContainsKey(to.Id) ? "offline"
                          : Busy(to.Id) ? "busy" : null;
            if (reason != null)
            {
                conn.Send(new InviteResultMsg { inviteId = id, reason = reason });
                return;
            }
            invites[id] = new Invite
            {
                Id = id, From = me.Id, To = to.Id, Deck = m.deck,
                ExpiresAtMs = Program.NowMs() + (InviteSeconds + 5) * 1000L,
            };
            SendTo(to.Id, new InviteReceivedMsg { inviteId = id, from = Accounts.ToDto(me), timeoutSeconds = InviteSeconds });
        }

        private static void OnInviteReply(Conn conn, InviteReplyMsg r)
        {
            if (r == null) return;
            if (!invites.TryGetValue(r.inviteId ?? "", out Invite i) || i.To != conn.UserId)
            {
                // 取り消し済みへのことわりは黙って捨てる。
                if (r.accept) conn.Send(Error("not_found", "申し込みはもう取り消されています"));
                return;
            }
            invites.Remove(i.Id);
            if (!r.accept)
            {
                SendTo(i.From, new InviteResultMsg { inviteId = i.Id, reason = "declined" });
                return;
            }
            ErrorMsg refused = Refuse(r.deck, r.protocol, r.catalogVersion, r.appVersion)
                            ?? (Busy(i.From) || Busy(conn.UserId) ? Error("busy", "今は受け付けられません") : null);
            if (refused != null)
            {
                conn.Send(refused);
                SendTo(i.From, new InviteResultMsg { inviteId = i.Id, reason = refused.code });
                return;
            }
            SendTo(i.From, new InviteResultMsg { inviteId = i.Id, accepted = true });
            Start(i.From, i.Deck, conn.UserId, r.deck);
        }

        // ---------------- 対局 ----------------

        /// <summary>席 0 と席 1 で対局を作り、それぞれに自分を席 0 とした match_start を送る。</summary>
        private static void Start(string user0, DeckDto deck0, string user1, DeckDto deck1)
        {
            UserDto u0 = Accounts.ToDto(Accounts.Find(user0)), u1 = Accounts.ToDto(Accounts.Find(user1));
            MatchCore core = MatchCore.CreateGame(Guid.NewGuid().ToString("N"), u0, deck0, u1, deck1,
                                                  RandomNumberGenerator.GetInt32(int.MaxValue), RandomNumberGenerator.GetInt32(2),
                                                  Program.NowMs);
            var m = new Match { Core = core, UserIds = new[] { user0, user1 } };
            matches[core.MatchId] = m;
            for (int seat = 0; seat < 2; seat++) SendTo(m.UserIds[seat], core.BuildMatchStart(seat));
            Console.WriteLine("match " + core.MatchId + ": " + u0.name + " vs " + u1.name + ", seat " + core.CurrentSeat + " first");
        }

        /// <summary>MatchCore の結果を配る。失敗は送った人だけに、反映と終局は両方の席へ席ごとの形で。</summary>
        private static void Deliver(Match m, MatchUpdate up, Conn from)
        {
            if (up == null) return;
            if (!up.Ok)
            {
                from?.Send(up.Error);
                return;
            }
            for (int seat = 0; seat < 2; seat++)
            {
                if (up.AppliedFor(seat) != null) SendTo(m.UserIds[seat], up.AppliedFor(seat));
                if (up.GameOverFor(seat) != null) SendTo(m.UserIds[seat], up.GameOverFor(seat));
            }
            if (!up.IsOver) return;

            matches.Remove(m.Core.MatchId);
            int winner = m.Core.Winner;
            if (winner == 0 || winner == 1)
            {
                Accounts.User w = Accounts.Find(m.UserIds[winner]), l = Accounts.Find(m.UserIds[1 - winner]);
                if (w != null) w.Wins++;
                if (l != null) l.Losses++;
            }
            Console.WriteLine("match " + m.Core.MatchId + " over: " + m.Core.EndReason + ", winner seat " + winner
                              + " after " + m.Core.Moves + " moves");
        }

        private static void Tick(long now)
        {
            foreach (Match m in matches.Values.ToList())
            {
                for (int seat = 0; seat < 2; seat++)
                    if (m.GraceUntil[seat] > 0 && now >= m.GraceUntil[seat])
                        Deliver(m, m.Core.Forfeit(seat, "disconnect"), null);
                Deliver(m, m.Core.Tick(), null);
            }
            foreach (Invite i in invites.Values.Where(i => now >= i.ExpiresAtMs).ToList()) Cancel(i, "timeout");
        }

        // ---------------- 小物 ----------------

        /// <summary>その対局での席。対局がない・入っていないなら not_in_match を返して -1。</summary>
        private static int SeatIn(Conn conn, string matchId, out Match m)
        {
            m = null;
            int seat = matchId != null && matches.TryGetValue(matchId, out m) ? Array.IndexOf(m.UserIds, conn.UserId) : -1;
            if (seat < 0) conn.Send(Error("not_in_match", "この対戦はもう終わっています"));
            return seat;
        }

        private static Match MatchOf(string userId)
        {
            return matches.Values.FirstOrDefault(m => m.UserIds.Contains(userId));
        }

        private static bool Busy(string userId)
        {
            return queue.Any(w => w.UserId == userId) || MatchOf(userId) != null;
        }

        /// <summary>申し込みを取り消し、両方に知らせる。</summary>
        private static void Cancel(Invite i, string reason)
        {
            invites.Remove(i.Id);
            var result = new InviteResultMsg { inviteId = i.Id, reason = reason };
            SendTo(i.From, result);
            SendTo(i.To, result);
        }

        private static void SendTo(string userId, object msg)
        {
            if (conns.TryGetValue(userId, out Conn c)) c.Send(msg);
        }

        private static ErrorMsg Error(string code, string message)
        {
            return new ErrorMsg { code = code, message = message };
        }

        private static T Parse<T>(string json) where T : class
        {
            try { return JsonSerializer.Deserialize<T>(json, Program.Json); }
            catch (JsonException) { return null; }
        }
    }
}
