/*
 * Opens the rules panel from the title and checks its text against the core element data: the
 * element list in order, the three beats pairs mapped back through JapaneseName and confirmed by
 * ElementRules.Beats, and both multipliers, then checks that closing the panel removes it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class RulesJobTests
    {
        [Fact]
        public void Rules_OpenFromTitle_ShowsAffinityInElementOrderAndCloses()
        {
            using var game = GameProcess.Start();
            game.SkipTutorialToTitle();
            game.Click("ルール");
            // Literal \n escapes in the screen dump are dropped so that phrases broken across
            // lines still match.
            string text = game.Screen().Replace("\\n", "");

            var elements = new[] { Element.Flame, Element.Aqua, Element.Gale };
            Assert.Contains("（" + string.Join("・", elements.Select(e => e.JapaneseName())) + "）", text);
            var beats = Regex.Matches(text, "(.) は (.) に強")
                .Select(m => (Array.Find(elements, e => e.JapaneseName() == m.Groups[1].Value), Array.Find(elements, e => e.JapaneseName() == m.Groups[2].Value)))
                .ToArray();
            Assert.Equal(new[] { (Element.Aqua, Element.Flame), (Element.Flame, Element.Gale), (Element.Gale, Element.Aqua) }, beats);
            Assert.All(beats, b => Assert.True(ElementRules.Beats(b.Item1, b.Item2)));
            // The format 0.## drops trailing zeros, so a multiplier of 1.50 is expected as 1.5.
            Assert.Contains("有利なら ×" + ElementRules.AdvantageMultiplier.ToString("0.##", CultureInfo.InvariantCulture) +
                "、不利なら ×" + ElementRules.DisadvantageMultiplier.ToString("0.##", CultureInfo.InvariantCulture), text);

            game.Click("閉じる");
            Assert.DoesNotContain("遊び方", game.Screen());
        }
    }
}
