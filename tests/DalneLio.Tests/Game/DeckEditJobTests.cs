/*
 * Drives the deck editor from the title. It filters by element and rarity, adds cards under the
 * two-copy limit and moves the leader with ★. It then saves a named but incomplete deck,
 * auto-builds a full fire deck and deletes the first deck. After each save the test rereads
 * save.json through Decks, so the checks cover what the game wrote to disk, not just what it
 * showed.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class DeckEditJobTests
    {
        /// <summary>
        /// Parses save.json afresh on each call, so each call sees the file as the game last wrote
        /// it, with the decks in their array order.
        /// </summary>
        static JsonElement[] Decks(GameProcess game) =>
            game.ReadJson("save.json").GetProperty("Decks").EnumerateArray().ToArray();

        [Fact]
        public void DeckEdit_FromTitle_FiltersEditsSavesAutoBuildsAndDeletes()
        {
            using var game = GameProcess.Start();
            game.SkipTutorialToTitle();
            game.Click("デッキ編集");

            // 水 × N shows the starter water cards only (the rarity tabs are named: their labels are also on the tiles).
            game.Click("水");
            game.Click("Rarity1");
            string water = game.Screen();
            Assert.Contains("tap: セイレ / セイレ", water);
            Assert.DoesNotContain("ボルス", water);
            // Both filters go back to 全部 and the Rarity0 tab so that the labels clicked next can
            // resolve to cards of any element.
            game.Click("全部");
            game.Click("Rarity0");

            // A third copy is refused; the first card in becomes the leader until ★ moves it.
            game.Click("リン");
            // The tile label carries the copy count, so the second click targets the ×1 tile and
            // the third click targets the ×2 tile, which is then refused.
            game.Click("リン / リン / 回 480 / N / リーダー / ×1");
            game.Click("リン / リン / 回 480 / N / リーダー / ×2");
            game.WaitFor("リンは2枚までです");
            game.Click("セイレ");
            // ★ acts on the deck entry under the pointer, so セイレ's entry, whose label shows 攻 600
            // / N, is hovered first.
            game.Do("hover セイレ / セイレ / 攻 600 / N");
            game.Click("Star");
            game.WaitFor("セイレをリーダーにしました");
            // Clicking a deck entry takes out one copy, so リン goes from two copies to one. That
            // leaves one セイレ and one リン, which matches the two ids checked below.
            game.Click("リン / リン / 回 480 / N");
            // The typed name has 13 characters and the saved one has 12, so the check expects the
            // name field to keep only the first 12.
            game.Do("type NameField 炎と水のためしのデッキです");
            game.Click("保存する");
            game.WaitFor("保存しました（まだ対戦には使えません）");
            var first = Decks(game).Single();
            Assert.Equal("炎と水のためしのデッキで", first.GetProperty("Name").GetString());
            Assert.Equal("a_seire", first.GetProperty("LeaderId").GetString());
            // Both sides are sorted, so the check does not depend on card order.
            Assert.Equal(new[] { "a_seire", "f_rin" }, first.GetProperty("Cards").EnumerateArray().Select(c => c.GetString()).OrderBy(c => c));

            game.Click("＋ 新しいデッキ");
            game.Click("炎中心");
            game.WaitFor("炎を中心に組みました");
            game.Click("保存する");
            game.WaitFor("対戦に使えます");
            // The auto-built deck is the second array entry and must hold exactly 16 cards.
            Assert.Equal(16, Decks(game)[1].GetProperty("Cards").GetArrayLength());

            game.Click("デッキ 1");
            game.Click("このデッキを消す");
            // The first confirmation is cancelled with やめる, and the delete happens only on the
            // second, confirmed with 消す.
            game.Click("やめる");
            game.Click("このデッキを消す");
            game.Click("消す");
            game.WaitFor("デッキを消しました");
            // The deck left is the auto-built one, named マイデッキ2 since no name was typed for it.
            Assert.Equal("マイデッキ2", Decks(game).Single().GetProperty("Name").GetString());
        }
    }
}
