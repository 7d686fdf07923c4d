/*
 * Serializable card definitions. CardDefDto holds a card's identity, element, role, power and
 * rarity, together with one place skill, one combo skill and one leader skill as nested DTOs. The
 * nested skills start as empty objects rather than null, and released starts true.
 */
using System;

/*
 * ---------------------------------------------------------------------------
 * カード定義を運ぶ DTO。
 * ---------------------------------------------------------------------------
 */

namespace DalneLio.Core.Net
{
    /// <summary>スキル 1 つ分。</summary>
    [Serializable]
    public sealed class SkillDefDto
    {
        public string effect = "";
        public int    value;
        public int    turns;
        public string condition = "";
        public int    conditionValue;
        public string text = "";
    }

    [Serializable]
    public sealed class LeaderSkillDefDto
    {
        public string effect = "";
        public int    percent;
        public string element = "";
        public string text = "";
    }

    /// <summary>
    /// カード 1 枚分の定義。
    /// </summary>
    [Serializable]
    public sealed class CardDefDto
    {
        public string id = "";
        public string name = "";
        public string shortName = "";
        public string element = "";
        public string role = "";
        public int    power;
        public string rarity = "";
        /// <summary>
        /// Both skill slots start allocated, so a card with no skill still carries an empty
        /// SkillDefDto with an empty effect string.
        /// </summary>
        public SkillDefDto placeSkill = new SkillDefDto();
        public SkillDefDto comboSkill = new SkillDefDto();
        public LeaderSkillDefDto leaderSkill = new LeaderSkillDefDto();
        /// <summary>限定</summary>
        public bool   limited;
        public string flavor = "";
        public bool   released = true;
    }
}
