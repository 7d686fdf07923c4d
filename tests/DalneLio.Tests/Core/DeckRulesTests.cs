/*
 * These tests check the deck rules against a fresh profile. They cover the auto-built deck and its
 * saving, the reason shown when a card can't be added, and a validation that lists every problem
 * in a fixed order. They also check building a battle definition from a profile's saved deck slot.
 */
using System.Collections.Generic;
using System.Linq;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests
{
    public class DeckRulesTests
    {
        /// <summary>
        /// A deck named "t" with the given leader and card ids, taken as they are without checks.
        /// </summary>
        static MyDeck Deck(string leader, params string[] cards) => new MyDeck { Name = "t", LeaderId = leader, Cards = cards.ToList() };

        [Fact]
        public void AutoBuildSaveAndBuildForBattle()
        {
            var p = PlayerProfile.CreateNew();
            var deck = DeckRules.AutoBuild(p, Element.Flame);
            Assert.Equal("炎のおまかせ", deck.Name);
            Assert.Equal(new[] { "f_ryuu", "f_rin", "f_bors", "f_ember", "a_seire", "a_toudo", "g_fuu", "g_kogarashi" },
                deck.Cards.Take(8));
            // The auto-built deck is the same eight ids twice, 16 cards in all, so adding any
            // further card is refused as full.
            Assert.Equal(deck.Cards.Take(8), deck.Cards.Skip(8));
            Assert.Equal("デッキがいっぱいです", DeckRules.AddBlockReason(deck, "a_popo", p));
            Assert.True(p.SetDeck(0, deck));

            Assert.True(DeckRules.TryBuildFromProfile(p, 0, out var def, out var v), v.FirstMessage);
            // The battle definition's id is "my" plus the slot index.
            Assert.Equal("my0", def.Id);
            Assert.Equal(16, def.Cards.Count);
            Assert.Contains(def.LeaderId, def.Cards);
        }

        [Fact]
        public void Validate_ListsEveryProblemWithItsMessage()
        {
            var p = PlayerProfile.CreateNew();
            // 17 cards, one over the 16 allowed: three f_ryuu, an unknown id, the unowned a_mio,
            // and a leader g_fuu that is not in the list.
            var bad = Deck("g_fuu", "f_ryuu", "f_ryuu", "f_ryuu", "zzz", "a_mio",
                "f_bors", "f_bors", "f_rin", "f_rin", "f_ember", "f_ember", "a_seire", "a_seire", "a_toudo", "a_toudo", "a_popo", "a_popo");
            var v = DeckRules.Validate(bad, p);
            Assert.Equal(new[] { "1枚多すぎます", "リュウは2枚までです", "知らないキャラが入っています", "未所持のミオが入っています", "リーダーがデッキにいません" },
                v.Issues.Select(i => i.Message));
            Assert.Equal(new[] { DeckProblem.TooManyCards, DeckProblem.TooManyCopies, DeckProblem.UnknownCard, DeckProblem.NotOwned, DeckProblem.LeaderNotInDeck },
                v.Issues.Select(i => i.Problem));

            var shortDeck = DeckRules.Validate(Deck("", "f_ryuu"), p);
            // One card is 15 short of 16, and an empty leader id asks for a leader.
            Assert.Equal(new[] { "あと15枚必要です", "リーダーを選んでください" }, shortDeck.Issues.Select(i => i.Message));
            // Slot 0 holds an invalid deck, so building fails and the definition is null.
            Assert.False(DeckRules.TryBuildFromProfile(new PlayerProfile { Decks = { Deck("f_ryuu", "f_ryuu") } }, 0, out var none, out _));
            Assert.Null(none);
        }

        [Theory]
        [InlineData("f_ryuu", "リュウは2枚までです")]   // 3 枚目
        [InlineData("a_mio", "まだ持っていません")]
        [InlineData("zzz", "知らないキャラです")]
        [InlineData("f_bors", null)]
        public void AddBlockReason_GivesTheMessageShown(string card, string reason)
        {
            // Two f_ryuu are already in the deck, so a third hits the two-copy limit. A new
            // profile does not own a_mio, zzz is unknown, and f_bors is allowed (null reason).
            var deck = Deck("f_ryuu", "f_ryuu", "f_ryuu");
            Assert.Equal(reason, DeckRules.AddBlockReason(deck, card, PlayerProfile.CreateNew()));
        }
    }
}
