/*
 * Keeps one process-wide online save record in a static field. The record is loaded lazily from
 * the online save path the first time Data is read, and it is written back as JSON after each
 * change. Accounts are keyed by server URL after NormalizeServer, so Find, SetAccount and
 * ClearAccount all compare the same normalized form, ignoring case. Besides accounts, the record
 * holds the last used name, the chosen deck preset and slot, and a bounded list of match IDs
 * already rewarded. UseTemporary swaps in an empty record and turns Save into a no-op.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game.Online
{
    // オンラインのアカウント保存口。online.json に入れる
    //   ・アカウントはサーバーの URL と結ばれる
    public static class OnlineAccountStore
    {
        // 報酬記録に覚えておく試合 ID の数。溜め続けない
        public const int MaxRewardedMatches = 200;

        /// <summary>
        /// Null until the first Load or UseTemporary; the Data getter loads on demand, so callers
        /// of Data never see null.
        /// </summary>
        private static OnlineSaveData data;
        /// <summary>
        /// Nothing in this class clears it again; both Load and Save check it before touching the
        /// file.
        /// </summary>
        private static bool temporary;

        // 一時モードでは記録をファイルに書かない
        public static bool IsTemporary
        {
            get { return temporary; }
        }

        public static OnlineSaveData Data
        {
            get
            {
                if (data == null) Load();
                return data;
            }
        }

        /// <summary>
        /// Replaces any record already loaded with a fresh empty one, dropping its accounts and
        /// reward list.
        /// </summary>
        public static void UseTemporary()
        {
            temporary = true;
            data = new OnlineSaveData();
        }

        public static void Load()
        {
            // In temporary mode the file is never read, and an existing in-memory record is kept
            // as it is.
            if (temporary)
            {
                if (data == null) data = new OnlineSaveData();
                return;
            }
            OnlineSaveData loaded = null;
            string json = SaveStore.ReadTextOrNull(SaveStore.OnlinePath);
            // A missing, blank or unparsable file leaves loaded null, and Normalize then builds an
            // empty record, so a broken file is overwritten on the next Save instead of stopping
            // startup.
            if (!string.IsNullOrWhiteSpace(json))
            {
                try { loaded = JsonUtility.FromJson<OnlineSaveData>(json); }
                catch (Exception e)
                {
                    Debug.LogWarning("[Online] online.json を読めないので作り直します: " + e.Message);
                }
            }
            data = Normalize(loaded);
        }

        public static void Save()
        {
            // Nothing has been loaded yet, so there is nothing to write.
            if (data == null) return;
            if (temporary) return;
            SaveStore.WriteTextAtomic(SaveStore.OnlinePath, JsonUtility.ToJson(data, true));
        }

        /// <summary>
        /// Fills every null list or string so the other methods can use them without null checks.
        /// It also drops accounts that are null or have no server, since Find and ClearAccount
        /// match on server.
        /// </summary>
        private static OnlineSaveData Normalize(OnlineSaveData d)
        {
            if (d == null) d = new OnlineSaveData();
            if (d.accounts == null) d.accounts = new List<OnlineAccount>();
            d.accounts.RemoveAll(a => a == null || string.IsNullOrEmpty(a.server));
            if (d.rewardedMatches == null) d.rewardedMatches = new List<string>();
            if (d.lastName == null) d.lastName = "";
            if (d.deckId == null) d.deckId = "";
            return d;
        }

        // アカウントは URL と結ばれる。別のサーバーでは使わない
        public static OnlineAccount Find(string server)
        {
            string url = OnlineConfig.NormalizeServer(server);
            foreach (OnlineAccount a in Data.accounts)
            {
                // Entries without a token are skipped, and the first matching entry wins.
                if (string.Equals(a.server, url, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(a.token)) return a;
            }
            return null;
        }

        // register / login の応答を、このサーバーのアカウントとして保存する
        public static OnlineAccount SetAccount(string server, RegisterResponse r)
        {
            string url = OnlineConfig.NormalizeServer(server);
            // Removes every earlier entry for this server without saving, so after the Add the
            // server has exactly one entry, and the single Save below covers both steps.
            ClearAccount(url, false);
            OnlineAccount a = new OnlineAccount
            {
                server = url,
                userId = r.userId ?? "",
                token = r.token ?? "",
                code = r.code ?? "",
                name = NetText.SanitizeName(r.name, NetText.MaxNameLength),
            };
            Data.accounts.Add(a);
            // A name that sanitizes to empty leaves lastName unchanged.
            if (a.name.Length > 0) Data.lastName = a.name;
            Save();
            return a;
        }

        // 名前を変えたあとなど、サーバーの答えで上書きする
        public static void UpdateAccount(OnlineAccount a, UserDto me)
        {
            // Only non-empty incoming fields that differ are copied, so an empty value from the
            // server never blanks a stored one, and Save runs only if something actually changed.
            if (a == null || me == null) return;
            string name = NetText.SanitizeName(me.name, NetText.MaxNameLength);
            bool changed = false;
            if (name.Length > 0 && name != a.name)
            {
                a.name = name;
                Data.lastName = name;
                changed = true;
            }
            if (!string.IsNullOrEmpty(me.code) && me.code != a.code)
            {
                a.code = me.code;
                changed = true;
            }
            if (!string.IsNullOrEmpty(me.userId) && me.userId != a.userId)
            {
                a.userId = me.userId;
                changed = true;
            }
            if (changed) Save();
        }

        public static void ClearAccount(string server, bool save = true)
        {
            string url = OnlineConfig.NormalizeServer(server);
            // Saves only when at least one entry was removed and save is true; SetAccount passes
            // false and saves once itself.
            if (Data.accounts.RemoveAll(a => string.Equals(a.server, url, StringComparison.OrdinalIgnoreCase)) > 0
                && save) Save();
        }

        // 報酬を受け取ったか
        public static bool IsRewarded(string matchId)
        {
            // Linear search, bounded by MaxRewardedMatches entries.
            return !string.IsNullOrEmpty(matchId) && Data.rewardedMatches.Contains(matchId);
        }

        public static void MarkRewarded(string matchId)
        {
            if (string.IsNullOrEmpty(matchId) || IsRewarded(matchId)) return;
            // Newest IDs go to index 0, so trimming the tail drops the oldest. With 200 stored, a
            // new ID makes Count 201, and RemoveRange(200, 1) removes the last entry.
            Data.rewardedMatches.Insert(0, matchId);
            if (Data.rewardedMatches.Count > MaxRewardedMatches)
            {
                Data.rewardedMatches.RemoveRange(MaxRewardedMatches,
                    Data.rewardedMatches.Count - MaxRewardedMatches);
            }
            Save();
        }

        public static void SetDeckChoice(string presetId, int mySlot)
        {
            OnlineSaveData d = Data;
            string id = presetId ?? "";
            // A null presetId counts as "", so passing null again with the same slot writes
            // nothing.
            if (d.deckId == id && d.deckSlot == mySlot) return;
            d.deckId = id;
            d.deckSlot = mySlot;
            Save();
        }
    }
}
