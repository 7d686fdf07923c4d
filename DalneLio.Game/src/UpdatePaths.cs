/*
 * Works out where the running build lives and where update work files go, then supplies the file,
 * lock and process helpers the updater uses around those places. Create reads the Unity platform
 * and data path once: Platform becomes "mac", "win" or null, AppPath is the folder above the data
 * folder, and Executable comes from the bundle's plist or from the data folder's name. Any failure
 * there leaves Platform null, so IsMac and IsWindows are both false. Every work path hangs off
 * WorkDir. The process helpers build one quoted command line for the current platform and run it
 * with stdout and stderr redirected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalneLio.Core.Update;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DalneLio.Game
{
    /// <summary>
    /// アップデートが使う場所。フォルダ名とexe名は変えない。
    /// </summary>
    public sealed class UpdatePaths
    {
        public const string MacAppName = "DalneLio.app";
        public const string WinFolderName = "DalneLio";
        public const string WinExeName = "DalneLio.exe";

        public string AppPath { get; private set; } = "";
        public string Executable { get; private set; } = "";
        public string WorkDir { get; private set; } = "";
        /// <summary>
        /// Null means an unsupported player or a failed Create, and then IsMac and IsWindows are
        /// both false and StagedExecutable returns null.
        /// </summary>
        public string Platform { get; private set; }

        public bool IsMac => Platform == "mac";
        public bool IsWindows => Platform == "win";

        public string StatePath => Path.Combine(WorkDir, "state.json");
        public string ResultPath => Path.Combine(WorkDir, "result.json");
        public string InstallLogPath => Path.Combine(WorkDir, "install.log");
        public string DownloadDir => Path.Combine(WorkDir, "download");
        public string StagedRoot => Path.Combine(WorkDir, "staged");
        public string BackupDir => Path.Combine(WorkDir, "backup");
        /// <summary>
        /// The version string is used directly as a folder name, so "1.2.0" gives
        /// WorkDir/staged/1.2.0.
        /// </summary>
        public string StagedDir(string version) => Path.Combine(StagedRoot, version);
        public string InstallingPath => Path.Combine(WorkDir, "installing.json");
        public string InstallerLockPath => Path.Combine(WorkDir, "installer.lock");
        public string RelaunchRequestPath => Path.Combine(WorkDir, "relaunch-request");

        public static UpdatePaths Create()
        {
            var p = new UpdatePaths();
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer: p.Platform = "mac"; break;
                case RuntimePlatform.WindowsPlayer: p.Platform = "win"; break;
                default: p.Platform = null; break;
            }
            try
            {
                p.WorkDir = Path.Combine(Application.persistentDataPath, "Update");
                // The trailing separator is trimmed so that GetDirectoryName returns the parent
                // instead of the same folder. On mac Unity's dataPath is the bundle's Contents
                // folder, so AppPath becomes the .app itself; on Windows
                // "C:/Games/DalneLio/DalneLio_Data" gives AppPath "C:/Games/DalneLio".
                string dataPath = Path.GetFullPath(Application.dataPath).TrimEnd('/', '\\');
                string appPath = Path.GetDirectoryName(dataPath) ?? "";
                p.AppPath = appPath;
                if (p.IsMac) p.Executable = MacExecutable(appPath) ?? "";
                else if (p.IsWindows)
                {
                    // The exe name is taken from the data folder's name: "DalneLio_Data" loses its
                    // suffix and becomes DalneLio.exe, and a folder without the suffix keeps its
                    // full name.
                    string nm = Path.GetFileName(dataPath);
                    if (nm.EndsWith("_Data", StringComparison.OrdinalIgnoreCase))
                        nm = nm.Substring(0, nm.Length - "_Data".Length);
                    p.Executable = Path.Combine(appPath, nm + ".exe");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Update] アプリの場所を決められません: " + ex.Message);
                p.Platform = null;          // 安全側に倒す：更新は何もしない
            }
            return p;
        }

        /// <summary>
        /// macで、移し替えられた場所（AppTranslocation）から動いているか。
        /// </summary>
        public bool IsTranslocated => IsMac
            && AppPath.IndexOf("/AppTranslocation/", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// 入れる場所（mac＝.appを置いたフォルダ、win＝AppPath）に書き込めるか。
        /// </summary>
        public bool CanWriteInstallTarget()
        {
            // On mac AppPath is the bundle itself, so the write check is made on the folder that
            // holds it.
            return CanWrite(IsMac ? Path.GetDirectoryName(AppPath) : AppPath);
        }

        /// <summary>
        /// Writability is proven by creating and deleting a uniquely named empty file. A null,
        /// empty or missing folder gives false without touching the disk. On any failure it tries
        /// to remove a leftover probe and then returns false.
        /// </summary>
        public static bool CanWrite(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            string probe = Path.Combine(dir, ".fc-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { try { if (File.Exists(probe)) File.Delete(probe); } catch { } return false; }
        }

        /// <summary>
        /// 用意した版の中の実行ファイル（mac＝.appの中・win＝exe）。無ければnull。
        /// </summary>
        public string StagedExecutable(string stagedDir)
        {
            if (string.IsNullOrEmpty(stagedDir)) return null;
            // MacExecutable already checks that the file exists, so a missing bundle or binary
            // yields null here.
            if (IsMac) return MacExecutable(Path.Combine(stagedDir, MacAppName));
            if (IsWindows)
            {
                // Windows staging must follow the fixed layout stagedDir/DalneLio/DalneLio.exe;
                // anything else counts as not staged.
                string e = Path.Combine(stagedDir, WinFolderName, WinExeName);
                return File.Exists(e) ? e : null;
            }
            return null;
        }

        /// <summary>用意した.app／用意したフォルダ。</summary>
        public string StagedApp(string stagedDir)
            => IsMac ? Path.Combine(stagedDir, MacAppName) : Path.Combine(stagedDir, WinFolderName);

        /// <summary>.app の実行ファイル（Info.plistのCFBundleExecutable。無ければ先頭の1つ）。</summary>
        public static string MacExecutable(string appPath)
        {
            try
            {
                string dir = Path.Combine(appPath, "Contents", "MacOS");
                if (!Directory.Exists(dir)) return null;
                string name = ReadPlistString(Path.Combine(appPath, "Contents", "Info.plist"), "CFBundleExecutable");
                // A name holding a path separator is ignored, so the result always sits directly
                // inside Contents/MacOS.
                if (!string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\' }) < 0)
                {
                    string exe = Path.Combine(dir, name);
                    if (File.Exists(exe)) return exe;
                }
                // The fallback takes whatever GetFiles lists first. An empty folder falls through
                // to null, and any exception also gives null.
                foreach (var f in Directory.GetFiles(dir)) return f;             // 実行ファイルは1つしか置かない
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>plistの「&lt;key&gt;K&lt;/key&gt;…&lt;string&gt;V&lt;/string&gt;」を読む。</summary>
        public static string ReadPlistString(string plistPath, string key)
        {
            try
            {
                if (!File.Exists(plistPath)) return null;
                // The value is taken only when a string element follows the key with nothing but
                // whitespace between them, and the capture stops at the first '<'. For example
                // "<key>CFBundleExecutable</key>\n<string> DalneLio </string>" yields "DalneLio"
                // after the trim.
                var m = Regex.Match(File.ReadAllText(plistPath, Encoding.UTF8),
                    @"<key>\s*" + Regex.Escape(key) + @"\s*</key>\s*<string>([^<]*)</string>");
                // Plist text is XML-escaped, so for example "&amp;" is decoded back to "&".
                return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The root gets a trailing separator so that "/a/bc" does not count as inside "/a/b". The
        /// path must also be strictly longer, so the root itself is not inside. GetFullPath
        /// resolves "..", so "/a/b/../c" is not inside "/a/b". Case is ignored only where the
        /// separator is a backslash.
        /// </summary>
        public static bool IsInside(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return false;
            string r = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(path);
            var cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return p.Length > r.Length && p.StartsWith(r, cmp);
        }

        /// <summary>ディレクトリ（またはファイル）を消す。消せなければ投げる。</summary>
        public static void DeleteDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (!Directory.Exists(path) && !File.Exists(path)) return;
            // The separator character picks the platform. "--" stops a path that starts with '-'
            // from being read as an option. Any non-zero code, including -1 after the two-minute
            // timeout, becomes an IOException that carries up to 500 characters of rm output.
            if (Path.DirectorySeparatorChar == '/')
            {
                // mac（Unix系）では外部のrmで消す（シンボリックリンクの先はたどらない）。
                int code = RunProcess("/bin/rm", new[] { "-rf", "--", path }, 120000, out string rmOut);
                if (code != 0) throw new IOException("消せませんでした（rm " + code + "）: " + path + " " + rmOut);
            }
            else DeleteManaged(path);
        }

        /// <summary>
        /// Files get Normal attributes first so that read-only files can be deleted. A directory
        /// marked as a reparse point is removed without recursing, so the target it points to is
        /// left untouched. Children are removed before the parent's non-recursive delete, and any
        /// failure propagates to the caller.
        /// </summary>
        private static void DeleteManaged(string path)
        {
            var attr = File.GetAttributes(path);
            if ((attr & FileAttributes.Directory) == 0)
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return;
            }
            if ((attr & FileAttributes.ReparsePoint) == 0)
                foreach (string child in Directory.GetFileSystemEntries(path)) DeleteManaged(child);
            Directory.Delete(path, recursive: false);
        }

        /// <summary>消す（印など小さなものに）。消せなくても流れは止めない。</summary>
        public static void TryDelete(string path)
        {
            try
            {
                // Failures are only logged as warnings, so callers carry on whether or not the
                // path is gone.
                if (Directory.Exists(path)) DeleteDirectory(path);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { Debug.LogWarning("[Update] 消せませんでした: " + path + " " + ex.Message); }
        }

        public static InstallLock ReadLock(string path)
        {
            // A missing file, a read error or JSON that does not parse all give null.
            try { return File.Exists(path) ? JsonUtility.FromJson<InstallLock>(File.ReadAllText(path)) : null; }
            catch (Exception) { return null; }
        }

        public static bool WriteLock(string path, InstallLock l)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The JSON goes to a .tmp file first. File.Move does not overwrite, so any old
                // lock is deleted before the rename.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(l));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception ex) { Debug.LogWarning("[Update] 印を書けません: " + path + " " + ex.Message); return false; }
        }

        /// <summary>
        /// 印を新しく置く（取る）。同じ名前の印がもう置かれていればfalse（取り合い）。
        /// </summary>
        public static bool TryCreateLock(string path, InstallLock l)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // FileMode.CreateNew fails when the file already exists, so when two callers race
                // only one of them gets true. Any other IOException, or a folder that cannot be
                // created, also yields false.
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(l));
                    fs.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (IOException) { return false; }             // もう置かれている
            catch (UnauthorizedAccessException) { return false; } // 場所を作れない
        }

        /// <summary>印のpidが、まだ動いているゲームのプロセスかを見る（実行ファイル名とも照合する）。</summary>
        public static bool IsGameProcessAlive(int pid, string exeName)
        {
            // A non-positive pid is never a live process. An empty exeName accepts any live
            // process with that pid.
            if (pid <= 0) return false;
            string want = exeName ?? "";
            if (Path.DirectorySeparatorChar == '\\')
            {
                try
                {
                    // GetProcessById throws when no such process exists, and the catch turns that
                    // into false.
                    using (var pr = Process.GetProcessById(pid))
                    {
                        if (pr.HasExited) return false;
                        string want2 = Path.GetFileNameWithoutExtension(want);
                        // ProcessName has no extension, so the expected name is stripped to match
                        // (for example "DalneLio.exe" becomes "DalneLio"). This keeps a reused pid
                        // from counting as the game.
                        return want2.Length == 0 || string.Equals(pr.ProcessName, want2, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception) { return false; }         // 無い＝とっくに終わっている
            }
            // mac：psでプロセス名（comm）を取り、実行ファイル名が含まれるかを見る。
            // 実行ファイル名が空なら、プロセスの有無だけで見る。
            int code = RunForStdout("/bin/ps", new[] { "-p", pid.ToString(), "-o", "comm=" }, 5000, out string comm);
            if (code != 0) return false;
            comm = comm.Trim();
            if (comm.Length == 0) return false;
            return want.Length == 0 || comm.IndexOf(want, StringComparison.Ordinal) >= 0;
        }

        /// <summary>シンボリックリンクの先（readlinkと同じ）。</summary>
        public static string ReadLink(string path)
        {
            int code = RunForStdout("/usr/bin/readlink", new[] { path }, 5000, out string outp);
            if (code != 0) return null;
            // Exactly one trailing newline is removed. A non-zero exit, such as for a path that is
            // not a link, gives null.
            if (outp.EndsWith("\n", StringComparison.Ordinal)) outp = outp.Substring(0, outp.Length - 1);
            return outp;
        }

        /// <summary>並び物を、1つのコマンド文字列に並べる（空白・引用符・空の欄を安全に渡す）。</summary>
        public static string JoinArgs(IList<string> args, bool windows)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < args.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                // A null argument becomes an empty quoted field, so empty arguments keep their
                // position on the command line.
                sb.Append(windows ? QuoteWindows(args[i] ?? "") : QuoteUnix(args[i] ?? ""));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each argument is wrapped in double quotes, and backslash, quote, dollar and backtick are
        /// backslash-escaped, because those four stay special inside shell-style double quotes. For
        /// example a$b"c becomes "a\$b\"c".
        /// </summary>
        private static string QuoteUnix(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`') sb.Append('\\');
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        // Windowsのコマンド行の引用の決まり（引用符の前のバックスラッシュを倍にする）。
        private static string QuoteWindows(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; continue; }
                // The backslashes are counted before anything is appended. A run of backslashes is
                // doubled only when a quote or the closing quote follows it, and is written as-is
                // before any other character. For example C:\dir\ becomes "C:\dir\\", and x\"y
                // becomes "x\\\"y".
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not read as an escaped
            // one.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>引数を並べたコマンド行でProcessStartInfoをつくる。</summary>
        public static ProcessStartInfo StartInfo(string file, IList<string> args)
        {
            bool windows = Path.DirectorySeparatorChar == '\\';
            // No shell is used and no window opens. The separator character decides which quoting
            // rules apply.
            return new ProcessStartInfo(file, JoinArgs(args, windows)) { UseShellExecute = false, CreateNoWindow = true };
        }

        /// <summary>同期で走らせ、終了コードを返す（出力は最大500字）。時間切れや失敗は-1。</summary>
        public static int RunProcess(string file, IList<string> args, int timeoutMs, out string output)
        {
            output = "";
            try
            {
                ProcessStartInfo psi = StartInfo(file, args);
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    // 詰まらないよう、出力の読み取りはWaitForExitより前に始める。
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    // On a timeout the process is killed, -1 is returned and output holds a
                    // timeout message.
                    bool finished = p.WaitForExit(timeoutMs);
                    if (!finished) { try { p.Kill(); } catch (Exception) { } output = "時間切れ"; return -1; }
                    // After a timed wait returns true, the parameterless wait is what lets the
                    // redirected streams reach their end before they are read.
                    p.WaitForExit();
                    // Stdout and stderr are joined without a separator, then trimmed, then cut to
                    // 500 characters. Each stream is awaited for at most two seconds. Any
                    // exception puts its message in output and returns -1.
                    output = (SafeResult(outTask) + SafeResult(errTask)).Trim();
                    if (output.Length > 500) output = output.Substring(0, 500);
                    return p.ExitCode;
                }
            }
            catch (Exception ex) { output = ex.Message; return -1; }
        }

        /// <summary>標準出力だけを返す。時間切れや失敗は-1。</summary>
        public static int RunForStdout(string file, IList<string> args, int timeoutMs, out string stdout)
        {
            stdout = "";
            try
            {
                ProcessStartInfo psi = StartInfo(file, args);
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    Task<string> outTask = p.StandardOutput.ReadToEndAsync();
                    Task<string> errTask = p.StandardError.ReadToEndAsync();
                    bool finished = p.WaitForExit(timeoutMs);
                    if (!finished) { try { p.Kill(); } catch (Exception) { } return -1; }
                    p.WaitForExit();
                    if (!outTask.Wait(10000)) return -1;   // 標準出力が閉じられないままでも戻る
                    // Unlike RunProcess, the full stdout is kept. Stderr is still drained but then
                    // discarded. A faulted read throws here and ends in the catch as -1.
                    stdout = outTask.Result ?? "";
                    SafeResult(errTask);
                    return p.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }

        /// <summary>読み取りを最大2秒待って返す（終わらなければ空）。</summary>
        private static string SafeResult(Task<string> t)
        {
            // A faulted or unfinished read gives "" and never throws.
            try { return t.Wait(2000) ? (t.Result ?? "") : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>相手が終わるのを、区切った時間だけ待つ。区切りを越えたら、終わるまで待たず返る。</summary>
        public static bool WaitForProcessExit(int pid, int timeoutMs)
        {
            // A non-positive pid counts as already gone.
            if (pid <= 0) return true;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            if (Path.DirectorySeparatorChar == '\\')
            {
                // A negative timeout is clamped to zero, which makes this a single immediate
                // check.
                try { using (var p = Process.GetProcessById(pid)) return p.WaitForExit(Math.Max(0, timeoutMs)); }
                catch (ArgumentException) { return true; }   // その番号のプロセスは無い
                catch (InvalidOperationException) { return true; } // その番号に人がいない
            }
            while (true)
            {
                // kill -0＝いるかだけを聞く（mac）。
                if (RunProcess("/bin/kill", new[] { "-0", pid.ToString() }, 5000, out _) != 0) return true; // もう無い
                // The deadline is checked after each probe, so at least one probe always runs.
                // With a 2000 ms timeout and 500 ms sleeps that comes to about five probes before
                // false is returned.
                if (DateTime.UtcNow > deadline) return false;
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
