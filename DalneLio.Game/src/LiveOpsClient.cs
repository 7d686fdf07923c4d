/*
 * Fetches the live-ops notice and server time from the server's /api/liveops endpoint on a worker
 * thread, then applies the result on the main thread. Refresh copies what the request needs into
 * locals, starts a Task.Run, and the task queues an Apply closure into mainQueue, which Update
 * drains each frame. Apply updates the clock base (serverMsAtReceive plus a Stopwatch timestamp),
 * Data, the ETag and the disk cache, then calls SetState, which bumps Revision and raises Changed.
 * Update also refetches when the server day rolls over, and DetectSleep refetches after the device
 * sleeps. Init must run first.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Online;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DalneLio.Game
{
    /// <summary>運営のお知らせ（<see cref="DalneLio.Core.Net.LiveOpsDto"/>）とサーバー時刻を取り込む。</summary>
    /// <remarks>
    /// I/O を Update の中で動かさない（通信は別スレッドで行い、結果はメインスレッドで反映する）。
    /// <para>
    /// 日付の判定は端末の時計ではなく<b>サーバーの今日</b>（<see cref="GameDayNow"/>）で行う。
    /// </para>
    /// </remarks>
    public sealed class LiveOpsClient : MonoBehaviour
    {
        /// <summary>
        /// Written by the worker task and drained only in Update. Apply and the state it touches
        /// therefore run only on the main thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Cancelled in OnDestroy. A fetch that finishes after that enqueues nothing, so Apply
        /// never runs on a destroyed component.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        /// <summary>
        /// Sent as If-None-Match only while Data is held. It is replaced only by a 200 response,
        /// and is loaded from and saved to the cache file.
        /// </summary>
        private string etag = "";

        /// <summary>
        /// The large negative start makes the StaleSeconds and RetrySeconds checks pass on the very
        /// first Refresh.
        /// </summary>
        private float lastAttemptAt = -9999f;
        private float lastOkAt = -9999f;

        /// <summary>サーバー時刻の基準（受け取った瞬間と、その瞬間のサーバー時刻）。</summary>
        private long serverMsAtReceive;
        /// <summary>
        /// Stopwatch ticks taken together with serverMsAtReceive. ServerNowMs adds the ticks
        /// elapsed since this point.
        /// </summary>
        private long receivedTimestamp;

        // 眠りから覚めた印（<see cref="DetectSleep"/>）。
        private long lastWallMs;
        /// <summary>
        /// Zero means DetectSleep has no earlier sample yet, so its first call only records the two
        /// clocks.
        /// </summary>
        private long lastStopwatchTs;

        /// <summary>壁時計が単調時計よりこれ以上進んでいたら「眠りから覚めた」とみなす。</summary>
        public const long SleepGapMs = 60_000;

        /// <summary>
        /// Set in Init before the network check, so it is set even when networking is off.
        /// OnDestroy clears it only if it still points to this component.
        /// </summary>
        public static LiveOpsClient Instance { get; private set; }

        /// <summary>今の状態。</summary>
        public LiveOpsState State { get; private set; }

        /// <summary>最後の告知（取れている限り。キャッシュを含む）。</summary>
        public LiveOpsDto Data { get; private set; }

        /// <summary>サーバー時刻が取れているか。</summary>
        public bool HasServerTime { get; private set; }

        /// <summary>この起動中にサーバーから取れたか（キャッシュだけで動いているあいだは false）。</summary>
        public bool FetchedThisLaunch { get; private set; }

        /// <summary>
        /// Holds the message passed to the latest SetState. It is kept while Loading and emptied on
        /// Ok.
        /// </summary>
        public string LastError { get; private set; } = "";

        /// <summary>
        /// Incremented on every SetState and on a sleep reset, so a listener can see that something
        /// changed by comparing numbers.
        /// </summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Raised on the main thread from SetState and DetectSleep.
        /// </summary>
        public event Action Changed;

        /// <summary>いまのサーバー時刻（Unix ms）。分からないときは 0。</summary>
        public long ServerNowMs
        {
            get
            {
                // Stays false until a fetch or DebugSet succeeds, because LoadCache never restores
                // time.
                if (!HasServerTime)
                {
                    return 0;
                }
                long elapsedTicks = Stopwatch.GetTimestamp() - receivedTimestamp;
                // Converts elapsed ticks to milliseconds. For example, with a base of 1,000,000 ms
                // and 2.5 × Frequency ticks elapsed, the result is 1,002,500.
                return serverMsAtReceive + elapsedTicks * 1000 / Stopwatch.Frequency;
            }
        }

        /// <summary>いまのゲーム内日付（サーバーの今日。取れていないときは 0）。</summary>
        public int GameDayNow => HasServerTime ? GameDay.Of(ServerNowMs) : 0;

        /// <summary>起動時に 1 回だけ呼ぶ。</summary>
        public void Init(bool allowNetwork, string server)
        {
            // Later calls replace the static reference.
            Instance = this;
            network = allowNetwork;
            if (!network)
            {
                // When networking is off, url and cachePath stay unset and no cache is loaded.
                // Refresh returns early because of the network flag.
                State = LiveOpsState.Off;
                return;
            }

            // Any trailing slash on the base is trimmed so the path joins with exactly one slash.
            url = OnlineConfig.HttpBase(server).TrimEnd('/') + "/api/liveops";
            cachePath = Path.Combine(Application.persistentDataPath, CacheFileName);
            // Cached Data is available immediately, before the first fetch returns.
            LoadCache();
        }

        private bool network;
        private string url;
        private string cachePath;
        /// <summary>
        /// Set in Refresh and cleared only in Apply, so at most one request is outstanding. A
        /// forced refresh is also ignored while it is set.
        /// </summary>
        private bool inFlight;

        /// <summary>取りに行く。10 分以上たっているか、<paramref name="force"/> のときだけ（ホームに戻るたび・フォーカスが戻ったとき）。</summary>
        /// <remarks>通信しない設定のときは行かない（サーバーが無くてもゲームは動く）。</remarks>
        public void Refresh(bool force = false)
        {
            if (!network || inFlight)
            {
                // A forced refresh is dropped here too, not queued.
                return;
            }

            // Unscaled real time since startup, so the intervals hold while the game is paused.
            float now = Time.realtimeSinceStartup;
            if (!force)
            {
                // Skip if the last success was under 600 s ago. Without server time, this check is
                // bypassed and only the retry spacing applies.
                if (HasServerTime && now - lastOkAt < StaleSeconds)
                {
                    return;
                }
                if (now - lastAttemptAt < RetrySeconds)
                {
                    return;   // 失敗したあとは 1 分おき（たえず送らない）
                }
            }

            inFlight = true;
            // Recorded before the request, so the retry spacing counts from the attempt, not from
            // its result.
            lastAttemptAt = now;
            if (State != LiveOpsState.Ok)
            {
                SetState(LiveOpsState.Loading, LastError);           // Ok のあいだは変えない
            }

            string sendEtag = Data != null ? etag : "";   // 中身を持っているときだけ印を送る（印だけで返事を 304 にすると中身が空のまま進む）
            string target = url;
            // The worker reads only these locals and never the component's fields.
            CancellationToken token = lifetime.Token;

            _ = Task.Run(async () =>
            {
                int status = 0;
                string body = "";
                string newEtag = "";
                string nowHeader = "";
                string error = "";
                long ts = 0;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, target);
                    if (!string.IsNullOrEmpty(sendEtag))
                    {
                        req.Headers.TryAddWithoutValidation("If-None-Match", sendEtag);
                    }

                    using HttpResponseMessage res = await Http.SendAsync(req, token);
                    // Stopwatch ticks for the clock base. Apply falls back to the current
                    // timestamp when this stays 0.
                    ts = Stopwatch.GetTimestamp();   // ヘッダを見た瞬間（本文を読み終えた時刻ではなく）
                    status = (int)res.StatusCode;
                    // ETag.ToString() keeps the quotes (and any weak prefix), so the stored value
                    // can be sent back unchanged.
                    newEtag = res.Headers.ETag?.ToString() ?? "";
                    // A server-time header in milliseconds. Apply prefers it over the body's
                    // serverNowMs.
                    if (res.Headers.TryGetValues("X-FC-Now-Ms", out var headerValues))
                    {
                        nowHeader = headerValues.FirstOrDefault() ?? "";
                    }

                    body = await res.Content.ReadAsStringAsync();
                }
                catch (Exception e)
                {
                    // HttpClient's 10 s timeout surfaces as TaskCanceledException. A cancel from
                    // OnDestroy is dropped just below.
                    error = e is TaskCanceledException ? "時間内に返事がありませんでした" : e.Message;
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Status 0 with a message means no response was received.
                mainQueue.Enqueue(() => Apply(status, body, newEtag, nowHeader, ts, error));
            });
        }

        private void Apply(int status, string body, string newEtag, string nowHeader, long ts, string error)
        {
            // Cleared first so every outcome, including failure, allows the next Refresh.
            inFlight = false;

            LiveOpsDto dto = null;
            if (status == 200)
            {
                // A body that fails to parse leaves dto null and falls through to the failure
                // path.
                try { dto = JsonUtility.FromJson<LiveOpsDto>(body); }
                catch (Exception e)
                {
                    Debug.LogWarning("[LiveOps] 返事を読めません: " + e.Message);
                }

                if (dto == null)
                {
                    error = "返事を読めませんでした";
                }
            }
            else if (status == 304)
            {
                // On 304 the held Data is kept. It is null only if it was lost after the request
                // was sent.
                dto = Data;   // 変わっていない → 持っている中身をそのまま使う
                if (dto == null)
                {
                    error = "返事を読めませんでした";
                }
            }
            else if (status != 0)
            {
                // Any status other than 200 or 304 becomes an error, for example "… 500".
                error = "サーバーの返事 " + status;
            }

            if (dto == null)
            {
                if (string.IsNullOrEmpty(error))
                {
                    // Status 0 with no message falls back to the generic "can't connect" text.
                    error = "つながりません";
                }

                Debug.LogWarning("[LiveOps] 取れませんでした: " + error);
                // Data and the clock base are kept on failure. Only State and LastError change.
                SetState(LiveOpsState.Failed, error);
                return;
            }

            // 時刻はヘッダの値を優先し、無ければ本文の値を使う
            long serverNow = long.TryParse(nowHeader, out long headerNow) && headerNow > 0
                ? headerNow
                : dto.serverNowMs;
            // The header value wins only if it parses and is positive. Otherwise the value from
            // the DTO is used.
            serverMsAtReceive = serverNow;
            receivedTimestamp = ts != 0 ? ts : Stopwatch.GetTimestamp();
            // A zero or missing time still counts as a successful fetch but leaves the clock
            // unavailable.
            HasServerTime = serverNow > 0;
            // Starts the 600 s staleness window checked in Refresh.
            lastOkAt = Time.realtimeSinceStartup;
            FetchedThisLaunch = true;

            if (status == 200)
            {
                Data = dto;
                // Must be set before SaveCache, which writes this field to the cache file.
                etag = newEtag ?? "";
                // Only a 200 writes the cache. A 304 has no body to store.
                SaveCache(body);
            }

            SetState(LiveOpsState.Ok, "");
        }

        private void SetState(LiveOpsState s, string error)
        {
            State = s;
            LastError = error ?? "";
            // Incremented even when the state is unchanged, so every Apply notifies listeners.
            Revision++;
            Changed?.Invoke();
        }

        private void Update()
        {
            // Each queued action gets its own try/catch, so one exception does not stop the rest
            // of the queue.
            while (mainQueue.TryDequeue(out Action a))
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            DetectSleep();

            // サーバーの日付が次の日に変わったら取り直す（再試行の間隔はあける）。
            if (HasServerTime && Data != null && Data.nextGameDayMs > 0)
            {
                // While the server time is at or past the next game day, this fires at most once
                // per RetrySeconds. A forced refresh skips the staleness check.
                if (ServerNowMs >= Data.nextGameDayMs
                    && Time.realtimeSinceStartup - lastAttemptAt >= RetrySeconds)
                {
                    Refresh(true);
                }
            }
        }

        /// <summary>端末が眠っていたあとは時刻を取り直す（<see cref="ServerNowMs"/> の基準の取り直し）。</summary>
        private void DetectSleep()
        {
            // The wall clock and Stopwatch are sampled back to back once per frame.
            long wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long ticks = Stopwatch.GetTimestamp();
            if (lastStopwatchTs != 0)
            {
                // Both clocks' intervals since the previous frame, in milliseconds.
                long elapsedMs = (ticks - lastStopwatchTs) * 1000 / Stopwatch.Frequency;
                long wallMs = wall - lastWallMs;

                // 壁時計だけが大きく進んだ＝単調時計が止まっていた（端末が眠っていた）ので、基準を直す。
                if (wallMs - elapsedMs > SleepGapMs && HasServerTime)
                {
                    // Example: the wall clock moved 300,000 ms and the Stopwatch moved 16 ms. The
                    // gap of 299,984 ms exceeds 60,000, so the clock base is dropped.
                    Debug.Log("[LiveOps] スリープの後なので、サーバーの時刻を取り直します");
                    // 基準を外して、取り直す
                    HasServerTime = false;
                    // Listeners are told that the clock went away even though State does not
                    // change.
                    Revision++;
                    Changed?.Invoke();
                    // Forced, but still dropped if a request is already in flight.
                    Refresh(true);
                }
            }

            // Recorded every frame, so each check compares only consecutive frames.
            lastWallMs = wall;
            lastStopwatchTs = ticks;
        }

        private void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                // Not forced: focus returning respects both the staleness and retry intervals.
                Refresh(false);
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Stops any pending request and keeps its result from being queued.
            lifetime.Cancel();
        }

        private void LoadCache()
        {
            try
            {
                if (!File.Exists(cachePath))
                {
                    return;
                }

                // The cache stores the raw response body next to its ETag, and the body is parsed
                // again here.
                var cache = JsonUtility.FromJson<CacheData>(File.ReadAllText(cachePath));
                var dto = cache != null && !string.IsNullOrEmpty(cache.body)
                    ? JsonUtility.FromJson<LiveOpsDto>(cache.body)
                    : null;
                if (dto == null)
                {
                    return;
                }

                Data = dto;
                // The ETag is restored only alongside valid Data, so a later 304 always has
                // content to fall back on.
                etag = cache.etag ?? "";
                // サーバー時刻はキャッシュから戻さない（取れるまで HasServerTime は false のまま）。
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LiveOps] キャッシュを読めません（使わずに取り直します）: " + e.Message);
            }
        }

        private void SaveCache(string body)
        {
            try
            {
                // The temp file is written first so an interrupted write never leaves a partial
                // file under cachePath.
                string tmp = cachePath + ".tmp";
                File.WriteAllText(
                    tmp,
                    JsonUtility.ToJson(new CacheData { etag = etag, body = body }));
                if (File.Exists(cachePath))
                {
                    // File.Move throws when the destination exists, so the old cache is deleted
                    // first.
                    File.Delete(cachePath);
                }

                File.Move(tmp, cachePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LiveOps] キャッシュを書けません: " + e.Message);
            }
        }

        /// <summary>デバッグ用: お知らせの中身とサーバー時刻をその場で差し替える。</summary>
        public void DebugSet(LiveOpsDto dto, long serverNowMs)
        {
            // Sets Data and time directly. The ETag and the cache file are not touched.
            Data = dto;
            serverMsAtReceive = serverNowMs;
            receivedTimestamp = Stopwatch.GetTimestamp();
            HasServerTime = serverNowMs > 0;
            FetchedThisLaunch = true;
            SetState(LiveOpsState.Ok, "");
        }

        [Serializable]
        private sealed class CacheData
        {
            public string etag = "";
            public string body = "";
        }

        /// <summary>通信に使う HttpClient（10 秒で打ち切る）。</summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
        };

        /// <summary>成功したあと、取り直すまでの秒数（Time.realtimeSinceStartup で測る）。</summary>
        public const float StaleSeconds = 600f;

        /// <summary>失敗したあとに取り直すまで待つ間隔。</summary>
        public const float RetrySeconds = 60f;

        /// <summary>返事を待つ秒数。</summary>
        private const float TimeoutSeconds = 10f;

        /// <summary>キャッシュのファイル名。</summary>
        public const string CacheFileName = "liveops.json";
    }
}
