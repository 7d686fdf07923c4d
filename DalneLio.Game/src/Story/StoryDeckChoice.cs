/*
 * Holds the deck picked on the formation screen; a MyDeckSlot of 0 or more marks the player's own
 * saved deck, and DeckId is empty when no deck is set.
 */
using DalneLio.Core;

namespace DalneLio.Game.Story
{
    /// <summary>編成画面で選ばれたデッキ。自分のデッキか募集中のデッキを1つ持つ。</summary>
    public sealed class StoryDeckChoice
    {
        public DeckDefinition Deck;

        public bool IsMyDeck => MyDeckSlot >= 0;
        public string DeckId => Deck != null ? Deck.Id : "";

        // 自分のデッキは保存元のスロット番号を持つ
        public int MyDeckSlot = -1;
    }
}
