/*
 * Builds shared story-screen UI from UIKit pieces: a round card portrait, a padlock made of
 * shapes, a labelled chip, plus helpers that clear children, label chapters and map elements and
 * difficulties to colours.
 */
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>ストーリー画面で共通に使う部品。</summary>
    public static class StoryWidgets
    {
        /// <summary>カード肖像の丸枠。カードの属性色で縁取る。</summary>
        public static RectTransform CreatePortrait(Transform parent, string name, string cardId, Vector2 center, float size, bool silhouette = false)
        {
            var root = UIKit.CreateRect(name, parent);
            UIKit.Place(root, center, new Vector2(size, size));
            // A null id becomes ""; if the card isn't found it stays null and the rim falls back
            // to the panel border colour.
            CardDatabase.TryGet(cardId ?? "", out var card);
            var tint = card != null ? Theme.ElementColor(card.Element) : Theme.PanelBorder;
            UIKit.Stretch(UIKit.CreateImage("Rim", root, silhouette ? Theme.PanelBorder : tint, Sprites.Circle).rectTransform, 0, 0, 0, 0);
            // The inner disc blends 35% toward the element colour; a silhouette uses the
            // background colour instead.
            var inner = UIKit.CreateImage("Inner", root, silhouette ? Theme.Background : Color.Lerp(Theme.Panel, tint, 0.35f), Sprites.Circle);
            // Padding is 5% of the size but at least 3, e.g. size 40 gives 3 and size 120 gives 6.
            var pad = Mathf.Max(3f, size * 0.05f);
            UIKit.Stretch(inner.rectTransform, pad, pad, pad, pad);

            var art = card != null ? Portraits.Get(card.Id) : null;
            if (art != null)
            {
                // A silhouette still shows the art, tinted almost black.
                var picture = UIKit.CreateImage("Picture", root, silhouette ? new Color(0.08f, 0.09f, 0.13f) : Color.white, art);
                UIKit.Stretch(picture.rectTransform, pad, pad, pad, pad);
                picture.preserveAspect = true;
            }
            else if (card != null && !silhouette)
            {
                // Without art the card's short name is shown at 24% of the size, but not for a
                // silhouette.
                var initial = UIKit.CreateText("Initial", root, card.ShortName, Mathf.RoundToInt(size * 0.24f), Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.Stretch(initial.rectTransform, pad, pad, pad, pad);
                UIKit.AddShadow(initial, new Color(0, 0, 0, 0.5f), 1.5f);
            }
            if (silhouette)
            {
                // Every silhouette adds a question mark on top at 42% of the size.
                var q = UIKit.CreateText("Unknown", root, "？", Mathf.RoundToInt(size * 0.42f), Theme.SubText, TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.Stretch(q.rectTransform, 0, 0, 0, 0);
            }
            return root;
        }

        /// <summary>南京錠。図形で組んでいるので任意の色で描ける。</summary>
        public static RectTransform CreateLock(Transform parent, Vector2 center, float size, Color color, Color holeColor)
        {
            var root = UIKit.CreateRect("Lock", parent);
            UIKit.Place(root, center, new Vector2(size, size));
            // Later siblings draw on top, so the body drawn after hides the lower part of the ring
            // formed by the shackle and its inner circle.
            UIKit.Place(UIKit.CreateImage("Shackle", root, color, Sprites.Circle).rectTransform, new Vector2(0, size * 0.12f), new Vector2(size * 0.6f, size * 0.66f));
            UIKit.Place(UIKit.CreateImage("ShackleInside", root, holeColor, Sprites.Circle).rectTransform, new Vector2(0, size * 0.12f), new Vector2(size * 0.36f, size * 0.42f));
            UIKit.Place(UIKit.CreateImage("Body", root, color, Sprites.RoundedRect, true).rectTransform, new Vector2(0, -size * 0.19f), new Vector2(size * 0.82f, size * 0.56f));
            UIKit.Place(UIKit.CreateImage("Hole", root, holeColor, Sprites.Circle).rectTransform, new Vector2(0, -size * 0.15f), new Vector2(size * 0.17f, size * 0.17f));
            // The keyhole is a circle with a narrow bar below it.
            UIKit.Place(UIKit.CreateImage("Slot", root, holeColor).rectTransform, new Vector2(0, -size * 0.27f), new Vector2(size * 0.07f, size * 0.17f));
            return root;
        }

        /// <summary>文字を入れた小さな帯（章・属性・色分け）。</summary>
        public static Image CreateChip(Transform parent, string name, string label, Vector2 center, Vector2 size, Color bg, Color fg, int fontSize)
        {
            var panel = UIKit.CreatePanel(name, parent, center, size, bg);
            var text = UIKit.CreateText("Text", panel.transform, label, fontSize, fg, TextAnchor.MiddleCenter, FontStyle.Bold);
            // Leaves 4 units of padding at each side.
            UIKit.Stretch(text.rectTransform, 4, 0, 4, 0);
            return panel;
        }

        public static void ClearChildren(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i).gameObject;
                // Destroy takes effect later in the frame, so the child is deactivated first to
                // hide it at once; walking backwards keeps the indexes valid.
                child.SetActive(false);
                Object.Destroy(child);
            }
        }

        /// <summary>
        /// E.g. chapter 3 gives "第3章".
        /// </summary>
        public static string ChapterLabel(int chapter) => "第" + chapter + "章";

        /// <summary>Rich Text の色指定。属性色を文章に埋めるのに使う。</summary>
        public static string ElementHex(Element e) => "#" + ColorUtility.ToHtmlStringRGB(Theme.ElementColor(e));

        /// <summary>
        /// Normal and any other value use the accent colour.
        /// </summary>
        public static Color DifficultyColor(Difficulty d) => d switch
        {
            Difficulty.Easy => Theme.HealGreen,
            Difficulty.Hard => Theme.Danger,
            _ => Theme.Accent,
        };
    }
}
