/*
 * Defines the names of the known limited-time campaign kinds, and a snapshot holding the adjusted
 * coin rate, the daily free pulls and the active campaign list. None is one shared snapshot with
 * the defaults: 100 percent coins, one free pull and no campaigns.
 */
using System.Collections.Generic;
using DalneLio.Core.Net;

namespace DalneLio.Core
{
    /// <summary>
    /// 期間限定企画の種類。
    /// </summary>
    public static class CampaignKinds
    {
        /// <summary>コインを早く貯める。</summary>
        public const string CoinBoost = "coin_boost";

        /// <summary>引き直しを増やす。</summary>
        public const string FreePulls = "free_pulls";

        /// <summary>配布。</summary>
        public const string Gift = "gift";

        /// <summary>お知らせ。</summary>
        public const string Notice = "notice";

        public static bool IsKnown(string kind)
        {
            // Matching is exact and case-sensitive against All, and null is never known.
            return System.Array.IndexOf(All, kind) >= 0;
        }

        /// <summary>
        /// IsKnown reads this array, so a kind added above must also be listed here to be
        /// recognized.
        /// </summary>
        public static readonly string[] All = { CoinBoost, FreePulls, Gift, Notice };
    }

    /// <summary>
    /// 期間限定企画の補正を計算するためのスナップショット。
    /// </summary>
    public sealed class CampaignState
    {
        /// <summary>貯まる速さの倍率をパーセントで（100=通常）。</summary>
        public int CoinPercent = 100;

        /// <summary>1日あたりの無料の引き直し回数。</summary>
        public int FreePullsPerDay = 1;

        /// <summary>企画がないときのスナップショット。</summary>
        public static readonly CampaignState None = new CampaignState();

        /// <summary>開催中の企画。</summary>
        public readonly List<CampaignDto> Active = new List<CampaignDto>();
    }
}
