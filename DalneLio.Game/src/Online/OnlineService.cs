/*
 * Keeps one WebSocket link and a set of HTTP calls to a game server, running all network work in
 * thread-pool tasks and handing every result (HTTP reply, socket opened, message received, socket
 * closed) back as an Action on mainQueue, which Tick drains on the main thread. Connect starts a
 * chain: a /version check, then a stored or newly registered account whose token is checked with
 * /api/me, then a socket opened for the current generation. Stale callbacks are dropped by
 * comparing the captured generation or the Socket instance with the current one. Tick also sends
 * pings, treats a long silence as a dead link, and fires scheduled reconnects. Match actions go
 * out as JSON over the socket, while account and follow actions use HTTP with a bearer token and
 * answer through OnlineResult callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalneLio.Core.Net;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DalneLio.Game.Online
{
    /// <summary>
    /// IOnlineService の本体。
    /// 通信は Task.Run の上で行い、受け取ったメッセージは Tick() でメインスレッドに戻して処理する。
    /// </summary>
    public sealed class OnlineService : IOnlineService, IDisposable
    {
        /// <summary>
        /// Seconds on Time.realtimeSinceStartup. While Online, Tick sends a ping every 20 s and
        /// aborts the socket when nothing has arrived for more than 50 s, which is longer than two
        /// ping intervals (40 s).
        /// </summary>
        private const float PingInterval = 20f;
        private const float DeadAfter = 50f;
        /// <summary>
        /// Measured from the first failure of a reconnect run, not from each attempt.
        /// </summary>
        private const float ReconnectGiveUp = 40f;
        /// <summary>
        /// ReceiveLoop ends the connection once one incoming message has grown past 1,048,576
        /// bytes.
        /// </summary>
        private const int MaxMessageBytes = 1024 * 1024;

        public const string NoConnectionMessage = "サーバーにつながりません";
        public const string OutdatedClientMessage = "アプリを最新版にしてください（GitHub のリリースから）";
        public const string OutdatedServerMessage = "サーバーの更新を待っています。しばらくしてからやり直してください";

        /// <summary>あなたのアカウントが別の場所でつながりました合図（サーバーが使う終了の番号。4000–4999 は自由に使える）。</summary>
        public const int ReplacedCloseStatus = 4000;

        /// <summary>接続が切れてから、つなぎなおすまでの待ち時間（だんだん長くする）。</summary>
        private static readonly float[] Backoff = { 1f, 2f, 3f, 5f };

        private readonly string server;
        private readonly string httpBase;
        private readonly string defaultName;
        private readonly HttpClient http;

        /// <summary>
        /// The live connection. Callbacks from any other Socket instance are ignored because they
        /// are compared against this reference.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Incremented by StartConnect and by Disconnect. The HTTP steps of a connect chain capture
        /// it and stop if it has changed, so an old chain cannot open a socket after a newer
        /// Connect or a Disconnect.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set by Connect and cleared by Disconnect. It is checked at each async step and again
        /// when a socket closes, to decide between Offline and a reconnect.
        /// </summary>
        private bool wantConnected;
        /// <summary>
        /// Becomes true once a socket has opened since the last fresh Connect. While it is false,
        /// ScheduleReconnect goes straight to Failed, so a first attempt that fails is not retried.
        /// </summary>
        private bool everConnected;
        private bool versionMismatch;
        /// <summary>
        /// The protocol number reported by /version, or 0 when the server gave none. OpenSocket
        /// uses it to pick the protocol to request.
        /// </summary>
        private int serverProtocol;
        private int reconnectAttempt;
        /// <summary>
        /// Here and below, -1 means "not set". Tick only acts on reconnectAt when it is above 0.
        /// </summary>
        private float reconnectAt = -1f;
        private float reconnectStarted = -1f;
        private float lastReceived;
        private float lastPing;
        /// <summary>
        /// The time a Queue request was handed to the socket. InQueue and QueueSeconds are derived
        /// from it.
        /// </summary>
        private float queueStarted = -1f;

        private OnlineAccount account;
        private bool disposed;

        /// <summary>
        /// The handoff point between thread-pool tasks and the main thread. It is filled by
        /// SendHttp, RunSocket and ReceiveLoop, and emptied only in Tick.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();

        public bool IsFake => false;

        public string ServerUrl => server;
        /// <summary>
        /// Changed through SetConnection, which raises ConnectionChanged only when the value
        /// actually differs.
        /// </summary>
        public OnlineConnection Connection { get; private set; }
        public string LastError { get; private set; } = "";
        public UserDto Me { get; private set; }

        public bool InQueue => queueStarted >= 0f;
        /// <summary>
        /// Example: if Queue succeeded at 12.0 and now is 30.5, this returns 18.5. It returns 0
        /// when not queued.
        /// </summary>
        public float QueueSeconds => InQueue ? Time.realtimeSinceStartup - queueStarted : 0f;

        /// <summary>
        /// Set by match_start. Cleared by a game_over for the same id, by a not_in_match error, or
        /// by Disconnect. It survives a dropped socket so that OnSocketOpened can send a resume for
        /// it.
        /// </summary>
        public string ActiveMatchId { get; private set; }

        public event Action ConnectionChanged;
        public event Action MeChanged;
        public event Action<InviteReceivedMsg> InviteReceived;
        public event Action<InviteResultMsg> InviteResult;
        public event Action<MatchStartMsg> MatchStarted;
        public event Action<AppliedMsg> Applied;
        public event Action<GameOverMsg> GameOver;
        public event Action<OpponentStatusMsg> OpponentStatus;
        public event Action<ErrorMsg> ServerError;

        public OnlineService(string serverUrl, string defaultName = null)
        {
            server = OnlineConfig.NormalizeServer(serverUrl);
            httpBase = OnlineConfig.HttpBase(server);
            this.defaultName = NetText.SanitizeName(defaultName, NetText.MaxNameLength);
            // The 10 s timeout covers each SendAsync made by SendHttp, including the connect
            // chain's /version and /api/me calls.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        // ---- 接続 ----

        public void Connect()
        {
            // After Dispose, Connect does nothing, so no new tasks are started with the disposed
            // HttpClient.
            if (disposed)
            {
                return;
            }
            wantConnected = true;
            // While a connection, a connect chain or a reconnect timer is already active, a
            // repeated Connect only re-asserts wantConnected. Only from Offline or Failed does it
            // start a fresh attempt.
            if (Connection == OnlineConnection.Online || Connection == OnlineConnection.Connecting
                || Connection == OnlineConnection.Reconnecting)
            {
                return;
            }
            // Resetting these makes a fresh Connect behave like a first attempt. If it fails
            // before any socket opens, it ends in Failed rather than looping through retries.
            everConnected = false;
            versionMismatch = false;
            reconnectStarted = -1f;
            reconnectAttempt = 0;
            reconnectAt = -1f;
            LastError = "";
            SetConnection(OnlineConnection.Connecting);
            StartConnect();
        }

        public void Disconnect()
        {
            wantConnected = false;
            reconnectAt = -1f;
            // Bumping the generation makes any HTTP callback still in flight from the connect
            // chain return without opening a socket.
            generation++;
            queueStarted = -1f;
            ActiveMatchId = null;
            Socket s = socket;
            // The field is cleared before the close starts, so the OnSocketClosed that the closing
            // socket later enqueues fails the s != socket test and is ignored.
            socket = null;
            if (s != null)
            {
                CloseGracefully(s);
            }
            SetConnection(OnlineConnection.Offline);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Disconnect runs before the flag is set; errors from disposing the HttpClient are
            // swallowed.
            Disconnect();
            disposed = true;
            try
            {
                http.Dispose();
            }
            catch (Exception)
            {
            }
        }

        // ---- メインスレッドから呼ぶ ----

        public void Tick()
        {
            // All queued completions run before the timers are checked, so lastReceived and socket
            // reflect every message that arrived since the last frame. A throwing action is logged
            // and the loop moves on to the rest.
            while (mainQueue.TryDequeue(out Action act))
            {
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            float now = Time.realtimeSinceStartup;
            // The ping and silence checks apply only to an open, Online socket. Reconnecting or
            // Connecting states are left to the reconnect timer.
            if (socket != null && socket.Open && Connection == OnlineConnection.Online)
            {
                if (now - lastPing >= PingInterval)
                {
                    lastPing = now;
                    Send(new PingMsg());
                }
                if (now - lastReceived > DeadAfter)
                {
                    Debug.LogWarning("[Online] サーバーから " + DeadAfter + " 秒なにも届かないので切れたとみなします");
                    // Abort cancels the socket's token, RunSocket then winds down and enqueues
                    // OnSocketClosed, and that call schedules the reconnect on a later Tick.
                    socket.Abort();
                }
            }
            if (reconnectAt > 0f && now >= reconnectAt && wantConnected)
            {
                // Cleared before StartConnect so the same deadline cannot fire twice.
                reconnectAt = -1f;
                StartConnect();
            }
        }

        private void SetConnection(OnlineConnection c)
        {
            if (Connection == c)
            {
                return;
            }
            Connection = c;
            Raise(ConnectionChanged);
        }

        private void StartConnect()
        {
            // Every callback in the chain below runs on the main thread through mainQueue. Each
            // one re-checks this generation and wantConnected, because Disconnect or another
            // Connect may have happened while the request was in flight.
            int gen = ++generation;
            CheckVersion(versionOk =>
            {
                if (gen != generation || !wantConnected)
                {
                    return;
                }
                if (!versionOk)
                {
                    OnConnectFailed();
                    return;
                }
                EnsureAccount(ok =>
                {
                    if (gen != generation || !wantConnected)
                    {
                        return;
                    }
                    if (!ok)
                    {
                        OnConnectFailed();
                        return;
                    }
                    OpenSocket(gen);
                });
            });
        }

        private void CheckVersion(Action<bool> done)
        {
            // Sent without a token, since no account is loaded yet at this point.
            SendHttp("GET", "/version", null, false, r =>
            {
                // Status 0 is what SendHttp reports when the request threw (no connection,
                // timeout), not an HTTP status.
                if (r.Status == 0)
                {
                    LastError = ErrorText(r);
                    done(false);
                    return;
                }
                // A non-2xx reply or an unreadable body is treated like an old server, leaving
                // serverProtocol at 0 and letting the connection go ahead.
                VersionDto v = IsOk(r) ? Parse<VersionDto>(r.Body) : null;
                serverProtocol = v != null ? v.protocol : 0;
                if (v == null || v.protocol <= 0)
                {
                    // 版を返さない古いサーバー。弾かずに進める。
                    done(true);
                    return;
                }
                if (NetProtocol.Version < v.minProtocol)
                {
                    Debug.LogWarning("[Online] アプリの通信の版 " + NetProtocol.Version
                                     + " はサーバー（" + v.version + "、" + v.minProtocol + "〜" + v.protocol + "）より古い");
                    // Setting versionMismatch makes ScheduleReconnect stop at Failed instead of
                    // retrying against a server that will keep rejecting this client.
                    versionMismatch = true;
                    LastError = OutdatedClientMessage;
                    done(false);
                    return;
                }
                if (v.protocol < 1)
                {
                    // 新しいアプリを古い版の箱につなぐと、対戦が動かないまま「つながったように見える」。
                    Debug.LogWarning("[Online] サーバー（" + v.version + "、通信の版 " + v.protocol
                                     + "）がアプリより古い");
                    versionMismatch = true;
                    LastError = OutdatedServerMessage;
                    done(false);
                    return;
                }
                done(true);
            });
        }

        private void EnsureAccount(Action<bool> done)
        {
            // Accounts are looked up per normalized server URL. With none stored, a new one is
            // registered.
            account = OnlineAccountStore.Find(server);
            if (account == null)
            {
                Register(done);
                return;
            }
            // The stored token is checked against /api/me. When the reply body cannot be parsed,
            // Me is rebuilt from the stored account's fields instead.
            SendHttp("GET", "/api/me", null, true, r =>
            {
                if (IsOk(r))
                {
                    UserDto me = Parse<UserDto>(r.Body);
                    if (me != null)
                    {
                        SetMe(me);
                    }
                    else
                    {
                        SetMe(new UserDto { userId = account.userId, name = account.name, code = account.code });
                    }
                    done(true);
                    return;
                }
                // AccountRules decides from the status and error code whether the token is dead.
                // Other failures, such as no connection or a server error, keep the stored account
                // and just fail this attempt.
                if (AccountRules.ShouldReRegister(r.Status, ErrorCodeOf(r)))
                {
                    Debug.LogWarning("[Online] アカウントが無効なので登録し直します（" + r.Status + "）");
                    // The token is kept before the stored account is cleared, so it can still be
                    // passed to OnTokenRejected.
                    string badToken = account.token;
                    OnlineAccountStore.ClearAccount(server, save: true);
                    account = null;
                    Account.AccountStore.OnTokenRejected(server, badToken);
                    GameRoot.Instance?.OnAccountChanged(false);
                    // A second lookup is made after the rejection has been reported. If it yields
                    // an account, that account is checked again from the top; otherwise a new one
                    // is registered.
                    account = OnlineAccountStore.Find(server);
                    if (account != null)
                    {
                        EnsureAccount(done);
                        return;
                    }
                    Register(done);
                    return;
                }
                LastError = ErrorText(r);
                done(false);
            });
        }

        private void Register(Action<bool> done)
        {
            // The name is chosen in order: the saved last name, then the constructor's default
            // name, then a generated one. Random.Range with ints excludes the upper bound, so the
            // suffix is 100 to 999.
            string name = NetText.SanitizeName(OnlineAccountStore.Data.lastName, NetText.MaxNameLength);
            if (name.Length == 0)
            {
                name = defaultName;
            }
            if (name.Length == 0)
            {
                name = "プレイヤー" + Random.Range(100, 1000);
            }
            string body = JsonUtility.ToJson(new NameRequest { name = name });
            SendHttp("POST", "/api/register", body, false, r =>
            {
                RegisterResponse res = IsOk(r) ? Parse<RegisterResponse>(r.Body) : null;
                if (res == null || string.IsNullOrEmpty(res.token))
                {
                    LastError = IsOk(r) ? "登録の返事を読めませんでした" : ErrorText(r);
                    done(false);
                    return;
                }
                // The stored account returned here supplies the token for every later
                // authenticated request and for the socket URI.
                account = OnlineAccountStore.SetAccount(server, res);
                SetMe(new UserDto
                {
                    userId = res.userId,
                    name = NetText.SanitizeName(res.name, NetText.MaxNameLength),
                    code = res.code,
                    status = "online"
                });
                Debug.Log("[Online] 登録しました: " + res.code);
                done(true);
            });
        }

        private void OpenSocket(int gen)
        {
            // The field is assigned before the task starts, so messages and the open callback from
            // this socket pass the s == socket checks.
            Socket s = new Socket(gen);
            socket = s;
            // The requested protocol is the lower of the two versions. For example, a client at 5
            // and a server at 3 gives 3; with the server's version unknown (0), the client's own
            // version is sent.
            Uri uri = OnlineConfig.SocketUri(server, account != null ? account.token : "",
                serverProtocol > 0 ? Math.Min(NetProtocol.Version, serverProtocol) : NetProtocol.Version);
            StartSocket(s, uri);
        }

        private void OnSocketOpened(Socket s)
        {
            // The existing comment covers the reason; closing here also keeps a stray socket from
            // staying open in the background.
            if (s != socket || !wantConnected)
            {
                // つなぎ終えた直後に押され直した／中止された。ここで勝手に切り直さない。
                CloseGracefully(s);
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Both timers restart at the moment of opening, so the first ping and the silence
            // limit count from here.
            lastReceived = lastPing = now;
            everConnected = true;
            reconnectStarted = -1f;
            // Success resets the reconnect run, so the next drop starts again at a 1 s wait with a
            // fresh 40 s window.
            reconnectAttempt = 0;
            LastError = "";
            SetConnection(OnlineConnection.Online);
            // After a reconnect during a match, the server is asked to resume that match on the
            // new socket.
            if (!string.IsNullOrEmpty(ActiveMatchId))
            {
                Send(new ResumeMsg { matchId = ActiveMatchId });
            }
        }

        private void OnSocketClosed(Socket s, string reason)
        {
            if (s != socket)
            {
                // 古い接続からの項目（消える前にたまっていた分）。
                return;
            }
            socket = null;
            // Queue time stops being counted on any drop. The reconnected socket does not rejoin
            // the queue by itself.
            queueStarted = -1f;
            if (!wantConnected)
            {
                SetConnection(OnlineConnection.Offline);
                return;
            }
            Debug.LogWarning("[Online] 接続が切れました: " + reason);
            if (s.Replaced)
            {
                // 同じアカウントが別の場所でつながったので切れた。つなぎ直さない（つなぐほど押し合う）。
                LastError = "同じアカウントが別の場所でつながったので切りました";
                SetConnection(OnlineConnection.Failed);
                return;
            }
            // WasOpen tells a dropped link apart from one that never opened, and the two get
            // different LastError texts.
            LastError = s.WasOpen ? "サーバーとの接続が切れました" : NoConnectionMessage;
            ScheduleReconnect();
        }

        private void OnConnectFailed()
        {
            // A more specific message set earlier in the chain, such as an outdated version, is
            // kept instead of being replaced.
            if (string.IsNullOrEmpty(LastError))
            {
                LastError = NoConnectionMessage;
            }
            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            float now = Time.realtimeSinceStartup;
            // A connection that never opened since Connect, or a version mismatch, ends in Failed
            // without retrying.
            if (!everConnected || versionMismatch)
            {
                SetConnection(OnlineConnection.Failed);
                return;
            }
            if (reconnectStarted < 0f)
            {
                reconnectStarted = now;
            }
            if (now - reconnectStarted > ReconnectGiveUp)
            {
                SetConnection(OnlineConnection.Failed);
                return;
            }
            // The index is clamped to the last entry. Example: a first failure at t=100 sets
            // reconnectStarted=100 and waits 1 s; later failures wait 2, 3, 5, 5… s, until one
            // occurs after t=140 and the state becomes Failed.
            float wait = Backoff[Mathf.Min(reconnectAttempt, Backoff.Length - 1)];
            reconnectAttempt++;
            reconnectAt = now + wait;
            SetConnection(OnlineConnection.Reconnecting);
        }

        private void HandleMessage(Socket s, string json)
        {
            if (s != socket)
            {
                return;
            }
            // Any message from the current socket counts as a sign of life, including pong and
            // messages that turn out unreadable, and resets the 50 s silence limit.
            lastReceived = Time.realtimeSinceStartup;
            // Only the type field is read first; the matching case then parses the full message
            // into its own type.
            MsgHeader header = Parse<MsgHeader>(json);
            if (header == null || string.IsNullOrEmpty(header.type))
            {
                Debug.LogWarning("[Online] 読めないメッセージ: " + Shorten(json));
                return;
            }
            switch (header.type)
            {
                case "ping":
                    // Server-side pings are answered here, separately from the client pings that
                    // Tick sends.
                    Send(new PongMsg());
                    break;
                case "invite_received":
                    RaiseParsed(InviteReceived, json);
                    break;
                case "invite_result":
                    RaiseParsed(InviteResult, json);
                    break;
                case "match_start":
                {
                    MatchStartMsg m = Parse<MatchStartMsg>(json);
                    if (m == null)
                    {
                        break;
                    }
                    // A match start ends the queue wait and records the match for a later resume.
                    queueStarted = -1f;
                    ActiveMatchId = m.matchId;
                    Raise(MatchStarted, m);
                    break;
                }
                case "applied":
                    RaiseParsed(Applied, json);
                    break;
                case "game_over":
                {
                    GameOverMsg f = Parse<GameOverMsg>(json);
                    if (f == null)
                    {
                        break;
                    }
                    // Only a game_over for the current match clears it, but the event is raised
                    // for any match id.
                    if (f.matchId == ActiveMatchId)
                    {
                        ActiveMatchId = null;
                    }
                    Raise(GameOver, f);
                    break;
                }
                case "opponent_status":
                    RaiseParsed(OpponentStatus, json);
                    break;
                case "error":
                {
                    ErrorMsg err = Parse<ErrorMsg>(json);
                    if (err == null)
                    {
                        break;
                    }
                    // These error codes mean the queue request did not stand, so the local queue
                    // timer is stopped.
                    if (err.code == "bad_deck" || err.code == "busy"
                        || err.code == "catalog_mismatch" || err.code == "update_required")
                    {
                        queueStarted = -1f;
                    }
                    if (err.code == "not_in_match")
                    {
                        ActiveMatchId = null;
                    }
                    Debug.LogWarning("[Online] error " + err.code + ": " + err.message);
                    Raise(ServerError, err);
                    break;
                }
                case "pong":
                    break;
                default:
                    Debug.LogWarning("[Online] 知らない type: " + header.type);
                    break;
            }
        }

        private void RaiseParsed<T>(Action<T> ev, string json) where T : class
        {
            // A message that cannot be parsed is dropped after Parse logs a warning, and no event
            // is raised.
            T msg = Parse<T>(json);
            if (msg != null)
            {
                Raise(ev, msg);
            }
        }

        private bool Send<T>(T msg)
        {
            Socket s = socket;
            // Returns false when there is no open socket or the state is not Online. A true result
            // means the message was queued on the socket's Outbox for SendLoop, not that it was
            // delivered.
            if (s == null || !s.Open || Connection != OnlineConnection.Online)
            {
                return false;
            }
            s.Send(JsonUtility.ToJson(msg));
            return true;
        }

        private static string AppVersion => BuildInfo.Version ?? "";

        // ---- 対戦 ----

        public bool Queue(DeckDto deck)
        {
            // Queue, Invite and ReplyInvite all send the card catalog version, protocol and app
            // version so the server can reject a mismatch (see the catalog_mismatch and
            // update_required error codes).
            bool ok = Send(new QueueMsg
            {
                deck = deck ?? new DeckDto(),
                catalogVersion = Core.CardDatabase.CatalogVersion,
                protocol = NetProtocol.Version,
                appVersion = AppVersion
            });
            if (!ok)
            {
                return false;
            }
            // The timer starts only when the request was actually queued on the socket.
            queueStarted = Time.realtimeSinceStartup;
            return true;
        }

        public void CancelQueue()
        {
            Send(new CancelQueueMsg());
            // The local timer is cleared even when the cancel could not be sent, such as while
            // offline.
            queueStarted = -1f;
        }

        public bool Invite(string toUserId, DeckDto deck)
        {
            // Null ids become empty strings and a null deck becomes an empty DeckDto, so the JSON
            // never carries nulls for these fields.
            return Send(new InviteMsg
            {
                toUserId = toUserId ?? "",
                deck = deck ?? new DeckDto(),
                catalogVersion = Core.CardDatabase.CatalogVersion,
                protocol = NetProtocol.Version,
                appVersion = AppVersion
            });
        }

        public bool ReplyInvite(string inviteId, bool accept, DeckDto deck)
        {
            return Send(new InviteReplyMsg
            {
                inviteId = inviteId ?? "",
                accept = accept,
                deck = deck ?? new DeckDto(),
                catalogVersion = Core.CardDatabase.CatalogVersion,
                protocol = NetProtocol.Version,
                appVersion = AppVersion
            });
        }

        public bool Play(string matchId, int seq, int handIndex, int x, int y)
        {
            // seq is passed through unchanged; this class keeps no move counter of its own.
            return Send(new PlayMsg { matchId = matchId ?? "", seq = seq, handIndex = handIndex, x = x, y = y });
        }

        public bool Resign(string matchId)
        {
            return Send(new ResignMsg { matchId = matchId ?? "" });
        }

        // ---- アカウント・フォロー（HTTP）----

        public void RefreshMe(Action<OnlineResult<UserDto>> done)
        {
            // Without a stored token the callback fails at once with status 0 and an empty code,
            // and no request is made.
            if (!RequireAccount<UserDto>(done))
            {
                return;
            }
            SendHttp("GET", "/api/me", null, true, r =>
            {
                if (!IsOk(r))
                {
                    done?.Invoke(OnlineResult<UserDto>.Fail(ErrorText(r), ErrorCodeOf(r), r.Status));
                    return;
                }
                UserDto me = Parse<UserDto>(r.Body);
                if (me != null)
                {
                    SetMe(me);
                }
                done?.Invoke(OnlineResult<UserDto>.Success(Me));
            });
        }

        public void Rename(string name, Action<OnlineResult<UserDto>> done)
        {
            string cleaned = NetText.SanitizeName(name, NetText.MaxNameLength);
            // The name is checked before the account, so an empty name is reported even while
            // offline.
            if (cleaned.Length == 0)
            {
                done?.Invoke(OnlineResult<UserDto>.Fail("名前を入れてください", "", 0));
                return;
            }
            if (!RequireAccount<UserDto>(done))
            {
                return;
            }
            string body = JsonUtility.ToJson(new NameRequest { name = cleaned });
            SendHttp("PUT", "/api/me", body, true, r =>
            {
                if (!IsOk(r))
                {
                    done?.Invoke(OnlineResult<UserDto>.Fail(ErrorText(r), ErrorCodeOf(r), r.Status));
                    return;
                }
                UserDto me = Parse<UserDto>(r.Body);
                // When the reply has no usable name, a copy of Me with the new name stands in for
                // it.
                if (me == null || string.IsNullOrEmpty(me.name))
                {
                    me = CopyMe();
                    me.name = cleaned;
                }
                // Saving the name lets a later Register reuse it if the account ever has to be
                // created again.
                OnlineAccountStore.Data.lastName = NetText.SanitizeName(me.name, NetText.MaxNameLength);
                SetMe(me);
                done?.Invoke(OnlineResult<UserDto>.Success(Me));
            });
        }

        public void Follow(string code, Action<OnlineResult<UserDto>> done)
        {
            // A null result means the code is not in the accepted form. The self-follow check
            // compares against the normalized code.
            string normalized = NetText.NormalizeUserCode(code);
            if (normalized == null)
            {
                done?.Invoke(OnlineResult<UserDto>.Fail("コードの形が違います（FC- と 8 文字）", "", 0));
                return;
            }
            if (Me != null && normalized == Me.code)
            {
                done?.Invoke(OnlineResult<UserDto>.Fail("自分はフォローできません", "", 0));
                return;
            }
            if (!RequireAccount<UserDto>(done))
            {
                return;
            }
            string body = JsonUtility.ToJson(new FollowRequest { code = normalized });
            SendHttp("POST", "/api/follow", body, true, r =>
            {
                if (!IsOk(r))
                {
                    done?.Invoke(OnlineResult<UserDto>.Fail(ErrorText(r), ErrorCodeOf(r), r.Status));
                    return;
                }
                // An empty or unreadable success body still returns a user that carries the code
                // that was followed.
                UserDto u = Parse<UserDto>(r.Body) ?? new UserDto();
                if (string.IsNullOrEmpty(u.code))
                {
                    u.code = normalized;
                }
                done?.Invoke(OnlineResult<UserDto>.Success(u));
            });
        }

        public void Unfollow(string userId, Action<OnlineResult<bool>> done)
        {
            if (!RequireAccount<bool>(done))
            {
                return;
            }
            // The id is escaped so that it stays a single path segment.
            SendHttp("DELETE", "/api/follow/" + Uri.EscapeDataString(userId ?? ""), null, true, r =>
            {
                if (!IsOk(r))
                {
                    done?.Invoke(OnlineResult<bool>.Fail(ErrorText(r), ErrorCodeOf(r), r.Status));
                    return;
                }
                done?.Invoke(OnlineResult<bool>.Success(true));
            });
        }

        public void GetFollowing(Action<OnlineResult<List<UserDto>>> done)
        {
            GetUsers("/api/following", done);
        }

        public void GetFollowers(Action<OnlineResult<List<UserDto>>> done)
        {
            GetUsers("/api/followers", done);
        }

        private void GetUsers(string path, Action<OnlineResult<List<UserDto>>> done)
        {
            if (!RequireAccount<List<UserDto>>(done))
            {
                return;
            }
            SendHttp("GET", path, null, true, r =>
            {
                if (!IsOk(r))
                {
                    done?.Invoke(OnlineResult<List<UserDto>>.Fail(ErrorText(r), ErrorCodeOf(r), r.Status));
                    return;
                }
                UserListDto list = Parse<UserListDto>(r.Body);
                // A missing list becomes an empty one, and null entries are removed before the
                // list is handed to the caller.
                List<UserDto> users = list != null && list.users != null ? list.users : new List<UserDto>();
                users.RemoveAll(u => u == null);
                done?.Invoke(OnlineResult<List<UserDto>>.Success(users));
            });
        }

        private bool RequireAccount<T>(Action<OnlineResult<T>> done)
        {
            if (account != null && !string.IsNullOrEmpty(account.token))
            {
                return true;
            }
            done?.Invoke(OnlineResult<T>.Fail("まだサーバーにつながっていません", "", 0));
            return false;
        }

        private UserDto CopyMe()
        {
            // A new object is built so that edits to it do not change Me until SetMe replaces it.
            UserDto me = Me ?? new UserDto();
            return new UserDto
            {
                userId = me.userId,
                name = me.name,
                code = me.code,
                status = me.status,
                wins = me.wins,
                losses = me.losses
            };
        }

        private void SetMe(UserDto me)
        {
            // Every path that updates Me goes through here, so the name is always sanitized,
            // written to the account store and announced through MeChanged.
            me.name = NetText.SanitizeName(me.name, NetText.MaxNameLength);
            Me = me;
            OnlineAccountStore.UpdateAccount(account, me);
            Raise(MeChanged);
        }

        private static bool IsOk(HttpReply r)
        {
            // Only 2xx counts as success; status 0 (request threw) is outside this range.
            return r.Status >= 200 && r.Status < 300;
        }

        // ---- HTTP（メインスレッドから呼ぶ。通信はスレッドプールの上で行う）----

        private struct HttpReply
        {
            public int Status;
            public string Body;
            public string Error;
        }

        private void SendHttp(string method, string path, string body, bool auth, Action<HttpReply> done)
        {
            // The URL and token are read on the calling thread before the task starts, so a later
            // change to account does not affect this request.
            string url = httpBase + path;
            string token = auth && account != null ? account.token : null;
            HttpClient client = http;
            Task.Run(async () =>
            {
                HttpReply reply;
                try
                {
                    using (HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        if (!string.IsNullOrEmpty(token))
                        {
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        }
                        if (body != null)
                        {
                            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        }
                        using (HttpResponseMessage res = await client.SendAsync(req).ConfigureAwait(false))
                        {
                            string text = res.Content != null
                                ? await res.Content.ReadAsStringAsync().ConfigureAwait(false)
                                : "";
                            // A non-2xx response is not an exception here; its status and body are
                            // passed on for ErrorText and ErrorCodeOf to read.
                            reply = new HttpReply { Status = (int)res.StatusCode, Body = text ?? "" };
                        }
                    }
                }
                catch (Exception e)
                {
                    reply = new HttpReply { Status = 0, Body = "", Error = e.Message };
                }
                // The callback always runs on the main thread during a later Tick, for failures as
                // well as successes.
                mainQueue.Enqueue(() => done(reply));
            });
        }

        private static string ErrorText(HttpReply r)
        {
            if (r.Status == 0)
            {
                return NoConnectionMessage;
            }
            // A message from the server's error body is preferred over the generic text that
            // includes the status code.
            HttpErrorDto e = Parse<HttpErrorDto>(r.Body);
            if (e != null && !string.IsNullOrEmpty(e.message))
            {
                return e.message;
            }
            return "サーバーでエラーが起きました（" + r.Status + "）";
        }

        private static string ErrorCodeOf(HttpReply r)
        {
            // Returns an empty string when the request threw or the body has no code, so callers
            // can compare without null checks.
            HttpErrorDto e = r.Status == 0 ? null : Parse<HttpErrorDto>(r.Body);
            return e != null ? e.code ?? "" : "";
        }

        // ---- WebSocket（スレッドプールの上）----

        private sealed class Socket
        {
            public readonly int Generation;
            public ClientWebSocket Ws;
            /// <summary>
            /// One token stops the connect, receive and send steps together; Abort cancels it.
            /// </summary>
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            /// <summary>
            /// Each Send enqueues one string and releases Signal once. SendLoop wakes up and drains
            /// the whole Outbox, so leftover signals only cause passes that find it empty.
            /// </summary>
            public readonly ConcurrentQueue<string> Outbox = new ConcurrentQueue<string>();
            public readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
            /// <summary>
            /// Open is cleared by Abort and CloseGracefully, which makes Send refuse new messages.
            /// WasOpen stays true once the handshake has completed. Sending is true while SendLoop
            /// is writing, and CloseGracefully waits on it.
            /// </summary>
            public volatile bool Open;
            public volatile bool WasOpen;
            public volatile bool Sending;
            /// <summary>終わる前に、サーバーから「あなたのアカウントが別の場所でつながりました」の合図を受けたか。</summary>
            public volatile bool Replaced;

            public Socket(int generation)
            {
                Generation = generation;
            }

            public void Send(string json)
            {
                Outbox.Enqueue(json);
                try
                {
                    // Any exception from Release is ignored; the message is already in Outbox
                    // either way.
                    Signal.Release();
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Can be called more than once: RunSocket, SendLoop, Tick and CloseGracefully may each
            /// call it for the same socket.
            /// </summary>
            public void Abort()
            {
                Open = false;
                try
                {
                    Cts.Cancel();
                }
                catch (Exception)
                {
                    // もう終わっている
                }
            }
        }

        private void StartSocket(Socket s, Uri uri)
        {
            // The whole socket lifetime runs on the thread pool; it reports back only through
            // mainQueue.
            Task.Run(() => RunSocket(s, uri));
        }

        /// <summary>
        /// Connects, raises the open flags, runs SendLoop next to ReceiveLoop, and when receiving
        /// ends aborts and waits for the sender. The finally block always enqueues one
        /// OnSocketClosed with the reason.
        /// </summary>
        private async Task RunSocket(Socket s, Uri uri)
        {
            string reason = "";
            try
            {
                s.Ws = new ClientWebSocket();
                // The WebSocket keep-alive works separately from the application-level ping/pong
                // messages.
                s.Ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                using (CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token))
                {
                    // The connect stops after 8 s, or earlier if Abort cancels the linked token.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(8));
                    await s.Ws.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
                }
                s.Open = true;
                s.WasOpen = true;
                mainQueue.Enqueue(() => OnSocketOpened(s));

                Task sending = SendLoop(s);
                reason = await ReceiveLoop(s).ConfigureAwait(false);
                s.Abort();
                try
                {
                    await sending.ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
            catch (OperationCanceledException)
            {
                // Both the 8 s connect timeout and an Abort end up here; WasOpen tells which
                // message fits.
                reason = s.WasOpen ? "切断" : "接続が時間切れ";
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            finally
            {
                // Also runs on the error paths, so SendLoop stops whatever way the socket ended.
                s.Abort();
                try
                {
                    s.Ws?.Dispose();
                }
                catch (Exception)
                {
                }
                mainQueue.Enqueue(() => OnSocketClosed(s, reason));
            }
        }

        private static async Task SendLoop(Socket s)
        {
            try
            {
                while (!s.Cts.IsCancellationRequested)
                {
                    // Sends happen one at a time in this loop, as ClientWebSocket allows only one
                    // send in progress. Any failure or cancellation aborts the whole socket.
                    await s.Signal.WaitAsync(s.Cts.Token).ConfigureAwait(false);
                    s.Sending = true;
                    try
                    {
                        while (s.Outbox.TryDequeue(out string text))
                        {
                            byte[] data = Encoding.UTF8.GetBytes(text);
                            await s.Ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text,
                                true, s.Cts.Token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        s.Sending = false;
                    }
                }
            }
            catch (Exception)
            {
                s.Abort();
            }
        }

        private async Task<string> ReceiveLoop(Socket s)
        {
            // A message longer than 16 KiB arrives over several reads. For example, 40 KiB comes
            // in as 16 + 16 + 8 KiB, and only the last read has EndOfMessage set.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                while (s.Ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await s.Ws.ReceiveAsync(new ArraySegment<byte>(buffer),
                        s.Cts.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        // The flag is read by OnSocketClosed, which then stops instead of
                        // reconnecting.
                        if (r.CloseStatus.HasValue && (int)r.CloseStatus.Value == ReplacedCloseStatus)
                        {
                            s.Replaced = true;
                        }
                        try
                        {
                            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                            {
                                // Answers the server's close frame, waiting at most 2 s; failures
                                // are ignored because the socket is closing anyway.
                                await s.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "",
                                    cts.Token).ConfigureAwait(false);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        return "サーバーが閉じました（" + r.CloseStatus + " " + r.CloseStatusDescription + "）";
                    }
                    ms.Write(buffer, 0, r.Count);
                    // Checked after each chunk. With full 16 KiB chunks, the 65th chunk takes the
                    // total past the limit.
                    if (ms.Length > MaxMessageBytes)
                    {
                        return "メッセージが大きすぎます";
                    }
                    if (r.EndOfMessage)
                    {
                        // GetBuffer avoids a copy and the length limits the read to the bytes
                        // written. SetLength(0) reuses the stream for the next message.
                        string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        ms.SetLength(0);
                        // Each message's text is captured in its own closure, and the socket is
                        // passed along so stale messages can be dropped.
                        mainQueue.Enqueue(() => HandleMessage(s, text));
                    }
                }
                // Reached when the state leaves Open without a close frame being read, and the
                // final state becomes the reason.
                return "状態 " + s.Ws.State;
            }
        }

        private static void CloseGracefully(Socket s)
        {
            // Clearing Open first stops Send from adding new messages while queued ones are
            // flushed.
            s.Open = false;
            Task.Run(async () =>
            {
                try
                {
                    DateTime until = DateTime.UtcNow.AddMilliseconds(500);
                    // Waits up to 500 ms, in 20 ms steps, for SendLoop to empty the Outbox (for
                    // example a just-sent cancel) before the close frame goes out.
                    while ((!s.Outbox.IsEmpty || s.Sending) && !s.Cts.IsCancellationRequested && DateTime.UtcNow < until)
                    {
                        await Task.Delay(20).ConfigureAwait(false);
                    }
                    ClientWebSocket ws = s.Ws;
                    if (ws != null && ws.State == WebSocketState.Open)
                    {
                        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                        {
                            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye",
                                cts.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Abort ends both loops; RunSocket then enqueues OnSocketClosed, which is ignored
                // if this socket is no longer the current one.
                s.Abort();
            });
        }

        // ---- 小物 ----

        private static T Parse<T>(string json) where T : class
        {
            // Blank input and parse exceptions both give null. JsonUtility leaves fields that are
            // missing from the JSON at their defaults, so a non-null result does not mean every
            // field was present.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Online] JSON を読めません（" + typeof(T).Name + "）: " + e.Message + " / " + Shorten(json));
                return null;
            }
        }

        private static string Shorten(string s)
        {
            if (s == null)
            {
                return "";
            }
            // Keeps log lines short: over 200 characters, the first 200 plus an ellipsis.
            return s.Length <= 200 ? s : s.Substring(0, 200) + "…";
        }

        private static void Raise(Action ev)
        {
            if (ev == null)
            {
                return;
            }
            // Each subscriber is called separately, so one that throws is logged and the rest
            // still run.
            foreach (Delegate d in ev.GetInvocationList())
            {
                try
                {
                    ((Action)d)();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Raise<T>(Action<T> ev, T arg)
        {
            if (ev == null)
            {
                return;
            }
            foreach (Delegate d in ev.GetInvocationList())
            {
                try
                {
                    ((Action<T>)d)(arg);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- 外からイベントを流す入口 ----

        internal static void RaiseEvent(Action ev)
        {
            // Lets other code in the assembly raise events with the same per-subscriber exception
            // handling.
            Raise(ev);
        }

        internal static void RaiseEvent<T>(Action<T> ev, T arg)
        {
            Raise(ev, arg);
        }
    }
}
