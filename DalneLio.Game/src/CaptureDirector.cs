using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalneLio.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DalneLio.Game
{
    /// <summary>
    /// Review screenshot mode.
    ///
    /// Started with -fc-capture &lt;dir&gt;. Plays through the consequential screens
    /// in a real player session: the title and its overlays, the account sheets,
    /// news, campaigns, the update notices, gallery, character detail, gacha,
    /// deck editor, story, online and the tutorial, then a CPU-vs-CPU battle. The
    /// battle runs at 3x speed and the director watches it: as soon as the first
    /// big effect is fully on screen it captures effects.png, then freezes a pop
    /// and a cut-in mid-motion with CharacterMotion.Hold for pop.png and
    /// cutin.png, switches the player side to human to show the preview popup in
    /// battle.png, resumes the AI, captures result.png, and quits.
    /// Timeout watchdog so a stall never hangs CI.
    ///
    /// Why the watchdog exists and how it is built: Time.realtimeSinceStartup
    /// measures the wall clock, not the frame count, so a Unity frame that takes
    /// a long time pushes a frame budget past its limit without the game having
    /// advanced. The watchdog therefore runs on its own thread, and is checked
    /// in terms of Stopwatch time:
    ///  - whole run: 330 s (checked in Update)
    ///  - a single capture step: StepLimitSeconds = 20 s (the watchdog allows
    ///    10 s more before it kills the process)
    ///  - the main thread (Update) goes quiet: FreezeLimitSeconds = 20 s
    ///  - after Application.Quit has been called: 15 s, and it then kills the
    ///    process
    /// The watchdog reports which step was waiting, the frame counters and the
    /// window state. A failure is not only a log line: it is written to
    /// capture-failed.txt in the capture folder so the wrapper can report it even
    /// when the process is gone. On failure the exit code is 3 (the whole-run
    /// timeout uses 2, a full run 0), and quit is called with that code.
    /// </summary>
    public sealed class CaptureDirector : MonoBehaviour
    {
        public const string ArgName = "-fc-capture";
        const float TimeoutSeconds = 330f;
        public const float StepLimitSeconds = 20f;
        public const float FreezeLimitSeconds = 20f;
        const float QuitGraceSeconds = 15f;

        readonly Stopwatch clock = new Stopwatch();
        GameRoot root;
        string outputDir;
        float startTime;
        bool finished;
        Thread watchdog;
        volatile bool watchdogStop;
        long lastUpdateTicks;     // Stopwatch ticks of the last Update on the main thread
        long stepStartTicks;      // 0 when no step is waiting
        long quitRequestedTicks;  // 0 until Application.Quit is called
        volatile int quitCode;
        volatile string stepLabel;
        volatile string lastScreen = "-";
        volatile string diagnostics;
        float nextDiagnosticsTime;
        int captured;
        int endOfFrames;
        public const string FailFileName = "capture-failed.txt";
        const int FailExitCode = 3;

        // Card counts for the gallery and deck scroll shots; CapturePadTo
        // raises the visible count.
        const int ScrollPadCards = 50;
        const int DeckFullCards = 36;

        public static string GetOutputDirFromArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a trailing -fc-capture with no value is
            // ignored and returns null.
            for (int i = 0; i < args.Length - 1; ++i)
            {
                if (args[i] == ArgName)
                    return args[i + 1];
            }
            return null;
        }

        public void Init(GameRoot root, string outputDir)
        {
            this.root = root;
            // An absolute path, so every later file path and log line holds the same folder
            // whatever the working directory is.
            this.outputDir = Path.GetFullPath(outputDir);
            Directory.CreateDirectory(this.outputDir);
            // A stale failure file from a previous run would make the wrapper
            // report this run as failed even when it succeeds.
            try { File.Delete(Path.Combine(this.outputDir, FailFileName)); }
            catch (Exception) { }

            // Unity skips its own update loop for an unfocused window unless
            // this is set.
            var runInBackground = Application.runInBackground;
            Application.runInBackground = true;
            // vSync off and a 60 fps target so a capture run never waits on a
            // swap.
            var vSync = QualitySettings.vSyncCount;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 60;

            startTime = Time.realtimeSinceStartup;
            Log("start. output = " + this.outputDir);
            Log("runInBackground " + runInBackground + " -> true, vSyncCount " + vSync +
                " -> 0, step limit " + StepLimitSeconds + "s, freeze limit " +
                FreezeLimitSeconds + "s");
            clock.Start();
            // Seeded before the first Update, so the watchdog's first freeze check measures from
            // here and not from tick 0.
            Interlocked.Exchange(ref lastUpdateTicks, clock.ElapsedTicks);
            RefreshDiagnostics();
            Log("env: " + diagnostics);
            // In the editor no watchdog is started, so a stall there is bounded only by the Update
            // timeout and the per-step checks, and is never killed.
            if (!Application.isEditor)
            {
                watchdog = new Thread(WatchdogLoop) { IsBackground = true, Name = "CaptureWatchdog" };
                watchdog.Start();
            }

            StartCoroutine(EndOfFrameProbe());
            StartCoroutine(Run());
        }

        void Update()
        {
            // Written on the main thread and read by the watchdog thread; Interlocked keeps the
            // 64-bit value from tearing between them.
            Interlocked.Exchange(ref lastUpdateTicks, clock.ElapsedTicks);
            // Diagnostics are rebuilt at most every 0.5 s; the watchdog only reads this string,
            // because Unity APIs such as Time and Screen must not be called from its thread.
            if (Time.realtimeSinceStartup >= nextDiagnosticsTime)
            {
                nextDiagnosticsTime = Time.realtimeSinceStartup + 0.5f;
                RefreshDiagnostics();
            }
            // Diagnostics and the Update heartbeat keep running after finishing, so the watchdog
            // can still see the main thread during shutdown.
            if (finished) return;
            // Realtime, not frames: when a frame takes real seconds the frame
            // count can stop moving while the wall clock keeps going. The
            // watchdog thread checks once per second, and each capture step
            // has its own 20-second limit.
            if (Time.realtimeSinceStartup - startTime > TimeoutSeconds)
                Fail("whole run timeout after " + TimeoutSeconds + "s", 2);
        }

        void OnApplicationFocus(bool focus)
        {
            Log("focus = " + focus + " (frame " + Time.frameCount + ")");
        }

        void OnApplicationPause(bool pause)
        {
            Log("pause = " + pause + " (frame " + Time.frameCount + ")");
        }

        // Stands the watchdog down when the director goes away without a quit;
        // after a quit it stays armed so a hung shutdown is still killed.
        void OnDestroy()
        {
            // When no quit has been requested, destroying the director stops the watchdog; after a
            // quit the flag stays clear, so a shutdown that hangs past QuitGraceSeconds is still
            // killed.
            if (Interlocked.Read(ref quitRequestedTicks) == 0)
                watchdogStop = true;
        }

        static void Log(string message)
        {
            Debug.Log("[Capture] " + message);
        }

        // Counts frames that really were rendered. WaitForEndOfFrame resumes
        // after Unity has rendered the frame, so if this number stops, the app
        // is still running but is not being presented any more.
        IEnumerator EndOfFrameProbe()
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                ++endOfFrames;
            }
        }

        // --- Diagnostics and watchdog ----------------------------------------

        void RefreshDiagnostics()
        {
            if (root != null && root.CurrentScreen != null)
                lastScreen = root.CurrentScreen.GetType().Name;
            diagnostics = "frame=" + Time.frameCount + " rendered=" + Time.renderedFrameCount +
                          " endOfFrames=" + endOfFrames + " realtime=" +
                          Time.realtimeSinceStartup.ToString("0.0") + "s captured=" + captured +
                          " screen=" + lastScreen + " focused=" + Application.isFocused +
                          " runInBackground=" + Application.runInBackground +
                          " window=" + Screen.width + "x" + Screen.height + " " +
                          Screen.fullScreenMode + " vSync=" + QualitySettings.vSyncCount +
                          " targetFps=" + Application.targetFrameRate +
                          " timeScale=" + Time.timeScale + " gfx=" + SystemInfo.graphicsDeviceType;
        }

        double Seconds(long ticks)
        {
            return (double)ticks / Stopwatch.Frequency;
        }

        void BeginStep(string label)
        {
            stepLabel = label;
            Interlocked.Exchange(ref stepStartTicks, clock.ElapsedTicks);
        }

        void EndStep()
        {
            stepLabel = null;
            Interlocked.Exchange(ref stepStartTicks, 0);
        }

        double StepElapsed()
        {
            var begin = Interlocked.Read(ref stepStartTicks);
            return begin == 0 ? 0 : Seconds(clock.ElapsedTicks - begin);
        }

        // Every failure funnels through here, so the failed file always carries
        // the same fields the watchdog writes.
        void Fail(string reason, int code = FailExitCode)
        {
            // A second failure after the run has finished is ignored, so only the first reason is
            // written and Quit runs once.
            if (finished) return;
            RefreshDiagnostics();
            var message = "FAILED: " + reason + " | waiting for: " + (stepLabel ?? "-") +
                          " | step elapsed: " + StepElapsed().ToString("0.0") + "s | " + diagnostics;
            Debug.LogError("[Capture] " + message);
            WriteFailFile(message);
            // Stopping every coroutine, Run included, keeps later steps from capturing or failing
            // again after the quit.
            StopAllCoroutines();
            Quit(code);
        }

        void WriteFailFile(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(outputDir, FailFileName),
                    System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message +
                    Environment.NewLine);
            }
            catch (Exception) { }
        }

        void WatchdogLoop()
        {
            while (!watchdogStop)
            {
                Thread.Sleep(1000);
                var now = clock.ElapsedTicks;
                var quitAt = Interlocked.Read(ref quitRequestedTicks);
                // Once a quit is requested, only the grace limit is checked; Update stops
                // mattering while the app shuts down, so the freeze and step checks are skipped.
                if (quitAt != 0)
                {
                    if (Seconds(now - quitAt) > QuitGraceSeconds)
                    {
                        Kill("quit (code " + quitCode + ") did not finish within " +
                             QuitGraceSeconds + "s", quitCode != 0);
                        break;
                    }
                    continue;
                }
                var frozen = Seconds(now - Interlocked.Read(ref lastUpdateTicks));
                if (frozen > FreezeLimitSeconds)
                {
                    Kill("main thread frozen: no Update for " + frozen.ToString("0.0") + "s", true);
                    break;
                }
                var waited = StepElapsed();
                // The watchdog allows 10 s beyond StepLimitSeconds, so Capture's own Fail at 20 s
                // normally runs first; the kill at 30 s covers a main thread that still ticks
                // Update but never advances the coroutine.
                if (waited > StepLimitSeconds + 10)
                {
                    Kill("step did not finish in " + waited.ToString("0.0") + "s", true);
                    break;
                }
            }
        }

        void Kill(string reason, bool failed)
        {
            // After quit() the screenshots already exist, so this is a shutdown
            // hang, not a missing capture; say which one it is.
            var message = (failed ? "FAILED (watchdog): " : "watchdog: ") + reason +
                          " | waiting for: " + (stepLabel ?? "-") + " | elapsed since start: " +
                          Seconds(clock.ElapsedTicks).ToString("0.0") + "s | last seen: " +
                          diagnostics;
            // The fail file is appended to, so a watchdog line can follow a line already written
            // by Fail in the same run.
            if (failed) WriteFailFile(message);
            try { Debug.LogError("[Capture] " + message); } catch (Exception) { }
            // Give the log a moment to be written before the process goes away.
            Thread.Sleep(500);
            try { Process.GetCurrentProcess().Kill(); } catch (Exception) { }
        }

        // --- Capture steps ----------------------------------------------------

        // Review shots of the campaign states on the title: the campaign card
        // and the campaign notice. Three campaigns: a coin boost, an extra
        // free pull boost and a gift, so the notice shows every row variant.
        IEnumerator CaptureCampaigns()
        {
            var lo = LiveOpsClient.Instance;
            if (lo == null || !(root.CurrentScreen is TitleScreen)) yield break;
            var dto = new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 };
            dto.campaigns.Add(new DalneLio.Core.Net.CampaignDto {
                id = "weekend-x2", kind = "coin_boost", title = "週末はコイン 2 倍！",
                startsAtMs = 1794250800000, endsAtMs = 1794423600000, coinPercent = 200 });
            dto.campaigns.Add(new DalneLio.Core.Net.CampaignDto {
                id = "free-3", kind = "free_pulls", title = "無料ガチャ増量ウィーク",
                startsAtMs = 1794193200000, endsAtMs = 1794798000000, extraFreePulls = 2 });
            dto.campaigns.Add(new DalneLio.Core.Net.CampaignDto {
                id = "release-gift", kind = "gift", title = "おしらせ開始記念プレゼント",
                startsAtMs = 1794193200000, endsAtMs = 1795402800000, giftCoins = 500, giftCardId = "f_benika" });
            // The second argument is the same instant as serverNowMs in the DTO.
            lo.DebugSet(dto, 1794279600000);
            // Give the title time to show its campaign card.
            yield return new WaitForSecondsRealtime(1.3f);
            Log("title: campaign card");
            yield return Capture("title_campaign.png");
            if (root.CurrentScreen is TitleScreen title)
            {
                var sheet = title.OpenCampaigns();
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture("campaign.png");
                UnityEngine.Object.Destroy(sheet);
            }
            // The campaigns are cleared again so later shots never show the campaign card.
            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 },
                        1794279600000);
            yield return new WaitForSecondsRealtime(1.2f);
        }

        // Review shots of every news state: the empty news page, the title
        // with an unread entry, and the page itself with a body long enough
        // to need scrolling. The feed and the read state are set directly.
        IEnumerator CaptureNews()
        {
            var lo = LiveOpsClient.Instance;
            if (lo == null || !(root.CurrentScreen is TitleScreen)) yield break;
            Log("title: news (empty)");
            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 },
                        1794279600000);
            var emptyNews = ((TitleScreen)root.CurrentScreen).OpenNews(null);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("news_empty.png");
            UnityEngine.Object.Destroy(emptyNews);
            yield return null;

            string longBody =
                "いつも遊んでいただき、ありがとうございます。\n\n" +
                "この版から、次の 3 つを始めました。\n" +
                "・おしらせ: 運営からのお知らせをここに出します。\n" +
                "・ログインボーナス: 1 日 1 回、コインを受け取れます。\n" +
                "・今日の無料ガチャ: 1 日 1 回、コインを使わずに引けます。\n\n" +
                "<b>タグ</b>や <color=red>色の指定</color> は文字のまま出ます" +
                "（運営の文も rich text として読まない）。\n\n";
            for (int i = 1; i <= 8; ++i)
                longBody += i + ". 長い本文はスクロールして読めます。" +
                    "ホイールで下へ動かすと、続きが出てきます。" +
                    "日付は日本時間の 4:00 に切り替わります。\n";

            var dto = new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 };
            dto.news.Add(new DalneLio.Core.Net.NewsItemDto {
                id = "welcome", kind = "update", title = "おしらせ・ログインボーナス・無料ガチャを始めました",
                body = longBody, url = "https://downloads.example/dalnelio-releases/",
                urlLabel = "ダウンロードページ", startsAtMs = 1794272400000 });
            dto.news.Add(new DalneLio.Core.Net.NewsItemDto {
                id = "event-1", kind = "event", title = "週末は対戦の報酬が 2 倍！（11/14 4:00 〜 11/16 4:00）",
                body = "期間中、CPU 対戦とオンライン対戦で手に入るコインが 2 倍になります。",
                startsAtMs = 1794193200000, priority = 1 });
            dto.news.Add(new DalneLio.Core.Net.NewsItemDto {
                id = "maint-1", kind = "maintenance", title = "11/12 10:00〜10:30 にサーバーの点検を行います",
                body = "点検の間はオンライン対戦ができません。", startsAtMs = 1794106800000 });
            dto.news.Add(new DalneLio.Core.Net.NewsItemDto {
                id = "info-old", kind = "info", title = "要望箱を設置しました",
                body = "タイトルの「要望」から送れます。", startsAtMs = 1793847600000 });
            NewsFeed.DebugSetRead(new[] { "info-old" });
            lo.DebugSet(dto, 1794279600000);
            yield return new WaitForSecondsRealtime(1.2f);
            Log("title: news badge");
            yield return Capture("title_news.png");

            var news = ((TitleScreen)root.CurrentScreen).OpenNews("welcome");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("news.png");
            UnityEngine.Object.Destroy(news);

            // Back to the plain state so shots captured later never see a
            // synthetic unread entry.
            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 },
                        1794279600000);
            // An empty read list undoes the read mark set for the news shots.
            NewsFeed.DebugSetRead(System.Array.Empty<string>());
            yield return null;
        }

        // Review shots of the cloud account flows: every account sheet state,
        // the signed-in account settings and delete pages, the signed-in
        // title, and the save-conflict chooser. The login is faked and
        // cleared again afterwards.
        IEnumerator CaptureAccount()
        {
            var modes = new[] {
                (DalneLio.Game.Account.AccountSheet.Mode.Choice, "account_choice.png"),
                (DalneLio.Game.Account.AccountSheet.Mode.Register, "account_register.png"),
                (DalneLio.Game.Account.AccountSheet.Mode.Code, "account_code.png"),
                (DalneLio.Game.Account.AccountSheet.Mode.Done, "account_done.png"),
            };
            foreach (var (mode, file) in modes)
            {
                Log("account: " + mode);
                var sheet = DalneLio.Game.Account.AccountSheet.ShowForCapture(root.OverlayRoot, mode);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture(file);
                UnityEngine.Object.Destroy(sheet.gameObject);
                yield return null;
            }

            Log("account: manage");
            DalneLio.Game.Account.AccountStore.DebugSetLogin("リン", "r***@example.com");
            // Fake the remembered sync result too, so the title and the
            // settings page show the synced state.
            DalneLio.Game.Account.CloudSaveSync.DebugStatus =
                DalneLio.Game.Account.CloudSaveStatus.Synced;
            (root.CurrentScreen as TitleScreen)?.RefreshAccount();
            var manage = DalneLio.Game.Account.AccountSheet.ShowForCapture(
                root.OverlayRoot, DalneLio.Game.Account.AccountSheet.Mode.Manage);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("account_settings.png");
            UnityEngine.Object.Destroy(manage.gameObject);
            yield return null;

            Log("account: delete");
            var delete = DalneLio.Game.Account.AccountSheet.ShowForCapture(
                root.OverlayRoot, DalneLio.Game.Account.AccountSheet.Mode.DeleteCode);
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("account_delete.png");
            UnityEngine.Object.Destroy(delete.gameObject);
            yield return null;

            yield return Capture("title_account.png");

            Log("account: save conflict");
            long savedAt = new System.DateTimeOffset(2026, 11, 12, 21, 30, 0,
                System.TimeSpan.FromHours(9)).ToUnixTimeMilliseconds();
            var thisSave = new DalneLio.Core.SaveSummary {
                Coins = 2350, Owned = 9, StoryCleared = 6, TotalPulls = 50,
                UpdatedAtMs = savedAt, Platform = "mac" };
            var cloudSave = new DalneLio.Core.SaveSummary {
                Coins = 4120, Owned = 7, StoryCleared = 4, TotalPulls = 30,
                UpdatedAtMs = savedAt - 26 * 3600000L, Platform = "web" };
            var choice = DalneLio.Game.Account.CloudSaveChoiceOverlay.Show(
                root.OverlayRoot, thisSave, cloudSave, _ => { }, null);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("account_save_conflict.png");
            UnityEngine.Object.Destroy(choice);
            yield return null;

            // The fake login and sync status are cleared and the title refreshed, so the news and
            // later shots show the signed-out title.
            DalneLio.Game.Account.AccountStore.DebugClear();
            DalneLio.Game.Account.CloudSaveSync.DebugStatus = null;
            (root.CurrentScreen as TitleScreen)?.RefreshAccount();
            yield return null;
        }

        IEnumerator Run()
        {
            // --- title -------------------------------------------------------
            yield return WaitUntilOrTimeout(() => root.CurrentScreen is TitleScreen, 10f, "title screen");
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Capture("title.png");

            // --- my deck page on the title (second tab) -----------------------
            if (root.CurrentScreen is TitleScreen titleTab)
            {
                Log("title: my deck tab");
                titleTab.DebugSelectTab(1);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture("title_mydeck.png");
            }

            // --- settings (title overlay) ------------------------------------
            Log("title: settings");
            var settings = SettingsOverlay.Show(root.OverlayRoot);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("settings.png");
            UnityEngine.Object.Destroy(settings);
            yield return null;

            // --- rules (title overlay) ----------------------------------------
            Log("title: rules");
            var rules = RulesOverlay.Show(root.OverlayRoot);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("rules.png");
            UnityEngine.Object.Destroy(rules);
            yield return null;

            // --- login bonus (title overlay) -----------------------------------
            Log("title: login bonus");
            var bonus = LoginBonusOverlay.Show(root.OverlayRoot,
                new DalneLio.Core.LoginBonus.Result { Claimable = true, DayInCycle = 4, Coins = DalneLio.Core.LoginBonus.Table[3], Streak = 4 },
                () => new DalneLio.Core.LoginBonus.Result { Claimable = true, DayInCycle = 4, Coins = DalneLio.Core.LoginBonus.Table[3], Streak = 4 }, null);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("login_bonus.png");
            UnityEngine.Object.Destroy(bonus);
            yield return null;

            // --- feedback box (title overlay) -----------------------------------
            // Filled in so the form shows a request in a deterministic state.
            Log("title: feedback");
            var feedback = FeedbackOverlay.Show(root.OverlayRoot);
            feedback.GetComponent<FeedbackOverlay>().DebugFill("request",
                "対戦の後に、どの駒がいちばんダメージを出したか見られるとうれしいです。\n" +
                "次のデッキづくりの参考にしたいので。");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("feedback.png");
            UnityEngine.Object.Destroy(feedback);
            yield return null;

            // --- cloud account flow (every sheet state, the account settings
            // and delete pages, the signed-in title and the save-conflict
            // chooser) ----------------------------------------------------------
            yield return CaptureAccount();

            // --- news: the empty page, the title with an unread entry, and
            // the news page with a long body -------------------------------------
            yield return CaptureNews();

            // --- campaigns: the title card and the campaign notice ----------
            yield return CaptureCampaigns();

            // --- auto-update band (title overlay, normally hidden) -------------
            if (root.CurrentScreen is TitleScreen titleForUpdate &&
                DalneLio.Game.AutoUpdater.Instance != null)
            {
                Log("title: update band");
                titleForUpdate.DebugSelectTab(0);
                DalneLio.Game.AutoUpdater.Instance.DebugShowStaged("0.3.0");
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture("title_update.png");
                DalneLio.Game.AutoUpdater.Instance.DebugClear();
                yield return null;
            }

            // --- newer version required (full-screen block) -------------------
            yield return CaptureUpdateRequired();

            // --- gallery (always fresh open, not the title overlay) -----------
            Log("open gallery");
            root.ShowGallery();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("gallery.png");

            // --- character detail (poses and the fallback-art branch) ---------
            yield return CaptureCharacterDetail();

            // --- gallery scroll hint + end-of-list positions ------------------
            yield return CaptureGalleryScroll();

            // --- gacha (banner + 10-pull reveal + pickup banner + odds) -------
            yield return CaptureGacha();

            // --- deck editor (always fresh open) -------------------------------
            Log("open deck edit");
            root.ShowDeckEdit(0);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("deck.png");

            // --- deck editor scroll positions ----------------------------------
            yield return CaptureDeckEditScroll();

            // --- story mode: the stage map, a chapter card, the dialogue, the
            // summary page and the reward panel ----------------------------------
            yield return CaptureStory();

            // --- online (fake service): the online screen, the invitation
            // panel, the outdated notices and a remote battle --------------------
            yield return CaptureOnline();

            // --- first-launch tutorial: the title pin, a battle turn's
            // message, the element cycle card and the gacha pointer -------------
            yield return CaptureTutorial();

            // --- battle, AI vs AI at 3x speed, first capture is the first big ---
            // effect for the effects card ------------------------------------------
            Log("start battle (AI vs AI)");
            root.StartBattle(new BattleSetup { PlayerIsAI = true, Speed = 3f, Seed = 12345, FirstPlayer = 0 });
            yield return null;
            var battle = root.CurrentScreen as BattleScreen;
            // A missing battle screen ends the run with code 1, which Fail does not use, and
            // writes no fail file.
            if (battle == null)
            {
                Debug.LogError("[Capture] battle screen not found");
                Quit(1);
                yield break;
            }

            // an effect counts while its burst is fresh and dense enough to be
            // visible in the shot
            var battleStart = Time.time;
            // A burst counts only if it came after the battle started, is under 0.3 s old, and has
            // at least 40 particles; game over also ends the wait, so effects.png may then show
            // the end of the game.
            yield return WaitUntilOrTimeout(
                () => battle.IsGameOver ||
                      (battle.LastBigEffectTime > battleStart &&
                       Time.time - battle.LastBigEffectTime < 0.3f &&
                       battle.EffectParticleCount >= 40), 40f, "effects");
            // Two frames are waited after the condition holds, so the burst is drawn and presented
            // before the capture.
            yield return null;       // presented FRAME first, then capture
            yield return null;

            yield return Capture("effects.png");

            yield return CaptureMotion(battle);

            yield return WaitUntilOrTimeout(() => battle.MovesPlayed >= 8 || battle.IsGameOver,
                90f, "8 moves");

            // if the game is already over, no human turn will come
            if (!battle.IsGameOver)
            {
                Log("switch player side to human and wait for input");
                battle.DebugSetPlayerAI(false);
                yield return WaitUntilOrTimeout(() => battle.IsWaitingForHuman || battle.IsGameOver,
                    30f, "human turn");

                var previewShown = false;
                if (battle.IsWaitingForHuman)
                {
                    previewShown = battle.DebugShowPreview();
                    Log("preview shown = " + previewShown);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            yield return Capture("battle.png");

            Log("resume AI and wait for game over");
            battle.DebugSetPlayerAI(true);
            yield return WaitUntilOrTimeout(() => battle.IsGameOver, 120f, "game over");
            yield return new WaitForSecondsRealtime(2.0f);   // result screen animation

            yield return Capture("result.png");

            Log("done");
            Quit(0);
        }

        IEnumerator CaptureGacha()
        {
            LiveOpsClient.Instance?.DebugSet(
                new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110 }, 1794279600000);
            Log("open gacha");
            root.ShowGacha();
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("gacha_banner.png");

            var gacha = root.CurrentScreen as GachaScreen;
            if (gacha == null)
            {
                Debug.LogError("[Capture] gacha screen not found");
                yield break;
            }
            int seed = FindShowcaseSeed(SaveStore.Profile);
            Log("gacha seed = " + seed);
            // When this pull fails, the rest of CaptureGacha is skipped, including the free pull,
            // pickup and rates shots.
            if (!gacha.DebugPull(GachaSystem.TenCount, seed, true))
            {
                Debug.LogError("[Capture] gacha pull failed");
                yield break;
            }
            yield return WaitUntilOrTimeout(() => gacha.IsRevealDone, 10f, "gacha reveal");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("gacha.png");

            Log("gacha: free pull");
            gacha.DebugCloseReveal();
            yield return null;
            if (gacha.DebugFreePull(7, true))
            {
                yield return WaitUntilOrTimeout(() => gacha.IsRevealDone, 10f, "free gacha reveal");
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Capture("gacha_free.png");
            }
            else
            {
                Debug.LogError("[Capture] free gacha pull failed");
            }

            Log("gacha: pickup banner");
            gacha.DebugCloseReveal();
            var pick = DalneLio.Core.GachaBanner.DefaultDto();
            pick.id = "fes-2026-11";
            pick.name = "紅蓮の星祭り";
            pick.subtitle = "ベニカの出現率アップ！（11/16 4:00 まで）";
            pick.tag = "期間限定";
            // A real event window, so the banner has an end to count down to.
            pick.startsAtMs = 1794250800000;
            pick.endsAtMs = 1794769200000;
            pick.featured = new System.Collections.Generic.List<string> { "f_kagerou", "f_benika", "a_mio" };
            pick.pickups.Add(new DalneLio.Core.Net.GachaPickupDto { cardId = "f_benika", weight = 5 });
            var pickDto = new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 };
            pickDto.gachaBanners.Add(pick);
            LiveOpsClient.Instance?.DebugSet(pickDto, 1794279600000);
            // give the banner art time to arrive before the shot
            yield return new WaitForSecondsRealtime(1.6f);
            yield return Capture("gacha_pickup.png");

            // The screen is looked up again because setting the pickup banner may have rebuilt it.
            gacha = root.CurrentScreen as GachaScreen;
            if (gacha != null)
            {
                gacha.DebugShowRates();
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Capture("gacha_rates.png");
            }

            // The banner list is put back to a plain DTO so the gacha shown in the tutorial has no
            // pickup.
            LiveOpsClient.Instance?.DebugSet(
                new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110 }, 1794279600000);
            yield return null;
        }

        IEnumerator CaptureStory()
        {
            Log("open story");
            var profile = SaveStore.Profile;
            // Enough cleared stages to open the map at stage 2-3.
            foreach (var id in new[] { "1-1", "1-2", "1-3", "1-4", "1-5", "2-1", "2-2" })
                profile.MarkStageCleared(id);
            root.ShowStory("2-3");
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("story.png");

            var stage = StoryData.GetStage("2-3");
            var card = DalneLio.Game.Story.ChapterCard.Show(
                root.OverlayRoot, StoryData.GetChapter(stage.Chapter), false, null, 0f);
            card.SetVisibleImmediately();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("story_chapter.png");
            UnityEngine.Object.Destroy(card.gameObject);
            yield return null;

            // Show a spoken line (the first after the opener, else any) so the
            // speaker's name and portrait are visible.
            int speakingLine = -1;
            // The first pass skips line 0, the opener; the second pass takes any spoken line; when
            // every line is narration, line 0 is shown.
            for (int i = 1; i < stage.Before.Count && speakingLine < 0; ++i)
                if (!stage.Before[i].IsNarration) speakingLine = i;
            for (int i = 0; i < stage.Before.Count && speakingLine < 0; ++i)
                if (!stage.Before[i].IsNarration) speakingLine = i;
            if (speakingLine < 0) speakingLine = 0;
            var dialogue = DalneLio.Game.Story.DialogueOverlay.Show(
                root.OverlayRoot, stage.Before, null,
                DalneLio.Game.Story.StoryFlow.Caption(stage), null, null);
            if (dialogue != null) { dialogue.ShowLine(speakingLine, true); dialogue.SetVisibleImmediately(); }
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("dialogue.png");
            if (dialogue != null) UnityEngine.Object.Destroy(dialogue.gameObject);
            yield return null;

            // A summary shot: the stage's summary page, as shown after a skip.
            var skipped = DalneLio.Game.Story.DialogueOverlay.Show(
                root.OverlayRoot, stage.Before, null,
                DalneLio.Game.Story.StoryFlow.Caption(stage), stage.Summary, null);
            if (skipped != null) { skipped.ShowSummary(); skipped.SetVisibleImmediately(); }
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture("dialogue_summary.png");
            if (skipped != null) UnityEngine.Object.Destroy(skipped.gameObject);
            yield return null;

            // The reward panel for stage 2-5, with its gift marked new when the
            // profile does not own the card yet.
            var reward5 = DalneLio.Core.Rewards.StoryReward(
                StoryData.GetStage("2-5"), true, true, StoryData.GetStage("2-5").Difficulty, 100);
            // The new mark is worked out from the current profile, which already has the stages
            // cleared above.
            reward5.GiftIsNew = !profile.Owns(reward5.GiftCardId);
            var panel = DalneLio.Game.Story.StoryRewardPanel.Show(
                root.OverlayRoot, StoryData.GetStage("2-5"), reward5, null, profile.Coins + reward5.Coins);
            panel.SetVisibleImmediately();
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("story_reward.png");
            UnityEngine.Object.Destroy(panel.gameObject);
            yield return null;
        }

        // --- update required (every piece of the full-screen block) --------

        // The shipped app version with its patch number raised, standing in for
        // the next release.
        static string NextVersion()
        {
            if (!DalneLio.Core.Update.SemVer.TryParse(BuildInfo.Version,
                out var v)) return "0.3.0";
            // Only the patch number is raised, so 1.4.9 becomes 1.4.10 and the minor number stays;
            // an unparsable version gives "0.3.0".
            return new DalneLio.Core.Update.SemVer(v.Major, v.Minor, v.Patch + 1).ToString();
        }

        IEnumerator CaptureUpdateRequired()
        {
            var up = DalneLio.Game.AutoUpdater.Instance;
            string next = NextVersion();

            Log("update required (staged)");
            up?.DebugShowStaged(next);
            root.DebugShowUpdateRequired(next);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("update_required.png");

            Log("update required (downloading)");
            up?.DebugShowDownloading(next, 42);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("update_required_downloading.png");

            root.DebugHideUpdateRequired();
            up?.DebugClear();
            yield return null;
        }

        // --- online screens (need LiveOps; these toggle its debug overload) ---

        // Two ways the online screen tells the player to update: the minimum
        // version from the server, and a newer release being available.
        IEnumerator CaptureOnlineOutdated()
        {
            var lo = LiveOpsClient.Instance;
            var up = DalneLio.Game.AutoUpdater.Instance;
            if (lo == null) yield break;
            string next = NextVersion();

            Log("online: below min app version");
            root.ShowOnline();
            yield return new WaitForSecondsRealtime(0.5f);
            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto {
                gameDay = 20261110, serverNowMs = 1794279600000, catalogVersion = "000000000000",
                appVersion = next, minAppVersion = next }, 1794279600000);
            up?.DebugShowStaged(next);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("online_outdated.png");

            Log("online: newer version available");
            up?.DebugClear();
            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto {
                gameDay = 20261110, serverNowMs = 1794279600000, catalogVersion = "000000000000",
                appVersion = next }, 1794279600000);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("online_newer.png");

            lo.DebugSet(new DalneLio.Core.Net.LiveOpsDto { gameDay = 20261110, serverNowMs = 1794279600000 }, 1794279600000);
            yield return null;
        }

        IEnumerator CaptureOnline()
        {
            Log("open online (fake)");
            root.ShowOnline();
            // The service is taken after ShowOnline; the wait ends after 5 s and the shots go on
            // even when still offline.
            var service = root.Online;

            yield return WaitUntilOrTimeout(
                () => service.Connection == DalneLio.Game.Online.OnlineConnection.Online, 5f, "online connected");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Capture("online.png");

            var screen = root.CurrentScreen as DalneLio.Game.Online.OnlineScreen;
            if (screen != null)
            {
                screen.DebugShowInvite();
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Capture("online_invite.png");
            }
            yield return CaptureOnlineOutdated();

            // the refusal a stale client sees when an invitation fails
            root.ShowOnline();
            yield return new WaitForSecondsRealtime(0.5f);
            var onlineScreen = root.CurrentScreen as DalneLio.Game.Online.OnlineScreen;
            if (onlineScreen != null)
            {
                onlineScreen.DebugShowInviteResult("catalog_mismatch");
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture("online_invite_outdated.png");
            }

            // A null screen is checked again here because the invite-result block above also skips
            // it.
            if (onlineScreen == null || !onlineScreen.DebugStartRandomMatch())
            {
                Debug.LogWarning("[Capture] online random match could not start");
                yield break;
            }
            yield return WaitUntilOrTimeout(
                () => root.CurrentScreen is BattleScreen b && b.IsOnline, 12f, "online battle");
            var battle = root.CurrentScreen as BattleScreen;
            if (battle == null || !battle.IsOnline)
            {
                Debug.LogWarning("[Capture] online battle screen not found");
                yield break;
            }

            // Let the CPU side play its moves, then take the human side so a
            // preview popup can be shown: the captured battle shows the
            // opponent mid-game like a local battle.
            battle.DebugSetPlayerAI(true);
            yield return WaitUntilOrTimeout(() => battle.MovesPlayed >= 6 || battle.IsGameOver,
                60f, "online 6 moves");
            battle.DebugSetPlayerAI(false);
            yield return WaitUntilOrTimeout(() => battle.IsWaitingForHuman || battle.IsGameOver,
                20f, "online human turn");
            if (battle.IsWaitingForHuman)
            {
                var previewShown = battle.DebugShowPreview();
                Log("online preview shown = " + previewShown);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            yield return Capture("online_battle.png");
        }

        // Two detail shots: a released card with the full pose art, and a
        // released card with portrait art shown through the fallback branch.
        IEnumerator CaptureCharacterDetail()
        {
            CardDefinition withPoses = null, withPortrait = null;
            foreach (var card in CardDatabase.All)
            {
                if (!card.Released) continue;
                if (withPoses == null && PoseArt.Has(card.Id)) withPoses = card;
                if (withPortrait == null && Portraits.Has(card.Id)) withPortrait = card;
            }
            var main = withPoses ?? withPortrait ?? CardDatabase.All[0];
            Log("character detail: " + main.Id + (withPoses != null ? " (poses)" : " (no poses)"));
            var detail = CharacterDetailOverlay.Show(root.OverlayRoot, main, null, false);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("character_detail.png");
            if (detail != null) UnityEngine.Object.Destroy(detail.gameObject);
            yield return null;

            var card2 = withPortrait ?? main;
            Log("character detail (fallback): " + card2.Id);
            detail = CharacterDetailOverlay.Show(root.OverlayRoot, card2, null, true);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("character_detail_fallback.png");
            if (detail != null) UnityEngine.Object.Destroy(detail.gameObject);
            yield return null;
        }

        IEnumerator CaptureGalleryScroll()
        {
            // Deterministic padding (CapturePadTo) stands in for a large
            // collection, so the screenshot is stable however many cards ship.
            Log("gallery: 50 cards (scroll hint)");
            GalleryScreen.CapturePadTo = ScrollPadCards;
            // The pad is reset in finally, so a throwing ShowGallery cannot leave later gallery
            // opens padded; it only needs to be set while the screen is built.
            try { root.ShowGallery(); } finally { GalleryScreen.CapturePadTo = 0; }
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("gallery_scroll.png");
            if (root.CurrentScreen is GalleryScreen gallery)
            {
                gallery.DebugScrollTo(0f);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Capture("gallery_scroll_end.png");
            }
        }

        IEnumerator CaptureDeckEditScroll()
        {
            // Two opens, two fixed shapes: 36 owned (fits, no scroll hint) and
            // 50 owned (the scroll hint and the scrolled list).
            Log("deck edit: 36 owned (fits, no scroll hint)");
            DeckEditScreen.CapturePadTo = DeckFullCards;
            // Same pattern as the gallery: the pad lasts only for this open.
            try { root.ShowDeckEdit(0); } finally { DeckEditScreen.CapturePadTo = 0; }
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("deck_full.png");

            Log("deck edit: 50 owned (scroll hint)");
            DeckEditScreen.CapturePadTo = ScrollPadCards;
            try { root.ShowDeckEdit(0); } finally { DeckEditScreen.CapturePadTo = 0; }
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("deck_scroll.png");
            if (root.CurrentScreen is DeckEditScreen editor)
            {
                editor.DebugScrollOwnedTo(0f);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Capture("deck_scroll_end.png");
            }
        }

        // Simulates a ten-pull on a copy of the profile for seeds 1 to 400 and
        // picks the one worth reviewing: at least one top-rarity card (exactly
        // one scores best), then as many second-rarity and new cards as
        // possible, each capped.
        static int FindShowcaseSeed(PlayerProfile profile)
        {
            int best = 1;
            int bestScore = int.MinValue;
            for (int seed = 1; seed <= 400; ++seed)
            {
                // Each seed pulls on a clone, so the search leaves the real profile unchanged;
                // only the later DebugPull touches it.
                var result = GachaSystem.PullTen(profile.Clone(), new Rng(seed));
                // A pull that fails will fail for every later seed too, since each runs on a fresh
                // clone of the same profile; the loop stops and keeps the best so far, or seed 1.
                if (!result.Success) break;
                int ssrCount = 0, srCount = 0;
                foreach (var pull in result.Pulls)
                {
                    if (pull.Rarity == Rarity.SSR) ++ssrCount;
                    else if (pull.Rarity == Rarity.SR) ++srCount;
                }
                // Seeds with no SSR card are skipped; when none of the 400 has one, seed 1 is
                // returned.
                if (ssrCount == 0) continue;
                // Exactly one SSR scores 40 and two or more score 30; SR adds 10 each up to
                // 3, and new cards add 8 each up to 4. For example, 1 SSR, 2 SR and 5 new
                // gives 40 + 20 + 32 = 92.
                int score = (ssrCount == 1 ? 40 : 30)
                          + Mathf.Min(srCount, 3) * 10
                          + Mathf.Min(result.NewCount, 4) * 8;
                // The comparison is strict, so the lowest seed wins a tie.
                if (score > bestScore) { bestScore = score; best = seed; }
            }
            return best;
        }

        IEnumerator WaitUntilOrTimeout(Func<bool> condition, float seconds, string label)
        {
            // A wait has only its own realtime limit: the step clock is cleared,
            // so the watchdog's step check does not apply, but the label still
            // shows what is being waited for.
            var end = Time.realtimeSinceStartup + seconds;
            stepLabel = label + " (up to " + seconds + "s)";
            // The step clock is cleared while a wait runs, so StepElapsed reads 0 and neither
            // Capture's 20-second check nor the watchdog's 30-second step kill can fire during it;
            // only the frozen-Update check still applies.
            Interlocked.Exchange(ref stepStartTicks, 0);
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end)
                {
                    Debug.LogWarning("[Capture] gave up waiting for " + label);
                    EndStep();
                    yield break;
                }
                yield return null;
            }
            EndStep();
            Log("reached: " + label);
        }

        // A capture is taken at the end of a rendered frame. Two steps are
        // checked against the step limit, neither of them a frame budget:
        //  - the end of the frame arrives and the screenshot is requested, and
        //  - the file is on disk and not empty (it is written a few frames
        //    later; at least five frames are waited).
        IEnumerator Capture(string fileName)
        {
            if (finished) yield break;
            var path = Path.Combine(outputDir, fileName);
            // An old file of the same name is deleted first; otherwise HasFile would find it and
            // the write step would pass without a new shot.
            try { File.Delete(path); }
            catch (Exception) { }

            if (captured == 0)
            {
                RefreshDiagnostics();
                Log("first capture: " + diagnostics);
            }
            var begin = Time.realtimeSinceStartup;
            BeginStep("WaitForEndOfFrame for " + fileName);
            var shot = false;
            // The screenshot is requested from a separate coroutine, so this loop can keep
            // checking the step limit while the end of the frame has not come.
            StartCoroutine(ShootAtEndOfFrame(path, () => shot = true));
            while (!shot)
            {
                if (StepElapsed() > StepLimitSeconds)
                {
                    Fail("end of frame did not come for " + fileName);
                    yield break;
                }
                yield return null;
            }

            // The file is written a few frames later. The wait is by condition
            // and wall clock, so a stalled frame ages the step instead of
            // counting against a frame budget.
            BeginStep("PNG write of " + fileName);
            var framesWaited = 0;
            // At least five frames are waited even when a file already exists, and then the loop
            // runs until it is non-empty; a zero-length file counts as not written.
            while (framesWaited < 5 || !HasFile(path))
            {
                if (StepElapsed() > StepLimitSeconds)
                {
                    Fail("screenshot file was not written: " + fileName);
                    yield break;
                }
                ++framesWaited;
                yield return null;
            }
            EndStep();
            ++captured;
            Log("captured " + path + " (" + (Time.realtimeSinceStartup - begin).ToString("0.00") +
                "s, frame " + Time.frameCount + ")");
        }

        IEnumerator ShootAtEndOfFrame(string path, Action done)
        {
            // CaptureScreenshot called here grabs the finished frame, not one that is still half
            // drawn.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(path);
            done();
        }

        static bool HasFile(string path)
        {
            // A file that is still locked by the writer, or vanishes between the two checks,
            // counts as absent instead of throwing.
            try { return File.Exists(path) && new FileInfo(path).Length > 0; }
            catch (Exception) { return false; }
        }

        IEnumerator CaptureTutorial()
        {
            var director = TutorialDirector.Instance;
            // With no tutorial director every tutorial shot is skipped and the run goes on.
            if (director == null) yield break;

            // 1. the title screen with the pinned step above the tabs
            Log("tutorial: title");
            root.ShowTitle();
            yield return new WaitForSecondsRealtime(0.5f);
            director.DebugShow(TutorialScript.FirstBeatOf(TutorialScript.StepTitle));
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("tutorial_title.png");

            // 2. a battle with a step message showing
            Log("tutorial: battle");
            root.StartTutorialBattle(false);
            director.DebugShow(TutorialScript.FirstBeatOf(TutorialScript.StepPlace));
            yield return null;
            var battle = root.CurrentScreen as BattleScreen;
            // When StartTutorialBattle shows no battle, the battle shots are skipped and the gacha
            // shot still runs.
            if (battle != null)
            {
                yield return WaitUntilOrTimeout(() => battle.IsWaitingForHuman || battle.IsGameOver,
                    15f, "tutorial human turn");
                yield return new WaitForSecondsRealtime(0.5f);
                yield return Capture("tutorial_battle.png");

                // the element-cycle card over the battle
                director.DebugShow(TutorialScript.FirstBeatOf(TutorialScript.StepElement));
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Capture("tutorial_element.png");
            }

            // 3. the gacha with the pointer
            Log("tutorial: gacha");
            // DebugShow(-1) hides the current step before the screen changes.
            director.DebugShow(-1);          // keep the battle's line off the gacha
            root.ShowGacha();
            yield return new WaitForSecondsRealtime(0.6f);
            director.DebugShow(TutorialScript.FirstBeatOf(TutorialScript.StepGacha));
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("tutorial_gacha.png");

            // 4. the post-tutorial tip, pinned on the feature's own screen
            Log("tutorial: tip");
            director.DebugShow(-1);          // clear the gacha's pointer first
            root.ShowGallery();
            yield return new WaitForSecondsRealtime(0.6f);
            director.DebugShowTip("gallery");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("tutorial_tip.png");

            director.DebugShow(-1);          // leave no state behind for the next shot
            yield return null;
        }

        // The two motion shots: waits for the pop and then the cut-in to come
        // close to their hold points, and freezes each one for its shot.
        IEnumerator CaptureMotion(BattleScreen battle)
        {
            yield return WaitUntilOrTimeout(
                () => battle.IsGameOver || NearHoldPoint(battle.ActivePop, 0.03f),
                20f, "pop");
            // ActivePop is checked again because the motion can end between the wait and this
            // line, and the wait also ends on a timeout with no pop at all.
            if (!battle.IsGameOver && battle.ActivePop != null)
                yield return HoldAndCapture(battle.ActivePop, "pop.png");

            yield return WaitUntilOrTimeout(
                () => battle.IsGameOver || NearHoldPoint(battle.ActiveCutIn, 0.04f),
                20f, "cut-in");
            if (!battle.IsGameOver && battle.ActiveCutIn != null)
                yield return HoldAndCapture(battle.ActiveCutIn, "cutin.png");
        }

        static bool NearHoldPoint(Battle.CharacterMotion motion, float before)
        {
            // The window opens just before the hold point and closes 0.05 s after it; with
            // HoldPoint 0.5 and before 0.03, Elapsed from 0.47 to 0.55 counts.
            return motion != null &&
                   motion.Elapsed >= motion.HoldPoint - before &&
                   motion.Elapsed <= motion.HoldPoint + 0.05f;
        }

        // Stops time and holds the motion at its hold point for the shot, then
        // releases it, so the result screen and the next move are unaffected.
        IEnumerator HoldAndCapture(Battle.CharacterMotion motion, string fileName)
        {
            // With timeScale 0 the held pose does not advance; the waits in this class use
            // realtime, so they still finish while time is stopped.
            Time.timeScale = 0f;
            motion.Hold(motion.HoldPoint);
            yield return new WaitForSecondsRealtime(0.1f);      // let the particle system settle
            yield return Capture(fileName);
            // The motion is checked again after the yields because it is a Unity object that may
            // have been destroyed while the capture ran.
            if (motion != null) motion.Release();
            // Time is put back to 1 even though the battle was started at 3x; Speed in BattleSetup
            // is a separate setting from Time.timeScale in the shown code.
            Time.timeScale = 1f;
        }

        void Quit(int code)
        {
            finished = true;
            EndStep();
            // Time is reset in case a failure cut HoldAndCapture short while time was stopped.
            Time.timeScale = 1f;
            Log("quit (code " + code + ", captured " + captured + ")");
            quitCode = code;
            // Armed before Application.Quit, so the watchdog can kill a
            // shutdown that hangs and the code is still reported.
            Interlocked.Exchange(ref quitRequestedTicks, Math.Max(1, clock.ElapsedTicks));
            Application.Quit(code);
        }
    }
}
