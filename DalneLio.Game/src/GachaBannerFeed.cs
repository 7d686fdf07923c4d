/*
 * Picks the gacha banner to show now from the live-ops feed data, falling back to
 * GachaBanner.Default when there is no client or no data. The clock used is the client's server
 * time when it has one, otherwise the serverNowMs carried in the data. Reasons for rejected rows
 * are collected and logged once per distinct data object.
 */
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Core.Net;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// いま表示するガチャバナー。配信データの「今の1本」を読み、
    /// 取れないときは組み込みの定数行（<see cref="GachaBanner.Default"/>）に戻る
    /// </summary>
    public static class GachaBannerFeed
    {
        /// <summary>最後に警告を吐いた配信回。同じ回のポーリングで同じ行をくり返し吐かない</summary>
        private static object loggedFor;

        public static GachaBanner Current()
        {
            var feed = LiveOpsClient.Instance;
            var data = (feed != null) ? feed.Data : null;
            if (data == null)
                return GachaBanner.Default;

            bool hasServerTime = feed.HasServerTime;
            // Without a synced server time, the data's own snapshot time is used, and Select is
            // told so through the flag.
            long nowMs = hasServerTime ? feed.ServerNowMs : data.serverNowMs;

            // 使えない行の訳は notes に残る
            var notes = new List<string>();
            var banner = GachaBanner.Select(data.gachaBanners, nowMs, hasServerTime, notes);

            // 初めて読んだ配信回では、使わなかった行の訳を1行ずつ残す（同じ回のポーリングでは黙る）
            if (notes.Count > 0 && loggedFor != data)
            {
                loggedFor = data;
                foreach (var note in notes)
                    Debug.LogWarning("[Gacha] 配信のバナーを使いません: " + note);
            }

            return banner;
        }
    }
}
