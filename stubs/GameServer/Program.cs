// Stand-in for the game's server (DalneLio): not the real server. It answers the requests the game makes
// (see shared/gaps/server-contract.md) on 127.0.0.1 only and keeps everything in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DalneLio.Core;
using DalneLio.Core.Art;
using DalneLio.Core.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalneLio.GameServer
{
    /// <summary>
    /// ゲームのサーバーの代役。起動・運営データ（/api/liveops）・計測・意見・絵の配信。
    /// アカウントは <see cref="Accounts"/>、対戦は <see cref="MatchHub"/>。
    /// </summary>
    public static class Program
    {
        /// <summary>すべての状態をこの一本の錠で守る。</summary>
        public static readonly object Gate = new object();

        /// <summary>Core の DTO（public 欄）をそのままの名前で読み書きする。</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>運営データ（--liveops のファイル。無ければおしらせなし・アカウントあり）。</summary>
        public static LiveOpsDto LiveOps = new LiveOpsDto { accounts = true };

        private static string artDir;
        private static ArtManifest art;
        private static string artText;
        private static readonly HashSet<string> batches = new HashSet<string>();
        private static long feedbackCount;

        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        public static int Main(string[] args)
        {
            int port = 5080;
            string liveOpsFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(value, out port) && port >= 0 && port <= 65535) i++;
                else if (args[i] == "--liveops" && value != null) { liveOpsFile = value; i++; }
                else if (args[i] == "--art" && value != null && Directory.Exists(value)) { artDir = Path.GetFullPath(value); i++; }
                else
                {
                    Console.Error.WriteLine("usage: GameServer [--port N] [--liveops FILE] [--art DIR]  (bad: " + args[i] + ")");
                    return 2;
                }
            }
            if (liveOpsFile != null && !LoadLiveOps(liveOpsFile)) return 1;

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            WebApplication app = builder.Build();
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

            app.MapGet("/version", () => Ok(new VersionDto
            {
                protocol = NetProtocol.Version, minProtocol = NetProtocol.MinSupported, version = "stand-in",
            }));
            app.MapGet("/api/liveops", LiveOpsReply);
            app.MapPost(MetricsRules.Path, (Delegate)Metrics);
            app.MapPost("/api/feedback", (Delegate)Feedback);
            app.MapGet("/art/manifest.json", () => art != null
                ? Results.Text(artText, "application/json; charset=utf-8") : Error(404, "not_found", "絵の配信はありません"));
            app.MapGet("/art/{**name}", (string name) => art != null && art.Find(name) != null
                ? Results.File(Path.Combine(artDir, name), "application/octet-stream") : Error(404, "not_found", "その絵はありません"));
            Accounts.Map(app);
            app.Map("/ws", MatchHub.Accept);

            app.Lifetime.ApplicationStarted.Register(() =>
            {
                string url = app.Urls.First();
                if (artDir != null) BuildArt(url);
                MatchHub.StartClock();
                Console.WriteLine("listening on " + url);
            });
            app.Run();
            return 0;
        }

        // ---------------- 返事の小物 ----------------

        public static IResult Ok(object body) { return Results.Json(body, Json); }

        public static IResult Error(int status, string code, string message)
        {
            return Results.Json(new HttpErrorDto { code = code, message = message }, Json, null, status);
        }

        /// <summary>本文を読む。読めなければ null。</summary>
        public static async Task<T> ReadAsync<T>(HttpContext ctx) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, Json); }
            catch (JsonException) { return null; }
        }

        private static string Sha256Hex(byte[] data) { return Convert.ToHexStringLower(SHA256.HashData(data)); }

        // ---------------- 運営データ ----------------

        /// <summary>運営データのファイルを読む。おしらせは NewsRules.Validate を通ったものだけ。</summary>
        private static bool LoadLiveOps(string path)
        {
            LiveOpsDto dto;
            try { dto = JsonSerializer.Deserialize<LiveOpsDto>(File.ReadAllText(path), Json); }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("liveops: cannot read " + path + ": " + e.Message);
                return false;
            }
            if (dto == null) { Console.Error.WriteLine("liveops: empty file " + path); return false; }
            var news = new List<NewsItemDto>();
            foreach (NewsItemDto raw in dto.news ?? new List<NewsItemDto>())
            {
                NewsItemDto item = NewsRules.Validate(raw, out string error);
                if (item != null) news.Add(item);
                else Console.WriteLine("liveops: news skipped: " + error);
            }
            dto.news = news;
            dto.gachaBanners ??= new List<GachaBannerDto>();
            dto.campaigns ??= new List<CampaignDto>();
            LiveOps = dto;
            Console.WriteLine("liveops: " + path + " (" + news.Count + " news, " + dto.gachaBanners.Count + " banners, "
                              + dto.campaigns.Count + " campaigns, accounts " + (dto.accounts ? "on" : "off") + ")");
            return true;
        }

        /// <summary>
        /// 中身（時刻を除く）のハッシュを ETag にし、同じなら 304。時刻は X-FC-Now-Ms と serverNowMs。
        /// </summary>
        private static IResult LiveOpsReply(HttpContext ctx)
        {
            long now = NowMs();
            string etag, body;
            lock (Gate)
            {
                LiveOps.serverNowMs = 0;
                LiveOps.gameDay = GameDay.Of(now);
                LiveOps.nextGameDayMs = GameDay.NextStartMs(now);
                etag = "\"" + Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(LiveOps, Json)).Substring(0, 16) + "\"";
                LiveOps.serverNowMs = now;
                body = JsonSerializer.Serialize(LiveOps, Json);
            }
            ctx.Response.Headers.ETag = etag;
            ctx.Response.Headers["X-FC-Now-Ms"] = now.ToString();
            if (ctx.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
            return Results.Text(body, "application/json; charset=utf-8");
        }

        // ---------------- 計測・意見 ----------------

        /// <summary>計測の束。同じ batchId は一度だけ数える（送り直しにも 200）。</summary>
        private static async Task<IResult> Metrics(HttpContext ctx)
        {
            MetricsBatchDto batch = await ReadAsync<MetricsBatchDto>(ctx);
            string problem = MetricsRules.Validate(batch);
            if (problem != null) return Error(400, "bad_request", problem);
            lock (Gate)
            {
                if (batches.Add(batch.batchId))
                    Console.WriteLine("metrics: " + batch.events.Count + " events ("
                                      + string.Join(",", batch.events.Select(e => e.kind).Distinct()) + ")");
            }
            return Ok(new { });
        }

        /// <summary>意見。FeedbackRules で確かめ、件名を画面に出して受付番号を返す。</summary>
        private static async Task<IResult> Feedback(HttpContext ctx)
        {
            FeedbackRequest req = await ReadAsync<FeedbackRequest>(ctx);
            string problem = FeedbackRules.Validate(req);
            if (problem != null) return Error(400, "bad_request", problem);
            long id;
            lock (Gate) id = ++feedbackCount;
            Console.WriteLine("feedback #" + id + " (" + FeedbackRules.NormalizeSource(req.source) + ", "
                              + FeedbackRules.SanitizeMeta(req.version) + ", " + FeedbackRules.SanitizeMeta(req.os) + "): "
                              + FeedbackRules.IssueTitle(req.kind, req.text));
            return Ok(new FeedbackResponse { id = id });
        }

        // ---------------- 絵の配信 ----------------

        /// <summary>--art のフォルダの目録を ArtManifestCodec で書く（url はこのサーバー）。</summary>
        private static void BuildArt(string baseUrl)
        {
            var m = new ArtManifest { generatedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
            foreach (string file in Directory.GetFiles(artDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetRelativePath(artDir, file).Replace('\\', '/');
                if (name == "manifest.json") continue;
                byte[] data = File.ReadAllBytes(file);
                m.files.Add(new ArtFileEntry
                {
                    name = name, hash = Sha256Hex(data), size = data.LongLength,
                    url = baseUrl + "/art/" + string.Join("/", name.Split('/').Select(Uri.EscapeDataString)),
                });
            }
            lock (Gate)
            {
                art = m;
                artText = ArtManifestCodec.Write(m);
                if (string.IsNullOrEmpty(LiveOps.artManifest)) LiveOps.artManifest = baseUrl + "/art/manifest.json";
            }
            Console.WriteLine("art: " + m.files.Count + " files from " + artDir);
        }
    }
}
