using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DalneLio.Core.Art;
using DalneLio.Core.Update;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 配信の絵（立ち絵・ポーズ）を手元にそろえる。
    /// <para>
    /// 目録（<see cref="ArtManifestCodec"/>）を取り、手元の目録とくらべて、増えた・変わった絵だけを落とし、
    /// 目録から消えた絵は手元からも消す。落とした絵は大きさと SHA-256 を確かめてから置く。
    /// 失敗しても、手元にある絵はそのまま使える。
    /// </para>
    /// </summary>
    public sealed class ArtDownloader : MonoBehaviour
    {
        /// <summary>手元の目録のファイル名（<see cref="Application.persistentDataPath"/> の直下）。</summary>
        private const string LocalManifestFile = "art-manifest.json";

        /// <summary>
        /// The manifest gets 15 seconds. Each art file gets 60 seconds, because a file can be much
        /// larger than the manifest.
        /// </summary>
        private const float ManifestTimeoutSeconds = 15f;
        /// <summary>
        /// The manifest body is capped at 1024 × 1024 = 1,048,576 bytes. Each art file is capped by
        /// the size listed for it instead.
        /// </summary>
        private const long MaxManifestBytes = 1024 * 1024;
        private const float FileTimeoutSeconds = 60f;

        public static ArtDownloader Instance { get; private set; }

        /// <summary>落とした絵を置く根（<c>persistentDataPath/Art</c>）。絵は <c>ArtRoot/目録の name</c> に置く。</summary>
        public static string ArtRoot => Path.Combine(Application.persistentDataPath, "Art");

        /// <summary>いまの同期の様子。</summary>
        private ArtSyncState State { get; set; }

        /// <summary>ダウンロード中の絵の数（バージョン表記の横に添える）。届き終わると空。</summary>
        public string StatusText => State == ArtSyncState.Downloading && remaining > 0 ? "絵を取り寄せ中 あと" + remaining + "枚" : "";

        /// <summary>
        /// Init sets this once. When it is false, Begin starts nothing and the state stays Off.
        /// </summary>
        private bool allowed;
        private int remaining;

        /// <summary>起動時に 1 回だけ呼ぶ。</summary>
        public void Init(bool enabled)
        {
            Instance = this;
            allowed = enabled;
            State = enabled ? ArtSyncState.Waiting : ArtSyncState.Off;
        }

        public void Begin()
        {
            if (!allowed) return;
            StartCoroutine(Sync());
        }

        private IEnumerator Sync()
        {
            // 目録の場所は配信物に焼き込んだものを先に使い、無ければ運営の告知に載るのを待つ。
            string url = BuildInfo.ArtManifest;
            // This polls the live-ops data once a second with no time limit. The state stays
            // Waiting until a url appears.
            while (string.IsNullOrEmpty(url))
            {
                var lo = LiveOpsClient.Instance;
                if (lo != null && lo.Data != null && !string.IsNullOrEmpty(lo.Data.artManifest)) url = lo.Data.artManifest;
                else yield return new WaitForSecondsRealtime(1f);
            }

            State = ArtSyncState.Checking;
            WebHttpResult res = null;
            // res is read right after this yield, so the code relies on WebHttp.Get having called
            // the callback by the time it finishes.
            yield return WebHttp.Get(url, ManifestTimeoutSeconds, r => res = r, MaxManifestBytes);
            if (!res.IsSuccess)
            {
                Debug.LogWarning("[Art] 目録を取れませんでした: " + (res.Status != 0 ? "サーバーの返事 " + res.Status : res.Error));
                State = ArtSyncState.Failed;
                yield break;
            }
            if (!ArtManifestCodec.TryParse(res.Text, out ArtManifest remote, out string error))
            {
                // 壊れた目録では何も消さない（手元の絵はそのまま）。
                Debug.LogWarning("[Art] " + error);
                State = ArtSyncState.Failed;
                yield break;
            }

            ArtManifest local = LoadLocal();
            bool changed = false;
            bool failed = false;

            // 目録から消えた絵は手元からも消す。
            foreach (var old in local.Clone().files)
            {
                // The loop runs over a copy because local.Remove changes the list, and removing
                // items while enumerating the same List would throw.
                if (remote.Find(old.name) != null) continue;
                string path = PathOf(old.name);
                // An unsafe name (path is null) or a failed delete still drops the entry from the
                // local manifest.
                try { if (path != null && File.Exists(path)) File.Delete(path); }
                catch (Exception e) { Debug.LogWarning("[Art] 消せませんでした: " + old.name + " " + e.Message); }
                local.Remove(old.name);
                changed = true;
            }

            // 名前・しるし・大きさが同じで、ファイルもあるものは落とさない。
            var todo = new List<ArtFileEntry>();
            foreach (var e in remote.files)
            {
                // A null entry marks the run as failed but does not stop the other files.
                if (e == null) { failed = true; continue; }
                var have = local.Find(e.name);
                string path = PathOf(e.name);
                // Hashes are compared here as raw strings, so a difference only in letter case
                // still triggers a download.
                if (have != null && have.hash == e.hash && have.size == e.size && path != null && File.Exists(path)) continue;
                todo.Add(e);
            }

            local.version = remote.version;
            local.generatedAt = remote.generatedAt;
            // The new version and generatedAt reach disk only through a deletion here or a later
            // successful download.
            if (changed) SaveLocal(local);

            State = ArtSyncState.Downloading;
            // This counts down once per entry, whether the entry is rejected or attempted.
            remaining = todo.Count;
            foreach (var e in todo)
            {
                string path = PathOf(e.name);
                string sha = UpdateRules.NormalizeSha256(e.hash);
                // url は目録の場所からの相対でもよい。
                Uri.TryCreate(new Uri(url), e.url ?? "", out Uri fileUri);
                // A size of 0 is allowed; only negative sizes are rejected.
                if (path == null || sha == null || e.size < 0 || string.IsNullOrEmpty(e.url) || fileUri == null)
                {
                    Debug.LogWarning("[Art] 目録の項目が正しくありません: " + e.name);
                    failed = true; remaining--;
                    continue;
                }

                WebHttpResult got = null;
                // 大きさを上限にして受け取る（0 のときは WebHttp の上限なしになるので、下で長さを見る）。
                yield return WebHttp.Get(fileUri.AbsoluteUri, FileTimeoutSeconds, r => got = r, e.size);
                remaining--;
                // The checks run in order: HTTP result, exact byte length, then SHA-256 against
                // the normalized hash.
                string why = !got.IsSuccess ? (got.Status != 0 ? "サーバーの返事 " + got.Status : got.Error)
                    : got.Data.LongLength != e.size ? "大きさが合いません"
                    : Sha256Hex(got.Data) != sha ? "しるし（SHA-256）が合いません" : null;
                if (why == null)
                {
                    try
                    {
                        // 途中までのファイルを読ませないよう、別名で書いてから入れ替える。
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        string tmp = path + ".tmp";
                        File.WriteAllBytes(tmp, got.Data);
                        // File.Move does not overwrite an existing target, so the old file is
                        // deleted first. If the run stops in between, the next sync finds no file
                        // and downloads it again.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(tmp, path);
                        local.Upsert(e.Clone());
                        // The manifest is saved after every file, so an interrupted sync keeps a
                        // record of what already arrived.
                        SaveLocal(local);
                        changed = true;
                    }
                    catch (Exception ex) { why = ex.Message; }
                }
                if (why != null)
                {
                    Debug.LogWarning("[Art] 落とせませんでした: " + e.name + " " + why);
                    failed = true;
                }
            }

            remaining = 0;
            if (changed) Portraits.Forget();   // 新しい絵を次に引いたときから見せる
            State = failed ? ArtSyncState.Failed : ArtSyncState.Done;
        }

        /// <summary>目録の name の置き場所。外へ出る名前（絶対パス・..・\）は null。</summary>
        private static string PathOf(string name)
        {
            // Backslashes are rejected on top of IsSafeZipEntry. A null result makes the caller
            // skip or reject the entry.
            if (!UpdateRules.IsSafeZipEntry(name) || name.IndexOf('\\') >= 0) return null;
            return Path.Combine(ArtRoot, name);
        }

        private static string LocalPath => Path.Combine(Application.persistentDataPath, LocalManifestFile);

        private static ArtManifest LoadLocal()
        {
            try
            {
                // 読めない手元の目録は空とみなす（絵は落とし直して上書きする）。
                if (File.Exists(LocalPath) && ArtManifestCodec.TryParse(File.ReadAllText(LocalPath), out ArtManifest m, out _))
                {
                    // Null entries are dropped so that Find and Remove never meet them.
                    m.files.RemoveAll(f => f == null);
                    return m;
                }
            }
            catch (Exception e) { Debug.LogWarning("[Art] 手元の目録を読めません: " + e.Message); }
            // This manifest has no entries, so every remote file is downloaded.
            return new ArtManifest { version = 0 };
        }

        private static void SaveLocal(ArtManifest m)
        {
            try
            {
                string tmp = LocalPath + ".tmp";
                File.WriteAllText(tmp, ArtManifestCodec.Write(m));
                // This uses the same delete-then-move as the art files, since File.Move will not
                // replace LocalPath.
                if (File.Exists(LocalPath)) File.Delete(LocalPath);
                File.Move(tmp, LocalPath);
            }
            catch (Exception e) { Debug.LogWarning("[Art] 手元の目録を書けません: " + e.Message); }
        }

        private static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private void OnDestroy()
        {
            // The slot is cleared only if another instance has not taken it.
            if (Instance == this) Instance = null;
        }
    }
}
