/*
 * Converts card definitions to and from the serializable CardDefDto form used on the wire. Going
 * out, ToDto writes enums by name and turns null strings and skills into empty values. Coming in,
 * FromDto rejects bad IDs, clips text, and replaces unknown enum names with defaults or a
 * no-effect skill, so a definition it cannot fully read still loads. ForDecks gathers the built-in
 * definitions that a set of decks uses. ApplyMatchOverride feeds decoded definitions into
 * CardDatabase as a per-match overlay, and clears it when none decode.
 */
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// カードの定義を送受信の形にする。
    /// </summary>
    public static class CardDefCodec
    {
        /// <summary>一度に送るカードの数の上限</summary>
        public const int MaxCards = 64;

        /// <summary>文字列の長さの上限</summary>
        public const int MaxTextLength = 200;

        public static CardDefDto ToDto(CardDefinition c)
        {
            // Unlike FromDto, a null card here is a caller error, not a null result.
            if (c == null) throw new System.ArgumentNullException("c");
            return new CardDefDto
            {
                id = c.Id ?? "", name = c.Name ?? "", shortName = c.ShortName ?? "",
                element = c.Element.ToString(), role = c.Role.ToString(),
                rarity = c.Rarity.ToString(), power = c.Power,
                placeSkill = SkillToDto(c.PlaceSkill), comboSkill = SkillToDto(c.ComboSkill),
                leaderSkill = LeaderToDto(c.LeaderSkill), flavor = c.Flavor ?? "",
                released = c.Released, limited = c.Limited
            };
        }

        static SkillDefDto SkillToDto(SkillDef s)
        {
            // A missing skill becomes an empty DTO whose effect is "". SkillFromDto maps that back
            // to null, so a missing skill stays missing after a round trip.
            if (s == null) return new SkillDefDto();
            return new SkillDefDto
            {
                effect = s.Effect.ToString(), value = s.Value, turns = s.Turns,
                condition = s.Condition.ToString(), conditionValue = s.ConditionValue,
                text = s.Describe()
            };
        }

        static LeaderSkillDefDto LeaderToDto(LeaderSkillDef l)
        {
            if (l == null) return new LeaderSkillDefDto();
            return new LeaderSkillDefDto
            {
                effect = l.Effect.ToString(), percent = l.Percent,
                element = l.Element.ToString(), text = l.Describe()
            };
        }

        /// <summary>受けた形が正しくなければ null</summary>
        public static CardDefinition FromDto(CardDefDto d)
        {
            // An ID that fails IsValidId, such as "Fire-1" or a 41-character ID, makes the whole
            // card null.
            if (d == null || !IsValidId(d.id)) return null;
            string name = Clip(d.name), shortName = Clip(d.shortName);
            // 名前がなければ ID を、略名がなければ名前を使う
            if (name.Length == 0) name = d.id;
            if (shortName.Length == 0) shortName = name;
            // Unreadable element, role and rarity fall back to Flame, Attack and N. Power and the
            // two flags are copied as received.
            return new CardDefinition(
                d.id, name, shortName,
                ParseEnum(d.element, Element.Flame), ParseEnum(d.role, Role.Attack),
                d.power, SkillFromDto(d.placeSkill), SkillFromDto(d.comboSkill),
                LeaderFromDto(d.leaderSkill), Clip(d.flavor),
                ParseEnum(d.rarity, Rarity.N), d.released, d.limited);
        }

        static SkillDef SkillFromDto(SkillDefDto s)
        {
            if (s == null || string.IsNullOrEmpty(s.effect)) return null;
            SkillEffect effect;
            // 読めない効果や条件は、効果なしにして説明の文だけ見せる
            bool effectKnown = TryParseEnum(s.effect, out effect);
            // An empty condition counts as valid and becomes Always through ParseEnum's fallback.
            // A non-empty unknown condition marks the skill unreadable.
            bool condOk = string.IsNullOrEmpty(s.condition) || TryParseEnum<SkillCondition>(s.condition, out _);
            SkillCondition cond = ParseEnum(s.condition, SkillCondition.Always);
            string text = Clip(s.text);
            // Either failure neutralizes the skill but keeps value, turns and conditionValue. A
            // stock text is substituted only when none was sent.
            if (!effectKnown || !condOk)
            {
                effect = SkillEffect.None;
                cond = SkillCondition.Always;
                if (text.Length == 0) text = "（このアプリの版では説明を出せないスキル）";
            }
            return new SkillDef(effect, s.value, s.turns, cond, s.conditionValue, text);
        }

        static LeaderSkillDef LeaderFromDto(LeaderSkillDefDto l)
        {
            if (l == null || string.IsNullOrEmpty(l.effect)) return null;
            LeaderEffect effect;
            bool effectOk = TryParseEnum(l.effect, out effect);
            string text = Clip(l.text);
            if (!effectOk)
            {
                effect = LeaderEffect.None;
                if (text.Length == 0) text = "（このアプリの版では説明を出せない旗印スキル）";
            }
            // An unreadable leader element still falls back to Flame without neutralizing the
            // effect, unlike the skill case.
            return new LeaderSkillDef(effect, l.percent, ParseEnum(l.element, Element.Flame), text);
        }

        /// <summary>デッキに入っているカードの定義を、重複なく MaxCards まで集める</summary>
        public static List<CardDefDto> ForDecks(params DeckDefinition[] decks)
        {
            // seen is shared across all decks, so a card used in several decks is sent once.
            var list = new List<CardDefDto>();
            var seen = new HashSet<string>();
            if (decks == null) return list;
            foreach (DeckDefinition d in decks)
            {
                if (d == null) continue;
                // Each deck's leader is collected before its cards, so leaders are not crowded out
                // by that deck's own cards.
                Collect(d.LeaderId, seen, list);
                if (d.Cards != null) foreach (string id in d.Cards) Collect(id, seen, list);
            }
            return list;
        }

        static void Collect(string id, HashSet<string> seen, List<CardDefDto> list)
        {
            // Once the list holds MaxCards, later IDs are ignored without being marked as seen.
            if (string.IsNullOrEmpty(id) || list.Count >= MaxCards) return;
            // IDs are marked seen even when no built-in definition exists, so an unknown ID is
            // looked up only once.
            if (!seen.Add(id)) return;
            CardDefinition c;
            if (CardDatabase.TryGetBuiltIn(id, out c)) list.Add(ToDto(c));
        }

        /// <summary>
        /// 相手のカードの定義を、対戦の間だけ重ねる。
        /// 読める定義がひとつもなければ、重ねたものを消す。
        /// </summary>
        public static int ApplyMatchOverride(string key, List<CardDefDto> cards)
        {
            // An empty key returns 0 and leaves any existing override in place. An all-invalid
            // list, by contrast, clears it.
            if (string.IsNullOrEmpty(key)) return 0;
            var defs = new List<CardDefinition>();
            if (cards != null)
                foreach (CardDefDto c in cards)
                {
                    // The cap applies to decoded cards, not to input entries, so invalid entries
                    // are skipped without using up slots.
                    if (defs.Count >= MaxCards) break;
                    CardDefinition d = FromDto(c);
                    if (d != null) defs.Add(d);
                }
            if (defs.Count == 0) { CardDatabase.ClearMatchOverride(); return 0; }
            CardDatabase.SetMatchOverride(key, defs);
            return defs.Count;
        }

        /// <summary>カードの ID に使える文字（小文字の英数字とアンダースコア、40 文字まで）</summary>
        public static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
            foreach (char ch in id)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_')) return false;
            return true;
        }

        static string Clip(string s)
        {
            // Clip also turns null into empty, which the Length checks in the callers depend on.
            s = (s ?? "").Replace("<", "").Replace(">", "");  // タグを書き込まれないよう
            // Texts are cut to their first 200 UTF-16 code units.
            return s.Length > MaxTextLength ? s.Substring(0, MaxTextLength) : s;
        }

        static T ParseEnum<T>(string s, T fallback) where T : struct
        {
            T v;
            return TryParseEnum<T>(s, out v) ? v : fallback;
        }

        /// <summary>
        /// 数字で書いた値や、定義にない値は読めないものとする。
        /// </summary>
        static bool TryParseEnum<T>(string s, out T value) where T : struct
        {
            value = default(T);
            // ignoreCase is false, so names are case-sensitive: "flame" does not parse as
            // Element.Flame.
            if (string.IsNullOrEmpty(s) || !System.Enum.TryParse<T>(s, false, out value)) return false;
            // Enum.TryParse also accepts numeric strings and comma-joined names. IsDefined rejects
            // combinations and undefined numbers, and the first-character check rejects numbers
            // such as "2" or "-1" even when defined.
            return System.Enum.IsDefined(typeof(T), value) && !char.IsDigit(s[0]) && s[0] != '-';
        }
    }

    [System.Serializable]
    public sealed class CampaignDto
    {
        public string id = "";
        public string kind = "";
        public string title = "";
        public string body = "";
        public long startsAtMs;
        public long endsAtMs;
        public int coinPercent;
        public int extraFreePulls;
        public int giftCoins;
        public string minAppVersion = "";
        public int giftSchema;
        public string giftCardId = "";
    }
}
