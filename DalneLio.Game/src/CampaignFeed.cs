/*
 * Works out which campaigns are active at the server clock and memoizes that result, keyed on the
 * live data object and a time window that runs from the evaluation moment to the next campaign
 * start or end.
 */
using DalneLio.Core;
using DalneLio.Core.Net;

namespace DalneLio.Game
{
    /// <summary>
    /// サーバの現在時刻で開催中のキャンペーンを求めるファサード。
    /// <para>
    /// 取得は常に LiveOpsClient から行う。時計はクライアントの ``DateTime`` ではなく
    /// <c>LiveOpsClient.ServerNowMs</c> を使う。結果はメモ化し、データが変わるか、状態が変わり得る次の境界を
    /// 過ぎたときだけ評価し直す。
    /// </para>
    /// </summary>
    public static class CampaignFeed
    {
        static CampaignState cached;
        static object cachedData;
        static long cachedUntilMs;
        static long cachedFromMs;

        /// <summary>いまの状態。サーバの現在時刻が未確定なら <c>CampaignState.None</c>。</summary>
        public static CampaignState State()
        {
            var client = LiveOpsClient.Instance;
            var live = client != null ? client.Data : null;
            // Without data or a known server time it returns None and leaves the cache as it was.
            if (live == null || !client.HasServerTime) return CampaignState.None;
            var now = client.ServerNowMs;
            // Data is compared by reference, so a new object forces a fresh evaluation, and so
            // does a clock that moves back before cachedFromMs.
            if (cached != null && cachedData == live && now >= cachedFromMs && now < cachedUntilMs) return cached;
            cached = Campaigns.Evaluate(live.campaigns, now, BuildInfo.Version);
            cachedData = live;
            cachedFromMs = now;
            // この評価が変わり得る次の境界（いまより後の開始・終了時刻のうち最も早いもの）まで再利用する。
            long nextMs = long.MaxValue;
            foreach (var c in live.campaigns)
            {
                if (c == null) continue;
                if (c.startsAtMs > now && c.startsAtMs < nextMs) nextMs = c.startsAtMs;
                if (c.endsAtMs > now && c.endsAtMs < nextMs) nextMs = c.endsAtMs;
            }
            // Example: now 1000, one campaign ending at 3000 and another starting at 5000 gives
            // 3000, so calls before 3000 reuse the result; with no later boundary the window stays
            // open until the data changes.
            cachedUntilMs = nextMs;
            return cached;
        }
    }
}
