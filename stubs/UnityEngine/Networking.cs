// Stand-in for the Unity engine: UnityWebRequest over HttpClient. Completion is reported on the
// main thread (during a frame), as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] m_Data;
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class DownloadHandler
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly object gate = new object();

        internal void Append(byte[] b, int n) { lock (gate) buffer.Write(b, 0, n); }

        public byte[] data { get { lock (gate) return buffer.ToArray(); } }
        /// <summary>
        /// This always decodes as UTF-8; Unity's DownloadHandler takes the charset from the
        /// response Content-Type when one is given.
        /// </summary>
        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        /// <summary>
        /// HttpClient follows redirects by its own default limit, and this class has no
        /// redirectLimit property as Unity's does, so the number of redirects cannot be set per
        /// request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private Dictionary<string, string> responseHeaders;
        private long downloaded;
        private volatile bool aborted;
        private bool disposed;

        private readonly string url, method;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>Seconds; 0 means no timeout.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref downloaded);

        /// <summary>
        /// Unity also refuses to change headers once the request has been sent; here a header added
        /// after SendWebRequest is kept but may not be sent, depending on when Run reads the list.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            requestHeaders.RemoveAll(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            operation = new UnityWebRequestAsyncOperation();
            var op = operation;
            Task.Run(() => Run(op));
            return op;
        }

        public void Abort()
        {
            if (isDone || operation == null) return;
            aborted = true;
            try { abort.Cancel(); } catch (ObjectDisposedException) { }
        }

        private async Task Run(UnityWebRequestAsyncOperation op)
        {
            Result r = Result.Success;
            string err = null;
            long code = 0;
            Dictionary<string, string> headers = null;
            CancellationTokenSource timer = null;
            try
            {
                timer = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
                if (timeout > 0) timer.CancelAfter(TimeSpan.FromSeconds(timeout));
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    var body = uploadHandler?.m_Data;
                    if (body != null)
                    {
                        req.Content = new ByteArrayContent(body);
                        req.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
                    }
                    foreach (var kv in requestHeaders)
                    {
                        if (kv.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            if (req.Content == null) req.Content = new ByteArrayContent(Array.Empty<byte>());
                            req.Content.Headers.Remove(kv.Key);
                            req.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                        }
                        else req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                    using (var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false))
                    {
                        code = (long)resp.StatusCode;
                        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                        responseHeaders = headers;
                        responseCode = code;
                        using (var s = await resp.Content.ReadAsStreamAsync(timer.Token).ConfigureAwait(false))
                        {
                            var buf = new byte[16384];
                            int n;
                            while ((n = await s.ReadAsync(buf, 0, buf.Length, timer.Token).ConfigureAwait(false)) > 0)
                            {
                                downloadHandler?.Append(buf, n);
                                Interlocked.Add(ref downloaded, n);
                            }
                        }
                        if (code >= 400)
                        {
                            r = Result.ProtocolError;
                            err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                r = Result.ConnectionError;
                err = aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                r = Result.ConnectionError;
                err = e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                r = Result.ConnectionError;
                err = e.Message;
            }
            finally
            {
                timer?.Dispose();
            }
            void Done()
            {
                responseHeaders = headers;
                responseCode = code;
                result = r;
                error = err;
                isDone = true;
                op.Complete();
            }
            if (Engine.Context != null) Engine.Context.Post(_ => Done(), null); else Done();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (!isDone && operation != null) Abort();
        }
    }
}
