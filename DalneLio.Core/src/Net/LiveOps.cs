/*
 * Live-operations snapshot from the server: its current time and game day, minimum and current app
 * and catalog versions, and the active news items, gacha banners and campaigns. Lists and strings
 * start empty, and welcomeBonusCoins starts at -1 rather than 0.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    /// <summary>開催中の催し（告知・ガチャ・キャンペーン）とサーバーの時刻</summary>
    [Serializable]
    public sealed class LiveOpsDto
    {
        public long serverNowMs;
        public int  gameDay;
        public long nextGameDayMs;
        public bool accounts;

        public string minAppVersion = "";
        public string catalogVersion = "";
        public string appVersion = "";
        public List<NewsItemDto> news = new List<NewsItemDto>();

        public List<GachaBannerDto> gachaBanners = new List<GachaBannerDto>();

        /// <summary>開催中のキャンペーン。</summary>
        public List<CampaignDto> campaigns = new List<CampaignDto>();

        public int    welcomeBonusCoins = -1;
        public string artManifest       = "";
    }

    [Serializable]
    public sealed class NewsItemDto
    {
        public string id = "";
        /// <summary>
        /// kind starts as info rather than empty.
        /// </summary>
        public string kind = "info";
        public string title = "";
        public string body = "";
        public long   startsAtMs;
        public long   endsAtMs;
        public int    priority;
        public string url = "";
        public string urlLabel = "";
        public string minAppVersion = "";
    }
}
