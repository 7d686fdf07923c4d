/*
 * Builds the notices overlay under overlayRoot: a dimmer, a framed panel, a scrolling list on the
 * left and a detail area on the right. Show creates a View that holds the items and the list
 * widgets. BuildList makes one button per item. Select marks the chosen item read, recolors the
 * rows and refreshes the unread dots, then BuildDetail rebuilds the right side. Tapping the dimmer
 * or the close button destroys the whole overlay through the root Show returns.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core.Net;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// おしらせの一覧と本文。
    ///  - 左に一覧、右に選んだ 1 件の本文を出す。開いた 1 件は既読にする。
    ///  - リンクは開いてよいときで、許された URL のときだけ開く。
    /// </summary>
    public static class NewsOverlay
    {
        private const float ListW = 520f;
        private const float ItemH = 104f;
        private const float ItemGap = 10f;
        private const float BodyW = 880f;

        /// <summary>
        /// 一覧と本文を開く。items は表示する順。
        /// </summary>
        public static GameObject Show(
            Transform overlayRoot, List<NewsItemDto> items, string emptyMessage,
            bool allowOpenUrl, string selectId = null)
        {
            RectTransform root = UIKit.CreateRect("NewsOverlay", overlayRoot);
            UIKit.Stretch(root);
            // The full-screen dimmer acts as a button, so a tap outside the panel closes the
            // overlay. Transition None keeps it from tinting when pressed.
            Button back = UIKit.CreateDimmer(root, 0.74f).gameObject.AddComponent<Button>();
            back.transition = Selectable.Transition.None;
            back.onClick.AddListener(() => UnityEngine.Object.Destroy(root.gameObject));

            // The border is a panel 8 px larger drawn behind the main panel, leaving a 4 px rim.
            UIKit.CreatePanel("Border", root, Vector2.zero, new Vector2(1568f, 908f), Theme.PanelBorder, false);
            Transform panel = UIKit.CreatePanel("Panel", root, Vector2.zero, new Vector2(1560f, 900f), Theme.Panel, true).transform;
            UIKit.AddShadow(UIKit.CreateText("Title", panel, "おしらせ", 48, Theme.Accent,
                new Vector2(0f, 400f), new Vector2(800f, 64f), TextAnchor.MiddleCenter, FontStyle.Bold),
                new Color(0f, 0f, 0f, 0.5f), 3f);
            UIKit.CreateButton("CloseButton", panel, "閉じる", new Vector2(0f, -400f),
                new Vector2(260f, 64f), Theme.ButtonPrimary,
                () => UnityEngine.Object.Destroy(root.gameObject), 28);

            // A null list is treated as empty.
            var view = new View { Items = items ?? new List<NewsItemDto>(), AllowOpenUrl = allowOpenUrl };
            // With no items, only the message is shown; there is no list or detail.
            if (view.Items.Count == 0)
            {
                UIKit.SetWrappedText(UIKit.CreateText("Empty", panel, "", 28, Theme.SubText,
                    new Vector2(0f, 0f), new Vector2(1000f, 200f), TextAnchor.MiddleCenter, FontStyle.Normal),
                    emptyMessage ?? "いまはおしらせがありません");
                return root.gameObject;
            }

            BuildList(panel, view);
            RectTransform detail = UIKit.CreateRect("Detail", panel);
            UIKit.Place(detail, new Vector2(270f, -10f), new Vector2(940f, 700f));
            view.Detail = detail;
            // Preselection order: selectId if it is present, then the first unread item, then
            // index 0 through Mathf.Max. Example: items a (read) and b (unread) with no selectId
            // give first = 1.
            int first = view.Items.FindIndex(n => n.id == selectId);
            if (first < 0) first = view.Items.FindIndex(n => !NewsFeed.IsRead(n.id)); // 指定がなければ最初の未読
            Select(view, Mathf.Max(0, first));
            return root.gameObject;
        }

        private static Color KindColor(string kind)
        {
            switch (kind)
            {
                case "event": return Theme.ButtonPrimary;
                case "update": return Theme.Hex("#2F8F5B");
                case "maintenance": return Theme.Hex("#B8404F");
                default: return Theme.Button;
            }
        }

        /// <summary>縦に長い一覧を入れるスクロール（境界を出る分は隠す）。</summary>
        private static RectTransform CreateScroll(
            Transform parent, string name, Vector2 center, Vector2 size, float contentHeight)
        {
            // Returns the scroll content, not the viewport. RectMask2D hides whatever extends past
            // the viewport.
            var viewport = UIKit.CreateImage(name, parent, new Color(0f, 0f, 0f, 0.18f),
                Sprites.RoundedRect, true, true);
            UIKit.Place(viewport.rectTransform, center, size);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = UIKit.CreateRect("Content", viewport.transform);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Content is at least as tall as the viewport, so short content fills the area.
            // Clamped movement stops dragging at the edges.
            content.sizeDelta = new Vector2(0f, Mathf.Max(contentHeight, size.y));
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.inertia = true;
            return content;
        }

        private static void PlaceTop(RectTransform rt, float top, float w, float h)
        {
            // Anchors to the parent's top center, so top is the distance down from the parent's
            // top edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -top);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static void BuildList(Transform panel, View view)
        {
            int n = view.Items.Count;
            // Example: 3 items give 12 + 3 × 114 = 354 px. CreateScroll raises that to the 700 px
            // viewport height.
            float contentH = 12f + n * (ItemH + ItemGap);
            RectTransform viewport = CreateScroll(
                panel, "ListViewport", new Vector2(-480f, -10f), new Vector2(ListW + 40f, 700f), contentH);
            for (int i = 0; i < n; i++)
            {
                NewsItemDto item = view.Items[i];
                // Copy of i for the closure, so each button selects its own row.
                int index = i;
                var bg = UIKit.CreateImage("Item" + i, viewport, Theme.PanelLight, Sprites.RoundedRect, true, true);
                PlaceTop(bg.rectTransform, 12f + i * (ItemH + ItemGap), ListW, ItemH);
                Button b = bg.gameObject.AddComponent<Button>();
                b.targetGraphic = bg;
                b.onClick.AddListener(() => { Sfx.Play(SfxId.Button); Select(view, index); });
                view.ItemBgs.Add(bg);

                Image tag = UIKit.CreatePanel("Kind", bg.transform, new Vector2(-180f, 28f),
                    new Vector2(136f, 30f), KindColor(item.kind), false);
                tag.raycastTarget = false;
                UIKit.CreateText("Label", tag.transform, NewsKinds.Label(item.kind), 18, Theme.Text,
                    Vector2.zero, new Vector2(136f, 30f), TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.CreateText("Date", bg.transform, NewsRules.DateLabel(item.startsAtMs), 20,
                    Theme.SubText, new Vector2(-40f, 28f), new Vector2(120f, 30f),
                    TextAnchor.MiddleLeft, FontStyle.Normal);
                Image dot = UIKit.CreateImage("Unread", bg.transform, Theme.Danger, Sprites.Circle, false, false);
                UIKit.Place(dot.rectTransform, new Vector2(236f, 28f), new Vector2(16f, 16f));
                // The dot shows only for unread items.
                dot.enabled = !NewsFeed.IsRead(item.id);
                view.Dots.Add(dot);
                Text title = UIKit.CreateText("Title", bg.transform, "", 22, Theme.Text,
                    new Vector2(0f, -16f), new Vector2(488f, 56f), TextAnchor.UpperLeft, FontStyle.Bold);
                // Rich text is off, so markup in a title shows as plain characters.
                title.supportRichText = false;
                UIKit.FitWrappedText(title, item.title, 16, 22);
            }
        }

        private static void Select(View view, int index)
        {
            // Out-of-range indexes are ignored.
            if (index < 0 || index >= view.Items.Count) return;
            view.Selected = index;
            NewsItemDto item = view.Items[index];
            // Marking happens before the loop, so the chosen row's dot turns off in the same pass.
            NewsFeed.MarkRead(item.id);
            for (int i = 0; i < view.ItemBgs.Count; i++)
            {
                // The selected row gets a highlight color and the other rows return to the base
                // color.
                view.ItemBgs[i].color = i == index ? Theme.Hex("#4A5C94") : Theme.PanelLight;
                view.Dots[i].enabled = !NewsFeed.IsRead(view.Items[i].id);
            }
            BuildDetail(view, item);
        }

        private static void BuildDetail(View view, NewsItemDto item)
        {
            // The detail area is rebuilt from scratch on every selection.
            UIKit.DestroyChildren(view.Detail);
            RectTransform rt = view.Detail;
            Image tag = UIKit.CreatePanel("Kind", rt, new Vector2(-380f, 320f), new Vector2(170f, 38f), KindColor(item.kind), false);
            UIKit.CreateText("Label", tag.transform, NewsKinds.Label(item.kind), 22,
                Theme.Text, Vector2.zero, new Vector2(170f, 38f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.CreateText("Date", rt, NewsRules.DateLabel(item.startsAtMs), 24, Theme.SubText,
                new Vector2(-220f, 320f), new Vector2(140f, 38f), TextAnchor.MiddleLeft, FontStyle.Normal);
            Text title = UIKit.CreateText("Title", rt, "", 34, Theme.Accent, new Vector2(0f, 252f),
                new Vector2(BodyW, 86f), TextAnchor.MiddleLeft, FontStyle.Bold);
            title.supportRichText = false;
            UIKit.FitWrappedText(title, item.title, 24, 34);
            UIKit.Place(UIKit.CreateImage("Line", rt, Theme.PanelBorder, null, false, false).rectTransform,
                new Vector2(0f, 202f), new Vector2(920f, 2f));

            // 本文（全文を渡し、はみ出す分はスクロールで見せる）
            bool hasLink = !string.IsNullOrEmpty(item.url);
            // The body area is 440 px tall with a link and ListW (520 px) without one.
            float bodyH = hasLink ? 440f : ListW; // リンクボタンがあるときはその分だけ低くする
            // 本文エリアは上端をそろえて置く
            float bodyCenter = 190f - bodyH / 2f;
            // Content height 0 is a placeholder. The real height is set after the body text is
            // measured.
            RectTransform viewport = CreateScroll(rt, "BodyViewport", new Vector2(0f, bodyCenter), new Vector2(920f, bodyH), 0f);
            Text body = UIKit.CreateText("Body", viewport, "", 26, Theme.Text,
                TextAnchor.UpperLeft, FontStyle.Normal);
            body.supportRichText = false;
            body.lineSpacing = 1.1f;
            body.verticalOverflow = VerticalWrapMode.Overflow;
            // The starting height is only temporary; it is replaced once preferredHeight is known.
            PlaceTop(body.rectTransform, 18f, 860f, ItemGap);
            UIKit.SetWrappedText(body, string.IsNullOrEmpty(item.body) ? "（本文はありません）" : item.body);
            // Example: preferredHeight 611.3 gives 612 + 8 = 620. With a 440 px area, the content
            // becomes max(440, 656) = 656.
            float bodyContentH = Mathf.Ceil(body.preferredHeight) + 8f;
            body.rectTransform.sizeDelta = new Vector2(860f, bodyContentH);
            // Content covers the text plus 36 px of margin, and is never shorter than the body
            // area.
            viewport.sizeDelta = new Vector2(0f, Mathf.Max(bodyH, bodyContentH + 36f));
            // The hint sits 14 px below the bottom edge of the body area.
            UIKit.AddScrollHint(viewport, rt, new Vector2(270f, bodyCenter - bodyH / 2f - 14f),
                new Vector2(360f, 24f), "▼ スクロールで続きを読めます");

            if (hasLink)
            {
                // The URL and the permission are copied into locals for the click closure.
                string url = item.url;
                bool allow = view.AllowOpenUrl;
                // A click opens the link only when the permission flag is set and NewsRules
                // accepts the URL. Otherwise the click does nothing.
                UIKit.GetButtonLabel(UIKit.CreateButton("LinkButton", rt, item.urlLabel,
                    new Vector2(0f, -305f), new Vector2(380f, 58f), Theme.Button,
                    () => { if (allow && NewsRules.IsAllowedLink(url)) Application.OpenURL(url); }, 24))
                    .supportRichText = false;
            }
        }

        private sealed class View
        {
            public List<NewsItemDto> Items;
            public RectTransform Detail;
            public readonly List<Image> ItemBgs = new List<Image>();
            public readonly List<Image> Dots = new List<Image>();
            /// <summary>
            /// Stays −1 until the first Select.
            /// </summary>
            public int Selected = -1;
            public bool AllowOpenUrl;
        }
    }
}
