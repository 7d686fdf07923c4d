/*
 * Runs a copy of the game as an update installer, and only when the install argument is on the
 * command line. Before any scene loads, Boot creates a persistent object. Its Begin reads the
 * arguments, takes the installer lock file and starts Install on a worker task, and Update then
 * polls that task each frame on the main thread. Install waits for the old process, then either
 * swaps the macOS bundle or copies files into the Windows folder with a backup for rollback, and
 * returns null or a reason. Finish writes the result file, releases the locks, relaunches the game
 * if needed and quits, in that order. The main thread asks the worker to stop through the static
 * timedOut flag.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DalneLio.Core.Update;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 入れ替えの係（ゲーム本体とは別の、ひとつづきの処理）。
    ///
    ///   引数で頼まれたときだけ、シーンより前に立ち上がる。
    ///   ほかの入れる係が動いていたら、何もせずに終わる。
    ///   古い版が終わるのを待ち、新しい版を入れる先へ写す。失敗したら取っておいたのを戻す。
    ///   結果を書き、鍵を外し、頼まれていれば起動し直して終わる。
    ///
    /// いつまでも終わらないときは、OverallTimeout を過ぎたところで終わりにする。
    /// </summary>
    public sealed class UpdateInstaller : MonoBehaviour
    {
        /// <summary>
        /// The value after this argument is the folder or .app to install into, and its presence
        /// alone switches the process into installer mode.
        /// </summary>
        public const string ArgInstall = "-fc-update-install";
        /// <summary>
        /// The value after this argument is the process id to wait for; if it is missing or not a
        /// number, waitPid stays 0.
        /// </summary>
        public const string ArgWait = "-fc-update-wait";
        public const string ArgResult = "-fc-update-result";
        public const string ArgRelaunch = "-fc-update-relaunch";

        const int WaitOldMs = 60000;  // 古い版が終わるのを、親とは別に自分でも1分まで待つ
        /// <summary>
        /// CopyWithRetry retries while its counter is below this, so a file gets up to 11 attempts,
        /// one second apart.
        /// </summary>
        const int CopyRetries = 10;
        const float OverallTimeout = 600f; // これを過ぎたら写すのをやめ、戻してから入れ替えは終わりにする

        /// <summary>
        /// The flag is volatile because Update sets it on the main thread while InstallWindows
        /// reads it on a thread-pool thread. It is static because Install is static and has no
        /// instance to read.
        /// </summary>
        static volatile bool timedOut; // 時間切れを、別の処理の写す係へ知らせる

        UpdatePaths paths;
        string target;
        string resultPath;
        bool relaunch;
        int waitPid;

        /// <summary>
        /// This is null when no task was started. Update checks IsCompleted each frame rather than
        /// awaiting, so Unity's main thread never blocks.
        /// </summary>
        Task<string> work;
        float startTime;
        bool done;
        bool duplicate;
        int selfPid;

        // =============================================================
        // 起動
        // =============================================================

        static int installMode = -1;

        /// <summary>
        /// The answer is cached in installMode (-1 = not yet checked, 0 = no, 1 = yes), so the
        /// command line is scanned once. For example, "-fc-update-install" followed by any
        /// non-empty value gives true.
        /// </summary>
        public static bool IsInstallMode
        {
            get
            {
                if (installMode < 0) installMode = string.IsNullOrEmpty(GetArg(ArgInstall)) ? 0 : 1;
                return installMode == 1;
            }
        }

        /// <summary>
        /// ゲームのシーンが用意される前。入れる係として起動されたときだけ、係を置く。
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // A normal game launch returns here and creates nothing.
            if (!IsInstallMode) return;

            // 描くものは無いので、フレームの割合は低くてよい。
            Application.targetFrameRate = 10;
            // vSync is turned off so the low targetFrameRate takes effect.
            QualitySettings.vSyncCount = 0;

            var go = new GameObject("UpdateInstaller");
            // This keeps the object, and so its Update polling, alive across any scene load that
            // follows BeforeSceneLoad.
            DontDestroyOnLoad(go);
            go.AddComponent<UpdateInstaller>().Begin();
        }

        void Begin()
        {
            startTime = Time.realtimeSinceStartup;
            paths = UpdatePaths.Create();
            target = GetArg(ArgInstall) ?? "";
            resultPath = GetArg(ArgResult) ?? "";
            relaunch = HasArg(ArgRelaunch);
            // If parsing fails, TryParse leaves waitPid at 0.
            int.TryParse(GetArg(ArgWait) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out waitPid);

            Debug.Log("[Installer] 入れる係を始めます。版=" + BuildInfo.Version
                + " 入れる先=" + target + " 待つ=" + waitPid
                + " 起動し直す=" + relaunch + " 元=" + paths.AppPath);

            // The own pid is stored so the lock can be stamped with it and ReleaseLocks can later
            // tell whether the lock is still ours.
            selfPid = System.Diagnostics.Process.GetCurrentProcess().Id;

            if (!AcquireLock())
            {
                Debug.LogWarning("[Installer] ほかの入れる係が動いているので、何もせずに終わります");
                // No task is started. The flag is handled on the next Update, which quits without
                // writing a result or releasing locks that belong to the other installer.
                duplicate = true;
                return;
            }

            // Fields are copied into locals, and BuildInfo.Version is read here on the main
            // thread, so the worker closure needs nothing from this MonoBehaviour.
            var p = paths;
            var t = target;
            var pid = waitPid;
            var version = BuildInfo.Version;
            work = Task.Run(() => Install(p, t, pid, version));
        }

        // =============================================================
        // 待つ
        // =============================================================

        void Update()
        {
            if (done) return;

            if (duplicate) // 別の入れる係と取り合わないよう、結果も鍵も触らないで帰る
            {
                done = true;
                Application.Quit(0);
                return;
            }

            if (work != null && work.IsCompleted)
            {
                // A faulted task is reported with its innermost exception message, while a
                // completed one passes through Install's own string. Null from either path means
                // success.
                var error = work.IsFaulted ? "入れ替えに失敗しました: " + work.Exception?.GetBaseException().Message : work.Result;
                Finish(error);
                return;
            }

            // いつまでも終わらないときは、こちらから終わりにする
            if (Time.realtimeSinceStartup - startTime > OverallTimeout)
            {
                // A running task is asked to stop. It rolls back and then completes, and the
                // result is reported above.
                if (work == null) Finish("入れ替えが時間内に終わりませんでした");
                else if (!timedOut)
                {
                    // The flag is set once and the task keeps being polled. Finish runs from the
                    // completed-task branch above after the copy loop has rolled back.
                    timedOut = true;
                    Debug.LogWarning("[Installer] 時間切れなので、写すのをやめて戻します");
                }
            }
        }

        void Finish(string error)
        {
            // Setting done first stops Update from calling Finish a second time while Quit takes
            // effect.
            done = true;

            bool ok = error == null;
            if (ok) Debug.Log("[Installer] 入れ替えました: " + target);
            else Debug.LogError("[Installer] " + error);

            // 先に結果を書いてから鍵を外す
            WriteResult(new InstallResult
            {
                version = BuildInfo.Version,
                ok = ok,
                error = error ?? "",
                finishedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            });

            // 起動し直すより先に鍵を外しておく
            ReleaseLocks();

            // 入れ替えの最中にゲームが起動されて頼みが置かれていたら、起動し直す
            bool requestLater = File.Exists(paths.RelaunchRequestPath);
            // The request file is deleted whether or not it existed, so a stale request cannot
            // trigger a relaunch on a later install.
            UpdatePaths.TryDelete(paths.RelaunchRequestPath);
            if (requestLater) Debug.Log("[Installer] 入れ替えの最中にゲームが起動されたので、起動し直します");

            // The game restarts if either the relaunch argument was given or a launch happened
            // during the install. The exit code is 0 on success and 1 on failure.
            if (relaunch || requestLater) Relaunch();
            Application.Quit(ok ? 0 : 1);
        }

        // =============================================================
        // 鍵
        // =============================================================

        bool AcquireLock()
        {
            // The lock records our pid, start time and version, which is what IsInstallBusy later
            // sees when another installer finds this file.
            var mine = new InstallLock
            {
                pid = selfPid,
                startedAt = UpdateRules.FormatTime(DateTime.UtcNow),
                version = BuildInfo.Version,
            };

            var path = paths.InstallerLockPath;
            // The lock is created first, and the existing lock is inspected only if creation
            // fails.
            if (UpdatePaths.TryCreateLock(path, mine)) return true;

            var existing = UpdatePaths.ReadLock(path);
            var exe = Path.GetFileName(paths.Executable);
            // UpdateRules.IsInstallBusy decides whether the existing lock is still in force, given
            // the current time, our pid and a callback that checks a pid against the game
            // executable's file name. If it is, we yield to the other installer.
            if (UpdateRules.IsInstallBusy(existing, DateTime.UtcNow, selfPid, pid => UpdatePaths.IsGameProcessAlive(pid, exe)))
                return false;

            // A lock judged not busy is removed and creation is tried once more. If another
            // installer wins that race, this returns false and we exit as a duplicate.
            UpdatePaths.TryDelete(path);
            return UpdatePaths.TryCreateLock(path, mine);
        }

        void ReleaseLocks()
        {
            var mine = UpdatePaths.ReadLock(paths.InstallerLockPath);
            // The installer lock is deleted only when it still carries our pid, so a lock taken
            // over by another installer is left alone. InstallingPath is removed unconditionally.
            if (mine != null && mine.pid == selfPid) UpdatePaths.TryDelete(paths.InstallerLockPath);
            UpdatePaths.TryDelete(paths.InstallingPath);
        }

        void WriteResult(InstallResult r)
        {
            // Without the result argument, no result file is written.
            if (string.IsNullOrEmpty(resultPath)) return;
            try
            {
                var dir = Path.GetDirectoryName(resultPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Writing to a .tmp file and then moving it into place means a reader sees either
                // the old file or the complete new JSON, never a half-written one.
                var tmp = resultPath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(r));
                if (File.Exists(resultPath)) File.Delete(resultPath);
                File.Move(tmp, resultPath);
            }
            catch (Exception e)
            {
                // The failure is only logged, so Finish still releases the locks and quits.
                Debug.LogError("[Installer] result.json を書けません: " + e.Message);
            }
        }

        void Relaunch()
        {
            try
            {
                if (paths.IsMac)
                {
                    if (!Directory.Exists(target)) return;
                    // On macOS the bundle is handed to /usr/bin/open, which launches the .app
                    // directory given as target.
                    System.Diagnostics.Process.Start(UpdatePaths.StartInfo("/usr/bin/open", new[] { target }))?.Dispose();
                }
                else if (paths.IsWindows)
                {
                    var exe = Path.Combine(target, "DalneLio.exe");
                    if (!File.Exists(exe)) return;
                    // UseShellExecute with the target as working directory starts the installed
                    // exe the way a user launch would.
                    var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target };
                    System.Diagnostics.Process.Start(psi)?.Dispose();
                }
            }
            catch (Exception e)
            {
                // Relaunch errors are swallowed so that Application.Quit after it still runs.
                Debug.LogError("[Installer] 起動し直せませんでした: " + e.Message);
            }
        }

        // =============================================================
        // 入れる
        // =============================================================

        /// <returns>null で成功。そうでなければ短い理由。</returns>
        static string Install(UpdatePaths paths, string target, int pid, string version)
        {
            try
            {
                if (paths.Platform == null) return "この OS では入れ替えられません";
                if (string.IsNullOrEmpty(target)) return "入れる先がありません";

                // Both paths are made absolute and stripped of trailing separators before
                // comparing. For example, "C:\Games\X\" and "C:\Games\X" become equal under the
                // case-insensitive Windows comparison.
                target = Path.GetFullPath(target).TrimEnd('/', '\\');
                var self = Path.GetFullPath(paths.AppPath).TrimEnd('/', '\\');
                var cmp = paths.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

                if (string.Equals(self, target, cmp)) return "入れる先が自分と同じです";
                // This rejects the install when UpdatePaths.IsInside reports either path inside
                // the other, because copying a folder into or over itself would read files it is
                // overwriting.
                if (UpdatePaths.IsInside(self, target) || UpdatePaths.IsInside(target, self))
                    return "入れる先と新しい版の場所が重なっています";

                // No files are touched until the process named by the wait argument has exited, or
                // until the 60000 ms limit passes.
                if (!UpdatePaths.WaitForProcessExit(pid, WaitOldMs)) return "古い版が終わりませんでした";

                if (paths.IsMac) InstallMac(self, target);
                else
                {
                    InstallWindows(paths, self, target);
                    // 入れた直後にアプリの登録の DisplayVersion も正す（zip 版はインストーラーの登録が無いので何も起きない）
                    UpdateWindowsUninstallVersion(target, version);
                }
                return null;
            }
            catch (Exception e)
            {
                // Every exception becomes a returned reason, so the task normally completes rather
                // than faults.
                return "入れ替えに失敗しました: " + e.Message;
            }
        }

        /// <summary>
        /// 新しい版を別の名前で写してから、入れる先と入れ替える。失敗したら元の名前へ戻す。
        /// </summary>
        static void InstallMac(string source, string target)
        {
            // The target must be a .app path. If it already exists it must contain
            // Contents/Info.plist, so an unrelated folder is never moved aside.
            if (!target.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                throw new IOException("入れる先が .app ではありません: " + target);

            var existed = Directory.Exists(target);
            if (existed && !File.Exists(Path.Combine(target, "Contents", "Info.plist")))
                throw new IOException("入れる先がアプリではありません: " + target);

            var parent = Path.GetDirectoryName(target);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                throw new IOException("入れる先のフォルダがありません");

            var fresh = Path.Combine(parent, ".DalneLio-new.app");
            var aside = Path.Combine(parent, ".DalneLio-old.app");

            // Leftovers from an earlier interrupted run are cleared, because ditto and
            // Directory.Move need the staging names free.
            UpdatePaths.DeleteDirectory(fresh);
            UpdatePaths.DeleteDirectory(aside);

            // ditto でアプリを丸ごと写す
            var code = UpdatePaths.RunProcess("/usr/bin/ditto", new[] { source, fresh }, 300000, out var err);
            // If ditto fails, nothing at the target has moved yet, so only the partial staging
            // copy is removed.
            if (code != 0)
            {
                UpdatePaths.TryDelete(fresh);
                throw new IOException("新しい版を写せませんでした（ditto " + code + "）" + err);
            }

            try
            {
                // The old bundle is renamed aside before the new one takes its name. Both moves
                // stay within the same parent folder.
                if (existed) Directory.Move(target, aside);
                Directory.Move(fresh, target);
            }
            catch (Exception)
            {
                // The old bundle is moved back only when the target name is empty and the aside
                // copy exists. This covers a failure between the two moves.
                if (existed && !Directory.Exists(target) && Directory.Exists(aside))
                    Directory.Move(aside, target); // 元に戻す
                UpdatePaths.TryDelete(fresh);
                throw;
            }

            // The old bundle is deleted only after the new one is in place.
            if (existed) UpdatePaths.TryDelete(aside);

            // ダウンロードの印を外す。印の検証に弾かれて開けなくなるのを防ぐ
            UpdatePaths.RunProcess("/usr/bin/xattr", new[] { "-dr", "com.apple.quarantine", target }, WaitOldMs, out _);
        }

        /// <summary>
        /// 上書きする古い版のファイルを取っておいてから、新しい版を写す。
        /// 写している途中で落ちたら、取っておいたものを戻し、新しく足したファイルは消す。
        /// </summary>
        static void InstallWindows(UpdatePaths paths, string source, string target)
        {
            if (!Directory.Exists(target)) throw new IOException("入れる先のフォルダがありません: " + target);

            // exe here is "DalneLio". The target is accepted if it has either the exe or its _Data
            // folder.
            var exe = Path.GetFileNameWithoutExtension("DalneLio.exe");
            bool looksLikeGame = File.Exists(Path.Combine(target, "DalneLio.exe"))
                || Directory.Exists(Path.Combine(target, exe + "_Data"));
            if (!looksLikeGame) throw new IOException("入れる先がゲームのフォルダではありません: " + target);

            // The backup folder is emptied and recreated so it holds only this run's files.
            var backup = paths.BackupDir;
            UpdatePaths.DeleteDirectory(backup);
            Directory.CreateDirectory(backup);

            var files = new System.Collections.Generic.List<string>();
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Paths are made relative by cutting off the source prefix. For example, source
                // "C:\new" and file "C:\new\Data\a.dll" give "Data\a.dll".
                var rel = file.Substring(source.Length).TrimStart('/', '\\');
                var dest = Path.Combine(target, rel);
                // All files are checked before anything is copied, so an escaping path aborts with
                // the target untouched.
                if (!UpdatePaths.IsInside(target, dest)) throw new IOException("入れる先の外を指すファイルがあります: " + rel);
                files.Add(rel);
            }

            // This set records which relative paths already existed, so rollback can tell a file
            // to restore from a file to delete.
            var had = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in files)
            {
                var dest = Path.Combine(target, rel);
                if (!File.Exists(dest)) continue;
                var saved = Path.Combine(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(saved));
                File.Copy(dest, saved, true);
                had.Add(rel);
            }

            var changed = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var rel in files)
                {
                    var dest = Path.Combine(target, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // The timeout flag is checked between files, so a stop request takes effect
                    // before the next copy and goes through the rollback below.
                    if (timedOut) throw new IOException("入れ替えが時間内に終わりませんでした");
                    // The path is recorded before copying, so a file that fails halfway is still
                    // rolled back.
                    changed.Add(rel);
                    CopyWithRetry(Path.Combine(source, rel), dest);
                }
            }
            catch (Exception)
            {
                // 古い版へ戻す
                foreach (var rel in changed)
                {
                    var dest = Path.Combine(target, rel);
                    try
                    {
                        // Rollback restores each file from the backup if it existed before, or
                        // deletes it otherwise. A failure on one file is logged and the rest
                        // continue.
                        if (had.Contains(rel)) CopyWithRetry(Path.Combine(backup, rel), dest);
                        else if (File.Exists(dest)) File.Delete(dest);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[Installer] 戻せませんでした: " + rel + " " + e.Message);
                    }
                }
                throw;
            }

            // The backup is removed only on success, and after a failure it stays on disk.
            UpdatePaths.TryDelete(backup);
        }

        /// <summary>
        /// 入れた直後に、Windows のアプリの一覧に出る版（DisplayVersion）を入れた版に直す。
        /// 見るのも書くのも HKCU の登録だけで、その登録の入れる先がゲームのフォルダと一致するときだけ書く
        /// （zip 版には登録が無いので何もしない）。
        /// 失敗しても入れ替えは終わらせる。
        /// </summary>
        const string UninstallKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\DalneLio";

        /// <summary>
        /// Registry access goes through reg.exe in System32, falling back to C:\Windows when
        /// SystemRoot is unset. A version that SemVer cannot parse is not written.
        /// </summary>
        static void UpdateWindowsUninstallVersion(string target, string version)
        {
            try
            {
                if (Path.DirectorySeparatorChar != '\\') return; // Windows だけ
                if (!SemVer.TryParse(version, out _))
                {
                    Debug.LogWarning("[Installer] 版の形が違うので、アプリの登録の版は直しません: " + version);
                    return;
                }

                var root = Environment.GetEnvironmentVariable("SystemRoot");
                if (string.IsNullOrEmpty(root)) root = @"C:\Windows";
                var reg = Path.Combine(root, "System32", "reg.exe");
                if (!File.Exists(reg))
                {
                    Debug.LogWarning("[Installer] reg.exe が無いので、アプリの登録の版は直しません");
                    return;
                }

                // 入れる先 = ゲームのフォルダを InstallLocation に持つ HKCU の登録を見る
                var folder = target.Replace('/', '\\').TrimEnd('\\');
                bool placed = false;
                // The query is tried with and without a trailing backslash, because /e makes reg
                // match the stored data exactly.
                foreach (var q in new[] { folder, folder + "\\" })
                {
                    // A match needs exit code 0 and "InstallLocation" in the output, since reg can
                    // succeed while printing no matching value.
                    if (UpdatePaths.RunProcess(reg, new[] { "query", UninstallKey, "/f", q, "/d", "/e" }, 15000, out var qout) == 0
                        && qout.IndexOf("InstallLocation", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                {
                    Debug.Log("[Installer] インストーラーの登録が無いか別の場所なので、アプリの登録の版は直しません（zip 版）");
                    return;
                }

                // /f で値があっても上書きする
                var rc = UpdatePaths.RunProcess(reg, new[] { "add", UninstallKey, "/v", "DisplayVersion", "/t", "REG_SZ", "/d", version, "/f" }, 15000, out var out_);
                if (rc == 0) Debug.Log("[Installer] アプリの登録の版を " + version + " にしました");
                else Debug.LogWarning("[Installer] アプリの登録の版を直せませんでした（reg " + rc + "）" + out_);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Installer] アプリの登録の版を直せませんでした: " + e.Message);
            }
        }

        static void CopyWithRetry(string from, string to)
        {
            // The loop has no bound of its own. It ends by returning or by the exception filters
            // letting the 11th failure propagate to the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    // Clearing the attributes first lets File.Copy overwrite a read-only
                    // destination.
                    if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal); // 読み取り専用を外してから上書き
                    File.Copy(from, to, true);
                    return;
                }
                catch (IOException) when (i < CopyRetries) { System.Threading.Thread.Sleep(1000); }
                catch (UnauthorizedAccessException) when (i < CopyRetries) { System.Threading.Thread.Sleep(1000); }
            }
        }

        // =============================================================
        // 頼まれたこと
        // =============================================================

        static string[] Args()
        {
            // If the command line cannot be read, this falls back to an empty array, so GetArg
            // returns null and HasArg returns false.
            try { return Environment.GetCommandLineArgs(); }
            catch (Exception) { return new string[0]; }
        }

        public static string GetArg(string name)
        {
            var args = Args();
            // The loop stops one short of the end, so a name given as the last argument counts as
            // absent. For example, ["game", "-fc-update-wait", "42"] gives "42".
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        public static bool HasArg(string name)
        {
            return Array.IndexOf(Args(), name) >= 0;
        }
    }
}
