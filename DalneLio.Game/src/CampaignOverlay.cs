/*
 * Builds a modal campaign board under the given overlay root and returns its root object, and
 * destroying that root removes the whole board. With no state or no active campaigns it shows one
 * message. Otherwise it fills a clamped vertical scroll list with one row per active campaign.
 * Gift rows get a claim button that passes the campaign id to the supplied delegate and shows the
 * result in place.
 */
using System;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// 開催中のキャンペーンボード。各キャンペーンの名前・効き目・期間を一行ずつ出す。
    /// </summary>
    public static class CampaignOverlay
    {
        const float RowH = 128f;

        /// <param name="claim">ギフトを受け取る経路。</param>
        public static GameObject Show(Transform overlayRoot, CampaignState state, Func<string, Campaigns.GiftResult> claim)
        {
            var root = UIKit.CreateRect("CampaignOverlay", overlayRoot);
            UIKit.Stretch(root, 0, 0, 0, 0);
            // The dimmer is also a close button, and transition None keeps its colour unchanged on
            // hover and press.
            var dimButton = UIKit.CreateDimmer(root, 0.74f).gameObject.AddComponent<Button>();
            dimButton.transition = Selectable.Transition.None;
            dimButton.onClick.AddListener(() => UnityEngine.Object.Destroy(root.gameObject));

            // The border panel is 8 units larger each way than the panel drawn over it, which
            // leaves a 4-unit outline.
            UIKit.CreatePanel("Border", root, Vector2.zero, new Vector2(1208, 868), Theme.PanelBorder, false);
            var panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(1200, 860), Theme.Panel, true);
            var pt = panel.transform;
            UIKit.AddShadow(UIKit.CreateText("Title", pt, "開催中のキャンペーン", 46, Theme.Accent,
                new Vector2(0, 380), new Vector2(900, 64), TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0, 0, 0, 0.5f));
            UIKit.CreateButton("CloseButton", pt, "閉じる", new Vector2(0, -380), new Vector2(260, 64),
                Theme.ButtonPrimary, () => UnityEngine.Object.Destroy(root.gameObject), 28);

            // A null state is handled the same as an empty one.
            if (state == null || state.Active.Count == 0)
            {
                UIKit.CreateText("Empty", pt, "いま開催中のキャンペーンはありません", 28, Theme.SubText,
                    Vector2.zero, new Vector2(900, 60), TextAnchor.MiddleCenter);
                return root.gameObject;
            }

            // 件数が増えてもボードに収まるよう、縦にスクロールさせる。
            var viewport = UIKit.CreateImage("Viewport", pt, new Color(0, 0, 0, 0.15f), Sprites.RoundedRect, true, true);
            UIKit.Place(viewport.rectTransform, new Vector2(0, -2), new Vector2(1120, 640));
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = UIKit.CreateRect("Content", viewport.transform);
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero;
            // Rows are 140 apart, so the height is 16 plus 140 per row, with a 640 floor that
            // matches the viewport. Three rows give 640 and do not scroll. Six rows give 856 and
            // scroll by 216, with a 16-unit margin below the last row.
            content.sizeDelta = new Vector2(0, Mathf.Max(640, 16 + state.Active.Count * 140));
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            for (int i = 0; i < state.Active.Count; i++) BuildRow(content, state, state.Active[i], i, claim);
            return root.gameObject;
        }

        static Color KindColor(string kind)
        {
            switch (kind)
            {
                case "coin_boost": return RarityStyle.Coin;
                case "free_pulls": return Theme.HealGreen;
                case "gift": return Theme.Danger;
                default: return Theme.Button;
            }
        }

        static void BuildRow(RectTransform content, CampaignState state, CampaignDto c, int index, Func<string, Campaigns.GiftResult> claim)
        {
            var row = UIKit.CreateImage("Row" + index, content, Theme.PanelLight, Sprites.RoundedRect, true, false);
            var rt = row.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The top of row i sits 12 + 140·i below the top of the content, and a height of 128
            // leaves a 12-unit gap between rows.
            rt.anchoredPosition = new Vector2(0, -12 - index * 140f);
            rt.sizeDelta = new Vector2(1080, RowH);

            // 左端の色帯で種別を示す。
            UIKit.Place(UIKit.CreateImage("Stripe", row.transform, KindColor(c.kind), Sprites.RoundedRect, true, false).rectTransform,
                new Vector2(-532, 0), new Vector2(12, 112));
            var title = UIKit.CreateText("Name", row.transform, "", 30, Theme.Text,
                new Vector2(-170, 34), new Vector2(700, 44), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Rich text is off, so titles and effect text are drawn literally and not parsed for
            // markup tags.
            title.supportRichText = false;
            UIKit.FitWrappedText(title, c.title, 22, 30);
            var effect = Campaigns.EffectText(c);
            var info = UIKit.CreateText("Effect", row.transform, "", 22, KindColor(c.kind),
                new Vector2(-170, -4), new Vector2(700, 32), TextAnchor.MiddleLeft, FontStyle.Bold);
            info.supportRichText = false;
            // When the campaign has no effect text, its body is shown instead.
            UIKit.FitWrappedText(info, effect.Length > 0 ? effect : c.body, 16, 22);
            UIKit.CreateText("Period", row.transform, "期間 " + Campaigns.PeriodText(c), 20, Theme.SubText,
                new Vector2(-170, -40), new Vector2(700, 30), TextAnchor.MiddleLeft);
            if (c.kind != "gift") return;

            // ギフトには受け取りボタンを出す。受け取り済みや受け取れないときは押せない。
            bool already = Campaigns.IsClaimed(SaveStore.Profile, c.id);
            // Declared first so the click handler can capture button, because C# rejects an
            // unassigned local used inside the lambda.
            Button button = null;
            button = UIKit.CreateButton("Claim", row.transform, already ? "受け取り済み" : "受け取る",
                new Vector2(400, 0), new Vector2(220, 70), already ? Theme.ButtonDisabled : Theme.ButtonPrimary, () =>
            {
                // The button is disabled before claim runs, which blocks repeat clicks. It is
                // never re-enabled, so a failed claim also stays locked and shows its error.
                button.interactable = false;
                var result = claim(c.id);
                var label = UIKit.GetButtonLabel(button);
                if (result != null && result.Success)
                {
                    Sfx.Play(SfxId.GachaSR);
                    label.text = "受け取り済み";
                    UIKit.SetButtonColor(button, Theme.ButtonDisabled);
                    // Example: 100 coins with a new card gives "+100 コイン", a full-width space,
                    // then the card name with （NEW）. Zero coins with a duplicate worth 5 shards
                    // gives only the name with （+5 かけら）.
                    var gained = (result.Coins > 0 ? "+" + result.Coins + " コイン" : "");
                    CardDefinition card;
                    if (!string.IsNullOrEmpty(result.CardId) && CardDatabase.TryGet(result.CardId, out card))
                    {
                        gained += (gained.Length > 0 ? "　" : "") + card.Name + (result.CardIsNew ? "（NEW）" : "（+" + result.Shards + " かけら）");
                    }
                    info.color = Theme.Accent;
                    UIKit.FitWrappedText(info, "受け取りました　" + gained, 16, 22);
                }
                else
                {
                    label.text = result != null && result.Error.Length > 0 ? result.Error : "受け取れません";
                }
            }, 26);
            // Set after the button is created. It starts enabled only if the gift is not yet
            // claimed and CanClaim agrees.
            button.interactable = !already && Campaigns.CanClaim(SaveStore.Profile, state, c.id);
        }
    }
}
