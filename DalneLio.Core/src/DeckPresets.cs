/*
 * Holds four fixed prebuilt decks and finds one by id. Three are built by Twice, which repeats an
 * eight-id list to make sixteen entries with two copies of each; the mixed deck spells out its
 * sixteen ids directly, with a_shizuku as its only doubled card. Get scans the list in order and
 * throws for an id that is not listed.
 */
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// Ready-made decks for the quick battles before a player builds their own, each a sixteen-card list.
    /// </summary>
    public static class DeckPresets
    {
        public static readonly IReadOnlyList<DeckDefinition> All = new List<DeckDefinition>
        {
            new DeckDefinition(
                "flame",
                "紅蓮の進軍",
                "f_kaen",
                Twice("f_kaen", "f_akane", "f_bors", "f_garo", "f_ryuu", "f_rin", "f_ember", "f_hibana"),
                "攻撃力の高い炎の駒で一気に攻める攻撃型デッキ。"),

            new DeckDefinition(
                "aqua",
                "蒼海の守り",
                "a_marina",
                Twice("a_marina", "a_shizuku", "a_kai", "a_yuki", "a_seire", "a_toudo", "a_nami", "a_popo"),
                "高いHPと回復でじっくり戦う耐久型デッキ。"),

            new DeckDefinition(
                "gale",
                "疾風の連撃",
                "g_sora",
                Twice("g_sora", "g_arashi", "g_hayate", "g_raiden", "g_tsubasa", "g_kogarashi", "g_fuu", "g_kasumi"),
                "挟み撃ちの共鳴スキルで連続攻撃するデッキ。"),

            new DeckDefinition(
                "mixed",
                "三界の調和",
                "a_shizuku",
                new List<string>
                {
                    "a_shizuku", "a_shizuku", "a_marina", "f_rin", "f_akane", "f_garo", "f_ember", "f_bors",
                    "a_yuki", "a_kai", "a_seire", "a_nami", "g_hayate", "g_raiden", "g_tsubasa", "f_hibana",
                },
                "三属性をバランスよく混ぜ、回復で粘るデッキ。"),
        };

        private static List<string> Twice(params string[] ids)
        {
            // Capacity is exactly the final count, because the ids are appended twice.
            var list = new List<string>(ids.Length * 2);
            list.AddRange(ids);
            // Copies follow the whole first pass rather than sitting side by side: ids a, b give
            // a, b, a, b.
            list.AddRange(ids);
            return list;
        }

        public static DeckDefinition Get(string id)
        {
            foreach (var deck in All)
            {
                if (deck.Id == id) return deck;
            }
            // A null or mistyped id reaches here too, since every listed deck has a non-null id.
            throw new KeyNotFoundException("Unknown deck id: " + id);
        }
    }
}
