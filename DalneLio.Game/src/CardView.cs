/*
 * Builds and drives one playing card in uGUI, with three display modes: a full face, a locked
 * collection entry, and a back. Create makes the hierarchy once through Build, and SetCard,
 * SetLocked and SetBack then repaint the same views. Because a view can be reused for another
 * card, each mode first resets visibility through SetFaceVisible and the shared rarity state
 * before applying its own changes. The static text helpers build rich-text strings for the card
 * face and for detail panels. Pointer events pass to the OnClick and OnHover callbacks, and clicks
 * are gated by Interactable and an optional LongPress component.
 */
using System;
using System.Text;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>A playing card rendered with uGUI.</summary>
    public sealed class CardView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Unscaled layout size. Create applies its scale through localScale, so at scale 0.5 the
        /// card still lays out as 210x250 but draws as 105x125.
        /// </summary>
        public const float Width = 210f;
        public const float Height = 250f;

        /// <summary>
        /// Null while the back is shown.
        /// </summary>
        public CardDefinition Card { get; private set; }
        public bool Selected { get; private set; }
        public bool Locked { get; private set; }
        /// <summary>
        /// Public delegates with a single owner: assigning them replaces any earlier handler
        /// instead of adding to it.
        /// </summary>
        public Action OnClick;
        public Action<bool> OnHover;

        private RectTransform content;
        private Image background, rarityFrame, rarityBadge;
        private Text lockedText;
        private Image header, portrait, portraitRing, portraitPicture;
        private Text portraitText, nameText, elementText, roleText, powerText, skillText;
        private Image selectFrame, leaderBadge;
        private Text backText;
        private Image limitedBadge;
        private CanvasGroup group;

        /// <summary>
        /// Build has to run right after AddComponent, because every setter dereferences the child
        /// views that Build creates.
        /// </summary>
        public static CardView Create(Transform parent, Vector2 center, float scale = 1f)
        {
            var rect = UIKit.CreateRect("Card", parent);
            UIKit.Place(rect, center, new Vector2(Width, Height));
            rect.localScale = Vector3.one * scale;
            var v = rect.gameObject.AddComponent<CardView>();
            v.Build();
            return v;
        }

        private void Build()
        {
            // Dims the whole card in SetInteractable. It only changes alpha, so hover and click
            // events still arrive when the card is not interactable.
            group = gameObject.AddComponent<CanvasGroup>();

            // Transparent hit area underneath everything.
            var hit = UIKit.CreateImage("Hit", transform, new Color(0, 0, 0, 0), null, false, true);
            // The hit area sits on the root rather than under content, so raising content in
            // SetSelected does not move the clickable region.
            UIKit.Stretch(hit.rectTransform, 0, 0, 0, 0);

            // Children draw in creation order, so each later sibling below covers the earlier
            // ones.
            content = UIKit.CreateRect("Content", transform);
            UIKit.Stretch(content, 0, 0, 0, 0);

            selectFrame = UIKit.CreateImage("SelectFrame", content, Theme.Accent, Sprites.RoundedRect, true, false);
            // Negative insets push the frame 6px past each edge, so it shows as a 6px outline
            // around the card while selected.
            UIKit.Stretch(selectFrame.rectTransform, -6, -6, -6, -6);
            selectFrame.enabled = false;

            // Rarity leaves the card background and becomes the edge around it.
            rarityFrame = UIKit.CreateImage("RarityFrame", content, RarityStyle.N, Sprites.RoundedRect, true, false);
            UIKit.Stretch(rarityFrame.rectTransform, 0, 0, 0, 0);

            background = UIKit.CreateImage("Background", content, Theme.PanelLight, Sprites.RoundedRect, true, false);
            // The 5px inset leaves a 5px rim of the rarity frame showing: on a 210x250 card the
            // background is 200x240.
            UIKit.Stretch(background.rectTransform, 5, 5, 5, 5);

            header = UIKit.CreateImage("Header", content, Theme.Flame, Sprites.RoundedRect, true, false);
            UIKit.Place(header.rectTransform, new Vector2(0, 101), new Vector2(198, 40));

            elementText = UIKit.CreateText("Element", header.transform, "炎", 22, Color.white,
                new Vector2(-75, 0), new Vector2(36, 36), TextAnchor.MiddleCenter, FontStyle.Bold);
            nameText = UIKit.CreateText("Name", header.transform, "", 20, Color.white,
                new Vector2(16, 0), new Vector2(150, 36), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Long names shrink down to 12px.
            UIKit.BestFit(nameText, 12, 20);
            UIKit.AddShadow(nameText, new Color(0, 0, 0, 0.45f), 1.5f);

            portrait = UIKit.CreateImage("Portrait", content, Theme.Flame, Sprites.Circle, false, false);
            UIKit.Place(portrait.rectTransform, new Vector2(-48, 38), new Vector2(92, 92));
            portraitPicture = UIKit.CreateImage("Picture", portrait.transform, Color.white, null, false, false);
            UIKit.Stretch(portraitPicture.rectTransform, 8, 8, 8, 8);
            portraitPicture.preserveAspect = true;
            // Hidden until SetCard or SetLocked finds a portrait sprite. Without one, the initial
            // text stands in for it.
            portraitPicture.gameObject.SetActive(false);
            portraitRing = UIKit.CreateImage("Ring", portrait.transform, new Color(1, 1, 1, 0.85f), Sprites.Ring, false, false);
            UIKit.Stretch(portraitRing.rectTransform, 0, 0, 0, 0);
            portraitText = UIKit.CreateText("Initial", portrait.transform, "", 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(portraitText.rectTransform, 4, 4, 4, 4);
            UIKit.BestFit(portraitText, 12, 24);
            UIKit.AddShadow(portraitText, new Color(0, 0, 0, 0.5f), 1.5f);

            roleText = UIKit.CreateText("Role", content, "", 18, Theme.SubText,
                new Vector2(52, 62), new Vector2(100, 28), TextAnchor.MiddleCenter, FontStyle.Bold);
            powerText = UIKit.CreateText("Power", content, "", 30, Theme.Text,
                new Vector2(52, 26), new Vector2(110, 40), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddShadow(powerText, new Color(0, 0, 0, 0.5f), 1.5f);
            skillText = UIKit.CreateText("Skill", content, "", 17, Theme.Text,
                new Vector2(0, -74), new Vector2(188, 98), TextAnchor.UpperLeft, FontStyle.Normal);
            skillText.lineSpacing = 1.0f;
            // The rarity badge starts as N. SetRarity replaces it on every face or locked render,
            // and SetBack hides it.
            rarityBadge = RarityStyle.CreateBadge(
                content, Rarity.N, new Vector2(52, -9), new Vector2(64, 24), 17);

            lockedText = UIKit.CreateText("Locked", content, "", 18, Theme.SubText, new Vector2(0, -70), new Vector2(186, 70), TextAnchor.MiddleCenter, FontStyle.Bold);
            lockedText.gameObject.SetActive(false);

            leaderBadge = UIKit.CreateImage("LeaderBadge", content, Theme.Accent, Sprites.RoundedRect, true, false);
            UIKit.Place(leaderBadge.rectTransform, new Vector2(-48, -6), new Vector2(72, 24));
            UIKit.Stretch(UIKit.CreateText("Text", leaderBadge.transform, "リーダー", 14, Theme.Background, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);
            leaderBadge.gameObject.SetActive(false);

            limitedBadge = UIKit.CreateImage("LimitedBadge", content, Theme.Danger, Sprites.RoundedRect, true, false);
            UIKit.Place(limitedBadge.rectTransform, new Vector2(53, 131), new Vector2(104, 30));
            UIKit.Stretch(UIKit.CreateText("Text", limitedBadge.transform, "期間限定", 18, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);
            limitedBadge.gameObject.SetActive(false);

            // The back marker covers the whole card and is shown only when SetFaceVisible(false)
            // hides the face.
            backText = UIKit.CreateText("Back", content, "？", 64, Theme.SubText, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(backText.rectTransform, 0, 0, 0, 0);
            backText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every field that SetLocked or SetBack may have changed is reset here (face visibility,
        /// the portrait tint, the locked text), so a reused view shows no leftovers.
        /// </summary>
        public void SetCard(CardDefinition card, bool isLeader = false)
        {
            Card = card;
            Locked = false;
            // This turns role, power and skill back on after SetLocked hid them, and hides the
            // locked text.
            SetFaceVisible(true);
            SetRarity(card.Rarity);

            var accent = Theme.ElementColor(card.Element);
            header.color = accent;
            portrait.color = accent;
            // SetLocked darkens the picture to a silhouette, so it is restored to white here.
            portraitPicture.color = Color.white;
            // The background is tinted 12% of the way from the panel colour toward the element
            // colour.
            background.color = Color.Lerp(Theme.PanelLight, accent, 0.12f);

            elementText.text = ElementRules.JapaneseName(card.Element);
            nameText.text = card.Name;
            portraitText.text = card.ShortName;
            var portraitSprite = Portraits.Get(card.Id);
            bool hasPortrait = portraitSprite != null;
            portraitPicture.sprite = portraitSprite;
            portraitPicture.gameObject.SetActive(hasPortrait);
            portraitText.gameObject.SetActive(!hasPortrait);
            // With a portrait the thin ring frames the picture; without one the regular ring
            // frames the initial.
            portraitRing.sprite = hasPortrait ? PieceSprites.ThinRing : Sprites.Ring;

            roleText.text = RoleNames.JapaneseName(card.Role) + "タイプ";
            // Heal is green, Support is the accent colour, and every other role is red.
            roleText.color = card.Role == Role.Heal ? Theme.HealGreen
                           : card.Role == Role.Support ? Theme.Accent : Theme.Danger;
            powerText.text = card.Power.ToString();
            powerText.color = card.Role == Role.Heal ? Theme.HealGreen : Theme.Text;
            // Skill text wraps inside its fixed box, with a font size kept between 14 and 17.
            UIKit.FitWrappedText(skillText, ShortSkillText(card), 14, 17);

            // Only the face mode can show the leader badge. SetLocked and SetBack hide it.
            leaderBadge.gameObject.SetActive(isLeader);
            limitedBadge.gameObject.SetActive(card.Limited);
        }

        /// <summary>A collection entry that has not been obtained. Element and rarity stay visible.</summary>
        public void SetLocked(CardDefinition card)
        {
            Card = card;
            Locked = true;
            // The face is made visible first, then role, power and skill are hidden below, so the
            // order of these steps matters.
            SetFaceVisible(true);
            SetRarity(card.Rarity);
            // The element colour is pushed 55% toward the panel colour, muting it for an entry
            // that has not been obtained.
            var accent = Color.Lerp(Theme.ElementColor(card.Element), Theme.Panel, 0.55f);
            header.color = accent;
            portrait.color = accent;
            background.color = Color.Lerp(Theme.Panel, Theme.Background, 0.4f);

            elementText.text = ElementRules.JapaneseName(card.Element);
            nameText.text = "？？？";
            var portraitSprite = Portraits.Get(card.Id);
            bool hasPortrait = portraitSprite != null;
            portraitPicture.sprite = portraitSprite;
            // A near-black tint turns any portrait into a silhouette. The "？" initial is still
            // shown on top of it.
            portraitPicture.color = new Color(0.03f, 0.04f, 0.07f, 1f);
            portraitPicture.gameObject.SetActive(hasPortrait);
            portraitText.text = "？";
            portraitText.gameObject.SetActive(true);
            portraitRing.sprite = PieceSprites.ThinRing;
            roleText.gameObject.SetActive(false);
            powerText.gameObject.SetActive(false);
            skillText.gameObject.SetActive(false);
            lockedText.gameObject.SetActive(true);
            // The hint line differs for limited cards and uses a smaller inline size tag.
            lockedText.text = card.Limited ? "未所持\n<size=15>期間限定のガチャで入手</size>" : "未所持\n<size=15>ガチャか交換所で入手</size>";
            leaderBadge.gameObject.SetActive(false);
            limitedBadge.gameObject.SetActive(card.Limited);
        }

        public void SetBack()
        {
            // Card is cleared so callers cannot read a card from a face-down view.
            Card = null;
            Locked = false;
            SetFaceVisible(false);
            background.color = Theme.Panel;
            rarityFrame.color = Theme.PanelBorder;
            // SetRarity is not called for the back, so an SSR shimmer left from an earlier face is
            // switched off here.
            var shimmer = rarityFrame.GetComponent<RainbowShimmer>();
            if (shimmer != null) shimmer.enabled = false;
            rarityBadge.gameObject.SetActive(false);
        }

        /// <summary>
        /// The frame colour comes from the rarity. SSR adds a shimmer through RarityStyle, and any
        /// other rarity switches off a shimmer that a previous SSR card left on this view.
        /// </summary>
        private void SetRarity(Rarity r)
        {
            rarityFrame.color = RarityStyle.Color(r);
            // Any rarity other than SSR disables a shimmer left over from a previous SSR card on
            // this reused view.
            var shimmer = rarityFrame.GetComponent<RainbowShimmer>();
            if (r == Rarity.SSR)
            {
                RarityStyle.Shimmer(rarityFrame, 0.6f);
            }
            else if (shimmer != null)
            {
                shimmer.enabled = false;
            }
            // The badge is switched back on because SetBack may have hidden it.
            rarityBadge.gameObject.SetActive(true);
            RarityStyle.SetBadge(rarityBadge, r);
        }

        /// <summary>
        /// Locked text is always hidden here, whichever way the flag goes; only SetLocked turns it
        /// on again afterwards. The leader badge is hidden when the face is hidden but left alone
        /// when it is shown, so SetCard sets it itself.
        /// </summary>
        private void SetFaceVisible(bool visible)
        {
            header.gameObject.SetActive(visible);
            portrait.gameObject.SetActive(visible);
            roleText.gameObject.SetActive(visible);
            powerText.gameObject.SetActive(visible);
            skillText.gameObject.SetActive(visible);
            // Always hidden here; SetLocked is the only method that turns it back on, after this
            // call.
            lockedText.gameObject.SetActive(false);
            backText.gameObject.SetActive(!visible);
            if (!visible) leaderBadge.gameObject.SetActive(false);
        }

        /// <summary>Compact skill text shown on the card face.</summary>
        public static string ShortSkillText(CardDefinition card)
        {
            // Each skill that exists adds a coloured tag, its description and a newline. Skills
            // that are null are left out.
            var sb = new StringBuilder();
            if (card.PlaceSkill != null) sb.Append("<color=#F2C14E>【着陣】</color>").Append(card.PlaceSkill.Describe()).Append('\n');
            if (card.ComboSkill != null) sb.Append("<color=#7FD4FF>【共鳴】</color>").Append(card.ComboSkill.Describe()).Append('\n');
            // With neither skill the result is a single placeholder line.
            if (sb.Length == 0) sb.Append("<color=#A9B2CC>スキルなし</color>");
            // Removes the trailing newline, so with both skills the result is "tagA descA\ntagB
            // descB" with no empty last line.
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>Full description with rarity, element, role, power and skills.</summary>
        public static string FullDescription(CardDefinition card)
        {
            // Layout: bold name, then a line with rarity label, element, role and power, then a
            // blank line and the skill block.
            var sb = new StringBuilder();
            sb.Append("<b>").Append(card.Name).Append("</b>\n");
            sb.Append("<color=").Append(RarityStyle.Hex(card.Rarity)).Append(">")
              .Append(RarityNames.Label(card.Rarity)).Append("</color> / ");
            sb.Append(ElementRules.JapaneseName(card.Element)).Append("属性 / ")
              .Append(RoleNames.JapaneseName(card.Role)).Append("タイプ / ")
              .Append(card.Role == Role.Heal ? "回復力 " : "攻撃力 ").Append(card.Power).Append("\n\n");
            sb.Append(SkillDescription(card));
            return sb.ToString();
        }

        /// <summary>
        /// Placement and combo lines are always written, with a fallback word when the skill is
        /// null. The leader line appears only when a leader skill exists. Flavor follows a blank
        /// line and can be left out with includeFlavor false.
        /// </summary>
        public static string SkillDescription(CardDefinition card, bool includeFlavor = true)
        {
            var sb = new StringBuilder();
            sb.Append("<color=#F2C14E>着陣スキル</color>：").Append(card.PlaceSkill != null ? card.PlaceSkill.Describe() : "なし").Append('\n');
            sb.Append("<color=#7FD4FF>共鳴スキル</color>：").Append(card.ComboSkill != null ? card.ComboSkill.Describe() : "なし").Append('\n');
            if (card.LeaderSkill != null) sb.Append("<color=#FFB86B>旗印スキル</color>：").Append(card.LeaderSkill.Describe()).Append('\n');
            if (includeFlavor && !string.IsNullOrEmpty(card.Flavor)) sb.Append("\n<i><color=#A9B2CC>").Append(card.Flavor).Append("</color></i>");
            return sb.ToString();
        }

        public void SetSelected(bool selected)
        {
            Selected = selected;
            selectFrame.enabled = selected;
            // A selected card lifts its content 14px. The root and its hit area stay in place.
            content.anchoredPosition = selected ? new Vector2(0, 14) : Vector2.zero;
        }

        public void SetInteractable(bool interactable)
        {
            Interactable = interactable;
            // Alpha 0.55 is only a visual cue. OnPointerClick checks Interactable to block the
            // callback itself.
            group.alpha = interactable ? 1f : 0.55f;
        }

        /// <summary>
        /// Starts true, so a new card is clickable until SetInteractable(false) is called.
        /// </summary>
        public bool Interactable { get; private set; } = true;

        public void OnPointerClick(PointerEventData eventData)
        {
            // LongPress is optional. When it is present and TakeClickSuppression returns true,
            // this click is dropped before the Interactable check, even on an interactable card.
            var hold = GetComponent<LongPress>();
            if (hold != null && hold.TakeClickSuppression()) return;
            if (Interactable) OnClick?.Invoke();
        }
        /// <summary>
        /// Hover callbacks fire whether or not the card is interactable or locked.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) => OnHover?.Invoke(true);
        public void OnPointerExit(PointerEventData eventData) => OnHover?.Invoke(false);
    }
}
