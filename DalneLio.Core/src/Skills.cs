/*
 * Data classes for piece skills and leader skills, with get-only properties set once in their
 * constructors, plus text rendering. Each Describe returns the stored Text when it is non-empty
 * and otherwise builds Japanese text from the enum values and numbers.
 */
namespace DalneLio.Core
{
    /// <summary>駒のスキル1つ。記述式ではなくテーブル駆動。</summary>
    public sealed class SkillDef
    {
        public SkillEffect Effect { get; }
        public int Value { get; }          // ダメージ量・回復量・倍率％（AttackBuff/Shield）・毒加算
        public int Turns { get; }          // 持続手数・毒ターン数
        public SkillCondition Condition { get; }
        public int ConditionValue { get; }
        public string Text { get; }        // 説明文（省略時は組み立てて表示）

        /// <summary>
        /// Defaults give an unconditional skill with 0 turns.
        /// </summary>
        public SkillDef(SkillEffect effect, int value, int turns = 0,
            SkillCondition condition = SkillCondition.Always, int conditionValue = 0, string text = null)
        {
            Effect = effect;
            Value = value;
            Turns = turns;
            Condition = condition;
            ConditionValue = conditionValue;
            // A null text becomes empty, which Describe treats as a request to generate the text.
            Text = text ?? string.Empty;
        }

        /// <summary>説明文。Text が空なら条件と効果から組み立てる。</summary>
        public string Describe()
        {
            if (Text.Length > 0) return Text;
            return DescribeCondition() + DescribeEffect();
        }

        public string DescribeCondition()
        {
            switch (Condition)
            {
                case SkillCondition.OnCorner: return "角に置くと、";
                case SkillCondition.OnEdge: return "辺に置くと、";
                case SkillCondition.OwnHpHalfOrLess: return "自分のHPが半分以下なら、";
                // ConditionValue is read only for FlipsAtLeast.
                case SkillCondition.FlipsAtLeast: return ConditionValue + "枚以上裏返すと、";
                // Always, and any condition not listed, adds no prefix.
                default: return string.Empty;
            }
        }

        public string DescribeEffect()
        {
            switch (Effect)
            {
                case SkillEffect.Damage: return "相手に" + Value + "ダメージ";
                case SkillEffect.DamagePerFlip: return "裏返した枚数×" + Value + "のダメージ";
                case SkillEffect.Heal: return "HPを" + Value + "回復";
                case SkillEffect.HealPerFlip: return "裏返した枚数×" + Value + "回復";
                case SkillEffect.Drain: return "相手に" + Value + "ダメージ、与えた量の半分を回復";
                // Turns appears in the text only for AttackBuff and Poison.
                case SkillEffect.AttackBuff: return "次の" + Turns + "手、与えるダメージ+" + Value + "%";
                case SkillEffect.Shield: return "次の相手の手番、受けるダメージ-" + Value + "%";
                case SkillEffect.Poison: return "毒：相手の番の始めに" + Value + "ダメージ×" + Turns + "回";
                default: return "なし";
            }
        }
    }

    /// <summary>リーダースキル。</summary>
    public sealed class LeaderSkillDef
    {
        public LeaderEffect Effect { get; }
        public Element Element { get; }    // ElementPowerUp の属性
        public int Percent { get; }        // 増減幅（+25% は 25）
        public string Text { get; }

        /// <summary>
        /// The default Flame element only matters when Effect is ElementPowerUp.
        /// </summary>
        public LeaderSkillDef(LeaderEffect effect, int percent, Element element = Element.Flame, string text = null)
        {
            Effect = effect;
            Percent = percent;
            Element = element;
            Text = text ?? string.Empty;
        }

        /// <summary>倍率（+25% なら 1.25）。</summary>
        public float Multiplier => 1f + Percent / 100f;

        /// <summary>説明文。Text が空なら効果から組み立てる。</summary>
        public string Describe()
        {
            if (Text.Length > 0) return Text;
            switch (Effect)
            {
                // The element's display name comes from ElementRules.JapaneseName.
                case LeaderEffect.ElementPowerUp:
                    return ElementRules.JapaneseName(Element) + "属性の駒が与えるダメージ+" + Percent + "%";
                case LeaderEffect.MaxHpUp: return "最大HP+" + Percent + "%";
                case LeaderEffect.HealUp: return "回復量+" + Percent + "%";
                case LeaderEffect.ComboUp: return "共鳴スキルの効果+" + Percent + "%";
                default: return "なし";
            }
        }
    }

}
