/*
 * Records which story pages a player has read, as string keys in the profile's StoryRead list, and
 * builds the starting list for a new story version. Key and ChapterKey build the keys, and
 * IsValidKey checks a key by stripping a fixed suffix and then checking the head against stage
 * data or the chapter range. MarkRead and MarkChapterRead both go through Add, which creates the
 * list on first use and refuses duplicates. CarryOver keeps the old profile's valid keys in their
 * order, then appends the keys implied by cleared stages.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DalneLio.Core
{
    /// <summary>
    /// ストーリーのページ(会話ページ)の閲覧記録と、新バージョンへの持ち越し。
    ///
    /// 記録はページ単位のキー集合 (<see cref="PlayerProfile.StoryRead"/>): 話ごとに
    /// 戦前・戦後の2ページ、章ごとに導入・結びの2ページ。
    ///
    /// 持ち越しは <see cref="CarryOver"/> で「旧プロフィール所有の有効な StoryRead +
    /// クリア済みの話から導かれるページ」を積む。
    /// </summary>
    public static class StoryReadLog
    {
        public const string BeforeSuffix = ":before";
        public const string AfterSuffix = ":after";
        public const string IntroSuffix = ":intro";
        public const string OutroSuffix = ":outro";
        public const string ChapterPrefix = "c";

        public static string Key(StoryStage stage, bool after)
        {
            // A null stage yields an empty key, which IsValidKey rejects; a stage Id of "1-3" with
            // after set gives "1-3:after".
            return stage == null ? "" : stage.Id + (after ? AfterSuffix : BeforeSuffix);
        }

        public static string ChapterKey(int chapterId, bool outro)
        {
            // Chapter 2 with outro set gives "c2:outro".
            return ChapterPrefix + chapterId.ToString() + (outro ? OutroSuffix : IntroSuffix);
        }

        /// <summary>現行が認識するキー形式(話の戦前・戦後/章の導入・結びの厳密形式)。
        /// 固定接尾辞で終端確認してから剥がす。</summary>
        public static bool IsValidKey(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }

            string head;
            if (TryStrip(key, BeforeSuffix, out head) || TryStrip(key, AfterSuffix, out head))
            {
                StoryStage stage;
                return StoryData.TryGetStage(head, out stage);
            }
            if (TryStrip(key, IntroSuffix, out head) || TryStrip(key, OutroSuffix, out head))
            {
                // NumberStyles.None rejects signs and whitespace, and rebuilding the key rejects
                // non-canonical digits: "c02:intro" parses to 2 but rebuilds as "c2:intro", so it
                // fails.
                if (head.StartsWith(ChapterPrefix, System.StringComparison.Ordinal)
                    && int.TryParse(head.Substring(ChapterPrefix.Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int id))
                {
                    return id >= 1 && id <= StoryData.ChapterCount
                        && key == ChapterKey(id, outro: key.EndsWith(OutroSuffix,
                            System.StringComparison.Ordinal));
                }
            }
            return false;
        }

        static bool TryStrip(string key, string suffix, out string head)
        {
            head = null;
            // The length check stops a bare suffix such as ":before" from yielding an empty head.
            if (!key.EndsWith(suffix, System.StringComparison.Ordinal)
                || key.Length <= suffix.Length) { return false; }
            head = key.Substring(0, key.Length - suffix.Length);
            return true;
        }

        // ---------- 判定 ----------

        public static bool HasRead(PlayerProfile p, StoryStage stage, bool after,
            bool countCleared = true)
        {
            if (p == null || stage == null) { return false; }
            // Passing countCleared as false asks only about pages actually recorded, ignoring
            // clears.
            if (countCleared && p.IsStageCleared(stage.Id)) { return true; } // 撃破済みは読んだ扱い
            return p.StoryRead != null && p.StoryRead.Contains(Key(stage, after));
        }

        public static bool HasReadChapter(PlayerProfile p, int chapterId, bool outro)
        {
            // Returns false when the profile or its list is null; the chapter range is not checked
            // here.
            return p?.StoryRead != null && p.StoryRead.Contains(ChapterKey(chapterId, outro));
        }

        public static bool MarkRead(PlayerProfile p, StoryStage stage, bool after)
        {
            // Returns false for a null stage or profile and also for an already recorded key, so
            // false does not say which case happened.
            return stage != null && Add(p, Key(stage, after));
        }

        public static bool MarkChapterRead(PlayerProfile p, int chapterId, bool outro)
        {
            return chapterId >= 1 && chapterId <= StoryData.ChapterCount
                && Add(p, ChapterKey(chapterId, outro));
        }

        static bool Add(PlayerProfile p, string key)
        {
            if (p == null) { return false; }
            if (p.StoryRead == null) { p.StoryRead = new List<string>(); }
            // Contains is a linear scan of the list, which keeps each key at most once.
            if (p.StoryRead.Contains(key)) { return false; }
            p.StoryRead.Add(key);
            return true;
        }

        /// <summary>ストーリー新バージョンの持ち越し初期値。
        /// 旧プロフィール所有の有効キー + クリア済みの話から導かれるページ一式
        /// (戦前・戦後、第1話なら章の導入、ボス話なら章の結び)を重複なく積む。</summary>
        public static List<string> CarryOver(PlayerProfile old)
        {
            var keys = new List<string>();
            if (old == null) { return keys; }

            if (old.StoryRead != null)
            {
                foreach (string k in old.StoryRead)
                {
                    // Keys that IsValidKey rejects are dropped, and repeated keys collapse to
                    // their first position.
                    if (IsValidKey(k) && !keys.Contains(k)) { keys.Add(k); }
                }
            }
            foreach (var stage in StoryData.Stages)
            {
                // Clearing a stage implies both of its pages were read, even if they were never
                // recorded.
                if (!old.IsStageCleared(stage.Id)) { continue; }
                foreach (string k in new[] { Key(stage, false), Key(stage, true) })
                {
                    if (!keys.Contains(k)) { keys.Add(k); }
                }
                // A chapter's stage numbered 1 implies its intro was read, and a boss stage
                // implies its outro was read.
                if (stage.Number == 1 && !keys.Contains(ChapterKey(stage.Chapter, false)))
                { keys.Add(ChapterKey(stage.Chapter, false)); }
                if (stage.IsBoss && !keys.Contains(ChapterKey(stage.Chapter, true)))
                { keys.Add(ChapterKey(stage.Chapter, true)); }
            }
            return keys;
        }
    }
}
