/*
 * Decides when to nudge a player who is not signed in toward creating an account, and supplies the
 * heading text for each reason the nudge is raised. CanSuggest gates on sign-in state, the count
 * of "later" answers, and the time of the last prompt, and ShouldSuggestOnTitle adds checks for an
 * active tutorial and any prior play. NoteShown and NoteLater write back into the PlayerProfile
 * fields that CanSuggest reads, so callers record each display and each dismissal to keep the gate
 * accurate.
 */
using System;
using DalneLio.Core.Net;

namespace DalneLio.Core
{
    /// <summary>
    /// 登録の案内を出すかどうかの判定。
    /// サインインは任意だが、チュートリアルが終わった未登録者にたまに勧める。
    /// </summary>
    public static class AccountPrompt
    {
        /// <summary>前回の案内から次の案内までの間隔（ミリ秒）。</summary>
        public const long IntervalMs = 259200000L; // 3日

        /// <summary>これ以上は「あとで」を覚えない（しつこくしない）。</summary>
        public const int MaxLater = 3;

        /// <summary>案内の見出し文。</summary>
        public static string ReasonText(AccountReason r)
        {
            // Tutorial and Title share one message, and any other value, including an integer cast
            // to AccountReason that has no member, falls through to the generic sign-in text.
            switch (r)
            {
                case AccountReason.Gacha:
                    return "引いたキャラを失わないよう、アカウントに保存してから引きます";
                case AccountReason.Online:
                    return "オンラインではアカウントで対戦の記録を残します";
                case AccountReason.Claim:
                    return "受け取りはアカウントに記録します";
                case AccountReason.Tutorial:
                case AccountReason.Title:
                    return "スマホとパソコンで、同じデータで遊べるようになります";
                default:
                    return "ログインすると、別の端末でも同じアカウントで遊べます";
            }
        }

        /// <summary>案内の理由（どこから出たか）の数値。</summary>
        public static int MetricValue(AccountReason r)
        {
            // The reported value is the enum's underlying integer, so renumbering or reordering
            // AccountReason members changes what gets recorded.
            return (int)r;
        }

        /// <summary>
        /// 今の状態で、案内を出してよいか。
        /// 未ログインで、「あとで」が上限に達しておらず、前回の案内から間隔が空いていれば出してよい。
        /// </summary>
        public static bool CanSuggest(PlayerProfile p, bool loggedIn, long nowMs)
        {
            if (p == null || loggedIn)
            {
                return false;
            }

            // NoteLater stops counting at MaxLater, so once a player has answered "later" three
            // times this branch blocks every future suggestion.
            if (p.RegisterPromptLater >= MaxLater)
            {
                return false;
            }

            // The prompt time is stored in whole minutes, so it is converted back to milliseconds
            // here; a stored 2 gives last = 120000.
            long last = p.RegisterPromptAtMin * 60000L;
            // Zero means no prompt was ever noted. If nowMs is earlier than last, for example
            // after the clock moved back, the wait is skipped and the prompt is allowed.
            if (p.RegisterPromptAtMin > 0 && nowMs - last < IntervalMs && nowMs >= last)
            {
                return false;
            }

            return true;
        }

        /// <summary>タイトル画面に案内を添えてよいか（触る前には勧めない）。</summary>
        public static bool ShouldSuggestOnTitle(PlayerProfile p, bool loggedIn, long nowMs)
        {
            if (!CanSuggest(p, loggedIn, nowMs))
            {
                return false;
            }

            if (TutorialProgress.IsActive(p))
            {
                return false;
            }

            // 一度もプレイしていなければ出さない
            return p.TotalPulls > 0 || (p.StoryCleared != null && p.StoryCleared.Count > 0);
        }

        /// <summary>案内を出した時刻（分に丸めて保存する）。</summary>
        public static void NoteShown(PlayerProfile p, long nowMs)
        {
            if (p == null)
            {
                return;
            }

            // Integer division floors to the minute, so nowMs 125000 stores 2. Negative times
            // clamp to 0, which CanSuggest reads as never shown, and large times are capped at
            // int.MaxValue.
            p.RegisterPromptAtMin = (int)Math.Min(int.MaxValue, Math.Max(0L, nowMs / 60000L));
        }

        public static void NoteLater(PlayerProfile p)
        {
            if (p == null)
            {
                return;
            }

            // The cap keeps the counter at MaxLater instead of growing past it.
            if (p.RegisterPromptLater < MaxLater)
            {
                p.RegisterPromptLater++;
            }
        }

        /// <summary>タイトル画面の「サインイン」に付き出し表示を出すかどうか。</summary>
        public static bool ShowTitleBadge(bool loggedIn)
        {
            return !loggedIn;
        }
    }
}
