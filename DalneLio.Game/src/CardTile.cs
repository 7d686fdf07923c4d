/*
 * Draws one card slot in a Unity UI grid and reports pointer clicks and hovers to whoever owns it.
 * Create makes the rect and then Build, which adds every child graphic once. After that the same
 * tile is reused: SetCard fills it from a CardDefinition and SetEmpty clears it. SetCount,
 * SetLeader, SetHighlight and SetDimmed change single parts of the tile. The three pointer
 * handlers only forward events to the OnClick and OnHover fields, so the owner decides what a
 * click means.
 */
using System;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// カード1枚ぶんの表示。
    ///
    /// 押すと OnClick、指が乗ったり離れたりすると OnHover で知らせます。
    /// </summary>
    public sealed class CardTile : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Create gives the tile's rect this 160 by 106 size, and all child offsets in Build are
        /// laid out against that box.
        /// </summary>
        public const float Width = 160f;
        public const float Height = 106f;

        /// <summary>
        /// These are plain public delegate fields, so an owner usually assigns one handler to each;
        /// the pointer handlers invoke them only when they are set.
        /// </summary>
        public Action OnClick;
        public Action<bool> OnHover;

        private Image frame;
        private Image body;
        private Image portrait;
        private Image picture;
        private Text initial;
        private Text nameText;
        private Text powerText;
        private Image rarityBadge;
        private Image countBadge;
        private Text countText;
        private Image leaderBadge;
        private Image emptyMark;
        private Image highlight;
        private CanvasGroup group;
        private RectTransform content;
        private bool dimmed;

        /// <summary>
        /// Holds the card the tile last showed: SetCard sets it and SetEmpty sets it back to null.
        /// </summary>
        public CardDefinition Card
        {
            get;
            private set;
        }

        /// <summary>
        /// Build has to run after AddComponent because it adds children under this tile's transform
        /// and a CanvasGroup on its GameObject.
        /// </summary>
        public static CardTile Create(Transform parent, Vector2 center, string name = "Tile")
        {
            RectTransform rect = UIKit.CreateRect(name, parent);
            UIKit.Place(rect, center, new Vector2(Width, Height));
            CardTile tile = rect.gameObject.AddComponent<CardTile>();
            tile.Build();
            return tile;
        }

        /// <summary>
        /// Children are drawn in creation order, with later siblings on top. The highlight sits
        /// behind the frame and sticks out 5 units on each side, so it shows as a ring. The body is
        /// inset 4 units inside the frame so the rarity-coloured border stays visible. The empty
        /// mark is added last so it covers the face. The hit image hangs off the tile itself, not
        /// off content, so moving content in SetHighlight does not move the clickable area.
        /// </summary>
        private void Build()
        {
            group = gameObject.AddComponent<CanvasGroup>();

            // 透明な当たり判定。
            UIKit.Stretch(UIKit.CreateImage("Hit", transform, new Color(0f, 0f, 0f, 0f), null, false, true).rectTransform, 0f, 0f, 0f, 0f);

            content = UIKit.CreateRect("Content", transform);
            UIKit.Stretch(content, 0f, 0f, 0f, 0f);

            highlight = UIKit.CreateImage("Highlight", content, Theme.Accent, Sprites.RoundedRect, true, false);
            UIKit.Stretch(highlight.rectTransform, -5f, -5f, -5f, -5f);
            highlight.enabled = false;

            frame = UIKit.CreateImage("Frame", content, RarityStyle.N, Sprites.RoundedRect, true, false);
            UIKit.Stretch(frame.rectTransform, 0f, 0f, 0f, 0f);

            body = UIKit.CreateImage("Body", content, Theme.PanelLight, Sprites.RoundedRect, true, false);
            UIKit.Stretch(body.rectTransform, 4f, 4f, 4f, 4f);

            portrait = UIKit.CreateImage("Portrait", content, Theme.Flame, Sprites.Circle, false, false);
            UIKit.Place(portrait.rectTransform, new Vector2(-40f, 2f), new Vector2(70f, 70f));

            picture = UIKit.CreateImage("Picture", portrait.transform, Color.white, null, false, false);
            UIKit.Stretch(picture.rectTransform, 5f, 5f, 5f, 5f);
            picture.preserveAspect = true;

            initial = UIKit.CreateText("Initial", portrait.transform, "", 18, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(initial.rectTransform, 2f, 2f, 2f, 2f);
            UIKit.AddShadow(initial, new Color(0f, 0f, 0f, 0.5f), 1.5f);

            nameText = UIKit.CreateText("Name", content, "", 19, Theme.Text, new Vector2(36f, 22f), new Vector2(82f, 28f), TextAnchor.MiddleCenter,
                FontStyle.Bold);
            UIKit.BestFit(nameText, 12, 19);
            UIKit.AddShadow(nameText, new Color(0f, 0f, 0f, 0.5f), 1.5f);

            powerText = UIKit.CreateText("Power", content, "", 20, Theme.Text, new Vector2(36f, -6f), new Vector2(82f, 26f), TextAnchor.MiddleCenter,
                FontStyle.Bold);

            // The badge starts as N only as a placeholder; SetCard replaces it through SetBadge.
            rarityBadge = RarityStyle.CreateBadge(content, Rarity.N, new Vector2(36f, -33f), new Vector2(54f, 22f), 15);

            leaderBadge = UIKit.CreatePanel("Leader", content, new Vector2(-40f, -42f), new Vector2(68f, 20f), Theme.Accent, false);
            UIKit.Stretch(UIKit.CreateText("Text", leaderBadge.transform, "リーダー", 13, Theme.Background, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform,
                0f, 0f, 0f, 0f);
            leaderBadge.gameObject.SetActive(false);

            countBadge = UIKit.CreateImage("Count", content, Theme.Background, Sprites.Circle, false, false);
            UIKit.Place(countBadge.rectTransform, new Vector2(68f, 41f), new Vector2(34f, 34f));
            countText = UIKit.CreateText("Text", countBadge.transform, "", 17, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(countText.rectTransform, 0f, 0f, 0f, 0f);
            UIKit.AddOutline(countBadge, Theme.WithAlpha(Theme.Accent, 0.8f), 1.5f);
            countBadge.gameObject.SetActive(false);

            emptyMark = UIKit.CreateImage("Empty", content, Theme.WithAlpha(Theme.Background, 0.7f), Sprites.RoundedRect, true, false);
            UIKit.Stretch(emptyMark.rectTransform, 4f, 4f, 4f, 4f);
            emptyMark.gameObject.SetActive(false);
        }

        /// <summary>
        /// The card must not be null because its fields are read straight away; use SetEmpty when
        /// there is no card. The count and leader badges are not changed here, so callers set them
        /// separately.
        /// </summary>
        public void SetCard(CardDefinition card)
        {
            Card = card;
            emptyMark.gameObject.SetActive(false);
            SetFaceVisible(true);

            Color elementColor = Theme.ElementColor(card.Element);
            frame.color = RarityStyle.Color(card.Rarity);

            // 最上位のレア度だけ枠を虹色に光らせます。
            RainbowShimmer shimmer = frame.GetComponent<RainbowShimmer>();
            // Tiles are reused, so any rarity other than SSR turns off a RainbowShimmer left on
            // the frame by an earlier SSR card.
            if (card.Rarity == Rarity.SSR)
            {
                RarityStyle.Shimmer(frame, 0.55f);
            }
            else if (shimmer != null)
            {
                shimmer.enabled = false;
            }

            // Tints the body 22% of the way from the panel colour toward the element colour.
            body.color = Color.Lerp(Theme.Panel, elementColor, 0.22f);
            portrait.color = elementColor;

            // Exactly one of picture and initial is active: the portrait sprite when Portraits has
            // one for this id, or otherwise the short name as text.
            Sprite sprite = Portraits.Get(card.Id);
            picture.sprite = sprite;
            picture.gameObject.SetActive(sprite != null);
            initial.text = card.ShortName;
            initial.gameObject.SetActive(sprite == null);
            nameText.text = card.ShortName;

            // A heal card with power 30 shows "回 30" in heal green; every other role shows "攻 "
            // plus the power in the normal text colour.
            powerText.text = (card.Role == Role.Heal ? "回 " : "攻 ") + card.Power;
            powerText.color = card.Role == Role.Heal ? Theme.HealGreen : Theme.Text;

            RarityStyle.SetBadge(rarityBadge, card.Rarity);
        }

        /// <summary>
        /// Resets everything SetCard or the badge setters may have turned on, including the
        /// shimmer, count and leader badges, so a reused tile keeps nothing from its last card.
        /// </summary>
        public void SetEmpty()
        {
            Card = null;
            SetFaceVisible(false);
            frame.color = Theme.PanelBorder;

            RainbowShimmer shimmer = frame.GetComponent<RainbowShimmer>();
            if (shimmer != null)
            {
                shimmer.enabled = false;
            }

            body.color = Theme.WithAlpha(Theme.Panel, 0.9f);
            emptyMark.gameObject.SetActive(true);
            SetCount(0);
            SetLeader(false);
        }

        private void SetFaceVisible(bool on)
        {
            portrait.gameObject.SetActive(on);
            nameText.gameObject.SetActive(on);
            powerText.gameObject.SetActive(on);
            rarityBadge.gameObject.SetActive(on);
        }

        /// <summary>持っている枚数。ひとつも無ければ印を隠します。</summary>
        public void SetCount(int n)
        {
            countBadge.gameObject.SetActive(n > 0);
            countText.text = "×" + n;
        }

        public void SetLeader(bool on)
        {
            leaderBadge.gameObject.SetActive(on);
        }

        /// <summary>
        /// Raises content by 4 units while highlighted and returns it to zero afterwards. The hit
        /// area does not move.
        /// </summary>
        public void SetHighlight(bool on)
        {
            highlight.enabled = on;
            content.anchoredPosition = on ? new Vector2(0f, 4f) : Vector2.zero;
        }

        /// <summary>
        /// Only the CanvasGroup alpha changes, so a dimmed tile still gets clicks; owners read
        /// Dimmed to decide whether to act on them.
        /// </summary>
        public void SetDimmed(bool on)
        {
            dimmed = on;
            group.alpha = on ? 0.45f : 1f;
        }

        public bool Dimmed
        {
            get { return dimmed; }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnClick?.Invoke();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnHover?.Invoke(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnHover?.Invoke(false);
        }
    }
}
