using System;
using System.Text.RegularExpressions;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class GalleryJobTests
    {
        [Fact]
        public void Gallery_FromTitle_OpensDetailOfOwnedCardsOnly()
        {
            using var game = GameProcess.Start();
            game.SkipTutorialToTitle();
            game.Click("駒図鑑");
            game.WaitFor("▼");
            game.Click("ReadCatcher");   // the gallery's first-visit tip

            // The element tabs are named: their labels are also on every card.
            game.Click("Tab2");
            string water = game.Screen();
            Assert.Contains("深淵の歌姫セイレ", water);
            Assert.DoesNotContain("爆炎術士ボルス", water);

            // A label matches the grid card and the side panel's copy alike, and the topmost (the panel) wins: so the
            // panel is set to セイレ first, and the long press goes to another card.
            game.Click("セイレ");
            game.Do("hold ポポ 1");
            game.WaitFor("キャラ詳細");
            Assert.Contains("泡妖精ポポ", game.Screen());
            game.Click("閉じる");
            game.Do("wait 0.5");
            Assert.DoesNotContain("キャラ詳細", game.Screen());

            // A long press on an unowned card opens nothing; its tap selects it and shows the exchange hint.
            game.Do("hold ？？？ 1");
            string locked = game.Screen().Replace("\\n", "");
            Assert.DoesNotContain("キャラ詳細", locked);
            Assert.Contains("button: まだ持っていません [disabled]", locked);
            var hint = Regex.Match(locked, @"？？？(SSR|SR|R|N) / 水属性まだ持っていないキャラです。ガチャで引くか、交換所でかけら (\d+) ?と交換すると手に入ります。");
            Assert.True(hint.Success, locked);
            Assert.Equal(GachaSystem.ExchangeCost(Enum.Parse<Rarity>(hint.Groups[1].Value)).ToString(), hint.Groups[2].Value);

            game.Click("セイレ");
            game.Click("詳しく見る");
            game.WaitFor("キャラ詳細");
            // The detail (listed below the gallery's side panel) shows the flavour once, in its own block.
            string detail = game.Screen();
            Assert.Single(Regex.Matches(detail.Substring(detail.IndexOf("button: 詳しく見る")), "深い海の底から響く歌声。"));
            game.Do("key Escape");
            game.Do("wait 0.5");
            Assert.DoesNotContain("キャラ詳細", game.Screen());
        }
    }
}
