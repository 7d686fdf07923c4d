/*
 * Keeps small usage events in a queue file and posts them in batches to the server's metrics
 * endpoint over HTTP. Init must run first. It sets the singleton and, only when network is
 * allowed, the target URL, the install ID and the saved queue. Track appends an event with a
 * rising sequence number, trims the queue, saves it, and calls Flush once enough events wait.
 * Flush pins a batch ID and a last sequence number in the saved queue, so a retry resends the same
 * range. It posts on a thread-pool task and hands the status back through mainQueue, which Update
 * drains on the main thread into OnSent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalneLio.Core.Net;
using DalneLio.Game.Online;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 使った機能の数だけを送る計測。
    ///
    /// 送るのはイベントの種類・遊び方・結果・手数・時間・値 1 つ。ゲームの中身
    /// （盤面・顔の画像・セーブの中身・プレイヤー名）は送らない。
    ///  - 送り先がない（ネットワークを使わない）・送信を切っているときは何も送らない。
    ///  - インストールの ID はランダムな 128 ビットを保存したもの（個人情報ではない）。
    ///  - 送れなかった分は最大 200 件まで残して次の機会に送る。受け付けられなかった分は捨てる。
    /// </summary>
    public sealed class MetricsClient : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the switch. A missing key reads as 1, so sending stays on until it
        /// is turned off.
        /// </summary>
        public const string PrefEnabled = "fc.metrics.enabled";
        public const string InstallIdFile = "install-id.txt";
        public const string QueueFile = "metrics-queue.json";
        /// <summary>
        /// Upper bound on queued events. Track drops the oldest entries beyond it.
        /// </summary>
        public const int MaxQueue = 200;
        /// <summary>
        /// Track calls Flush at this count, but Flush's 5-second throttle can still skip the call.
        /// </summary>
        public const int FlushAt = 10; // この件数で送る
        /// <summary>
        /// Gap between the forced flushes that Update starts while events are waiting, measured
        /// from lastSendAt.
        /// </summary>
        public const float FlushEverySeconds = 300f;

        /// <summary>
        /// Timeout for the shared HttpClient. A timeout ends in an exception, which Flush records
        /// as status 0, so the events are kept.
        /// </summary>
        private const float TimeoutSeconds = 10f;

        public static MetricsClient Instance { get; private set; }

        /// <summary>送信の切り替え設定。切ったときはこのインストールの未送信分も捨てる。</summary>
        public static bool Enabled
        {
            get
            {
                // If PlayerPrefs throws, sending is treated as enabled.
                try { return PlayerPrefs.GetInt(PrefEnabled, 1) != 0; }
                catch (Exception) { return true; }
            }
            set
            {
                try
                {
                    PlayerPrefs.SetInt(PrefEnabled, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (Exception) { }
                // Turning sending off also drops the unsent events and the pinned batch through
                // ClearQueue, when an instance exists.
                if (!value) Instance?.ClearQueue();
            }
        }

        /// <summary>送り先を決め、保存したインストール ID と待ち行列を読む。</summary>
        public void Init(bool allowNetwork, string server)
        {
            // Instance is set even without network. Track then finds it but returns early because
            // network is false.
            Instance = this;
            network = allowNetwork;
            if (!network) return; // 送る先がない
            url = OnlineConfig.HttpBase(server).TrimEnd('/') + "/api/metrics";
            dir = Application.persistentDataPath;
            // If the ID cannot be read or written this is null, and Track then ignores every
            // event.
            installId = LoadOrCreateInstallId();
            LoadQueue();
        }

        /// <summary>記録 1 件。送信中のものがあっても画面を止めない。</summary>
        public static void Track(
            string kind, string mode = "", string result = "",
            int moves = 0, int durationMs = 0, int value = 0)
        {
            MetricsClient self = Instance;
            // Records nothing before Init, without network, while disabled, or without an install
            // ID.
            if (self == null || !self.network || !Enabled || string.IsNullOrEmpty(self.installId))
                return;
            // seq comes from nextSeq and only grows, so queue order and the pinned range both
            // follow it.
            self.queue.items.Add(new QueuedEvent
            {
                seq = self.queue.nextSeq++,
                e = new MetricEventDto
                {
                    kind = kind, mode = mode ?? "", result = result ?? "",
                    moves = Math.Max(0, moves), durationMs = Math.Max(0, durationMs),
                    value = Math.Max(0, value),
                },
                atMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            // Example: after the 201st event, RemoveRange(0, 1) drops the single oldest event.
            if (self.queue.items.Count > MaxQueue)
                self.queue.items.RemoveRange(0, self.queue.items.Count - MaxQueue);
            // Saved on each Track, before any flush attempt.
            self.SaveQueue();
            if (self.queue.items.Count >= FlushAt) self.Flush();
        }

        /// <summary>ためた分を送る。同時に出るのは 1 件だけ。</summary>
        public void Flush(bool force = false)
        {
            // Keeps a single request in flight, because sending stays true until OnSent runs.
            if (!network || sending || !Enabled || queue.items.Count == 0) return;
            // Unforced calls within 5 seconds of the last send are skipped. Update's timed flush
            // passes force to bypass this.
            if (!force && Time.realtimeSinceStartup - lastSendAt < 5f) return;
            sending = true;
            lastSendAt = Time.realtimeSinceStartup;

            // 送りかけた分があれば、同じ再送 ID と範囲でもう一度送る（届いたか
            // わからない失敗でも重複しない）。ID はセーブに残るので、次の起動でも
            // 同じ分を同じ ID で送る。
            if (string.IsNullOrEmpty(queue.pendingBatchId))
            {
                // The queue is non-empty here because of the early return. The batch covers the
                // first n items, and pendingUntilSeq records the seq of the last of them.
                int n = Math.Min(queue.items.Count, MetricsRules.MaxEventsPerBatch);
                queue.pendingBatchId = Guid.NewGuid().ToString("N");
                queue.pendingUntilSeq = queue.items[n - 1].seq;
                // Saved before posting, so that after a restart the same range goes out under the
                // same batch ID.
                SaveQueue();
            }
            long untilSeq = queue.pendingUntilSeq;

            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var batch = new MetricsBatchDto
            {
                batchId = queue.pendingBatchId,
                installId = installId,
                appVersion = Token(BuildInfo.Version),
                os = OsName(),
            };
            // Walks items in seq order and stops past the pinned range or at the batch limit.
            foreach (QueuedEvent q in queue.items)
            {
                if (q.seq > untilSeq) break;
                if (batch.events.Count >= MetricsRules.MaxEventsPerBatch) break;
                // Example: queued at 1,000 ms, sent at 61,500 ms gives ageSec 60. The value is
                // clamped to 0..MaxAgeSec, so a clock that moved backwards yields 0.
                long ageSec = (nowMs - q.atMs) / 1000;
                q.e.ageSec = (int)Math.Min(
                    Math.Max(ageSec, 0L), MetricsRules.MaxAgeSec);
                batch.events.Add(q.e);
            }
            // Happens when no queued item falls inside the pinned range anymore. The pin is
            // cleared so the next Flush picks a fresh range.
            if (batch.events.Count == 0)
            {
                queue.pendingBatchId = "";
                sending = false;
                SaveQueue();
                return;
            }

            // Serialized on the main thread. The task reaches the component only through
            // mainQueue.
            string json = JsonUtility.ToJson(batch);
            string target = url;
            CancellationToken token = lifetime.Token;
            Task.Run(async () =>
            {
                int status = 0;
                try
                {
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage res = await Http.PostAsync(target, content, token))
                    {
                        status = (int)res.StatusCode;
                    }
                }
                catch (Exception) { status = 0; } // オフライン・一時的な失敗。残して次の機会に送る
                // After OnDestroy cancels the token, the result is dropped instead of queued.
                if (token.IsCancellationRequested) return;
                // OnSent edits the queue and writes files, so it runs later on the main thread
                // from Update.
                mainQueue.Enqueue(() => OnSent(untilSeq, status));
            });
        }

        private void OnSent(long untilSeq, int status)
        {
            sending = false;
            // These statuses leave the pin in place, so the next Flush resends under the same
            // batch ID.
            if (status == 0 || status == 429 || status >= 500) return; // 残して次の機会に送る
            // Any other status, whether success or another error code, removes every event up to
            // untilSeq.
            queue.items.RemoveAll((QueuedEvent x) => x.seq <= untilSeq);
            // Clears the pin only when it still names the range that was just answered.
            if (queue.pendingUntilSeq == untilSeq) queue.pendingBatchId = "";
            SaveQueue();
            if (status >= 400) // 受け付けられなかった（やり直しても成功しない）
                Debug.LogWarning("[Metrics] 受け付けられなかったので捨てました（" + status + "）");
        }

        private void Update()
        {
            // Runs callbacks posted by the send task. An exception in one is logged and the rest
            // still run.
            while (mainQueue.TryDequeue(out Action act))
            {
                try { act(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            // Timed flush. Flush(true) skips the 5-second throttle.
            if (network && !sending && queue.items.Count > 0 &&
                Time.realtimeSinceStartup - lastSendAt >= FlushEverySeconds)
                Flush(true);
        }

        private void OnApplicationFocus(bool focus)
        {
            // This flush is unforced, so the 5-second throttle still applies.
            if (!focus) Flush(); // 離れる前に送っておく
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Cancels an in-flight post and keeps its result from reaching mainQueue.
            lifetime.Cancel();
        }

        private void ClearQueue()
        {
            queue.items.Clear();
            queue.pendingBatchId = "";
            // Without network there is no directory, so only the in-memory queue is cleared.
            if (!network) return;
            try
            {
                File.Delete(Path.Combine(dir, QueueFile));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hand-off from the background send task to the main thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<System.Action> mainQueue =
            new System.Collections.Concurrent.ConcurrentQueue<System.Action>();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool network;
        private string url;
        private string dir;
        private string installId;
        private QueueData queue = new QueueData();
        private bool sending;
        /// <summary>
        /// Starts far in the past so the first Flush is not throttled.
        /// </summary>
        private float lastSendAt = -9999f;

        /// <summary>
        /// One HttpClient is shared by every instance.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(TimeoutSeconds),
        };

        // --- インストール ID / 待ち行列の保存 ------------------------------------

        private string LoadOrCreateInstallId()
        {
            string path = Path.Combine(dir, InstallIdFile);
            try
            {
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path).Trim();
                    // A stored ID is reused only when IsHex32 accepts it. Otherwise a new ID
                    // overwrites the file.
                    if (MetricsRules.IsHex32(text)) return text;
                }
                // The "N" format gives 32 hex digits with no hyphens.
                string id = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, id);
                return id;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Metrics] インストールの ID を読み書きできません（送りません）: " + e.Message);
                return null; // ID なしでは記録も送信もしない
            }
        }

        private void LoadQueue()
        {
            try
            {
                string path = Path.Combine(dir, QueueFile);
                if (!File.Exists(path)) return;
                QueueData loaded = JsonUtility.FromJson<QueueData>(File.ReadAllText(path));
                // A file without items keeps the current empty queue.
                if (loaded?.items != null) queue = loaded;
                queue.items.RemoveAll((QueuedEvent x) => x == null || x.e == null);
                foreach (QueuedEvent q in queue.items)
                    if (q.seq <= 0) q.seq = queue.nextSeq++;
                foreach (QueuedEvent q in queue.items)
                    if (q.seq >= queue.nextSeq) queue.nextSeq = q.seq + 1;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Metrics] 待ち行列を読めません（捨てます）: " + e.Message);
                // On a read or parse error the queue starts empty.
                queue = new QueueData();
            }
        }

        private void SaveQueue()
        {
            if (!network) return;
            try
            {
                string path = Path.Combine(dir, QueueFile);
                // An empty queue deletes the file instead of writing it.
                if (queue.items.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                // Written to .tmp first and then moved into place, so a failure while writing
                // leaves the old file as it was.
                File.WriteAllText(path + ".tmp", JsonUtility.ToJson(queue));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Metrics] 待ち行列を書けません: " + e.Message);
            }
        }

        private static string OsName()
        {
            // Reduces the OS to one of four labels.
            switch (SystemInfo.operatingSystemFamily)
            {
                case OperatingSystemFamily.Windows: return "windows";
                case OperatingSystemFamily.MacOSX: return "mac";
                case OperatingSystemFamily.Linux: return "linux";
                default: return "other";
            }
        }

        /// <summary>半角英小文字・数字・_ - . のみ 32 字まで。ほかの文字は _ にする。</summary>
        private static string Token(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            // Example: "1.2.0 Beta" becomes "1.2.0_beta". The result is cut at MaxShortText
            // characters.
            foreach (char c0 in s.ToLowerInvariant())
            {
                char c = c0;
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '.' && c != '-')
                    c = '_';
                sb.Append(c);
                if (sb.Length >= MetricsRules.MaxShortText) break;
            }
            return sb.ToString();
        }

        // --- 保存形式 ------------------------------------------------------------

        [Serializable]
        private sealed class QueueData
        {
            /// <summary>
            /// Starts at 1, so a loaded seq of 0 counts as unset.
            /// </summary>
            public long nextSeq = 1;
            /// <summary>
            /// Non-empty while a batch is pinned. It is cleared on a final response, on an empty
            /// range, or by ClearQueue.
            /// </summary>
            public string pendingBatchId = "";
            /// <summary>
            /// Highest seq included in the pinned batch.
            /// </summary>
            public long pendingUntilSeq;
            public List<QueuedEvent> items = new List<QueuedEvent>();
        }

        [Serializable]
        private sealed class QueuedEvent
        {
            public long seq;
            /// <summary>
            /// Unix time in milliseconds when the event was tracked. Flush turns it into ageSec.
            /// </summary>
            public long atMs;
            public MetricEventDto e = new MetricEventDto();
        }
    }
}
