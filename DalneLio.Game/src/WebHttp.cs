/*
 * Runs a UnityWebRequest as a coroutine and reports exactly one WebHttpResult through a callback,
 * whether the request finishes normally, passes its deadline or exceeds its size cap. Get and
 * PostJson only build the request. Run owns and disposes it and polls it once per frame. A
 * transport failure, a timeout or an oversize body becomes Status 0 with an Error text; otherwise
 * the status, body and headers are copied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace DalneLio.Game
{
    /// <summary>
    /// UnityWebRequestの結果（状態・本文・エラー・ヘッダー）。
    /// </summary>
    public sealed class WebHttpResult
    {
        public int Status;       // HTTPの状態。返ってこなければ0
        /// <summary>
        /// The body defaults to an empty array, so Text and Length checks never see null.
        /// </summary>
        public byte[] Data = Array.Empty<byte>();
        public string Error = "";
        /// <summary>
        /// This holds Stopwatch ticks taken at completion, not wall-clock time.
        /// </summary>
        public long Timestamp;
        /// <summary>
        /// Header names are matched case-insensitively. Header() returns "" for a null name or a
        /// missing header.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>2xx。</summary>
        public bool IsSuccess => Status >= 200 && Status < 300;

        /// <summary>UTF-8として読む。</summary>
        public string Text => Data.Length == 0 ? "" : Encoding.UTF8.GetString(Data);

        public string Header(string name) => name != null && Headers.TryGetValue(name, out string v) ? v ?? "" : "";
    }

    public static class WebHttp
    {
        /// <summary>時間内の返事なし（Abortした場合も含む）。</summary>
        public const string TimeoutMessage = "時間内に返事がありませんでした";
        /// <summary>受け取りの上限より大きい。</summary>
        public const string TooLargeMessage = "大きすぎます";

        /// <summary>GETを送る。timeoutSeconds以内に返事がなければ中断して返す。
        /// maxBytesを超えたときも中断する。</summary>
        public static System.Collections.IEnumerator Get(string url, float timeoutSeconds,
            Action<WebHttpResult> done, long maxBytes = 0, IDictionary<string, string> headers = null)
        {
            var req = UnityWebRequest.Get(url);
            if (headers != null)
                foreach (var kv in headers)
                    if (!string.IsNullOrEmpty(kv.Value)) req.SetRequestHeader(kv.Key, kv.Value);
            // The request object exists now, but Run's body, including SendWebRequest, starts only
            // when the caller begins enumerating the returned iterator.
            return Run(req, timeoutSeconds, maxBytes, done);
        }

        /// <summary>JSON本文をPOSTする。</summary>
        public static System.Collections.IEnumerator PostJson(string url, string json,
            float timeoutSeconds, Action<WebHttpResult> done)
        {
            var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json ?? ""));
            req.uploadHandler.contentType = "application/json";
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            return Run(req, timeoutSeconds, 0, done);
        }

        private static System.Collections.IEnumerator Run(UnityWebRequest req, float timeoutSeconds,
            long maxBytes, Action<WebHttpResult> done)
        {
            var result = new WebHttpResult();
            using (req)
            {
                // The timeout is at least one second, so 0 gives 1 s. realtimeSinceStartup is not
                // affected by timeScale.
                float deadline = Time.realtimeSinceStartup + Math.Max(1f, timeoutSeconds);
                bool timedOut = false, tooLarge = false;
                req.SendWebRequest();
                while (!req.isDone)
                {
                    // A maxBytes of 0 disables the cap. The downloaded size is checked once per
                    // frame, and the request is aborted as soon as it passes the cap.
                    if (maxBytes > 0 && (long)req.downloadedBytes > maxBytes) { tooLarge = true; req.Abort(); break; }
                    if (Time.realtimeSinceStartup >= deadline) { timedOut = true; req.Abort(); break; }
                    yield return null;
                }
                result.Timestamp = Stopwatch.GetTimestamp();
                // The body can cross the cap between two polls, so the finished buffer is measured
                // as well.
                if (!tooLarge && maxBytes > 0 && req.downloadHandler != null
                    && req.downloadHandler.data != null && req.downloadHandler.data.Length > maxBytes)
                    tooLarge = true;                                   // 受け取りきった後の大きさでも見る
                // HTTP error statuses such as 404 are not listed here, so they reach the else
                // branch and keep their status and body.
                if (timedOut || tooLarge || req.result == UnityWebRequest.Result.ConnectionError ||
                    req.result == UnityWebRequest.Result.DataProcessingError)
                {
                    result.Status = 0;
                    result.Error = timedOut ? TimeoutMessage : tooLarge ? TooLargeMessage : (string.IsNullOrEmpty(req.error) ? "つながりません" : req.error);
                }
                else
                {
                    result.Status = (int)req.responseCode;
                    result.Data = req.downloadHandler?.data ?? Array.Empty<byte>();
                    var headers = req.GetResponseHeaders();
                    if (headers != null) foreach (var kv in headers) result.Headers[kv.Key] = kv.Value;
                    // A response that completed without a status code still gets an Error text.
                    if (result.Status == 0) result.Error = string.IsNullOrEmpty(req.error) ? "つながりません" : req.error;
                }
            }
            // The callback runs after the request has been disposed, and a null callback is
            // allowed.
            done?.Invoke(result);
        }
    }
}
