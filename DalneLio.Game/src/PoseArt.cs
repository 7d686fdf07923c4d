using System.Collections.Generic;
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 全身の決めポーズ（580×870）。<c>ArtRoot/poses/&lt;id&gt;_1.png</c> から番号順に、欠けた番号で止める。
    /// </summary>
    public static class PoseArt
    {
        /// <summary>そのキャラのポーズを全部。無ければ空のリスト。</summary>
        public static List<Sprite> All(string cardId)
        {
            var list = new List<Sprite>();
            if (string.IsNullOrEmpty(cardId)) return list;
            for (int n = 1; ; n++)
            {
                var sprite = Portraits.Load("poses/" + cardId + "_" + n + ".png");
                if (sprite == null) break;
                list.Add(sprite);
            }
            return list;
        }

        public static bool Has(string cardId) =>
            !string.IsNullOrEmpty(cardId) && Portraits.Load("poses/" + cardId + "_1.png") != null;
    }
}
