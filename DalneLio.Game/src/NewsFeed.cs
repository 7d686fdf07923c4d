/*
 * Supplies the notices that are visible now, along with the player's set of read notice IDs.
 * Current takes LiveOpsClient's data and clock, asks NewsRules for the visible items and the next
 * change time, and caches the list until the data object, the clock source or that time changes.
 * Read IDs are loaded lazily on first use and kept in memory. Each new mark is written to disk
 * unless SaveStore is temporary. ReadRevision rises with every change so callers can recount
 * unread notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// おしらせの表示データと既読記録。
    ///  - 出し分けは NewsRules に任せ、ここは「いま出る分」だけ返す。
    ///  - 既読は端末に ID の集合で残す（セーブとは別のファイル）。
    ///  - 保存しないモードではメモリにだけ持つ。
    /// </summary>
    public static class NewsFeed
    {
        public const string ReadFileName = "news-read.json";

        [Serializable]
        private sealed class ReadData
        {
            public List<string> ids = new List<string>();
        }
        /// <summary>
        /// Null until the first Read(), which loads it.
        /// </summary>
        private static ReadData read;
        private static List<NewsItemDto> cached;
        private static LiveOpsDto cachedData;
        private static bool cachedHasTime;
        private static long cachedUntilMs; // この時刻になったら作り直す

        /// <summary>既読の記録が変わった回数（一覧の再計算の目印）。</summary>
        public static int ReadRevision { get; private set; }

        private static string ReadPath { get { return Path.Combine(Application.persistentDataPath, ReadFileName); } }

        /// <summary>いま出る一覧。データか時刻の出どころが変わるか、次の切り替え時刻までは作り直さない。</summary>
        public static List<NewsItemDto> Current()
        {
            LiveOpsClient client = LiveOpsClient.Instance;
            LiveOpsDto data = client != null ? client.Data : null;
            // Without data, this returns a fresh empty list and leaves the cache untouched.
            if (data == null) return new List<NewsItemDto>();
            bool hasTime = client.HasServerTime;
            // Uses the server clock when LiveOpsClient has one, and otherwise the serverNowMs
            // stamped in the data.
            long nowMs = hasTime ? client.ServerNowMs : data.serverNowMs;
            // The data is compared by reference, so a new data object forces a rebuild even if its
            // content is the same.
            if (cached != null && ReferenceEquals(data, cachedData) && hasTime == cachedHasTime
                && nowMs < cachedUntilMs)
                return cached;
            cached = NewsRules.Visible(data.news, nowMs, BuildInfo.Version);
            cachedData = data;
            cachedHasTime = hasTime;
            cachedUntilMs = NewsRules.NextChangeMs(data.news, nowMs);
            return cached;
        }

        public static bool IsRead(string id)
        {
            return Read().ids.Contains(id);
        }

        /// <summary>未読の数（メニューのバッジ用）。</summary>
        public static int UnreadCount(IReadOnlyList<NewsItemDto> visible)
        {
            return NewsRules.UnreadCount(visible, Read().ids);
        }

        /// <summary>開いたら読んだことにする。Revision は内容が変わったときだけ上げる。</summary>
        public static void MarkRead(string id)
        {
            // When NewsRules reports no change, nothing is counted or written.
            if (!NewsRules.MarkRead(Read().ids, id)) return;
            ReadRevision++;
            if (SaveStore.IsTemporary) return;
            // Read() above guarantees read is non-null here.
            SaveStore.WriteTextAtomic(ReadPath, JsonUtility.ToJson(read));
        }

        private static ReadData Read()
        {
            if (read != null) return read;
            read = new ReadData();
            // In temporary mode the file is never read.
            if (SaveStore.IsTemporary) return read;
            try
            {
                string text = SaveStore.ReadTextOrNull(ReadPath);
                var loaded = string.IsNullOrEmpty(text) ? null : JsonUtility.FromJson<ReadData>(text);
                // An empty or unusable file leaves the set empty.
                if (loaded != null && loaded.ids != null) read = loaded;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[News] 既読の記録を読めません（はじめからにします）: " + e.Message);
            }
            return read;
        }

        /// <summary>テスト用（ファイルには書かない）。</summary>
        public static void DebugSetRead(params string[] ids)
        {
            // Replaces the set in memory only. A later MarkRead writes the whole set to disk
            // unless the store is temporary.
            read = new ReadData { ids = new List<string>(ids) };
            ReadRevision++;
        }
    }
}
