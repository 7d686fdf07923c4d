using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DalneLio.Core.Update;
using UnityEngine;
using UnityEngine.Networking;

namespace DalneLio.Game
{
    /// <summary>
    /// アプリの自動更新（取り寄せと入れ替えの頼み）。
    ///
    ///   版の情報（<see cref="BuildInfo.UpdateManifest"/>）を取り、<see cref="UpdateRules.Check"/> で新しい版かを決める。
    ///   新しければ落とし、大きさと SHA-256 を確かめ、<see cref="UpdatePaths.StagedDir"/> へ安全に展開する。
    ///   「再起動して更新」で、用意した版を入れる係（<see cref="UpdateInstaller"/>）として起動し、自分は終わる。
    ///   次の起動で、入れる係の結果（result.json）を帯に出す。
    ///
    /// mac・Windows の製品版だけで動く（それ以外では <see cref="UpdatePaths.Platform"/> が null なので何もしない）。
    /// 失敗してもゲームは止めない。
    /// </summary>
    public sealed class AutoUpdater : MonoBehaviour
    {
        /// <summary>
        /// This is the PlayerPrefs storage key, so renaming it drops the saved choice. When nothing
        /// is stored, the setting reads as on.
        /// </summary>
        private const string PrefAutoUpdate = "fc.update.auto";

        private const float ManifestTimeoutSeconds = 15f;
        /// <summary>
        /// Caps the manifest response at 1 MiB (1,048,576 bytes).
        /// </summary>
        private const long MaxManifestBytes = 1024 * 1024;
        /// <summary>これだけのあいだ 1 バイトも届かなければ、ダウンロードをやめる。</summary>
        private const float StallSeconds = 60f;

        public static AutoUpdater Instance { get; private set; }

        /// <summary>設定「自動で更新」。切のときは起動時に確かめない。</summary>
        public static bool AutoUpdateEnabled
        {
            get
            {
                // If PlayerPrefs throws, updates count as enabled, matching the unset default.
                try { return PlayerPrefs.GetInt(PrefAutoUpdate, 1) != 0; }
                catch (Exception) { return true; }
            }
            set
            {
                try
                {
                    PlayerPrefs.SetInt(PrefAutoUpdate, value ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (Exception) { }
            }
        }

        /// <summary>帯が変わるたび（進み具合も）に増える。画面はこれが変わったときだけ作り直す。</summary>
        public int Revision { get; private set; }
        public UpdateBandKind BandKind { get; private set; }
        public string BandVersion { get; private set; } = "";
        /// <summary>失敗・お知らせの文。</summary>
        public string BandMessage { get; private set; } = "";
        public int ProgressPercent { get; private set; }

        /// <summary>この入れ方で更新が働くか（設定「自動で更新」とは別）。</summary>
        public bool IsActive { get; private set; }

        /// <summary>最後の確かめで、新しい版が見つからなかった（取れなかったときも）。</summary>
        public bool LastCheckFoundNothing { get; private set; }

        public bool HasDownloadPage => !string.IsNullOrEmpty(downloadPage);

        private UpdatePaths paths;
        private UpdateState state = new UpdateState();
        private bool allowLocalHttp;
        private string downloadPage = "";
        private bool running;

        /// <summary>起動時に 1 回だけ呼ぶ。切のとき（撮影・ボット・エディター・Web）は何もしない。</summary>
        public void Init(GameRoot root, bool enabled)
        {
            // Instance and the download page are set before the enabled check, so the page link
            // works even when updates are off.
            Instance = this;
            // http は開発版で、手元（127.0.0.1）の版の情報を試すときだけ。
            allowLocalHttp = Debug.isDebugBuild;
            string url = BuildInfo.UpdateManifest;
            bool urlOk = UpdateRules.IsAllowedManifestUrl(url, allowLocalHttp);
            // ダウンロードページは版の情報を置いたフォルダ。
            if (urlOk) downloadPage = new Uri(new Uri(url), "./").AbsoluteUri;
            if (!enabled) return;
            // paths exists only when enabled. Every method that uses it returns first unless
            // IsActive, and IsActive is false otherwise.
            paths = UpdatePaths.Create();
            IsActive = urlOk && paths.Platform != null;
            if (IsActive) state = LoadState();
        }

        public void Begin()
        {
            if (!IsActive) return;
            // This must run before the band check below, because it is what sets the Installing,
            // Done or Failed band.
            ReadLastResult();
            // 入れ替えの最中・前の入れ替えの結果を見せているあいだは、確かめない（帯を残す）。
            if (BandKind != UpdateBandKind.None) return;
            if (AutoUpdateEnabled) StartCoroutine(Check());
        }

        /// <summary>最低版に届いていないので、いますぐ確かめる（設定が切でも）。</summary>
        public void CheckNow()
        {
            // running stops a second Check coroutine from starting while one is in flight. An
            // update that is ready or installing is not checked again.
            if (!IsActive || running || BandKind == UpdateBandKind.Ready || BandKind == UpdateBandKind.Installing) return;
            StartCoroutine(Check());
        }

        public void OpenDownloadPage()
        {
            if (HasDownloadPage) Application.OpenURL(downloadPage);
        }

        /// <summary>用意した版を入れる係として起動し、このアプリは終わる。</summary>
        public void ApplyAndRestart()
        {
            if (!IsActive || BandKind != UpdateBandKind.Ready) return;
            string version = BandVersion;
            string exe = paths.StagedExecutable(state.stagedPath);
            if (exe == null) { Fail(version, "用意した新しい版が見つかりません"); return; }
            // 移し替えられた場所や書き込めない場所では入れ替えられない。
            if (paths.IsTranslocated)
            {
                SetBand(UpdateBandKind.Blocked, version, "アプリを「アプリケーション」フォルダへ移してから起動すると、自動で更新できます", 0);
                return;
            }
            if (!paths.CanWriteInstallTarget())
            {
                SetBand(UpdateBandKind.Blocked, version, "アプリの場所に書き込めないので、自動では更新できません", 0);
                return;
            }
            // The installer gets this process's id and the result path, and the next launch reads
            // its outcome from that path.
            var args = new List<string>
            {
                UpdateInstaller.ArgInstall, paths.AppPath,
                UpdateInstaller.ArgWait, System.Diagnostics.Process.GetCurrentProcess().Id.ToString(),
                UpdateInstaller.ArgResult, paths.ResultPath,
                UpdateInstaller.ArgRelaunch,
                "-logFile", paths.InstallLogPath,
            };
            try
            {
                // Dispose only releases the handle, and the started process keeps running.
                System.Diagnostics.Process.Start(UpdatePaths.StartInfo(exe, args))?.Dispose();
            }
            catch (Exception e)
            {
                Fail(version, "入れる係を起動できませんでした: " + e.Message);
                return;
            }
            Debug.Log("[Update] v" + version + " に入れ替えるため、終わります");
            // The band is set before Quit, so the screen shows Installing until the app closes.
            SetBand(UpdateBandKind.Installing, version, "", 100);
            Application.Quit();
        }

        /// <summary>撮影用: 用意できた帯を見せる（更新は切のままでよい）。</summary>
        public void DebugShowStaged(string version) => SetBand(UpdateBandKind.Ready, version, "", 100);

        /// <summary>撮影用: ダウンロード中の帯を見せる。</summary>
        public void DebugShowDownloading(string version, int percent) => SetBand(UpdateBandKind.Downloading, version, "", percent);

        /// <summary>撮影用: 帯を消す。</summary>
        public void DebugClear() => SetBand(UpdateBandKind.None, "", "", 0);

        private void SetBand(UpdateBandKind kind, string version, string message, int percent)
        {
            BandKind = kind;
            BandVersion = version ?? "";
            BandMessage = message ?? "";
            ProgressPercent = percent;
            Revision++;
        }

        private void Fail(string version, string error)
        {
            Debug.LogWarning("[Update] " + error);
            // The failure is saved so ShouldRetry can stop retrying a version that keeps failing
            // across launches.
            state = UpdateRules.RecordFailure(state, version, error);
            SaveState();
            SetBand(UpdateBandKind.Failed, version, error, 0);
        }

        /// <summary>起動したとき: 入れる係が動いていれば待ち、終わっていればその結果を帯に出す。</summary>
        private void ReadLastResult()
        {
            var l = UpdatePaths.ReadLock(paths.InstallerLockPath);
            string exeName = Path.GetFileName(paths.Executable);
            // The current process id and a liveness check by executable name are passed so the
            // lock's owner can be judged live or stale.
            if (UpdateRules.IsInstallBusy(l, DateTime.UtcNow, System.Diagnostics.Process.GetCurrentProcess().Id,
                    pid => UpdatePaths.IsGameProcessAlive(pid, exeName)))
            {
                // 入れ替えの最中に起動された。入れる係に、終わったら起動し直すよう頼んで、こちらは終わる。
                SetBand(UpdateBandKind.Installing, l.version, "", 100);
                try { File.WriteAllText(paths.RelaunchRequestPath, ""); }
                catch (Exception e) { Debug.LogWarning("[Update] 起動し直しを頼めません: " + e.Message); }
                // Quitting after a 3 s real-time wait leaves the Installing band on screen.
                StartCoroutine(QuitSoon());
                return;
            }

            if (File.Exists(paths.ResultPath))
            {
                InstallResult r = null;
                try { r = JsonUtility.FromJson<InstallResult>(File.ReadAllText(paths.ResultPath)); }
                catch (Exception e) { Debug.LogWarning("[Update] result.json を読めません: " + e.Message); }
                // The result file is deleted whether or not it parsed, so each outcome is shown at
                // most once.
                UpdatePaths.TryDelete(paths.ResultPath);
                // Success counts only when the reported version matches the running build.
                // Otherwise the failure falls back to the staged version and a generic message.
                if (r != null && r.ok && UpdateRules.SameVersion(r.version, BuildInfo.Version))
                    SetBand(UpdateBandKind.Done, BuildInfo.Version, "", 100);
                else
                    Fail(r != null && !string.IsNullOrEmpty(r.version) ? r.version : state.stagedVersion,
                        r != null && !string.IsNullOrEmpty(r.error) ? r.error : "更新できませんでした");
            }

            // 入れ終えた（または古くなった）用意の版は片づける。
            if ((!string.IsNullOrEmpty(state.stagedVersion) && !UpdateRules.IsNewer(BuildInfo.Version, state.stagedVersion))
                || BandKind == UpdateBandKind.Failed)
            {
                UpdatePaths.TryDelete(paths.StagedRoot);
                state.stagedVersion = "";
                state.stagedPath = "";
                SaveState();
            }
        }

        private IEnumerator QuitSoon()
        {
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        private IEnumerator Check()
        {
            running = true;
            LastCheckFoundNothing = false;
            SetBand(UpdateBandKind.Info, "", "新しい版を確かめています…", 0);
            string url = BuildInfo.UpdateManifest;
            WebHttpResult res = null;
            // The response is capped at MaxManifestBytes, and res is filled by the callback.
            yield return WebHttp.Get(url, ManifestTimeoutSeconds, r => res = r, MaxManifestBytes);
            if (!res.IsSuccess)
            {
                // つながらないだけなら帯は出さない（次の起動でまた確かめる）。
                Debug.LogWarning("[Update] 版の情報を取れませんでした: " + (res.Status != 0 ? "サーバーの返事 " + res.Status : res.Error));
                // A network failure ends with band None, which also sets LastCheckFoundNothing.
                Finish(UpdateBandKind.None, "", "");
                yield break;
            }
            UpdateManifest m = null;
            // On a parse error, m stays null and is still passed to UpdateRules.Check, which
            // decides the outcome.
            try { m = JsonUtility.FromJson<UpdateManifest>(res.Text); }
            catch (Exception e) { Debug.LogWarning("[Update] 版の情報を読めません: " + e.Message); }

            UpdateCheck check = UpdateRules.Check(BuildInfo.Version, m, paths.Platform, url, allowLocalHttp);
            if (check.Kind == UpdateCheckKind.UpToDate) { Finish(UpdateBandKind.None, "", ""); yield break; }
            if (check.Kind != UpdateCheckKind.Available) { Finish(UpdateBandKind.Failed, check.Version, check.Error); yield break; }
            string version = check.Version;
            if (!UpdateRules.ShouldRetry(state, version))
            {
                Finish(UpdateBandKind.Failed, version, "この版への自動更新は失敗が続いたので止めています（" + state.lastError + "）");
                yield break;
            }
            // 前の起動で用意し終えていれば、落とし直さない。
            if (UpdateRules.SameVersion(state.stagedVersion, version) && paths.StagedExecutable(state.stagedPath) != null)
            {
                // running is cleared by hand here and after the download, since these paths set
                // their band without calling Finish.
                running = false;
                SetBand(UpdateBandKind.Ready, version, "", 100);
                yield break;
            }

            SetBand(UpdateBandKind.Downloading, version, "", 0);
            byte[] data = null;
            string error = "";
            // Mirrors are tried in order until one succeeds. error keeps only the reason for the
            // last failure.
            foreach (string u in check.Urls)
            {
                string why = null;
                yield return Download(u, check.File.size, d => data = d, w => why = w);
                if (why == null) break;
                Debug.LogWarning("[Update] 落とせませんでした: " + u + " " + why);
                error = why;
                // This reset skips SetBand, so the next mirror's progress starts from zero without
                // raising Revision.
                ProgressPercent = 0;
            }
            if (data == null)
            {
                running = false;
                Fail(version, "新しい版を落とせませんでした（" + error + "）");
                yield break;
            }

            // しるしの計算と展開は重いので、別のスレッドで行う。
            string sha = check.Sha256;
            var work = Task.Run(() => Stage(data, sha, version));
            while (!work.IsCompleted) yield return null;
            // Dropping the reference lets the downloaded bytes be collected while the app keeps
            // running.
            data = null;
            // Stage returns null on success, so failure is null only when staging worked and the
            // task did not throw.
            string failure = work.IsFaulted ? "用意できませんでした: " + work.Exception?.GetBaseException().Message : work.Result;
            // The downloaded zip is removed whether or not staging succeeded.
            UpdatePaths.TryDelete(paths.DownloadDir);
            running = false;
            if (failure != null)
            {
                UpdatePaths.TryDelete(paths.StagedRoot);
                Fail(version, failure);
                yield break;
            }
            // The staged version is recorded only after hashing and extraction succeed, so a
            // partial stage is never reused.
            state.stagedVersion = version;
            state.stagedPath = paths.StagedDir(version);
            SaveState();
            Debug.Log("[Update] v" + version + " を用意しました");
            SetBand(UpdateBandKind.Ready, version, "", 100);
        }

        private void Finish(UpdateBandKind kind, string version, string message)
        {
            running = false;
            LastCheckFoundNothing = kind == UpdateBandKind.None;
            SetBand(kind, version, message, 0);
        }

        /// <summary>1 つの URL から落とす。大きさを超えたら・止まったらやめる。進み具合を帯に出す。</summary>
        private IEnumerator Download(string url, long size, Action<byte[]> ok, Action<string> fail)
        {
            using (var req = UnityWebRequest.Get(url))
            {
                req.SendWebRequest();
                long last = 0;
                // The stall deadline moves forward whenever the byte count changes. Sixty seconds
                // with no new bytes aborts the download.
                float stallAt = Time.realtimeSinceStartup + StallSeconds;
                string why = null;
                while (!req.isDone)
                {
                    long got = (long)req.downloadedBytes;
                    // The manifest size is a hard ceiling, so an oversized response is cut off
                    // mid-transfer.
                    if (got > size) { why = WebHttp.TooLargeMessage; req.Abort(); break; }
                    if (got != last) { last = got; stallAt = Time.realtimeSinceStartup + StallSeconds; }
                    else if (Time.realtimeSinceStartup >= stallAt) { why = WebHttp.TimeoutMessage; req.Abort(); break; }
                    // For example, 25 MB received out of 100 MB gives 25. The long multiply avoids
                    // int overflow on large files.
                    int percent = (int)(got * 100 / size);
                    // SetBand runs only when the percent changes, so Revision rises at most about
                    // once per percent.
                    if (percent != ProgressPercent) SetBand(UpdateBandKind.Downloading, BandVersion, "", percent);
                    yield return null;
                }
                byte[] data = why == null ? req.downloadHandler?.data : null;
                // A response code of 0 means no HTTP response arrived, so the transport error is
                // reported instead.
                if (why == null && (req.responseCode < 200 || req.responseCode >= 300))
                    why = req.responseCode != 0 ? "サーバーの返事 " + req.responseCode : (string.IsNullOrEmpty(req.error) ? "つながりません" : req.error);
                else if (why == null && (data == null || data.LongLength != size))
                    why = "大きさが合いません";
                if (why != null) fail(why);
                else ok(data);
            }
        }

        /// <summary>しるしを確かめ、用意の場所へ展開する。null で成功、そうでなければ短い理由。</summary>
        private string Stage(byte[] data, string sha, string version)
        {
            using (var h = SHA256.Create())
                if (BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != sha)
                    return "落としたファイルのしるし（SHA-256）が合いません";

            Directory.CreateDirectory(paths.DownloadDir);
            string zip = Path.Combine(paths.DownloadDir, version + ".zip");
            // The archive is written to disk because both the zip reader and ditto work from this
            // file.
            File.WriteAllBytes(zip, data);
            // 用意しておく版は 1 つだけ。
            UpdatePaths.DeleteDirectory(paths.StagedRoot);
            string dir = paths.StagedDir(version);
            Directory.CreateDirectory(dir);

            var names = new List<string>();
            var links = new HashSet<string>(StringComparer.Ordinal);
            using (var z = new ZipArchive(File.OpenRead(zip), ZipArchiveMode.Read))
            {
                foreach (var e in z.Entries)
                {
                    // Every entry is checked in this first pass, so a bad name stops staging
                    // before anything is extracted.
                    if (!UpdateRules.IsSafeZipEntry(e.FullName)) return "更新のファイルに、外へ出る名前があります: " + e.FullName;
                    names.Add(e.FullName);
                    // Unix の種類（上位 16 ビット）がシンボリックリンク。
                    if (((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) links.Add(UpdateRules.NormalizeEntryName(e.FullName));
                }
                if (paths.IsWindows)
                {
                    foreach (var e in z.Entries)
                    {
                        string dest = Path.Combine(dir, e.FullName);
                        // Names ending in a slash are directory entries and get no file.
                        if (e.FullName.EndsWith("/", StringComparison.Ordinal) || e.FullName.EndsWith("\\", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(dest);
                            continue;
                        }
                        // Parent folders are created here because an archive need not list them as
                        // separate entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (var src = e.Open())
                        using (var dst = File.Create(dest))
                            src.CopyTo(dst);
                    }
                }
            }

            if (paths.IsMac)
            {
                // リンクをくぐって書く名前は入れない。権限とリンクを保つため、展開は ditto に任せる。
                foreach (string n in names)
                    if (UpdateRules.PassesThroughLink(n, links)) return "リンクの先へ書く名前があります: " + n;
                // 300000 ms gives ditto a five-minute limit.
                int code = UpdatePaths.RunProcess("/usr/bin/ditto", new[] { "-x", "-k", zip, dir }, 300000, out string output);
                if (code != 0) return "展開できませんでした（ditto " + code + "）: " + output;
                // The stage root is resolved through links so it is in the same form as the
                // resolved link targets it is compared with.
                string root = UpdateRules.ResolveLinks(Path.GetFullPath(dir), UpdatePaths.ReadLink);
                string bad = CheckTree(root, dir, "", UpdateRules.AllowedExtractedPaths(names), links);
                if (bad != null) return bad;
            }

            // Both platforms end with this check, and null means staging succeeded.
            return paths.StagedExecutable(dir) == null ? "更新のファイルに実行ファイルがありません" : null;
        }

        /// <summary>展開したものが zip の項目だけで、リンクが用意の場所の外を指していないか（mac）。</summary>
        private static string CheckTree(string root, string dir, string rel, HashSet<string> allowed, HashSet<string> links)
        {
            // Links are checked but not descended into, so a link to a folder is judged only by
            // where it points.
            foreach (string p in Directory.GetFileSystemEntries(dir))
            {
                string key = UpdateRules.NormalizeEntryName(rel + Path.GetFileName(p));
                if (!allowed.Contains(key)) return "zip に無いものが出てきました: " + key;
                if (links.Contains(key))
                {
                    string to = UpdateRules.ResolveLinks(p, UpdatePaths.ReadLink);
                    // A link or stage root that cannot be resolved is treated as pointing outside.
                    if (root == null || to == null || !UpdateRules.IsUnixPathWithin(root, to)) return "外を指すリンクがあります: " + key;
                }
                else if (Directory.Exists(p))
                {
                    string bad = CheckTree(root, p, key + "/", allowed, links);
                    if (bad != null) return bad;
                }
            }
            return null;
        }

        private UpdateState LoadState()
        {
            try
            {
                if (File.Exists(paths.StatePath))
                    return JsonUtility.FromJson<UpdateState>(File.ReadAllText(paths.StatePath)) ?? new UpdateState();
            }
            catch (Exception e) { Debug.LogWarning("[Update] state.json を読めません: " + e.Message); }
            return new UpdateState();
        }

        private void SaveState()
        {
            try
            {
                Directory.CreateDirectory(paths.WorkDir);
                // The new state is written to a temporary file first, so a failed write leaves the
                // previous state.json in place.
                string tmp = paths.StatePath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(state));
                if (File.Exists(paths.StatePath)) File.Delete(paths.StatePath);
                File.Move(tmp, paths.StatePath);
            }
            catch (Exception e) { Debug.LogWarning("[Update] state.json を書けません: " + e.Message); }
        }

        private void OnDestroy()
        {
            // Only the current instance clears Instance, so destroying an older copy does not
            // unset a newer one.
            if (Instance == this) Instance = null;
        }
    }
}
