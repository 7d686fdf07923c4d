/*
 * Defines the three-way element cycle and turns a matchup into a damage multiplier. Beats checks
 * one direction of the cycle, and Multiplier asks it both ways: the winner gets 1.03, the loser
 * 0.98, and any other pair 1.
 */
namespace DalneLio.Core;

/// <summary>属性関係: 炎は風に有利、風は水に有利、水は炎に有利</summary>
public static class ElementRules
{
    public const float AdvantageMultiplier = 1.03f;
    public const float DisadvantageMultiplier = 0.98f;

    public static bool Beats(Element attacker, Element defender) =>
        attacker == Element.Flame && defender == Element.Gale
        || attacker == Element.Gale && defender == Element.Aqua
        || attacker == Element.Aqua && defender == Element.Flame;

    public static float Multiplier(Element attacker, Element defender)
    {
        if (Beats(attacker, defender))
        {
            return AdvantageMultiplier;
        }
        // This runs only after the advantage case fails. Equal elements, or any pair outside the
        // cycle, fall through to 1.
        return Beats(defender, attacker) ? DisadvantageMultiplier : 1f;
    }

    /// <summary>日本語名（ステップ 6 の台詞用）</summary>
    public static string JapaneseName(this Element e) => e switch
    {
        Element.Flame => "炎",
        Element.Aqua => "水",
        Element.Gale => "風",
        _ => "?",
    };
}
