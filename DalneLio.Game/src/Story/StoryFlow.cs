using System;
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;

namespace DalneLio.Game.Story
{
    /// <summary>
    /// ストーリーの流れ（章の扉 → 会話 → 対戦）をつなぐ窓口。
    /// 会話を最後まで読んだら既読に記録して保存する。「読んだ会話を飛ばす」（<see cref="StorySettings.AutoSkipRead"/>）が
    /// 入っていれば、遊びの流れの中の既読の会話はあらすじだけ見せる。読み返し（ストーリー画面のボタン）は飛ばさない。
    /// 早送りは流れのはじめに解除し、流れの中（章の導入 → 戦前の会話）では持ち越す。
    /// </summary>
    public static class StoryFlow
    {
        /// <summary>会話の見出しと対戦ログの表記（例「第2章 2-3 港の暴れん坊」）。</summary>
        public static string Caption(StoryStage stage) =>
            StoryWidgets.ChapterLabel(stage.Chapter) + " " + stage.Id + " " + stage.Title;

        /// <summary>挑戦の前。章の第1話で導入が未読なら章の扉と導入を見せ、続けて戦前の会話、最後に onDone（対戦へ）。</summary>
        public static void PlayBefore(Transform parent, StoryStage stage, PlayerProfile profile, Action onDone)
        {
            // Each public entry point resets fast-forward, but PlayChapter and Talk never do.
            // Fast-forward set during a chapter intro therefore carries on into the pre-battle
            // talk that follows it.
            DialogueOverlay.ResetFastForward();
            // HasRead runs when this delegate is invoked, which is after any chapter intro has
            // closed, not when PlayBefore is called.
            Action before = () => Talk(parent, stage.Before, Caption(stage), stage.Summary,
                StoryReadLog.HasRead(profile, stage, false), () => StoryReadLog.MarkRead(profile, stage, false), onDone);
            // The intro is shown only on stage number 1 and only while it is unread. PlayChapter
            // gets skipRead false here, so an intro reached this way always plays in full.
            if (stage.Number == 1 && !StoryReadLog.HasReadChapter(profile, stage.Chapter, false))
                PlayChapter(parent, profile, StoryData.GetChapter(stage.Chapter), false, false, before);
            else
                before();
        }

        /// <summary>章のはじまりを読み返す。</summary>
        public static void PlayChapterIntro(Transform parent, StoryChapter chapter)
        {
            DialogueOverlay.ResetFastForward();
            PlayChapter(parent, SaveStore.Profile, chapter, false, false, null);
        }

        /// <summary>章の結び（クリアの扉 → 結びの会話）。gift はボス初撃破の一度きりの演出として流すとき（既読なら飛ばせる）。
        /// false は読み返し。</summary>
        public static void PlayChapterOutro(Transform parent, StoryChapter chapter, Action onDone = null, bool gift = false)
        {
            DialogueOverlay.ResetFastForward();
            PlayChapter(parent, SaveStore.Profile, chapter, true, gift, onDone);
        }

        /// <summary>
        /// 話の戦前（after = false）か戦後の会話。fromBattle は対戦の結果から続けて流すとき（既読なら飛ばせる）。
        /// 初めてのクリア直後は撃破済みでも戦後の会話を未読として扱う。
        /// </summary>
        public static void ShowStageDialogue(Transform parent, StoryStage stage, bool after, Action onDone = null,
            bool firstClear = false, bool fromBattle = false)
        {
            DialogueOverlay.ResetFastForward();
            var profile = SaveStore.Profile;
            // Read state counts only for fromBattle. Replays from the story screen pass false and
            // are never auto-skipped.
            bool read = fromBattle && StoryReadLog.HasRead(profile, stage, after, !firstClear);
            Talk(parent, after ? stage.After : stage.Before, Caption(stage), stage.Summary, read,
                () => StoryReadLog.MarkRead(profile, stage, after), onDone);
        }

        /// <summary>章の扉（ChapterCard）を見せてから、導入か結びの会話。skipRead なら既読の会話を飛ばせる。</summary>
        static void PlayChapter(Transform parent, PlayerProfile profile, StoryChapter chapter, bool ending, bool skipRead,
            Action onDone)
        {
            // The read state is taken before the chapter card opens, so marking the talk read
            // later does not change this run.
            bool read = skipRead && StoryReadLog.HasReadChapter(profile, chapter.Id, ending);
            ChapterCard.Show(parent, chapter, ending, () =>
                Talk(parent, ending ? chapter.Outro : chapter.Intro,
                    StoryWidgets.ChapterLabel(chapter.Id) + " " + chapter.Title, null, read,
                    () => StoryReadLog.MarkChapterRead(profile, chapter.Id, ending), onDone));
        }

        /// <summary>会話を出す。最後まで読んだら既読にして保存。既読で自動スキップが入っていれば、あらすじへ（無ければ閉じる）。</summary>
        static void Talk(Transform parent, IReadOnlyList<StoryLine> lines, string caption, string summary, bool read,
            Func<bool> markRead, Action onDone)
        {
            var overlay = DialogueOverlay.Show(parent, lines, onDone, caption, summary, () =>
            {
                // The save is written only when markRead returns true. Reading an already-read
                // talk again does not save.
                if (markRead()) SaveStore.Save();
            });
            // Show may return null, and the skip is applied only to an overlay that opened. It
            // happens right after opening, so the summary is reached straight away.
            if (overlay != null && read && StorySettings.AutoSkipRead) overlay.Skip();
        }
    }
}
