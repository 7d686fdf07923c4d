/*
 * A plain serializable record of a saved deck: a name, a leader card id and a list of piece ids.
 * Clone copies the list so edits to the copy leave the original unchanged, and CountOf counts
 * copies of one id.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// 自分のデッキ（編成）の中身。
    /// </summary>
    [Serializable]
    public sealed class MyDeck
    {
        public string Name = "";                       // 編成名
        public string LeaderId = "";                    // リーダー（パートナー）のカードID
        public List<string> Cards = new List<string>();   // 駒のカードID

        public MyDeck Clone()
        {
            return new MyDeck
            {
                Name = Name,
                LeaderId = LeaderId,
                Cards = new List<string>(Cards ?? new List<string>()),
            };
        }

        public int CountOf(string cardId)
        {
            int n = 0;
            if (Cards == null) return 0;
            foreach (var c in Cards) if (c == cardId) n++;
            return n;
        }
    }
}
