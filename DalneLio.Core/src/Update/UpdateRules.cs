/*
 * Pure rules for the self-updater. Check walks a parsed manifest through version comparison, the
 * platform file, hash, size and URL filtering, and returns one UpdateCheck: UpToDate, Invalid with
 * a message, or Available with the vetted URLs. ShouldRetry and RecordFailure share an UpdateState
 * that counts failures per target version. The other helpers vet manifest and download URLs, ZIP
 * entry names, extracted paths, symlink chains and an install lock. Link reading and process
 * liveness come in as delegates, and unreadable versions never count as below the minimum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalneLio.Core.Update
{
    /// <summary>
    /// 自動更新の規則。失敗してゲームが起きなくなってはならない。
    /// 起動を止めるのは「この版を使わせてはいけない」ときだけ。
    /// </summary>
    public static class UpdateRules
    {
        public const string PlatformMac = "mac";
        public const string PlatformWin = "win";

        // 更新ファイルの大きさの上限（300 MiB）
        public const long MaxFileSize = 300L * 1024 * 1024;

        // 上げにいった先のファイルへついた失敗回数は、版が変わったら捨てる。
        public const int MaxFailures = 2;

        /// <summary>
        /// SameHost matches this exactly, ignoring case, so subdomains are not accepted.
        /// </summary>
        public const string GitHubHost = "github.com";

        public static UpdateCheck Check(string currentVersion, UpdateManifest m,
            string platform, string manifestUrl, bool allowLocalHttp)
        {
            SemVer current;
            // Each failure returns Invalid with the best version known so far: empty before the
            // manifest version is read, the parsed one after.
            if (!SemVer.TryParse(currentVersion, out current))
                return Invalid("", "今の版（" + Show(currentVersion) + "）を読めません");
            if (m == null)
                return Invalid("", "版の情報（latest.json）を読めません");
            SemVer latest;
            if (!SemVer.TryParse(m.version, out latest))
                return Invalid(m.version ?? "",
                    "版の情報の版（" + Show(m.version) + "）を読めません");
            // ver uses SemVer's own formatting, so its text can differ from m.version.
            string ver = latest.ToString();
            // Equal or older manifests report UpToDate without examining any file entry.
            if (latest <= current)
                return new UpdateCheck { Kind = UpdateCheckKind.UpToDate, Version = ver };

            // Takes the first entry whose platform matches, ignoring case. A null or empty
            // platform finds nothing.
            UpdateFile f = FindFile(m, platform);
            if (f == null)
                return Invalid(ver, "この OS（" + Show(platform) + "）向けの更新がありません");
            string sha = NormalizeSha256(f.sha256);
            if (sha == null)
                return Invalid(ver, "更新の SHA-256 の形が正しくありません");
            // Size must be from 1 byte up to MaxFileSize inclusive. Zero or negative is invalid.
            if (f.size < 1 || f.size > MaxFileSize)
                return Invalid(ver, "更新の大きさ（" + f.size + " バイト）が正しくありません");
            var urls = new List<string>();
            // URLs are filtered one at a time and keep manifest order. The update is Invalid only
            // when none pass.
            if (f.urls != null)
                foreach (string u in f.urls)
                    if (IsAllowedUrl(u, manifestUrl, allowLocalHttp)) urls.Add(u);
            if (urls.Count == 0)
                return Invalid(ver, "更新を落とせる URL がありません");
            return new UpdateCheck
            {
                Kind = UpdateCheckKind.Available,
                Version = ver, File = f, Urls = urls.ToArray(), Sha256 = sha
            };
        }

        /// <summary>落としに行ってよい URL。
        /// https は GitHub と版の情報と同じ host、http はローカル検査だけ。</summary>
        public static bool IsAllowedUrl(string url, string manifestUrl, bool allowLocalHttp)
        {
            Uri u;
            if (!TryParseWebUrl(url, out u)) return false;
            // An https download passes only for github.com or the manifest's own host. If
            // manifestUrl fails to parse, only github.com remains.
            if (u.Scheme == Uri.UriSchemeHttps)
            {
                if (SameHost(u.Host, GitHubHost)) return true;
                Uri m;
                return TryParseWebUrl(manifestUrl, out m) && SameHost(u.Host, m.Host);
            }
            return allowLocalHttp && u.Scheme == Uri.UriSchemeHttp && IsLocalHost(u.Host);
        }

        /// <summary>版の情報そのものを取りに行ってよい URL。
        /// https ならよく、http はローカル検査だけ。</summary>
        public static bool IsAllowedManifestUrl(string url, bool allowLocalHttp)
        {
            Uri u;
            if (!TryParseWebUrl(url, out u)) return false;
            // The manifest itself may come from any https host.
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return allowLocalHttp && u.Scheme == Uri.UriSchemeHttp && IsLocalHost(u.Host);
        }

        /// <summary>ZIP の名前がゲームの外へ出ないか（.. と絶対パスだけでなく、
        /// 空白のまま端を落とす Windows の書き換え（" .." が ".." になる）、
        /// NUL、ドライブ名も入れない）</summary>
        public static bool IsSafeZipEntry(string entryName)
        {
            if (string.IsNullOrEmpty(entryName)) return false;
            if (entryName.IndexOf('\0') >= 0) return false;
            // A leading slash or backslash marks an absolute path.
            if (entryName[0] == '/' || entryName[0] == '\\') return false;
            if (entryName.Length >= 2 && entryName[1] == ':'
                && IsAsciiLetter(entryName[0])) return false;  // c:/... / c:evil
            // Splits on both separators, so "a\..\b" is checked like "a/../b". Example: "a/ ../b"
            // fails on " ..", while "a/.b" and "a/./b" pass because a segment needs two dots to be
            // refused.
            foreach (string p in entryName.Split('/', '\\'))
            {
                // 空白とピリオドだけでできていて、ピリオドが二つ以上
                // （.. も、Windows で ".." に書き換えられる " .." も入れない）
                if (CountChar(p, '.') >= 2 && p.Trim(' ', '.').Length == 0) return false;
            }
            return true;
        }

        /// <summary>SHA-256 のしるしの正規化。64 の 16 進（前後の空白を許す）を小文字に。</summary>
        public static string NormalizeSha256(string sha)
        {
            if (sha == null) return null;
            string t = sha.Trim();
            // Length is measured after trimming, so 64 hex digits with surrounding spaces pass and
            // come back without the spaces.
            if (t.Length != 64) return null;
            foreach (char c in t)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return null;
            return t.ToLowerInvariant();
        }

        /// <summary>この版へ上げにいってよいか（失敗が二度ついたら止める）</summary>
        public static bool ShouldRetry(UpdateState s, string version)
        {
            // No state means no recorded failures, so trying is allowed.
            if (s == null) return true;
            if (!SameVersion(s.failedVersion, version)) return true;
            // With MaxFailures at 2, a failCount of 0 or 1 allows a try. After two RecordFailure
            // calls for "1.2.0" this returns false for "1.2.0" but true for any other version.
            return s.failCount < MaxFailures;
        }

        /// <summary>この版で失敗が一つ増えた、を記録に足す（新しい版なら一からに）</summary>
        public static UpdateState RecordFailure(UpdateState s, string version, string error)
        {
            if (s == null) s = new UpdateState();
            // A different, empty or unreadable earlier version restarts the count at 1. Recording
            // "1.3.0" after two "1.2.0" failures gives failCount 1.
            if (SameVersion(s.failedVersion, version)) s.failCount++;
            else
            {
                s.failedVersion = version ?? "";
                s.failCount = 1;
            }
            s.lastError = error ?? "";
            return s;
        }

        /// <summary>この版は最低版に満たないか</summary>
        public static bool IsBelowMinimum(string app, string minimum)
        {
            SemVer min;
            // A missing or unreadable minimum never blocks, and an unreadable app version is not
            // counted as below it.
            if (!SemVer.TryParse((minimum ?? "").Trim(), out min)) return false;
            SemVer cur;
            return SemVer.TryParse((app ?? "").Trim(), out cur) && cur < min;
        }

        /// <summary>candidate が current より新しいか（どちらも版として読める場合だけ）</summary>
        public static bool IsNewer(string current, string candidate)
        {
            SemVer c, k;
            // Either side unreadable gives false.
            return SemVer.TryParse(current, out c) && SemVer.TryParse(candidate, out k) && k > c;
        }

        /// <summary>同じ版か（どちらも版として読めれば版で、読めなければ文面そのままで比べる）</summary>
        public static bool SameVersion(string a, string b)
        {
            // Empty never matches, not even another empty, so an empty failedVersion always reads
            // as a different version.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            SemVer x, y;
            // Parsed comparison lets different spellings of one version match. Two unparseable
            // strings must be identical.
            if (SemVer.TryParse(a, out x) && SemVer.TryParse(b, out y)) return x == y;
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// IsInstallBusy treats a lock this old or older as stale.
        /// </summary>
        public static readonly TimeSpan InstallLockMaxAge = TimeSpan.FromMinutes(10);

        const string TimeFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>記録の時刻の書き方（UTC 固定）</summary>
        public static string FormatTime(DateTime utc)
        {
            // A Local or Unspecified value is converted from local time first. Utc values pass
            // through unchanged.
            return utc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        public static bool TryParseTime(string s, out DateTime utc)
        {
            // Accepts exactly the FormatTime shape and returns a Utc-kind value. Null is read as
            // "", which fails.
            return DateTime.TryParseExact(s ?? "", TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }

        public static bool IsInstallBusy(InstallLock l, DateTime nowUtc, int selfPid,
            Func<int, bool> isAlive)
        {
            if (l == null || l.pid <= 0 || l.pid == selfPid) return false;  // 印しなし・自分の印し
            DateTime t;
            if (!TryParseTime(l.startedAt, out t)) return false;  // 時刻が読めない印し
            // Example: a lock started 3 minutes ago counts as busy only if isAlive reports its pid
            // as running. A lock 10 minutes old, or one 6 minutes in the future, is ignored.
            TimeSpan age = nowUtc.ToUniversalTime() - t;
            if (age >= UpdateRules.InstallLockMaxAge) return false;             // 古すぎ
            if (age < TimeSpan.FromMinutes(-5)) return false;                   // 未来の印し
            return isAlive != null && isAlive(l.pid);                          // 動いている
        }

        public static string NormalizeEntryName(string entryName)
        {
            if (entryName == null) return "";
            // Backslashes become slashes and trailing slashes are removed, so "dir\sub\" and
            // "dir/sub" compare equal. FormC then unifies composed and decomposed Unicode forms.
            string s = entryName.Replace('\\', '/').TrimEnd('/');
            try { return s.Normalize(NormalizationForm.FormC); }
            catch (ArgumentException) { return s; }  // 壊れた文字列
        }

        /// <summary>ZIP の項目と、その親のフォルダの名前。
        /// 名前は NormalizeEntryName でそろえる。</summary>
        public static HashSet<string> AllowedExtractedPaths(IEnumerable<string> entryNames)
        {
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            if (entryNames == null) return allowed;
            foreach (string e in entryNames)
                for (string p = NormalizeEntryName(e); p.Length > 0; )
                {
                    if (!allowed.Add(p)) break;              // もう入っている
                    int slash = p.LastIndexOf('/');
                    p = slash < 0 ? "" : p.Substring(0, slash);
                }
            return allowed;
        }

        /// <summary>この名前の親のどれかがリンクの名前か（リンクの先へ書かせない）</summary>
        public static bool PassesThroughLink(string entryName, ICollection<string> linkNames)
        {
            if (linkNames == null || linkNames.Count == 0) return false;
            string p = NormalizeEntryName(entryName);
            // Only proper ancestors are checked, not the name itself. With link "a/b", "a/b/c"
            // gives true but "a/b" gives false. slash > 0 stops before a leading-slash root.
            for (int slash = p.LastIndexOf('/'); slash > 0; slash = p.LastIndexOf('/'))
            {
                p = p.Substring(0, slash);
                if (linkNames.Contains(p)) return true;
            }
            return false;
        }

        /// <summary>絶対パスのリンクをたどって展開する。
        /// リンクが多すぎる、先が空か NUL を含むときは null。</summary>
        public static string ResolveLinks(string absPath, Func<string, string> readLink,
            int maxLinks = 40)
        {
            if (string.IsNullOrEmpty(absPath) || absPath[0] != '/' || readLink == null) return null;
            var parts = new List<string>(absPath.Split('/'));
            parts.Reverse();                 // 先頭から取り出せるよう逆順に
            var done = new List<string>();   // 展開済みの部分
            int links = 0;
            // Example: if /x links to "/real", resolving "/x/y" clears done at x, queues "" and
            // "real", and returns "/real/y". A relative target resolves against the link's parent,
            // because the link's own name is never added to done.
            while (parts.Count > 0)
            {
                string name = parts[parts.Count - 1];
                parts.RemoveAt(parts.Count - 1);
                if (name.Length == 0 || name == ".") continue;
                // ".." drops the last resolved component and cannot climb above the root.
                if (name == "..") { if (done.Count > 0) done.RemoveAt(done.Count - 1); continue; }
                string cur = "/" + string.Join("/", done)
                    + (done.Count > 0 ? "/" : "") + name;
                string target = readLink(cur);  // null = リンクではない
                if (target == null) { done.Add(name); continue; }
                // links counts every link followed during the whole walk, so a cycle returns null
                // once more than 40 links are followed.
                if (++links > maxLinks || target.Length == 0
                    || target.IndexOf('\0') >= 0) return null;
                if (target[0] == '/') done.Clear();  // 絶対パスのリンクは根から
                string[] more = target.Split('/');
                // Adding the target's parts in reverse puts them back in reading order, ahead of
                // the rest of the path.
                for (int i = more.Length - 1; i >= 0; i--) parts.Add(more[i]);
            }
            return "/" + string.Join("/", done);
        }

        /// <summary>path が root そのものかその下か</summary>
        public static bool IsUnixPathWithin(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return false;
            // Trailing slashes are trimmed from root, so "/app/" behaves like "/app". "/app2/x" is
            // not within "/app" because the prefix match includes the slash.
            string r = root.TrimEnd('/');
            return string.Equals(path, r, StringComparison.Ordinal)
                || path.StartsWith(r + "/", StringComparison.Ordinal);
        }

        static UpdateCheck Invalid(string version, string error)
        {
            return new UpdateCheck { Kind = UpdateCheckKind.Invalid, Version = version, Error = error };
        }

        static string Show(string s)
        {
            return string.IsNullOrEmpty(s) ? "空" : s;
        }

        static UpdateFile FindFile(UpdateManifest m, string platform)
        {
            if (m.files == null || string.IsNullOrEmpty(platform)) return null;
            foreach (UpdateFile f in m.files)
                if (f != null && string.Equals(f.platform, platform, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }

        static bool TryParseWebUrl(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrEmpty(url)) return false;
            foreach (char ch in url)  // 書き方のゆれは読み手がちがう
                if (ch == '\\' || char.IsWhiteSpace(ch) || char.IsControl(ch)) return false;
            Uri u;
            // After the character screen, the URL must be absolute and use http or https.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;         // host のごまかし
            if (AuthorityHasAt(url)) return false;                       // authority の中の @
            if (string.IsNullOrEmpty(u.Host)) return false;
            uri = u;
            return true;
        }

        /// <summary>authority に @ があるか</summary>
        static bool AuthorityHasAt(string url)
        {
            int i = url.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) return false;
            i += 3;
            for (int j = i; j < url.Length; j++)
            {
                char c = url[j];
                if (c == '/' || c == '?' || c == '#') return false;
                if (c == '@') return true;
            }
            return false;
        }

        static bool SameHost(string a, string b)
        {
            // An empty a never matches, so an empty host cannot equal anything.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsLocalHost(string host)
        {
            // Only these two spellings count as local. Other loopback addresses do not.
            return SameHost(host, "127.0.0.1") || SameHost(host, "localhost");
        }

        static bool IsAsciiLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        static int CountChar(string s, char ch)
        {
            int n = 0;
            foreach (char c in s) if (c == ch) n++;
            return n;
        }
    }
}
