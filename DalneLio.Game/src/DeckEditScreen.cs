/*
 * Runs a deck editing screen that lists the player's owned cards on the left and a working deck on
 * the right, and writes that deck to the profile only when Save is pressed. Init builds both
 * panels once, then LoadSlot picks a slot, takes the saved deck through Clone (or makes a new one)
 * as the working deck, and calls RefreshAll to redraw everything from it. Clicks on owned tiles,
 * deck tiles, stars, auto-build and clear all edit the working deck, set dirty, and redraw through
 * RefreshDeckOnly, which leaves the owned grid's tiles in place. Leaving the screen or switching
 * slots goes through ConfirmLeave, which asks before discarding edits while dirty is set, and
 * status messages record a timestamp that Update uses to fade them out.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Game.Audio;
using DalneLio.Game.Battle;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// デッキ編集画面。左に所持カード、右にデッキのレイアウト。
    /// マイデッキは 3 つまで持て、対戦の開始前に選ぶ。保存はこの画面で押したときだけ。
    /// </summary>
    public sealed class DeckEditScreen : MonoBehaviour
    {
        /// <summary>
        /// Owned grid columns; tile i sits in column i % 6 and row i / 6, so tile 7 lands in column
        /// 1 of row 1.
        /// </summary>
        private const int OwnedColumns = 6;

        // 所持一覧の欄（ownedGrid）の高さ＝スクロール出来る範囲
        private const float OwnedGridHeight = 676f;
        private const float OwnedGapX = 10f;
        private const float OwnedGapY = 8f;
        /// <summary>
        /// Deck grid columns; the DeckRules.DeckSize slots are laid out row by row at this width.
        /// </summary>
        private const int DeckColumns = 4;
        private const float DeckGap = 10f;
        /// <summary>
        /// Maximum characters the name box accepts; it is applied as the InputField characterLimit.
        /// </summary>
        private const int NameLimit = 12;

        /// <summary>デバッグ用：この枚数に達するまで所持一覧の後ろに同じキャラを足すだけの値
        /// （ふだんは 0）</summary>
        internal static int CapturePadTo;

        private GameRoot root;
        private PlayerProfile profile;
        /// <summary>
        /// Index of the deck being edited; a value equal to the number of saved decks means an
        /// unsaved new deck.
        /// </summary>
        private int slot;
        /// <summary>
        /// Deck being edited, taken from Clone or newly made; the profile receives it only when
        /// SaveDeck passes another Clone to SetDeck.
        /// </summary>
        private MyDeck deck;
        /// <summary>
        /// Set by every edit and cleared by LoadSlot and by a successful save; ConfirmLeave checks
        /// it before discarding changes.
        /// </summary>
        private bool dirty;

        private int elementFilter = -1; // -1 = すべて
        /// <summary>
        /// Rarity filter; -1 shows all rarities, other values are compared with the card's Rarity
        /// cast to int.
        /// </summary>
        private int rarityFilter = -1;

        private RectTransform slotTabRoot;

        private Text ownedCountText;
        private RectTransform ownedGrid;
        private readonly List<Button> elementTabs = new List<Button>();
        private readonly List<Button> rarityTabs = new List<Button>();
        private readonly List<CardTile> ownedTiles = new List<CardTile>();
        private Text infoText;

        private InputField nameField;
        private Text deckCountText;
        private Text validityText;
        private RectTransform deckGrid;
        private Text leaderText;
        private Button deleteButton;
        private Text statusText;
        /// <summary>
        /// Time of the last status message; starting far in the past keeps the text fully faded
        /// until the first message.
        /// </summary>
        private float statusTime = -100f;

        /// <summary>
        /// Both panels must exist before LoadSlot runs, because LoadSlot writes the name box and
        /// RefreshAll fills the grids and every label built here.
        /// </summary>
        public void Init(GameRoot root, int slot)
        {
            this.root = root;
            profile = SaveStore.Profile;
            var rt = (RectTransform)transform;

            // The back button goes through ConfirmLeave, so a dirty deck prompts before the
            // tutorial signal is sent and the title screen is shown.
            var back = UIKit.CreateButton("BackButton", rt, "← 戻る", new Vector2(-835, 482f), new Vector2(190, 66), Theme.Button,
                () => ConfirmLeave(() => { TutorialDirector.Signal("deck.back"); root.ShowTitle(); }), 26);
            TutorialTargets.Register(this, "deck.back", back);
            var title = UIKit.CreateText("Title", rt, "デッキ編集", 50, Theme.Accent, new Vector2(-590, 482), new Vector2(300, 70), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.AddShadow(title, new Color(0, 0, 0, 0.5f), 3);

            // 切り替えで組み直す板
            slotTabRoot = UIKit.CreateRect("SlotTabs", rt);
            UIKit.Place(slotTabRoot, new Vector2(150f, 482), new Vector2(900, 66));
            UIKit.CreateText("SlotHint", rt, "マイデッキは " + PlayerProfile.MaxMyDecks + " つまで", 20,
                Theme.SubText, new Vector2(810f, 482), new Vector2(260, 40), TextAnchor.MiddleRight, FontStyle.Normal);

            BuildOwnedPanel(rt);
            BuildDeckPanel(rt);
            LoadSlot(slot);
        }

        /// <summary>
        /// A null Decks list counts as zero saved decks.
        /// </summary>
        private int DeckCount => profile.Decks?.Count ?? 0;
        /// <summary>
        /// True when the slot points one past the saved decks, i.e. at the new-deck tab that has
        /// nothing stored yet.
        /// </summary>
        private bool IsNewDeck => slot >= DeckCount;

        /// <summary>編集対象のスロットを切り替える。</summary>
        private void LoadSlot(int requested)
        {
            // Clamps the request: negatives go to 0, indexes past the saved decks go to the
            // new-deck slot if there is room and to 0 otherwise, and anything at or beyond
            // MaxMyDecks falls back to 0. With MaxMyDecks 3 and two saved decks, a request of 5
            // becomes 2, the new slot; with three saved decks it becomes 0.
            int count = DeckCount;
            if (requested < 0) requested = 0;
            else if (requested > count) requested = count < PlayerProfile.MaxMyDecks ? count : 0;
            if (requested >= PlayerProfile.MaxMyDecks) requested = 0;

            slot = requested;
            // The new-deck slot starts with a default name built from its 1-based number, e.g.
            // slot 2 gets マイデッキ3.
            deck = slot < count ? profile.Decks[slot].Clone() : new MyDeck { Name = "マイデッキ" + (slot + 1) };
            if (deck.Cards == null) deck.Cards = new List<string>();
            dirty = false;
            // SetTextWithoutNotify keeps the onValueChanged listener from marking the freshly
            // loaded deck as dirty.
            nameField.SetTextWithoutNotify(deck.Name ?? "");

            BuildSlotTabs();
            RefreshAll();
        }

        private void BuildSlotTabs()
        {
            // Tabs are rebuilt from scratch because their number and labels change after a save or
            // a delete.
            UIKit.DestroyChildren(slotTabRoot);
            int count = DeckCount;
            // One tab per saved deck plus a trailing new-deck tab while room remains; with
            // MaxMyDecks 3 and two decks there are three tabs, the last one new.
            int tabs = Mathf.Min(PlayerProfile.MaxMyDecks, count + 1);
            const float width = 190f, pitch = 204f;
            // Tab centers start at -324 and step by 204, giving -324, -120 and 84 for three tabs.
            float first = -324f;
            for (int i = 0; i < tabs; i++)
            {
                // A copy of the loop variable is captured so each tab's click loads its own index.
                int index = i;
                bool isNew = i >= count;
                bool selected = i == slot;
                string label = isNew ? "＋ 新しいデッキ" : "デッキ " + (i + 1);
                Color color = selected ? Theme.Accent : isNew ? Theme.Hex("#2F5A45") : Theme.Button;
                var tab = UIKit.CreateButton("Slot" + i, slotTabRoot, label, new Vector2(first + i * pitch, 0), new Vector2(width, 58), color,
                    () =>
                    {
                        // Clicking the current tab does nothing, so it never brings up the discard
                        // prompt.
                        if (index == slot) return;
                        ConfirmLeave(() => LoadSlot(index));
                    }, 24);

                var text = UIKit.GetButtonLabel(tab);
                // The selected tab gets a dark label over the accent color and is scaled up
                // slightly to stand out.
                if (selected && text != null) text.color = Theme.Background;
                if (selected) tab.transform.localScale = Vector3.one * 1.06f;
            }
        }

        // 画面を離れるときは、未保存の変更があれば確かめる（カードを押し間違えて失わないように）
        private void ConfirmLeave(System.Action leave)
        {
            // With no edits the action runs at once; otherwise it runs only if the player picks
            // the discard button, and cancelling does nothing.
            if (!dirty) { leave(); return; }
            ConfirmDialog.Show(transform, "保存していない変更があります。\n変更を捨てて移りますか？", "捨てる", "やめる", leave, null);
        }


        // =========================================================
        //  所持一覧（左）
        // =========================================================

        private void BuildOwnedPanel(RectTransform rt)
        {
            Vector2 center = new Vector2(-420, -40);
            Vector2 size = new Vector2(1040, 880);
            UIKit.CreatePanel("OwnedBorder", rt, center, size + new Vector2(8, 8), Theme.PanelBorder, false);
            var own = UIKit.CreatePanel("Owned", rt, center, size, Theme.Panel, false).rectTransform;

            // 上段の行は固定（枚数・絞り込み）。下の絵柄一覧だけをスクロールさせる
            ownedCountText = UIKit.CreateText("Count", own, "", 22, Theme.Text, new Vector2(-420, 395), new Vector2(180, 44), TextAnchor.MiddleLeft, FontStyle.Bold);

            const float fx = 100f, gap = 82f;
            // Tab i sets the element filter to i - 1, so the first tab (all) sets -1 and the rest
            // map to Element values in label order.
            for (int i = 0; i < ElementLabels.Length; i++)
            {
                int value = i - 1;
                var tab = UIKit.CreateButton("Element" + i, own, ElementLabels[i], new Vector2(-260 + i * fx, 395), new Vector2(92, 50), Theme.Button,
                    () => { elementFilter = value; RefreshAll(); }, 24);
                elementTabs.Add(tab);
            }

            // Same mapping for rarity: the first tab sets -1 and the rest map to Rarity values in
            // label order.
            for (int i = 0; i < RarityLabels.Length; i++)
            {
                int value = i - 1;
                var tab = UIKit.CreateButton("Rarity" + i, own, RarityLabels[i], new Vector2(150 + i * gap, 395), new Vector2(74, 50), Theme.Button,
                    () => { rarityFilter = value; RefreshAll(); }, 22);
                rarityTabs.Add(tab);
            }

            // Only this content area scrolls; the count and filter tabs above it stay put.
            ownedGrid = UIKit.CreateScrollContent("Grid", own, new Vector2(0, 24), new Vector2(1010, OwnedGridHeight));
            UIKit.AddScrollHintBelow(ownedGrid, 14f, 400f);

            var infoBg = UIKit.CreatePanel("InfoBg", own, new Vector2(0, -388), new Vector2(1010, 92), Theme.WithAlpha(Theme.Background, 0.6f), false);
            infoText = UIKit.CreateText("Info", infoBg.transform, "", 20, Theme.Text, TextAnchor.MiddleLeft, FontStyle.Normal);
            UIKit.Stretch(infoText.rectTransform, 18, 6, 18, 6);
        }

        /// <summary>
        /// Lets debug code scroll the owned list to a normalized position.
        /// </summary>
        internal void DebugScrollOwnedTo(float normalized)
        {
            UIKit.ScrollContentTo(ownedGrid, normalized);
        }

        /// <summary>
        /// Walks the whole card database in order, keeping cards the profile owns that pass both
        /// filters, then sorts them for display.
        /// </summary>
        private List<CardDefinition> FilteredOwned()
        {
            var list = new List<CardDefinition>();
            foreach (var def in CardDatabase.All)
            {
                if (!profile.Owns(def.Id)) continue;
                if (elementFilter >= 0 && (int)def.Element != elementFilter) continue;
                if (rarityFilter >= 0 && (int)def.Rarity != rarityFilter) continue;
                list.Add(def);
            }
            list.Sort(CompareCards);
            return list;
        }

        /// <summary>
        /// Orders by element ascending, then rarity descending, then by position in the card
        /// database, so cards keep the same order across rebuilds.
        /// </summary>
        private static int CompareCards(CardDefinition a, CardDefinition b)
        {
            int c = a.Element.CompareTo(b.Element);
            if (c != 0) return c;
            c = b.Rarity.CompareTo(a.Rarity); // 高レアを先に
            if (c != 0) return c;
            return IndexOf(a).CompareTo(IndexOf(b));
        }

        /// <summary>
        /// Finds a card by reference rather than by id; a card not found in the database sorts
        /// after all others via int.MaxValue.
        /// </summary>
        private static int IndexOf(CardDefinition c)
        {
            var all = CardDatabase.All;
            for (int i = 0; i < all.Count; i++) if (ReferenceEquals(all[i], c)) return i;
            return int.MaxValue;
        }

        private void RebuildOwned()
        {
            // Old tiles are removed and the tile list emptied together, since RefreshOwnedStates
            // walks ownedTiles and must only see the tiles built below.
            UIKit.ClearChildrenNow(ownedGrid);
            ownedTiles.Clear();
            var owned = FilteredOwned();
            // While CapturePadTo exceeds the result, cards are appended again from the front of
            // the list; with 4 cards and a target of 10, entries 0 to 5 are copied to the end.
            // Nothing is padded when the filter finds no cards.
            int pad = 0;
            while (owned.Count > 0 && owned.Count < CapturePadTo) owned.Add(owned[pad++]);
            // Grid origin and spacing; tile 7 is at column 1, row 1, so its center is (-425 + 170,
            // 285 - 114) = (-255, 171).
            const float startX = -425, startY = 285;
            const float pitchX = 170, pitchY = 114;

            for (int i = 0; i < owned.Count; i++)
            {
                var card = owned[i];
                int cx = i % OwnedColumns;
                int cy = i / OwnedColumns;
                var tile = CardTile.Create(ownedGrid, new Vector2(startX + cx * pitchX, startY - cy * pitchY), "Tile");
                tile.SetCard(card);
                // Clicking a tile tries to add one copy; hovering highlights it and shows its
                // details in the info bar.
                tile.OnClick = () => AddCard(card);
                tile.OnHover = over =>
                {
                    tile.SetHighlight(over);
                    ShowInfo(over ? card : null);
                };
                ownedTiles.Add(tile);
            }

            if (owned.Count == 0)
            {
                UIKit.CreateText("Empty", ownedGrid, "この条件のキャラは持っていません", 26, Theme.SubText, new Vector2(0, 100), new Vector2(800, 50), TextAnchor.MiddleCenter, FontStyle.Normal);
            }

            // 絵柄タイルの収まる高さでスクロール範囲を決める
            UIKit.FinishScrollContent(ownedGrid, OwnedGridHeight, 0f);

            // With no filter the label shows only the owned total; with a filter it shows the
            // filtered count over that total, and padded entries count toward the filtered number.
            int total = profile.OwnedCount;
            ownedCountText.text = elementFilter < 0 && rarityFilter < 0
                ? "所持 <color=#F2C14E>" + total + "</color> 体"
                : "<color=#F2C14E>" + owned.Count + "</color> / " + total + " 体";
        }

        /// <summary>
        /// Restyles the existing tiles instead of rebuilding them: copy count in the deck, dimming
        /// when DeckRules would refuse another copy, and the leader mark only while the leader is
        /// actually in the deck.
        /// </summary>
        private void RefreshOwnedStates()
        {
            foreach (var tile in ownedTiles)
            {
                var card = tile.Card;
                if (card == null) continue;
                int count = deck.CountOf(card.Id);
                tile.SetCount(count);
                tile.SetDimmed(!DeckRules.CanAdd(deck, card.Id, profile));
                tile.SetLeader(deck.LeaderId == card.Id && count > 0);
            }
        }

        /// <summary>
        /// Tab index i stands for filter value i - 1, so a tab is on when that value equals the
        /// current filter; index 0 (all) uses the plain button color.
        /// </summary>
        private void RefreshFilterTabs()
        {
            for (int i = 0; i < elementTabs.Count; i++)
            {
                bool on = (i - 1) == elementFilter;
                Color baseColor = i == 0 ? Theme.Button : Theme.ElementColor((Element)(i - 1));
                SetTab(elementTabs[i], on, baseColor, i == 0);
            }

            for (int i = 0; i < rarityTabs.Count; i++)
            {
                bool on = (i - 1) == rarityFilter;
                Color baseColor = i == 0 ? Theme.Button : RarityStyle.Color((Rarity)(i - 1));
                // The SSR tab gets a dark label when selected, as does the all tab.
                SetTab(rarityTabs[i], on, baseColor, i == 0 || (i - 1) == (int)Rarity.SSR);
            }
        }

        /// <summary>
        /// An active tab uses its own color, or the accent color if its base is the plain button
        /// color, and grows by 8 percent; inactive tabs are blended 60 percent toward the panel
        /// color.
        /// </summary>
        private static void SetTab(Button tab, bool on, Color baseColor, bool darkLabelWhenOn)
        {
            tab.targetGraphic.color = on ? (baseColor == Theme.Button ? Theme.Accent : baseColor) : Color.Lerp(baseColor, Theme.Panel, 0.6f);
            tab.transform.localScale = on ? Vector3.one * 1.08f : Vector3.one;
            var text = UIKit.GetButtonLabel(tab);
            if (text != null) text.color = on && darkLabelWhenOn ? Theme.Background : Theme.Text;
        }

        private void ShowInfo(CardDefinition card)
        {
            // With no card the bar shows the how-to text, which includes the per-card copy limit
            // from DeckRules.
            if (card == null)
            {
                infoText.text = "<color=#A9B2CC>左のキャラを押すとデッキに 1 枚入ります（同じキャラは " + DeckRules.MaxCopies + " 枚まで）。\n右のデッキのカードを押すと 1 枚外れます。カードに乗せると出る ★ でリーダーに決めます。</color>";
                return;
            }

            // The first line holds name, rarity, colored element, role with power, and the leader
            // skill when the card has one.
            var sb = new System.Text.StringBuilder();
            sb.Append("<b>").Append(card.Name).Append("</b>　")
              .Append(RarityStyle.Colored(card.Rarity)).Append("　")
              .Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Theme.ElementColor(card.Element))).Append(">")
              .Append(ElementRules.JapaneseName(card.Element)).Append("</color>　")
              .Append(card.Role == Role.Heal ? "回復 " : "攻撃 ").Append(card.Power);

            if (card.LeaderSkill != null)
            {
                sb.Append("　<color=#FFB86B>リーダー</color>：").Append(card.LeaderSkill.Describe());
            }

            // Newlines in the skill text become full-width spaces so the skill fits on the bar's
            // second line.
            sb.Append('\n').Append(CardView.ShortSkillText(card).Replace("\n", "　"));
            infoText.text = sb.ToString();
        }

        // =========================================================
        //  デッキ（右）
        // =========================================================

        private void BuildDeckPanel(RectTransform rt)
        {
            Vector2 center = new Vector2(535, -40);
            Vector2 size = new Vector2(810, 880);
            UIKit.CreatePanel("DeckBorder", rt, center, size + new Vector2(8, 8), Theme.PanelBorder, false);
            var panel = UIKit.CreatePanel("Deck", rt, center, size, Theme.Panel, false).rectTransform;

            // ---- デッキ名 ----
            UIKit.CreateText("NameLabel", panel, "デッキ名", 22, Theme.SubText, new Vector2(-330, 395), new Vector2(110, 40), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Name edits go straight into the working deck and mark it dirty; code that sets the
            // text itself uses SetTextWithoutNotify to avoid that.
            nameField = CreateInputField(panel, new Vector2(-50, 395), new Vector2(430, 56));
            nameField.onValueChanged.AddListener(v => { deck.Name = v; dirty = true; });

            deckCountText = UIKit.CreateText("DeckCount", panel, "", 30, Theme.Text, new Vector2(290, 395), new Vector2(190, 50), TextAnchor.MiddleRight, FontStyle.Bold);

            // ---- 状態表示 ----
            validityText = UIKit.CreateText("Validity", panel, "", 22, Theme.Text, new Vector2(0, 345), new Vector2(760, 36), TextAnchor.MiddleCenter, FontStyle.Bold);

            // ---- デッキ一覧 ----
            deckGrid = UIKit.CreateRect("DeckGrid", panel);
            UIKit.Place(deckGrid, new Vector2(0, 92), new Vector2(700, 460));

            // ---- リーダー ----
            var leaderBg = UIKit.CreatePanel("LeaderBg", panel, new Vector2(0, -180), new Vector2(760, 70), Theme.WithAlpha(Theme.Background, 0.55f), false);
            UIKit.AddOutline(leaderBg, Theme.WithAlpha(Theme.Accent, 0.35f), 1.5f);
            leaderText = UIKit.CreateText("Leader", leaderBg.transform, "", 20, Theme.Text, TextAnchor.MiddleLeft, FontStyle.Normal);
            UIKit.Stretch(leaderText.rectTransform, 16, 4, 16, 4);

            // ---- 自動で組む ----
            UIKit.CreateText("AutoLabel", panel, "おまかせ", 22, Theme.SubText, new Vector2(-325, -262), new Vector2(120, 40), TextAnchor.MiddleLeft, FontStyle.Bold);
            // One auto-build button for each of the first three Element values; the Flame button
            // is also registered as a tutorial target.
            for (int i = 0; i < 3; i++)
            {
                var element = (Element)i;
                var auto = UIKit.CreateButton("Auto" + i, panel, ElementRules.JapaneseName(element) + "中心", new Vector2(-170 + i * 145, -262), new Vector2(132, 60),
                    Color.Lerp(Theme.ElementColor(element), Theme.Panel, 0.25f), () => AutoBuild(element), 22);
                if (element == Element.Flame) TutorialTargets.Register(this, "deck.auto", auto);
            }
            UIKit.CreateButton("Clear", panel, "全部外す", new Vector2(305, -262), new Vector2(150, 60), Theme.Button, ClearDeck, 22);

            // ---- 保存 / 削除 ----
            deleteButton = UIKit.CreateButton("Delete", panel, "このデッキを消す", new Vector2(-250, -342), new Vector2(240, 70), Color.Lerp(Theme.Danger, Theme.Panel, 0.35f), ConfirmDelete, 22);
            var save = UIKit.CreateButton("Save", panel, "保存する", new Vector2(190, -342), new Vector2(340, 80), Theme.ButtonPrimary, SaveDeck, 32);
            TutorialTargets.Register(this, "deck.save", save);

            // ---- メッセージ ----
            statusText = UIKit.CreateText("Status", panel, "", 22, Theme.Text, new Vector2(0, -412), new Vector2(780, 36), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        /// <summary>
        /// Builds a single-line text box on a panel, with placeholder text and a limit of NameLimit
        /// characters.
        /// </summary>
        private static InputField CreateInputField(Transform parent, Vector2 center, Vector2 size)
        {
            var go = UIKit.CreatePanel("NameField", parent, center, size, Theme.Background, true).gameObject;
            UIKit.AddOutline(go.GetComponent<Image>(), Theme.PanelBorder, 2f);

            var text = UIKit.CreateText("Text", go.transform, "", 26, Theme.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.Stretch(text.rectTransform, 16, 4, 16, 4);
            // Rich text is off so typed tags show as plain characters while editing.
            text.supportRichText = false;
            // 編集箱の見た目は折り返し無し
            text.horizontalOverflow = HorizontalWrapMode.Overflow;

            var placeholder = UIKit.CreateText("Placeholder", go.transform, "名前を入れる", 24, Theme.WithAlpha(Theme.SubText, 0.7f), TextAnchor.MiddleLeft, FontStyle.Normal);
            UIKit.Stretch(placeholder.rectTransform, 16, 4, 16, 4);

            var field = go.AddComponent<InputField>();
            field.targetGraphic = go.GetComponent<Image>();
            field.textComponent = text;
            field.placeholder = placeholder;
            field.characterLimit = NameLimit;
            field.lineType = InputField.LineType.SingleLine;
            field.caretColor = Theme.Accent;
            field.selectionColor = Theme.WithAlpha(Theme.Accent, 0.35f);

            return field;
        }

        /// <summary>
        /// Resolves each id through CardDatabase; ids it cannot find are left out, so the grid can
        /// show fewer cards than deck.Cards holds while the count label still uses
        /// deck.Cards.Count.
        /// </summary>
        private List<CardDefinition> SortedDeck()
        {
            var list = new List<CardDefinition>();
            foreach (var id in deck.Cards)
            {
                if (CardDatabase.TryGet(id, out var def)) list.Add(def);
            }
            list.Sort(CompareCards);
            return list;
        }

        private void RebuildDeck()
        {
            // All deck tiles are recreated on each refresh, so hover callbacks and stars always
            // match the current deck.
            UIKit.DestroyChildren(deckGrid);

            var deckCards = SortedDeck();
            const float startX = -255, startY = 174;
            const float pitchX = 170, pitchY = 116;

            bool shownLeader = false;
            // Draws DeckRules.DeckSize slots in rows of four; slots past the last card become
            // empty frames showing their 1-based number.
            for (int i = 0; i < DeckRules.DeckSize; i++)
            {
                int cx = i % DeckColumns;
                int cy = i / DeckColumns;
                var tile = CardTile.Create(deckGrid, new Vector2(startX + cx * pitchX, startY - cy * pitchY), "Slot" + i);

                if (i >= deckCards.Count)
                {
                    tile.SetEmpty();
                    // 空枠には番号を出す
                    var number = UIKit.CreateText("No", tile.transform, (i + 1).ToString(), 26, Theme.WithAlpha(Theme.SubText, 0.5f), TextAnchor.MiddleCenter, FontStyle.Bold);
                    UIKit.Stretch(number.rectTransform, 0, 0, 0, 0);
                    continue;
                }

                var card = deckCards[i];
                tile.SetCard(card);
                // Only the first copy of the leader in sorted order gets the leader mark and the
                // fixed star; further copies of that card get neither the mark nor a star.
                bool isMainLeader = !shownLeader && card.Id == deck.LeaderId;
                if (isMainLeader) shownLeader = true;
                tile.SetLeader(isMainLeader);
                tile.OnClick = () => RemoveCard(card);

                // ★ でリーダーを決められるように（旗印スキルが全員に乗るぶん、誰が旗印かは画面で迷わせない）
                Button star = null;
                // Other cards get a star that makes them leader when clicked.
                if (isMainLeader) star = CreateLeaderStar(tile.transform, true, null);
                else if (card.Id != deck.LeaderId) star = CreateLeaderStar(tile.transform, false, () => SetLeader(card));

                // 操作の目印はカードに乗せたときだけ見せる（ふだんの画面を賑やかにしない）
                bool hoverOnlyStar = star != null && !isMainLeader;
                // Clickable stars start hidden and appear only while their tile is hovered; the
                // leader's star stays visible.
                if (hoverOnlyStar) star.gameObject.SetActive(false);

                tile.OnHover = over =>
                {
                    tile.SetHighlight(over);
                    if (hoverOnlyStar) star.gameObject.SetActive(over);
                    ShowInfo(over ? card : null);
                };
            }
        }

        // 30×30（リーダーは 36×36）の丸印
        // 星はフォントの絵文字に頼らず UI テキストの記号で出す（描けない字だと豆腐になる）
        private static Button CreateLeaderStar(Transform tile, bool leader, System.Action onClick)
        {
            // The star sits up and to the left of the tile center; the leader's badge is drawn
            // larger and in the accent color.
            var center = new Vector2(-64, 37);
            var size = leader ? new Vector2(36, 36) : new Vector2(30, 30);
            var color = leader ? Theme.Accent : Theme.WithAlpha(Theme.Background, 0.9f);

            var btn = UIKit.CreateButton(leader ? "LeaderStar" : "Star", tile, "★", center, size, color, onClick,
                leader ? 22 : 17);

            var image = btn.targetGraphic as Image;
            if (image != null)
            {
                // The circle sprite with Simple type draws the button as a round badge.
                image.sprite = Sprites.Circle;
                image.type = Image.Type.Simple;
            }

            if (leader)
            {
                UIKit.AddOutline(btn.targetGraphic, Theme.WithAlpha(Theme.Background, 0.6f), 1.5f);
                // The leader star is display only: listeners are removed and the press transition
                // is turned off, so clicking it has no effect.
                btn.onClick.RemoveAllListeners();
                btn.transition = Selectable.Transition.None;
            }
            else
            {
                UIKit.AddOutline(btn.targetGraphic, Theme.WithAlpha(Theme.Accent, 0.6f), 1f);
            }

            var label = UIKit.GetButtonLabel(btn);
            if (label != null)
            {
                label.color = leader ? Theme.Background : Theme.WithAlpha(Theme.Accent, 0.9f);
                UIKit.Stretch(label.rectTransform, 0, 0, 0, 0); // 丸印の中心から数えた MiddleCenter で収める
            }
            return btn;
        }

        private void RefreshDeckInfo()
        {
            // The count is green only at exactly DeckSize cards and yellow otherwise.
            int count = deck.Cards.Count;
            string color = count == DeckRules.DeckSize ? "#4ADE80" : "#F2C14E";
            deckCountText.text = "<color=" + color + ">" + count + "</color> / " + DeckRules.DeckSize + " 枚";

            // Only the first validation message is shown when the deck is not usable.
            var validation = DeckRules.Validate(deck, profile);
            validityText.text = validation.IsValid
                ? "<color=#4ADE80>対戦に使えます</color>"
                : "<color=#EF5466>まだ使えません：" + validation.FirstMessage + "</color>";

            // An empty or unknown leader id falls back to the "not set" hint.
            if (!string.IsNullOrEmpty(deck.LeaderId) && CardDatabase.TryGet(deck.LeaderId, out var leader))
            {
                string skill = leader.LeaderSkill != null ? leader.LeaderSkill.Describe() : "旗印スキルなし";
                leaderText.text = "<color=#F2C14E>リーダー</color>　<b>" + leader.Name + "</b>\n<color=#FFB86B>" + skill + "</color>";
            }
            else
            {
                leaderText.text = "<color=#A9B2CC>リーダー：未設定（デッキのカードに乗せると出る ★ で決める）</color>";
            }

            deleteButton.interactable = !IsNewDeck;
        }

        /// <summary>
        /// Full redraw used on load and on filter changes; RebuildOwned must run before
        /// RefreshOwnedStates because the states are applied to the newly created tiles.
        /// </summary>
        private void RefreshAll()
        {
            RefreshFilterTabs();
            RebuildOwned();
            RefreshOwnedStates();
            RebuildDeck();
            RefreshDeckInfo();
            ShowInfo(null);
        }

        /// <summary>
        /// Used after deck edits, where the owned list itself does not change, so its tiles are
        /// only restyled, not recreated.
        /// </summary>
        private void RefreshDeckOnly()
        {
            RefreshOwnedStates();
            RebuildDeck();
            RefreshDeckInfo();
        }

        // =========================================================
        //  編集操作
        // =========================================================

        private void AddCard(CardDefinition card)
        {
            // DeckRules returns null when the card may be added, or a message saying why not,
            // which is shown as an error.
            string reason = DeckRules.AddBlockReason(deck, card.Id, profile);
            if (reason != null)
            {
                ShowStatus(reason, Theme.Danger);
                return;
            }

            Sfx.Play(SfxId.Place);
            deck.Cards.Add(card.Id);
            // The first card added to a deck with no leader becomes its leader.
            if (string.IsNullOrEmpty(deck.LeaderId)) deck.LeaderId = card.Id;
            dirty = true;
            RefreshDeckOnly();
        }

        private void RemoveCard(CardDefinition card)
        {
            // Removes the last copy of that id in the deck's order, keeping the order of the other
            // cards.
            int index = deck.Cards.LastIndexOf(card.Id);
            if (index < 0) return;

            Sfx.Play(SfxId.Button);
            deck.Cards.RemoveAt(index);
            // If this removed the leader's last copy, leadership moves to the first card left, or
            // is cleared when the deck is empty.
            if (deck.LeaderId == card.Id && deck.CountOf(card.Id) == 0)
            {
                deck.LeaderId = deck.Cards.Count > 0 ? deck.Cards[0] : "";
            }
            dirty = true;
            RefreshDeckOnly();
            // The hovered tile was destroyed by the rebuild, so the info bar goes back to the help
            // text.
            ShowInfo(null);
        }

        private void SetLeader(CardDefinition card)
        {
            // Picking the current leader again is ignored and does not mark the deck dirty.
            if (deck.LeaderId == card.Id) return;
            deck.LeaderId = card.Id;
            dirty = true;
            ShowStatus(card.ShortName + "をリーダーにしました", Theme.Accent);
            RefreshDeckOnly();
        }

        private void AutoBuild(Element element)
        {
            // An empty name is passed as null so AutoBuild can supply its own name.
            string name = string.IsNullOrEmpty(deck.Name) ? null : deck.Name;
            // The random source is seeded from the tick count mixed with Unity's random generator,
            // so repeated presses can give different decks.
            var built = DeckRules.AutoBuild(profile, element, new Rng(Environment.TickCount ^ UnityEngine.Random.Range(1, int.MaxValue)), name);
            // If no cards could be chosen, the current deck is left untouched.
            if (built.Cards == null || built.Cards.Count == 0)
            {
                ShowStatus("組めるキャラがいません", Theme.Danger);
                return;
            }

            deck.Cards = built.Cards;
            deck.LeaderId = built.LeaderId;
            // A name the player already typed is kept; only an empty name is replaced with the
            // built one.
            if (string.IsNullOrEmpty(deck.Name))
            {
                deck.Name = built.Name;
                nameField.SetTextWithoutNotify(deck.Name);
            }
            dirty = true;

            // A deck shorter than DeckSize gets a note saying how many cards were placed.
            ShowStatus(deck.Cards.Count < DeckRules.DeckSize
                    ? "持っているキャラが少ないため " + deck.Cards.Count + " 枚だけ入れました"
                    : ElementRules.JapaneseName(element) + "を中心に組みました",
                deck.Cards.Count < DeckRules.DeckSize ? Theme.Accent : Theme.HealGreen);
            RefreshDeckOnly();
            TutorialDirector.Signal("deck.auto");
        }

        private void ClearDeck()
        {
            // An already empty deck is left as is, so it does not become dirty.
            if (deck.Cards.Count == 0) return;
            deck.Cards.Clear();
            deck.LeaderId = "";
            dirty = true;
            RefreshDeckOnly();
        }

        private void SaveDeck()
        {
            // A blank name is replaced with the slot's default, e.g. マイデッキ2 for slot 1.
            if (string.IsNullOrWhiteSpace(deck.Name))
            {
                deck.Name = "マイデッキ" + (slot + 1);
                nameField.SetTextWithoutNotify(deck.Name);
            }
            // 保存の直前に < > を取り除く
            deck.Name = deck.Name.Replace("<", "").Replace(">", "").Trim();
            // If stripping and trimming leave nothing, e.g. a name made only of angle brackets,
            // the default name is used again.
            if (deck.Name.Length == 0) deck.Name = "マイデッキ" + (slot + 1);
            nameField.SetTextWithoutNotify(deck.Name);

            // SetDeck receives a clone rather than the working deck itself. If SetDeck returns
            // false, SaveStore.Save is not called and dirty stays set.
            if (!profile.SetDeck(slot, deck.Clone()))
            {
                ShowStatus("保存できませんでした", Theme.Danger);
                return;
            }

            SaveStore.Save();
            dirty = false;

            // A deck is saved even if it fails validation; the message only tells whether it can
            // be used in battle.
            ShowStatus(DeckRules.Validate(deck, profile).IsValid ? "保存しました" : "保存しました（まだ対戦には使えません）",
                DeckRules.Validate(deck, profile).IsValid ? Theme.HealGreen : Theme.Accent);
            // Tabs are rebuilt because saving into the new slot turns it into a numbered deck and
            // may add a new tab; RefreshDeckInfo then enables Delete.
            BuildSlotTabs();
            RefreshDeckInfo();
            TutorialDirector.Signal("deck.saved");
        }

        private void ConfirmDelete()
        {
            // A never-saved deck has nothing to delete.
            if (IsNewDeck) return;
            var target = profile.Decks[slot];
            ConfirmDialog.Show(transform, "「" + target.Name + "」を消しますか？\n元には戻せません。", "消す", "やめる", () =>
            {
                profile.RemoveDeck(slot);
                SaveStore.Save();
                // Moves to the same index, or the one before it if the last deck was deleted; with
                // three decks and slot 2 deleted, two remain and slot 1 is loaded. Deleting the
                // only deck gives -1, which becomes 0, the new-deck slot.
                int next = Mathf.Min(slot, DeckCount - 1);
                LoadSlot(next < 0 ? 0 : next);
                ShowStatus("デッキを消しました", Theme.SubText);
            }, null);
        }

        private void ShowStatus(string message, Color color)
        {
            statusText.text = message;
            statusText.color = color;
            // Unscaled time keeps the fade running regardless of Time.timeScale.
            statusTime = Time.unscaledTime;
        }

        private void Update()
        {
            // Skips frames before Init has built the deck panel.
            if (statusText == null) return;
            float age = Time.unscaledTime - statusTime;
            var c = statusText.color;
            // Messages stay fully visible for 3 seconds, then fade out over 0.6 seconds; at 3.3
            // seconds alpha is 0.5.
            c.a = age < 3f ? 1f : Mathf.Clamp01(1f - (age - 3f) / 0.6f);
            statusText.color = c;
        }

        /// <summary>
        /// Index 0 is the all tab; later entries are cast to Element as index - 1, so their order
        /// must follow the Element values.
        /// </summary>
        private static readonly string[] ElementLabels = { "全部", "炎", "水", "風" };
        /// <summary>
        /// Same scheme for rarity: index 0 is all and index - 1 is cast to Rarity, which is also
        /// how the SSR tab is picked out.
        /// </summary>
        private static readonly string[] RarityLabels = { "全", "N", "R", "SR", "SSR" };
    }
}
