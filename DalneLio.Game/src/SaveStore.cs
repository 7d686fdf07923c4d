/*
 * Keeps one player profile in memory, loading it lazily from save.json under persistentDataPath
 * and writing it through a temp file that replaces the real one. An empty or unparsable file is
 * copied to save.broken.json and replaced by a fresh profile, and a one-time notice is queued for
 * ConsumeNotice. After UseTemporary the profile stays in memory only: Save skips the disk and the
 * Saved event, but Changed still fires. Save marks a local change with AccountStore before
 * writing, while ReplaceFromCloud clears other marks and writes without raising Saved.
 */
using System;
using System.IO;
using UnityEngine;
using DalneLio.Core;

namespace DalneLio.Game
{
    /// <summary>
    /// プレイヤーデータの保存。
    /// Persistent Data Path の save.json に書く。
    /// </summary>
    public static class SaveStore
    {
        public const string FileName = "save.json";
        public const string BrokenFileName = "save.broken.json";
        /// <summary>
        /// Appended to the full path, so save.json is staged as save.json.tmp beside it.
        /// </summary>
        private const string TempSuffix = ".tmp";

        /// <summary>
        /// Null until Load or UseTemporary runs.
        /// </summary>
        private static PlayerProfile profile;
        /// <summary>
        /// Set only by UseTemporary; nothing in this class sets it back to false.
        /// </summary>
        private static bool temporary;
        /// <summary>
        /// Set only when Load finds a damaged file, and cleared by ConsumeNotice.
        /// </summary>
        private static string pendingNotice;

        public const string OnlineFileName = "online.json";

        /// <summary>データが差し替わった時に呼ばれる（通信での置き換えなど）。</summary>
        public static event Action Changed;

        /// <summary>
        /// プレイデータが保存された時に呼ばれる。
        /// 動作確認用のデータで動いている間は呼ばれない。
        /// </summary>
        public static event Action Saved;

        public static PlayerProfile Profile
        {
            get
            {
                // Load assigns profile on every path it takes, including writing a fresh file when
                // none exists, so the first read can touch the disk.
                if (profile == null) Load();
                return profile;
            }
        }

        /// <summary>
        /// 動作確認用のデータで動いているかどうか。
        /// 動作確認用はディスクに書かない。
        /// </summary>
        public static bool IsTemporary
        {
            get { return temporary; }
        }

        public static string SavePath
        {
            get { return Path.Combine(Application.persistentDataPath, FileName); }
        }

        public static string BrokenPath
        {
            get { return Path.Combine(Application.persistentDataPath, BrokenFileName); }
        }

        public static string OnlinePath
        {
            get { return Path.Combine(Application.persistentDataPath, OnlineFileName); }
        }

        // ------------------------------------------------------------------
        // 原子的書き込みと読めない時の扱い

        /// <summary>
        /// 一時ファイルに書いてから正式なファイルに差し替える。
        /// 書き込みの途中でアプリが落ちても、前のファイルが壊れないように。
        /// 失敗しても例外は投げない。
        /// </summary>
        public static bool WriteTextAtomic(string path, string text)
        {
            try
            {
                // If the process stops after the delete but before the move, only the .tmp file
                // remains; ReadTextOrNull and Load move it back into place.
                string temp = path + TempSuffix;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, text);
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[Save] 書き込みに失敗しました（" + Path.GetFileName(path) + "）: " + e.Message);
                return false;
            }
        }

        /// <summary>読めなければ null を返す。本ファイルが無く一時ファイルだけ残っていれば戻してから読む。</summary>
        public static string ReadTextOrNull(string path)
        {
            try
            {
                string temp = path + TempSuffix;
                if (!File.Exists(path) && File.Exists(temp)) File.Move(temp, path);
                // A missing file and an IO error both give null, so callers cannot tell the two
                // apart.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Save] 読み込めませんでした（" + Path.GetFileName(path) + "）: " + e.Message);
                return null;
            }
        }

        /// <summary>一度だけ知らせたいことがあれば取り出す（画面に出して消える）。</summary>
        public static string ConsumeNotice()
        {
            // Returns null when nothing is pending, including on any call after the first.
            string n = pendingNotice;
            pendingNotice = null;
            return n;
        }

        /// <summary>
        /// 動作確認用のデータで動かす。以後Saveは端末のファイルへ書かない。
        /// </summary>
        public static void UseTemporary(PlayerProfile p)
        {
            temporary = true;
            // A null argument becomes a fresh profile. Normalize runs before Changed, so listeners
            // see normalized data.
            profile = p ?? PlayerProfile.CreateNew();
            profile.Normalize();
            if (Changed != null) Changed();
        }

        /// <summary>ローカルファイルから読む。無ければ新規作成して保存する。</summary>
        public static void Load()
        {
            // In temporary mode the disk is never read.
            if (temporary)
            {
                if (profile == null) profile = PlayerProfile.CreateNew();
                return;
            }

            string path = SavePath;
            string temp = path + TempSuffix;
            try
            {
                // Restores a save left only as .tmp by an interrupted write. A failure here is
                // logged, and loading goes on as if the file were missing.
                if (!File.Exists(path) && File.Exists(temp)) File.Move(temp, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Save] 一時ファイルを戻せませんでした: " + e.Message);
            }
            // On first run a new profile is written at once through Save, which also raises
            // Changed and Saved.
            if (!File.Exists(path))
            {
                profile = PlayerProfile.CreateNew();
                Save();
                return;
            }

            PlayerProfile loaded = null;
            string errorMessage = null;
            try
            {
                string json = File.ReadAllText(path);
                // Whitespace-only files are caught before parsing. When JsonUtility returns null
                // for other text, the unreadable-format message is used instead.
                if (string.IsNullOrWhiteSpace(json))
                    errorMessage = "空のファイル";
                else
                    loaded = JsonUtility.FromJson<PlayerProfile>(json);
                if (loaded == null && errorMessage == null) errorMessage = "読み込めない形式";
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                loaded = null;
            }

            if (loaded == null)
            {
                // 壊れたデータを黙って捨てずに退避してから作り直す。
                Debug.LogWarning("[Save] セーブデータが壊れていたので初期状態から始めます: " + errorMessage);
                try
                {
                    // The copy overwrites any earlier broken copy, so only the latest damaged file
                    // is kept.
                    File.Copy(path, BrokenPath, true);
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Save] 壊れたファイルを退避できませんでした: " + e.Message);
                }
                pendingNotice = "セーブデータが壊れていたため、はじめから始めます";
                profile = PlayerProfile.CreateNew();
                Save();
                return;
            }
            loaded.Normalize();
            profile = loaded;
        }

        /// <summary>
        /// ゲスト状態に戻す（データを初期状態にする）。
        /// </summary>
        public static void ResetForGuest()
        {
            // Reads the field directly, not the Profile getter, so no load is triggered here.
            profile = PlayerProfile.CreateResetFrom(profile);
            if (!temporary)
            {
                try { DalneLio.Game.Account.AccountStore.ForgetOtherMarks(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            Save();
        }

        /// <summary>
        /// 変えたプレイデータを書き留める。
        /// 動作確認用のデータの間はディスクに書かず、Saved も呼ばない。
        /// 失敗してもゲームを止めない。
        /// </summary>
        public static void Save()
        {
            if (profile == null) return;

            if (!temporary)
            {
                // The local-change mark is set before writing. Its failures are logged without
                // stopping the write.
                try { DalneLio.Game.Account.AccountStore.MarkLocalChanged(); }
                catch (Exception e) { Debug.LogException(e); }
                WriteProfile();
            }
            // Changed fires in temporary mode too and is not wrapped, so an exception from a
            // listener reaches the caller and skips Saved.
            if (Changed != null) Changed();

            if (!temporary && Saved != null)
            {
                // Exceptions from Saved listeners are logged, not passed on.
                try { Saved(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Follows the same temp-then-move steps as WriteTextAtomic, with pretty-printed JSON.
        /// Failures are only logged, so Save cannot report them.
        /// </summary>
        private static void WriteProfile()
        {
            try
            {
                string path = SavePath;
                string temp = path + TempSuffix;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, JsonUtility.ToJson(profile, true));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            catch (Exception e)
            {
                Debug.LogError("[Save] 保存に失敗しました: " + e.Message);
            }
        }

        /// <summary>
        /// サーバーの内容で置き換える。
        /// </summary>
        public static void ReplaceFromCloud(PlayerProfile p)
        {
            if (p == null) return;
            p.Normalize();
            profile = p;
            // Unlike Save, this clears other marks instead of marking a local change, and it never
            // raises Saved.
            if (!temporary)
            {
                try { DalneLio.Game.Account.AccountStore.ForgetOtherMarks(); }
                catch (Exception e) { Debug.LogException(e); }
                WriteProfile();
            }
            if (Changed != null) Changed();
        }

        /// <summary>
        /// ログアウト後に初期状態のデータへ置き換える。
        /// </summary>
        public static void ResetAfterLogout()
        {
            // If no profile is loaded yet, the getter loads one so the reset starts from the saved
            // data.
            ReplaceFromCloud(PlayerProfile.CreateResetFrom(profile ?? Profile));
        }

        /// <summary>サーバーに送る保存内容（プロフィールのJSONそのまま）。</summary>
        public static string ToCloudJson()
        {
            // Compact JSON; reading Profile loads the profile first if needed.
            return JsonUtility.ToJson(Profile, false);
        }

        /// <summary>
        /// 最終保存の時刻（Unix時刻のミリ秒）。読めなければ 0。
        /// </summary>
        public static long LastWriteMs
        {
            get
            {
                try
                {
                    if (temporary || !File.Exists(SavePath)) return 0;
                    // The UTC time gets a zero offset, so the milliseconds count from the Unix
                    // epoch.
                    return new System.DateTimeOffset(File.GetLastWriteTimeUtc(SavePath)).ToUnixTimeMilliseconds();
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>撮影用のデータを作る。</summary>
        public static PlayerProfile CreateShowcaseProfile()
        {
            // Uses fixed currency and pull counts plus nine owned characters, three per id prefix,
            // and a Flame deck auto-built from them.
            var p = PlayerProfile.CreateNew();
            p.Coins = 2350;
            p.Shards = 84;
            p.PityCount = 37;
            p.TotalPulls = 50;
            string[] owned = {
                "f_kaen", "f_benika", "f_baldo",
                "a_marina", "a_shizuku", "a_mio",
                "g_sora", "g_arashi", "g_kazami",
            };
            foreach (var id in owned) p.AddOwned(id);
            var deck = DeckRules.AutoBuild(p, Element.Flame, null, "紅蓮の切り札");
            // A deck that fails the playability check is still added; only a warning with the
            // first validation message is logged.
            if (!DeckRules.IsPlayable(deck, p))
            {
                Debug.LogWarning("[Save] 撮影用のマイデッキが使えない状態です: " + DeckRules.Validate(deck, p).FirstMessage);
            }
            p.TryAddDeck(deck);
            p.Normalize();
            return p;
        }
    }
}
