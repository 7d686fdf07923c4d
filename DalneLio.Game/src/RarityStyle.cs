/*
 * Maps each rarity to a fill color, label color and rich-text string, and builds UI from them:
 * rarity badges, coin and shard icons, and currency counters with an icon and right-aligned value
 * text. SSR badges get a RainbowShimmer through Shimmer, and SetBadge recolors an existing badge,
 * toggling that shimmer rather than removing it. Icons are layered images under one root placed as
 * a square of the given size.
 */
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// レアリティ（N/R/SR/SSR）の色とバッジ、通貨アイコン（コイン=ゴールド、シャード=ダイヤ）
    /// </summary>
    public static class RarityStyle
    {
        // N はスレート、R は青、SR は紫、SSR は金
        public static readonly Color N = Theme.Hex("#8E96AC");
        public static readonly Color R = Theme.Hex("#4F8FF2");
        public static readonly Color SR = Theme.Hex("#B072F2");
        public static readonly Color SSR = Theme.Hex("#F2C14E");

        public static readonly Color Coin = Theme.Hex("#F5C542");
        public static readonly Color CoinDark = Theme.Hex("#B9861E");
        public static readonly Color Shard = Theme.Hex("#8FE3F2");

        /// <summary>
        /// Any rarity other than R, SR or SSR, including N, falls through to the N color.
        /// </summary>
        public static Color Color(Rarity r) => r switch
        {
            Rarity.R => R,
            Rarity.SR => SR,
            Rarity.SSR => SSR,
            _ => N,
        };

        /// <summary>
        /// Only SSR gets Theme.Background as its label color; every other rarity gets white.
        /// </summary>
        public static Color LabelColor(Rarity r) => r == Rarity.SSR ? Theme.Background : UnityEngine.Color.white;

        /// <summary>
        /// ToHtmlStringRGB drops alpha and returns six hex digits without a leading '#', so the
        /// prefix is added here.
        /// </summary>
        public static string Hex(Rarity r) => "#" + ColorUtility.ToHtmlStringRGB(Color(r));

        /// <summary>本文タグ用の色付き表示（<color=#RRGGBB>R</color>）</summary>
        public static string Colored(Rarity r) => "<color=" + Hex(r) + ">" + RarityNames.Label(r) + "</color>";

        /// <summary>角の小バッジ。SSR にはシマーを付ける</summary>
        public static Image CreateBadge(Transform parent, Rarity r, Vector2 center, Vector2 size, int fontSize)
        {
            var badge = UIKit.CreatePanel("Rarity", parent, center, size, Color(r));
            // Zero insets stretch the label over the whole badge.
            UIKit.Stretch(UIKit.CreateText("Label", badge.transform, RarityNames.Label(r), fontSize,
                LabelColor(r), TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0, 0, 0, 0);

            // Strength 0.5 matches the RainbowShimmer field default.
            if (r == Rarity.SSR)
                Shimmer(badge, 0.5f);
            return badge;
        }

        /// <summary>表示中のバッジをレアリティに合わせて塗り直す（シマーは SSR だけ）</summary>
        public static void SetBadge(Image badge, Rarity r)
        {
            badge.color = Color(r);
            // GetComponentInChildren searches the badge and its children; if no Text is found,
            // only the fill color changes.
            var label = badge.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = RarityNames.Label(r);
                label.color = LabelColor(r);
            }

            // The shimmer is enabled or disabled rather than destroyed. A badge switching back to
            // SSR reuses the same component, keeping its earlier Strength.
            var shimmer = badge.GetComponent<RainbowShimmer>();
            if (r == Rarity.SSR)
            {
                if (shimmer == null)
                    Shimmer(badge, 0.5f);
                else
                    shimmer.enabled = true;
            }
            else if (shimmer != null)
            {
                shimmer.enabled = false;
            }
        }

        /// <summary>
        /// Reuses an existing component or adds one, then resets target, base color and strength
        /// and enables it, so repeated calls leave a single shimmer.
        /// </summary>
        public static RainbowShimmer Shimmer(Graphic g, float strength)
        {
            var s = g.GetComponent<RainbowShimmer>();
            if (s == null)
                s = g.gameObject.AddComponent<RainbowShimmer>();
            s.Target = g;
            s.Base = SSR;
            s.Strength = strength;
            s.enabled = true;
            return s;
        }

        /// <summary>ゴールドコイン。縁と面の2枚の円に、45度回した◆印を載せる</summary>
        public static RectTransform CreateCoinIcon(Transform parent, Vector2 center, float size)
        {
            var root = UIKit.CreateRect("CoinIcon", parent);
            UIKit.Place(root, center, new Vector2(size, size));

            // Rim fills the square and Face is inset by 10% of size on each side, so size 40
            // leaves a 4-unit dark ring around a 32-unit face.
            UIKit.Stretch(UIKit.CreateImage("Rim", root, CoinDark, Sprites.Circle).rectTransform, 0, 0, 0, 0);
            UIKit.Stretch(UIKit.CreateImage("Face", root, Coin, Sprites.Circle).rectTransform,
                size * 0.1f, size * 0.1f, size * 0.1f, size * 0.1f);

            // A null sprite draws a plain square, which the 45-degree rotation turns on its
            // corner.
            var mark = UIKit.CreateImage("Mark", root, CoinDark, null);
            UIKit.Place(mark.rectTransform, Vector2.zero, new Vector2(size * 0.3f, size * 0.3f));
            mark.rectTransform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 45f);
            return root;
        }

        /// <summary>シャード（宝石）。奥の外枠と手前の結晶を、縦長の◆で重ねる</summary>
        public static RectTransform CreateShardIcon(Transform parent, Vector2 center, float size)
        {
            var root = UIKit.CreateRect("ShardIcon", parent);
            UIKit.Place(root, center, new Vector2(size, size));

            var back = UIKit.CreateImage("Outer", root, Theme.Hex("#3E8FA8"), null);
            // Outer is 62% of size and Inner 42%, with identical rotation and scale, so Inner
            // stays within Outer; Inner is also shifted up by 3% of size.
            UIKit.Place(back.rectTransform, Vector2.zero, new Vector2(size * 0.62f, size * 0.62f));
            back.rectTransform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 45f);
            back.rectTransform.localScale = new Vector3(0.8f, 1.25f, 1);

            var front = UIKit.CreateImage("Inner", root, Shard, null);
            UIKit.Place(front.rectTransform, new Vector2(0, size * 0.03f), new Vector2(size * 0.42f, size * 0.42f));
            front.rectTransform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 45f);
            front.rectTransform.localScale = new Vector3(0.8f, 1.25f, 1);
            return root;
        }

        /// <summary>アイコン付きカウンター</summary>
        public static Text CreateCounter(Transform parent, string name, bool coin, Vector2 center, Vector2 size)
        {
            var panel = UIKit.CreatePanel(name, parent, center, size, Theme.WithAlpha(Theme.Panel, 0.92f));
            UIKit.AddOutline(panel, Theme.WithAlpha(coin ? Coin : Shard, 0.5f), 2f);

            // The icon is 16 shorter than the panel, leaving 8 above and below, and sits 10 in
            // from the left edge; for size (200, 56) it is 40 wide and centered at x = -70.
            float iconSize = size.y - 16;
            if (coin)
                CreateCoinIcon(panel.transform, new Vector2(-size.x / 2 + 10 + iconSize / 2, 0), iconSize);
            else
                CreateShardIcon(panel.transform, new Vector2(-size.x / 2 + 10 + iconSize / 2, 0), iconSize);

            // Font size is half the panel height. The value box starts right of the icon and is
            // iconSize + 30 narrower than the panel; for 200x56 that gives font 28 and a 130-wide
            // box centered at x = 24, ending 11 short of the right edge.
            var t = UIKit.CreateText("Value", panel.transform, "0", Mathf.RoundToInt(size.y * 0.5f), Theme.Text,
                new Vector2(iconSize / 2 + 4, 0), new Vector2(size.x - iconSize - 30, size.y),
                TextAnchor.MiddleRight, FontStyle.Bold);
            UIKit.AddShadow(t, new Color(0, 0, 0, 0.45f), 1.5f);
            return t;
        }

        /// <summary>
        /// Groups thousands with the current culture's separator and shows no decimals, so 1234567
        /// becomes "1,234,567" under an English culture.
        /// </summary>
        public static string Number(int v) => v.ToString("#,0");
    }
}
