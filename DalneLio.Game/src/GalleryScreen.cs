/*
 * Builds the card gallery screen: a back button, four element filter tabs, an owned counter, a
 * scrolling grid of cards and a detail panel on the right. Init builds the UI once, then calls
 * SetFilter(-1), which rebuilds the grid, and then shows the first sorted card. The card list
 * comes from SortedCards: released or owned cards, ordered by element, then highest rarity first,
 * then database order. Clicking a card pins it, and hovering shows a card only until the pointer
 * leaves. The character overlay opens only for owned cards, from the button or a long press.
 */
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// Spins its object around z at Speed degrees per second; at 30, one full turn takes 12
    /// seconds.
    /// </summary>
    internal sealed class RevealSpinner : MonoBehaviour
    {
        public float Speed = 30f;
        private void Update()
        {
            // Uses unscaled time, so the spin continues even when Time.timeScale is 0.
            transform.localRotation = Quaternion.Euler(0, 0, transform.localEulerAngles.z + Speed * Time.unscaledDeltaTime);
        }
    }

    public sealed class GalleryScreen : MonoBehaviour
    {
        private GameRoot root;
        /// <summary>
        /// Tab index i maps to filter value i - 1: index 0 is "all" (-1), and indices 1 to 3 are
        /// cast to Element values 0 to 2.
        /// </summary>
        private static readonly string[] TabLabels = { "全部", "炎", "水", "風" };
        private readonly List<Button> tabs = new List<Button>();
        private readonly List<CardView> gridCards = new List<CardView>();
        private const int Columns = 8;
        private const float GridHeight = 900f;
        private const float CardScale = 0.66f;
        private const float GapX = 14f;
        private const float GapY = 12f;
        private RectTransform grid;
        private Text countText;
        private Text ownedText;
        /// <summary>
        /// A value of -1 shows every element; any other value is compared with (int)card.Element.
        /// </summary>
        private int filter = -1;
        private CardView detailCard;
        private Text detailText;
        private Button openDetailButton;
        private CardDefinition shown;   // 詳細パネルに出しているカード
        private CardDefinition pinned;  // タップで固定した一枚

        // スクリーンショット用：一覧をこの数まで埋める（0 なら埋めない）
        internal static int CapturePadTo;

        // ---- 生成 ----
        public void Init(GameRoot root)
        {
            this.root = root;
            RectTransform rt = (RectTransform)transform;
            UIKit.CreateButton("BackButton", rt, "← 戻る", new Vector2(-835, 482), new Vector2(190, 66),
                Theme.Button, () => root.ShowTitle(), 26);
            UIKit.AddShadow(UIKit.CreateText("Title", rt, "駒図鑑", 50, Theme.Accent, new Vector2(-610, 482),
                new Vector2(260, 70), TextAnchor.MiddleLeft, FontStyle.Bold), new Color(0, 0, 0, 0.5f), 3f);

            for (int i = 0; i < TabLabels.Length; i++)
            {
                // A fresh local is made on each pass so each lambda keeps its own value. Capturing
                // the shared for-loop variable i instead would make every tab use the final value
                // of i.
                int value = i - 1; // -1 = 全部
                Color tone = value < 0 ? Theme.Button : Theme.ElementColor((Element)value);
                Button tab = UIKit.CreateButton("Tab" + i, rt, TabLabels[i], new Vector2(-300 + i * 150, 482),
                    new Vector2(136, 58), tone, () => SetFilter(value), 26);
                tabs.Add(tab);
            }
            countText = UIKit.CreateText("Count", rt, "", 22, Theme.SubText, new Vector2(310, 482), new Vector2(150, 40), TextAnchor.MiddleLeft, FontStyle.Normal);
            PlayerProfile profile = SaveStore.Profile;
            Image ownedChip = UIKit.CreatePanel("OwnedBg", rt, new Vector2(810, 482), new Vector2(230, 56), Theme.WithAlpha(Theme.Panel, 0.92f), false);
            UIKit.AddOutline(ownedChip, Theme.WithAlpha(Theme.Accent, 0.5f), 2f);
            // The count covers all sorted cards, whatever the filter. It is written only here, so
            // RebuildGrid and ShowDetail do not refresh it.
            ownedText = UIKit.CreateText("Owned", ownedChip.transform, "所持 <color=#F2C14E>" + OwnedShown() + "</color> / " + SortedCards().Count, 26, Theme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(ownedText.rectTransform, 0, 0, 0, 0);

            grid = UIKit.CreateScrollContent("Grid", rt, new Vector2(-245, -30), new Vector2(1260, GridHeight));
            UIKit.AddScrollHintBelow(grid, 16f, 400f);

            BuildDetailPanel(rt);
            // The grid is built first so that gridCards already exists when ShowDetail sets the
            // selection highlight. This line needs at least one released or owned card, or the
            // index in the next line throws.
            SetFilter(-1);
            ShowDetail(SortedCards()[0]);
        }

        private void BuildDetailPanel(RectTransform parent)
        {
            UIKit.CreatePanel("DetailBorder", parent, new Vector2(700, -20), new Vector2(448, GridHeight + 8), Theme.PanelBorder, false);
            Image panel = UIKit.CreatePanel("Detail", parent, new Vector2(700, -20), new Vector2(440, GridHeight), Theme.Panel, false);
            UIKit.CreateText("Header", panel.transform, "くわしく見る", 24, Theme.Accent, new Vector2(0, 415), new Vector2(400, 40), TextAnchor.MiddleCenter, FontStyle.Bold);
            detailCard = CardView.Create(panel.transform, new Vector2(0, 228), 1.25f);
            detailCard.SetInteractable(true);
            detailText = UIKit.CreateText("Description", panel.transform, "", 22, Theme.Text, new Vector2(0, -180), new Vector2(392, 370), TextAnchor.UpperLeft, FontStyle.Normal);
            detailText.lineSpacing = 1.05f;
            detailText.fontSize = 21;
            // The lambda reads the shown field when the button is clicked, so it always opens the
            // card currently in the panel.
            openDetailButton = UIKit.CreateButton("OpenDetail", panel.transform, "詳しく見る", new Vector2(0, -405), new Vector2(320, 62), Theme.ButtonPrimary,
                () => OpenCharacterDetail(shown), 26);
        }

        // ---- タブとグリッド ----
        private void SetFilter(int value)
        {
            filter = value;
            for (int i = 0; i < tabs.Count; i++)
            {
                // A tab is selected when its index minus one equals the filter.
                bool selected = i - 1 == filter;
                Text label = UIKit.GetButtonLabel(tabs[i]);
                tabs[i].transform.localScale = selected ? Vector3.one * 1.08f : Vector3.one;
                Graphic graphic = tabs[i].targetGraphic;
                Color tone = i == 0 ? Theme.Button : Theme.ElementColor((Element)(i - 1));
                // A selected "all" tab uses Accent, and a selected element tab uses its own color.
                // Unselected tabs are blended 60% toward the panel color.
                graphic.color = selected ? (i == 0 ? Theme.Accent : tone) : Color.Lerp(tone, Theme.Panel, 0.6f);
                if (label != null) label.color = selected && i == 0 ? Theme.Background : Theme.Text;
            }
            RebuildGrid();
        }

        /// <summary>現在の属性フィルタでグリッドを作り直す。</summary>
        private void RebuildGrid()
        {
            // レイアウトが壊れないよう即座に捨てる
            UIKit.ClearChildrenNow(grid);
            // The list is cleared together with the views, so ShowDetail's highlight loop only
            // touches views that still exist.
            gridCards.Clear();
            // This local hides the shown field and holds only the filtered (and possibly padded)
            // list. When padded, the list is filled by repeating entries from the front, so each
            // copy cycles through the same cards.
            List<CardDefinition> shown = new List<CardDefinition>();
            foreach (CardDefinition card in SortedCards())
            {
                if (filter < 0 || (int)card.Element == filter) shown.Add(card);
            }
            // 撮影用：CapturePadTo 体に足りない分を先頭から繰り返して埋める
            for (int pad = 0; shown.Count > 0 && shown.Count < CapturePadTo; pad++) shown.Add(shown[pad]);
            float cardHeight = 165f;
            // The cell pitch is 138.6 + 14 = 152.6 wide and 165 + 12 = 177 tall.
            float cellWidth = 138.6f + GapX;
            float cellHeight = cardHeight + GapY;
            // With 8 columns this gives -(7 × 152.6) / 2 = -534.1, so the columns are centered on
            // x = 0. The first row is centered at 440 - 82.5 = 357.5.
            float gridStartX = -((Columns - 1) * cellWidth) / 2f;
            float contentTopY = 440f - cardHeight / 2f;
            PlayerProfile profile = SaveStore.Profile;
            for (int i = 0; i < shown.Count; i++)
            {
                CardDefinition card = shown[i];
                int col = i % Columns;
                int row = i / Columns;
                // For example, i = 9 gives col 1 and row 1, so the position is (-381.5, 180.5).
                Vector2 pos = new Vector2(gridStartX + col * cellWidth, contentTopY - row * cellHeight);
                CardView view = CardView.Create(grid, pos, CardScale);
                if (profile.Owns(card.Id)) view.SetCard(card, IsLeaderOfSomeDeck(card));
                else view.SetLocked(card);
                // Clicking pins the card, so hovering away later goes back to it.
                view.OnClick = () => { pinned = card; ShowDetail(card); };
                // 長押しでそのままキャラ詳細へ（所持中だけ）
                LongPress.Attach(view.gameObject, () => OpenCharacterDetail(card), () => SaveStore.Profile.Owns(card.Id));
                // When the pointer leaves and nothing is pinned, the panel keeps the card that was
                // last hovered.
                view.OnHover = over => { if (over) ShowDetail(card); else if (pinned != null) ShowDetail(pinned); };
                gridCards.Add(view);
            }
            UIKit.FinishScrollContent(grid, GridHeight, 16f);
            int ownedInView = 0;
            foreach (CardDefinition card in shown) if (profile.Owns(card.Id)) ownedInView++;
            // The count is hidden on the "all" tab. When padding is active, the repeated entries
            // are counted too.
            countText.text = filter < 0 ? "" : (ownedInView + " / " + shown.Count + "体");
        }

        /// <summary>スクリーンショット用にスクロール位置を動かす（通常は使わない）。</summary>
        internal void DebugScrollTo(float normalized)
        {
            UIKit.ScrollContentTo(grid, normalized);
        }

        /// <summary>
        /// Every owned card passes SortedCards' filter, so this equals the number of owned cards in
        /// CardDatabase.All.
        /// </summary>
        private static int OwnedShown()
        {
            int count = 0;
            foreach (CardDefinition card in SortedCards())
            {
                if (SaveStore.Profile.Owns(card.Id)) count++;
            }
            return count;
        }

        private static List<CardDefinition> SortedCards()
        {
            List<CardDefinition> list = new List<CardDefinition>();
            foreach (CardDefinition card in CardDatabase.All)
            {
                if (card.Released || SaveStore.Profile.Owns(card.Id)) list.Add(card);
            }
            // 属性→レア度の高い順→元の並び順で並べ替える
            Dictionary<string, int> order = new Dictionary<string, int>();
            // The original positions give a fixed tiebreak, because List.Sort is not stable. If
            // two cards share an Id, the later position wins.
            for (int i = 0; i < list.Count; i++) order[list[i].Id] = i;
            list.Sort((a, b) =>
            {
                int c = a.Element.CompareTo(b.Element);
                if (c != 0) return c;
                // The arguments are swapped here, so higher rarity sorts first.
                c = b.Rarity.CompareTo(a.Rarity);
                return c != 0 ? c : order[a.Id].CompareTo(order[b.Id]);
            });
            return list;
        }

        // ---- 持っているキャラだけを開く ----
        private void OpenCharacterDetail(CardDefinition card)
        {
            if (card == null || !SaveStore.Profile.Owns(card.Id)) return;
            // Does nothing when there is no overlay root, or when a detail overlay is already
            // open, so overlays do not stack.
            if (root == null || root.OverlayRoot == null || root.OverlayRoot.GetComponentInChildren<CharacterDetailOverlay>() != null) return;

            // Pinning here keeps the panel on this card after the overlay closes, even if the
            // pointer moved away.
            pinned = card;
            ShowDetail(card);
            CharacterDetailOverlay.Show(root.OverlayRoot, card, null, false);
        }

        /// <summary>右の詳細パネルにカードの内容を表示する。</summary>
        private void ShowDetail(CardDefinition card)
        {
            // Set first, so the panel button acts on this card even for a locked one.
            shown = card;
            bool owned = SaveStore.Profile.Owns(card.Id);
            if (openDetailButton != null)
            {
                openDetailButton.interactable = owned;
                UIKit.GetButtonLabel(openDetailButton).text = owned ? "詳しく見る" : "まだ持っていません";
            }

            // For an unowned card, the name is hidden as ??? and the panel shows rarity, element
            // and the shard exchange cost for that rarity. The early return skips the deck list.
            if (!owned)
            {
                detailCard.SetLocked(card);
                UIKit.FitWrappedText(detailText,
                    "<b>？？？</b>\n" + RarityStyle.Colored(card.Rarity) + " / " + card.Element.JapaneseName() + "属性\n\n" +
                    "<color=#A9B2CC>まだ持っていないキャラです。\n" +
                    "ガチャで引くか、交換所でかけら " + GachaSystem.ExchangeCost(card.Rarity) + " と交換すると手に入ります。</color>",
                    16, 21);
                foreach (CardView view in gridCards) view.SetSelected(view.Card == card);
                return;
            }

            detailCard.SetCard(card, IsLeaderOfSomeDeck(card));
            System.Text.StringBuilder sb = new System.Text.StringBuilder(CardView.FullDescription(card));
            string deckNames = DecksUsing(card);
            // Added only when at least one preset deck contains the card.
            if (deckNames.Length > 0) sb.Append("\n\n<color=#A9B2CC>おためしデッキ：").Append(deckNames).Append("</color>");
            UIKit.FitWrappedText(detailText, sb.ToString(), 16, 21);
            foreach (CardView view in gridCards) view.SetSelected(view.Card == card);
        }

        private static bool IsLeaderOfSomeDeck(CardDefinition card)
        {
            // A card counts as a leader if any preset deck's LeaderId matches its Id.
            foreach (DeckDefinition deck in DeckPresets.All) if (deck.LeaderId == card.Id) return true;
            return false;
        }

        private static string DecksUsing(CardDefinition card)
        {
            List<string> names = new List<string>();
            foreach (DeckDefinition deck in DeckPresets.All)
            {
                // The break lists each deck once, even if the card appears in it several times.
                // The names are joined with spaces, and the result is an empty string when no deck
                // uses the card.
                foreach (string id in deck.Cards) { if (id == card.Id) { names.Add("「" + deck.Name + "」"); break; } }
            }
            return string.Join(" ", names.ToArray());
        }
    }
}
