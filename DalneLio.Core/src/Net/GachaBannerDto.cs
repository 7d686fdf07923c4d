/*
 * One active gacha banner as a serializable record: display text, single and ten-pull costs, a
 * pity limit, four rarity rates, start and end times, and lists of weighted pickups, featured card
 * ids and limited card ids, all starting empty rather than null.
 */
using System;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// 開催中のガチャ 1 つ分。
    /// </summary>
    [Serializable]
    public sealed class GachaBannerDto
    {
        public string id = "";
        public string name = "";
        public string subtitle = "";
        public string tag = "";
        public int    singleCost;
        public int    tenCost;
        public int    pityLimit;
        public int    rateN, rateR, rateSR, rateSSR;
        public long   startsAtMs;
        public long   endsAtMs;
        public System.Collections.Generic.List<GachaPickupDto> pickups = new System.Collections.Generic.List<GachaPickupDto>();
        public System.Collections.Generic.List<string> featured      = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> limitedCards  = new System.Collections.Generic.List<string>();
    }
}
