/*
 * Keeps the local save matched to the account's server copy while an account is usable. Each local
 * save bumps a counter and schedules a delayed push, which Update sends through PushPending and
 * Put. Sync fetches the server save, and Handle lets CloudSaveRules.Decide pick up-to-date, push,
 * pull, conflict or blocked. The busy flag lets only one request run at a time, conflictPending
 * and blocked stop automatic pushes, and needsSync defers work to a later Sync. Init must run
 * first, and every async callback checks SameUser against the captured userId so that a reply for
 * an earlier login is dropped.
 */
using System.Text;
using DalneLio.Core;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game.Account
{
    /// <summary>
    /// アカウントが有効なあいだだけ、ローカルのセーブをサーバーに合わせる役目をする<br/>
    /// この端末には「前回いくつのデータまで同期したか」だけを<see cref="CloudSaveMark"/>として持つ
    /// </summary>
    public sealed class CloudSaveSync : MonoBehaviour
    {
        /// <summary>
        /// Set by Init and cleared in OnDestroy only while it still points at this object; Enabled
        /// returns false while it is null, so the static members stay usable before Init.
        /// </summary>
        public static CloudSaveSync Instance { get; private set; }

        /// <summary>タイトルへ戻るそのつどの同期間隔（秒）</summary>
        public const float TitleSyncInterval = 30f;

        /// <summary>
        /// Used for notices, the chooser overlay and CanApplyNow; while it is null, pulls and
        /// conflicts are deferred and no notice is shown.
        /// </summary>
        GameRoot root;
        /// <summary>片方の保存が終わるまで、もう片方を走らせない</summary>
        bool busy;
        /// <summary>最後の同期（受信でもよい）が済んだ時刻。Unity時間で見る</summary>
        float lastSyncAt = -999f;
        /// <summary>次にタイトルへ戻ったとき、一度は確かめてもよいか</summary>
        bool needsSync = true;
        /// <summary>ローカルを送る時刻。<see cref="Update"/>ごとに調べる</summary>
        float pushAt = -1f;
        /// <summary>端末の保存を何回したか（送っているあいだの保存を見分ける）</summary>
        int localSeq;
        /// <summary>食い違いを片づけるまで（自動では倒さない）true</summary>
        bool conflictPending;
        /// <summary>このセーブの版は古すぎて同期できない（送らない）</summary>
        bool blocked;
        /// <summary>下げた版数だと教えるお知らせを出したか</summary>
        bool blockedNoticed;

        /// <summary>選択画面が出ているあいだのオーバーレイ</summary>
        GameObject chooser;

        /// <summary>クラウドセーブの同期が使えるか</summary>
        public static bool Enabled
        {
            get
            {
                // All four must hold: a live instance, an available client, a logged-in account,
                // and a save that is not temporary.
                return Instance != null && AccountClient.Available
                    && AccountStore.IsLoggedIn && !SaveStore.IsTemporary;
            }
        }

        /// <summary>直前の通信が失敗した（ステータス表示用）</summary>
        bool lastFailed;

        /// <summary>最後に同期が済んだ時刻（UNIXミリ秒）</summary>
        long syncedAtMs;

        /// <summary>テストだけが見た目を差し替えるためのもの</summary>
        public static CloudSaveStatus? DebugStatus;

        /// <summary>ステータス表示用の状態</summary>
        public static CloudSaveStatus Status
        {
            get
            {
                // The order sets priority: the test override, then Off, Blocked, Conflict and a
                // running request, and only then the mark.
                if (DebugStatus.HasValue) return DebugStatus.Value;
                if (!Enabled) return CloudSaveStatus.Off;
                var s = Instance;
                if (s.blocked) return CloudSaveStatus.Blocked;
                if (s.conflictPending) return CloudSaveStatus.Conflict;
                if (s.busy) return CloudSaveStatus.Syncing;
                var mark = AccountStore.CurrentMark;
                // Example: with no failure, a rev of 0 shows Syncing and rev 5 with dirty set
                // shows Unsent; after a failed request either case shows Offline instead.
                if (mark == null || mark.rev <= 0 || mark.dirty)
                    return s.lastFailed ? CloudSaveStatus.Offline
                        : mark == null || mark.rev <= 0
                            ? CloudSaveStatus.Syncing : CloudSaveStatus.Unsent;
                return CloudSaveStatus.Synced;
            }
        }

        /// <summary>最後に同期が済んだ時刻（UNIXミリ秒）。なければ0</summary>
        public static long SyncedAtMs
        {
            get { return Instance != null ? Instance.syncedAtMs : 0L; }
        }

        /// <summary>状態の表示文</summary>
        public static string StatusLabel(CloudSaveStatus s)
        {
            // Off and any unlisted value give an empty string.
            switch (s)
            {
                case CloudSaveStatus.Syncing: return "セーブを同期しています…";
                case CloudSaveStatus.Synced: return "セーブはアカウントと同期済み";
                case CloudSaveStatus.Unsent: return "セーブを送る準備をしています";
                case CloudSaveStatus.Offline: return "つながらないため、セーブはあとで送ります";
                case CloudSaveStatus.Conflict: return "どちらのデータを使うか選んでください";
                case CloudSaveStatus.Blocked: return "新しい版のデータのため、セーブを送っていません";
                default: return "";
            }
        }

        /// <summary>アカウントに送っていないセーブが残っているか（ログアウトを止める）</summary>
        public static bool HasUnsent
        {
            get
            {
                // Reads only the login and the mark, so it works even when Enabled is false or no
                // instance exists.
                var mark = AccountStore.IsLoggedIn ? AccountStore.CurrentMark : null;
                return mark != null && mark.dirty;
            }
        }

        /// <summary>
        /// Must run before the first Update or Sync; the handler it subscribes is removed again in
        /// OnDestroy.
        /// </summary>
        public void Init(GameRoot gameRoot)
        {
            Instance = this;
            root = gameRoot;
            SaveStore.Saved += OnSaved;
        }

        void OnDestroy()
        {
            SaveStore.Saved -= OnSaved;
            if (Instance == this) Instance = null;
        }

        /// <summary>端末のセーブが置き換わったとき（ログインしている間だけ数える）</summary>
        void OnSaved()
        {
            // Counted even when sync is off, so Put's comparison still sees saves made while a
            // request is in flight.
            localSeq++;
            if (!Enabled || blocked || conflictPending) return;
            // Each new save moves the deadline later, so a burst of saves leads to one push after
            // PushDelaySeconds without a further save.
            pushAt = Time.unscaledTime + CloudSaveRules.PushDelaySeconds;
        }

        void Update()
        {
            // While busy, pushAt is kept, so the push runs on the first frame after the request
            // ends.
            if (pushAt < 0 || busy || Time.unscaledTime < pushAt) return;
            // Cleared before pushing so that a failed push does not repeat every frame; a retry
            // waits for the next save or Sync.
            pushAt = -1;
            PushPending();
        }

        /// <summary>
        /// ログイン・登録・アカウント復旧が済んだとき
        /// </summary>
        public void OnAccountChanged()
        {
            needsSync = true;
            // Any conflict, block and pending push belonged to the previous account, so they are
            // reset before a forced Sync that ignores the interval.
            conflictPending = false;
            // 版数が古いという判定は、直前までログインしていた相手のもの
            blocked = false;
            blockedNoticed = false;
            // Stops a push that was scheduled for the previous login from firing for the new one.
            pushAt = -1;
            Sync(true);
        }

        /// <summary>
        /// サーバーのセーブを読み、食い違いを片づける<br/>
        /// 一度に走るのは一つだけ（<see cref="busy"/>）
        /// </summary>
        public void Sync(bool force = false)
        {
            if (!Enabled || busy) return;
            // Example: needsSync is false and lastSyncAt is 100; at time 120 the 20-second gap is
            // under 30 and the call returns, while at time 131 it proceeds.
            if (!force && !needsSync && Time.unscaledTime - lastSyncAt < TitleSyncInterval) return;

            var client = AccountClient.Instance;
            // Captured so the callback can tell, through SameUser, whether the account is still
            // the same.
            string userId = AccountStore.Current.userId;
            busy = true;
            client.GetSave(r =>
            {
                // Released first so that every early return below leaves the gate open.
                busy = false;
                if (!SameUser(userId)) return;
                if (r.Status == 401)
                {
                    // A 401 means the login is no longer valid, so Expired drops it and no
                    // decision is made.
                    Expired();
                    return;
                }
                if (!r.Ok || r.Value == null)
                {
                    // Keeps needsSync true, so the next Sync retries regardless of the interval,
                    // and lastFailed makes the status read Offline.
                    needsSync = true;   // 戻ったときまで待つ
                    lastFailed = true;
                    return;
                }
                lastFailed = false;
                lastSyncAt = Time.unscaledTime;
                needsSync = false;
                // The interval restarts here; needsSync is set again inside Handle when a pull or
                // conflict has to wait.
                Handle(r.Value);
            });
        }

        /// <summary>端末に書いていないセーブを送る（一度の負担を減らすため遅らせる）</summary>
        void PushPending()
        {
            if (!Enabled || blocked || conflictPending) return;
            var mark = AccountStore.CurrentMark;
            // There is nothing to send without a mark or when every local save is already on the
            // server.
            if (mark == null || !mark.dirty) return;
            // The last known server rev is the base; if the server has moved on, Put receives 409
            // and decides again.
            Put(mark.rev, false, null);
        }

        /// <summary>サーバーのセーブを見て、どうするか決める</summary>
        void Handle(SaveDto server)
        {
            var mark = AccountStore.CurrentMark;
            if (mark == null || server == null) return;
            // readable is false when the server data is blank or is not a save, and Decide then
            // receives that flag together with the version read from the raw JSON.
            var remote = Parse(server.data, out bool readable);
            int remoteVersion = CloudSaveRules.ReadVersion(server.data);

            // Decide receives the local dirty flag, both revs, the remote version, readability and
            // whether the local profile counts as fresh, and returns one action.
            switch (CloudSaveRules.Decide(
                mark.dirty, mark.rev, server.rev, remoteVersion, readable,
                CloudSaveRules.IsFresh(SaveStore.Profile)))
            {
                case CloudSyncAction.UpToDate:
                    blocked = false;
                    // Nothing is written because both sides already match; only the time of the
                    // last sync is recorded.
                    syncedAtMs = NowMs();
                    return;
                case CloudSyncAction.Push:
                    blocked = false;
                    // Uses the server's rev as the base so the server accepts the write as coming
                    // after its own copy.
                    Put(server.rev, false, null);
                    return;
                case CloudSyncAction.Pull:
                    blocked = false;
                    // A pull replaces items that may be on screen, so it waits until the title
                    // screen has no overlay; needsSync brings it back at the next Sync.
                    if (!CanApplyNow)
                    {
                        needsSync = true;    // ゲーム中・通知中は、画面に出す道具へ置き換えない
                        return;
                    }
                    Apply(remote, server.rev, "アカウントのデータを読み込みました");
                    return;
                case CloudSyncAction.Conflict:
                    blocked = false;
                    // conflictPending stops OnSaved, PushPending and the cancelled timer from
                    // pushing until the player has chosen a copy.
                    conflictPending = true;
                    pushAt = -1;
                    if (!CanApplyNow)
                    {
                        needsSync = true;    // 終わったときまで置く
                        return;
                    }
                    // The chooser is shown only when CanApplyNow holds; otherwise the next Sync
                    // reaches this branch again.
                    ShowChooser(server, remote);
                    return;
                case CloudSyncAction.Blocked:
                    // 新しい版の保存を下げない
                    blocked = true;
                    pushAt = -1;
                    // The notice appears only once per account, because OnAccountChanged resets
                    // blockedNoticed; without root it is neither shown nor marked as shown.
                    if (!blockedNoticed && root != null)
                    {
                        blockedNoticed = true;
                        var notice = readable
                            ? "アカウントのデータは新しい版で保存されています。更新するまで、この端末の変更はアカウントに送りません"
                            : "アカウントのデータを読めませんでした。この端末のデータはそのまま残しています";
                        UnityEngine.Debug.LogWarning(
                            $"[CloudSave] {notice}（rev {server.rev}・版 {remoteVersion}）");
                        Notice(notice);
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// ローカルを送る<br/>
        /// 送っているあいだに起きた保存は、終わったあとにもう一度送る（<see cref="localSeq"/>で見る）
        /// </summary>
        /// <param name="done">成功したら true</param>
        void Put(int baseRev, bool backupPrevious, System.Action<bool> done)
        {
            var client = AccountClient.Instance;
            if (!Enabled || client == null)
            {
                done?.Invoke(false);
                return;
            }

            // The size limit is checked in UTF-8 bytes, the same encoding the byte count uses,
            // before anything is sent.
            string json = SaveStore.ToCloudJson();
            if (Encoding.UTF8.GetByteCount(json) > AuthRules.SaveMaxBytes)
            {
                Debug.LogError($"[CloudSave] セーブが大きすぎて送れません（{Encoding.UTF8.GetByteCount(json)} バイト）");
                // An oversized save sets blocked, which stops further automatic pushes and makes
                // the status read Blocked.
                blocked = true;
                done?.Invoke(false);
                return;
            }

            string userId = AccountStore.Current.userId;
            // Example: seq is 4 at send time; if two saves arrive before the reply, localSeq is 6
            // and the new mark stays dirty.
            int seq = localSeq;
            busy = true;
            client.PutSave(baseRev, json, backupPrevious, r =>
            {
                busy = false;
                if (!SameUser(userId)) { done?.Invoke(false); return; }
                // Success also requires a positive rev, so the stored mark always gets a usable
                // base revision.
                if (r.Ok && r.Value != null && r.Value.rev > 0)
                {
                    bool dirty = localSeq != seq;
                    AccountStore.SetMark(r.Value.rev, dirty);
                    lastFailed = false;
                    syncedAtMs = NowMs();
                    // A save made during the request gets its own delayed push, unless a block or
                    // conflict now stops pushes.
                    if (dirty && !blocked && !conflictPending) pushAt = Time.unscaledTime + CloudSaveRules.PushDelaySeconds;
                    done?.Invoke(true);
                    return;
                }
                if (r.Status == 401) { Expired(); done?.Invoke(false); return; }
                if (r.Status == 409)
                {
                    // 別の端末が先に書いた。サーバーの版を読んで、どうするか決め直す
                    // コールバックがあれば決め直さず、呼び出し側に任せる
                    var server = AccountClient.ReadConflict<SaveDto>(r);
                    // An automatic push, which has no callback, decides again from the server copy
                    // in the 409 reply; with a callback, or when the reply holds no copy, the next
                    // Sync decides instead.
                    if (server != null && done == null) Handle(server);
                    else needsSync = true;
                    done?.Invoke(false);
                    return;
                }
                if (r.Status == 413)
                {
                    Debug.LogError("[CloudSave] サーバーがセーブを大きすぎると言いました");
                    // A 413 size refusal from the server blocks pushes, just as the local size
                    // check does.
                    blocked = true;
                    done?.Invoke(false);
                    return;
                }
                // Any other failure is retried at the next Sync and shows the status as Offline.
                needsSync = true;
                lastFailed = true;
                done?.Invoke(false);
            });
        }

        /// <summary>
        /// サーバーのデータをこの端末へ切り替える<br/>
        /// 切り替えたあとは画面を読み込み直す
        /// </summary>
        void Apply(PlayerProfile remote, int rev, string message)
        {
            // With a null profile nothing changes; otherwise the conflict is cleared, the save is
            // replaced, the mark is set clean at the server rev and the screen reloads.
            if (remote == null) return;
            conflictPending = false;
            SaveStore.ReplaceFromCloud(remote);
            AccountStore.SetMark(rev, false);
            lastFailed = false;
            syncedAtMs = NowMs();
            root?.ReloadAfterSaveReplaced(message);
        }

        /// <summary>
        /// ログアウトするとき<br/>
        /// 送っていない分があれば先に送る。送れなかったら false
        /// （呼び出し側がログアウトを止める）
        /// </summary>
        public void PushBeforeLogout(System.Action<bool> done)
        {
            // Without a mark, a push cannot happen, so the caller is told to stop logging out.
            var mark = AccountStore.CurrentMark;
            if (mark == null) { done?.Invoke(false); return; }
            // An already synced mark succeeds at once, even when sync is off.
            if (mark.rev > 0 && !mark.dirty) { done?.Invoke(true); return; }
            // 食い違いの片づけ中（busyやconflictPending）に呼ばれたら、勝手に送らない
            if (!Enabled || blocked || conflictPending || busy) { done?.Invoke(false); return; }
            // Cancels the scheduled push so the same data is not sent twice.
            pushAt = -1;
            Put(mark.rev, false, done);
        }

        // -------- 古いセーブへ戻す --------

        /// <summary>
        /// サーバーが取っておいた前のセーブへ戻す<br/>
        /// いま持っている分は戻したあとの控えに入る
        /// </summary>
        public void RestoreBackup(SaveBackupDto backup, System.Action<string> done)
        {
            // done gets null on success or a message to show; the checks run in order, so the
            // first problem found is the one reported.
            var client = AccountClient.Instance;
            if (!Enabled || client == null)
            {
                done?.Invoke("ログインしてから戻してください"); return;
            }
            if (conflictPending)
            {
                done?.Invoke("先に、どちらのデータを使うか選んでください"); return;
            }
            if (busy)
            {
                done?.Invoke("同期の途中です。少し待ってから、もう一度押してください"); return;
            }
            if (backup == null || !backup.exists)
            {
                done?.Invoke("戻せる控えはありません"); return;
            }

            var remote = Parse(backup.data, out bool readable);
            if (!readable || remote == null)
            {
                done?.Invoke("控えを読めませんでした"); return;
            }
            // このアプリより新しい版のセーブは入れない
            if (CloudSaveRules.ReadVersion(backup.data) > PlayerProfile.CurrentVersion)
            {
                done?.Invoke("控えは新しい版で保存されています。アプリを更新してから戻してください"); return;
            }

            // 送っていない分を先に送ってから、控えで入れ替える
            string userId = AccountStore.Current.userId;
            // Unsent local changes go up first, so the copy that the server keeps as a backup
            // holds them.
            PushBeforeLogout(pushed =>
            {
                if (!SameUser(userId)) return;
                var mark = AccountStore.CurrentMark;
                // A positive rev is required because it becomes the base of the restore write.
                if (!pushed || mark == null || mark.rev <= 0)
                {
                    done?.Invoke("この端末の変更をアカウントに送れませんでした。通信を確かめて、もう一度押してください");
                    return;
                }
                // PutSave is called directly rather than through Put, so the busy gate and the
                // timer are handled here.
                busy = true;
                pushAt = -1;
                // backupPrevious is true, so the server keeps the current copy as the new backup.
                client.PutSave(mark.rev, backup.data, true, r =>
                {
                    busy = false;
                    if (!SameUser(userId)) return;
                    if (r.Ok && r.Value != null && r.Value.rev > 0)
                    {
                        // The caller hears of success before Apply reloads the screen.
                        done?.Invoke(null);
                        Apply(remote, r.Value.rev, "控えのデータに戻しました（前のデータは控えに移しました）");
                        return;
                    }
                    // On 401, the server message reaches the caller before the login is dropped.
                    if (r.Status == 401) { done?.Invoke(r.Message); Expired(); return; }
                    needsSync = true;
                    done?.Invoke(r.Status == 409
                        ? "ほかの端末が先にセーブを書きました。少し待ってから、もう一度押してください"
                        : "戻せませんでした。通信を確かめて、もう一度押してください");
                });
            });
        }

        // -------- 選択を渡す --------

        void ShowChooser(SaveDto server, PlayerProfile remote)
        {
            // Only one chooser can be open, and nothing is shown without root.
            if (chooser != null || root == null) return;
            // The device summary uses the local profile and write time, and the account summary
            // uses the parsed server copy and its metadata.
            var device = SaveSummary.From(SaveStore.Profile, SaveStore.LastWriteMs, AccountClient.Platform);
            var account = SaveSummary.From(remote, server.updatedAtMs, server.platform);
            string userId = AccountStore.Current.userId;
            chooser = CloudSaveChoiceOverlay.Show(root.OverlayRoot, device, account,
                useDevice =>
                {
                    if (!SameUser(userId)) return;
                    // A reply from a chooser that outlived its login is ignored.
                    if (useDevice) ChooseDevice(server.rev);
                    else ChooseAccount(server, remote);
                },
                // 閉じられたら、次にまた確かめる
                () => { chooser = null; needsSync = true; });
        }

        /// <summary>
        /// この端末のデータへ決めたら<br/>
        /// サーバーのデータを控えに取ったうえで、この端末のデータで上書きする
        /// </summary>
        void ChooseDevice(int serverRev)
        {
            // The overlay stays open and busy until the send succeeds, so a failure lets the
            // player choose again.
            var overlay = chooser != null ? chooser.GetComponent<CloudSaveChoiceOverlay>() : null;
            overlay?.SetBusy(true, "この端末のデータを送っています…");
            // 送れるまで閉じない
            Put(serverRev, backupPrevious: true, ok =>
            {
                if (ok)
                {
                    conflictPending = false;
                    CloseChooser();
                    Notice("この端末のデータをアカウントに送りました");
                    return;
                }
                overlay?.SetBusy(false, "送れませんでした。通信を確かめて、もう一度選んでください");
                needsSync = true;
            });
        }

        void ChooseAccount(SaveDto server, PlayerProfile remote)
        {
            var client = AccountClient.Instance;
            var overlay = chooser != null ? chooser.GetComponent<CloudSaveChoiceOverlay>() : null;
            if (client == null || remote == null) return;

            // ここでは閉じない。控えに残せていないうちに触れる余地を作らない
            overlay?.SetBusy(true, "アカウントのデータを読み込んでいます…");
            string userId = AccountStore.Current.userId;
            // この端末のデータをサーバーの控えに入れる
            client.PutSaveBackup(SaveStore.ToCloudJson(), r =>
            {
                if (!SameUser(userId)) return;
                if (!r.Ok)
                {
                    // 反映していない。触れる状態へ戻して、選びなおせるようにする
                    overlay?.SetBusy(false, r.Status == 401
                        ? r.Message : "控えを送れませんでした。通信を確かめて、もう一度選んでください");
                    // After a 401, the overlay is re-enabled with the server message and Expired
                    // then closes it with the login.
                    if (r.Status == 401) Expired();
                    return;
                }
                CloseChooser();
                Apply(remote, server.rev, "アカウントのデータを読み込みました");
            });
        }

        void CloseChooser()
        {
            // Destroying the overlay GameObject removes the chooser; the field is cleared either
            // way so ShowChooser can open a new one.
            if (chooser != null) Destroy(chooser);
            chooser = null;
        }

        /// <summary>
        /// タイトル画面で、上に何も出ていないときだけ置き換える<br/>
        /// そうでなければ次の同期へ先延ばしにする
        /// </summary>
        bool CanApplyNow
        {
            get
            {
                // True only on the title screen when the overlay root has no children, meaning no
                // chooser or other overlay is up.
                return root != null && root.CurrentScreen is TitleScreen
                    && root.OverlayRoot != null && root.OverlayRoot.childCount == 0;
            }
        }

        /// <summary>控えの中身を一覧向けにそろえる。読めなければnull</summary>
        public static SaveSummary SummarizeBackup(SaveBackupDto backup)
        {
            // Returns null for a missing or unreadable backup, so a list can skip it.
            if (backup == null || !backup.exists) return null;
            var p = Parse(backup.data, out bool readable);
            return readable ? SaveSummary.From(p, backup.savedAtMs, backup.platform) : null;
        }

        // -------- 共通 --------

        static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC, the unit of syncedAtMs.
            return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        static bool SameUser(string userId)
        {
            var s = AccountStore.Current;
            // False once logged out, so every pending callback stops.
            return s != null && s.userId == userId;
        }

        /// <summary>期限切れ・別の端末からのログアウトで、この端末のログインを外す</summary>
        void Expired()
        {
            // Closes the chooser, drops the stored login and tells the root that the account
            // changed.
            CloseChooser();
            AccountStore.ClearLogin(false);
            root?.OnAccountChanged(true);
        }

        void Notice(string message)
        {
            if (root == null) return;
            // タイトルでお知らせが出ていなければ、すぐ見せる
            if (root.CurrentScreen is TitleScreen t && !t.HasNotice) t.ShowNoticeNow(message);
            else root.PostNotice(message);
        }

        /// <summary>ゲームのセーブとして読めたときだけ readable を true にする</summary>
        static PlayerProfile Parse(string json, out bool readable)
        {
            // readable stays false for blank text, null data, a missing Owned list or a parse
            // exception; Normalize runs before the profile is returned.
            readable = false;
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var data = JsonUtility.FromJson<PlayerProfile>(json);
                if (data == null || data.Owned == null) return null;
                data.Normalize();
                readable = true;
                return data;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[CloudSave] アカウントのセーブを読めません: {e.Message}");
                return null;
            }
        }
    }
}
