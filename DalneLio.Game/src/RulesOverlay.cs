/*
 * Builds a modal rules screen under a given overlay transform and fills it with rich-text rules
 * assembled from engine constants. Show creates a dimmed backdrop, a bordered panel, a masked
 * viewport and a layout-driven content rect. It then sets the wrapped text and puts a vertical
 * ScrollRect over the content. BuildRulesText returns a plain tagged string, so the tags only
 * render in a Text with rich text enabled. The overlay is closed by destroying its root, either
 * from the backdrop or from the close button.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>遊び方オーバーレイ。マウスホイールでスクロールする。</summary>
    public static class RulesOverlay
    {
        /// <summary>
        /// Returns the overlay root. Every part created here is parented under it, so destroying it
        /// removes the whole screen.
        /// </summary>
        public static GameObject Show(Transform overlayRoot)
        {
            var root = UIKit.CreateRect("RulesOverlay", overlayRoot);
            UIKit.Stretch(root, 0, 0, 0, 0);
            // The full-screen dimmer becomes a button, so a click outside the panel closes the
            // overlay. Transition None stops it from tinting on hover or press.
            var dim = UIKit.CreateDimmer(root, 0.72f).gameObject.AddComponent<Button>();
            dim.transition = Selectable.Transition.None;
            dim.onClick.AddListener(() => Object.Destroy(root.gameObject));

            // The border is 8 units larger in each dimension than the panel (1328×948 against
            // 1320×940), so a 4-unit rim shows on every side. Creating it first puts it behind the
            // panel in sibling order.
            UIKit.CreatePanel("Border", root, new Vector2(0, 0), new Vector2(1328, 948), Theme.PanelBorder, false);
            var panel = UIKit.CreatePanel("Panel", root, new Vector2(0, 0), new Vector2(1320, 940), Theme.Panel, true);
            UIKit.AddShadow(UIKit.CreateText("Title", panel.transform, "遊び方", 48,
                Theme.Accent, new Vector2(0, 410), new Vector2(800, 64), TextAnchor.MiddleCenter, FontStyle.Bold),
                new Color(0, 0, 0, 0.5f), 3f);

            // スクロール領域。本文の高さは文字が確定してから確認する。
            var viewport = UIKit.CreateImage("Viewport", panel.transform, new Color(0, 0, 0, 0.18f), Sprites.RoundedRect, true, true);
            // Leaves 40 units on each side (1320 − 1240 = 80). The viewport spans y 360 to −380,
            // so it sits between the title at 410 and the hint and button at −425.
            UIKit.Place(viewport.rectTransform, new Vector2(0, -10), new Vector2(1240, 740));
            // Clips the content to the viewport rectangle, so text scrolled out of view is hidden.
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UIKit.CreateRect("Content", viewport.transform);
            // Top-stretched anchors make Content as wide as the viewport and pin its top edge to
            // the viewport top. With the pivot at the top, extra height grows downward and
            // anchoredPosition.y acts as the scroll offset.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1); content.anchoredPosition = Vector2.zero;
            // The height of 100 is only a starting value; the ContentSizeFitter replaces it with
            // the preferred height on each rebuild.
            content.sizeDelta = new Vector2(0, 100);
            var cl = content.gameObject.AddComponent<VerticalLayoutGroup>();
            // Horizontal padding of 36 leaves the text 1240 − 72 = 1168 units wide. The top and
            // bottom padding add 60 to the fitted height.
            cl.padding = new RectOffset(36, 36, 24, 36);
            cl.childControlWidth = true; cl.childControlHeight = true;
            cl.childForceExpandWidth = true; cl.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            // Only the height follows the text's preferred size; the width stays with the stretch
            // anchors.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var body = UIKit.CreateText("Text", content, "", 25, Theme.Text, TextAnchor.UpperLeft, FontStyle.Normal);
            // Lines past the text's own rect are drawn instead of cut off.
            body.verticalOverflow = VerticalWrapMode.Overflow;
            body.lineSpacing = 1.15f;
            // The first rebuild gives Content its real width from the viewport before the text is
            // set. The wrapping done by SetWrappedText depends on that width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            UIKit.SetWrappedText(body, BuildRulesText());
            // The second rebuild resizes Content to the wrapped text's height now, so the
            // ScrollRect added below has the full scroll range from its first frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at its top and bottom edges with no elastic overshoot. A
            // sensitivity of 40 sets how far one wheel step moves it.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.inertia = true;

            var hint = UIKit.CreateText("Hint", panel.transform, "マウスホイールでスクロール", 18, Theme.SubText,
                new Vector2(-420, -425), new Vector2(400, 30), TextAnchor.MiddleLeft, FontStyle.Normal);
            // Keeps the hint label from catching pointer events.
            hint.raycastTarget = false;

            // This button and the backdrop destroy the same root.
            UIKit.CreateButton("CloseButton", panel.transform, "閉じる", new Vector2(0, -425),
                new Vector2(260, 64), Theme.ButtonPrimary, () => Object.Destroy(root.gameObject), 28);

            return root.gameObject;
        }

        // --- 本文 -----------------------------------------------------------

        private static string H(string s) => "<color=#F2C14E><b>■ " + s + "</b></color>\n";
        /// <summary>
        /// ToHtmlStringRGB turns a Theme colour into six hex digits and drops alpha, ready for a
        /// rich-text colour tag.
        /// </summary>
        private static string White(string s) => "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.PlayerText) + "><b>" + s + "</b></color>";
        private static string Black(string s) => "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.CpuText) + "><b>" + s + "</b></color>";
        /// <summary>
        /// Shows the element's Japanese name in that element's theme colour.
        /// </summary>
        private static string El(Core.Element e) => "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.ElementColor(e)) + "><b>" + Core.ElementRules.JapaneseName(e) + "</b></color>";

        /// <summary>
        /// Builds the rules text with rich-text colour and bold tags, so the target Text must have
        /// rich text enabled.
        /// </summary>
        public static string BuildRulesText()
        {
            var sb = new StringBuilder();

            sb.Append(H("目的"));
            sb.Append("リバーシ").Append("の盤で戦うキャラクターバトルです。駒を置くたびにダメージや回復が起こり、")
                .Append("相手のHPを0にすれば勝ちです。\n")
                .Append(White("あなたは白い石（○）")).Append("、")
                .Append(Black("CPUは黒い石（●）")).Append("です。\n\n");

            sb.Append(H("手番の流れ"));
            // The hand size is read from GameEngine, so the text follows that constant.
            sb.Append("1. 手札（").Append(Core.GameEngine.HandSize).Append("枚）から駒を1つ選び、")
                .Append("リバーシ").Append("のルールで置ける場所に置きます。")
                .Append("置ける場所は盤に印が出ます。\n");
            sb.Append("2. 挟んだ相手の駒は裏返って自分の色の石になります（白 ⇔ 黒）。")
                .Append("裏返った駒はキャラクターが消えて、素の石になります。\n");
            // With "0.##", a bonus of 0.5 prints as 0.5, 1 prints as 1 and 0.333 prints as 0.33.
            // By the formula in the text, attack 10 with bonus 0.5 and 3 flips gives 10 × (1 + 0.5
            // × 2) = 20.
            sb.Append("3. 攻撃・支援タイプの駒は「攻撃力 ×（1 + ")
                .Append(Core.GameEngine.FlipBonusPerPiece.ToString("0.##"))
                .Append(" ×（裏返した枚数 − 1））」のダメージ、回復タイプの駒は同じ量だけHPを回復します。\n");
            sb.Append("4. 置いた駒の").Append("着陣スキル").Append("と、挟む側になった自分の駒の")
                .Append("共鳴スキル").Append("が発動します。\n");
            sb.Append("5. 山札から1枚引いて手番交代。置ける場所がなければ自動でパスします。")
                .Append("山札が尽きたら、使った駒を混ぜて山札に戻します。\n\n");

            sb.Append(H("駒の見分け方"));
            sb.Append("・").Append(White("○ あなたの駒")).Append("：白い石。\n");
            sb.Append("・").Append(Black("● 相手（CPU）の駒")).Append("：黒い石。\n");
            sb.Append("・石の中央の絵はキャラクターの紋章です。紋章のまわりの細い輪の色が属性です（")
                .Append(El(Core.Element.Flame)).Append("・").Append(El(Core.Element.Aqua))
                .Append("・").Append(El(Core.Element.Gale)).Append("）。\n");
            sb.Append("・裏返ると石の白と黒が入れ替わり、キャラクターは消えて素の石になります。\n");
            sb.Append("・最初に盤の中央にある4つは、キャラクターのいない素の石です。\n");
            sb.Append("・白と黒の石の数は、左の手番の表示（例：○ 12 − ● 9）とプレイヤーの欄に出ます。\n\n");

            sb.Append(H("勝敗"));
            // Base HP, the second-player bonus and the end bonus per piece are appended with
            // default formatting, unlike the multipliers formatted with "0.##".
            sb.Append("・最初のHPは").Append(Core.GameEngine.BaseHp).Append("（").Append("旗印スキル")
                .Append("で増えることがあります）。後攻は ").Append(Core.GameEngine.SecondPlayerHpBonus).Append(" 多く始まります。\n");
            sb.Append("・相手のHPを0にした方の勝ちです。\n");
            sb.Append("・盤が埋まるか両者とも置けなくなったら終局。白と黒の石の数の差 × ")
                .Append(Core.GameEngine.EndBonusPerPiece).Append(" のダメージを石の少ない側に与え、HPの多い方が勝ちです。\n\n");

            sb.Append(H("タイプ"));
            sb.Append("・<color=#EF5466><b>攻撃</b></color>：置いた時、攻撃力ぶんのダメージ。\n");
            sb.Append("・<color=#4ADE80><b>回復</b></color>：置いた時、回復力ぶんHPを回復（ダメージはなし）。\n");
            sb.Append("・<color=#F2C14E><b>支援</b></color>：攻撃力は低めですが、毒・シールド・攻撃UPなど強力なスキルを持ちます。\n\n");

            sb.Append(H("属性の相性"));
            // Describes a three-way cycle among Aqua, Flame and Gale. Both multipliers come from
            // ElementRules and use the same "0.##" format, so 1.25 prints as 1.25.
            sb.Append(El(Core.Element.Aqua)).Append(" は ").Append(El(Core.Element.Flame)).Append(" に強く、")
                .Append(El(Core.Element.Flame)).Append(" は ").Append(El(Core.Element.Gale)).Append(" に強く、")
                .Append(El(Core.Element.Gale)).Append(" は ").Append(El(Core.Element.Aqua)).Append(" に強い。\n")
                .Append("相性は「ダメージを与える駒の属性」と「相手リーダーの属性」で決まります。")
                .Append("有利なら ×").Append(Core.ElementRules.AdvantageMultiplier.ToString("0.##"))
                .Append("、不利なら ×").Append(Core.ElementRules.DisadvantageMultiplier.ToString("0.##")).Append(" のダメージになります。")
                .Append("\n\n");

            sb.Append(H("スキル"));
            // The skill labels use literal hex colours rather than Theme values, so theme changes
            // do not reach them.
            sb.Append("・<color=#F2C14E><b>").Append("着陣スキル").Append("</b></color>：その駒を置いた時に発動。")
                .Append("「角に置くと」「辺に置くと」「HPが半分以下なら」「○枚以上裏返すと」などの条件付きのものもあります。\n");
            sb.Append("・<color=#7FD4FF><b>").Append("共鳴スキル").Append("</b></color>：駒を置いて相手の駒を挟んだ時、")
                .Append("反対側で挟む側になった自分のキャラクターの駒が発動します（裏返して手に入れた素の石では発動しません）。\n");
            sb.Append("・<color=#FFB86B><b>").Append("旗印スキル").Append("</b></color>：デッキのリーダーが対戦中ずっと発揮する効果です。\n\n");

            sb.Append(H("状態"));
            sb.Append("・<b>攻撃UP</b>：次の数手、与えるダメージが上がります。\n");
            sb.Append("・<b>シールド</b>：次の相手の手番の間、受けるダメージが減ります。\n");
            sb.Append("・<b>毒</b>：相手の手番の始めに、決まった回数だけダメージを与えます。\n\n");

            sb.Append(H("操作"));
            sb.Append("手札の駒をクリックして選び、光っている輪のマスをクリックして置きます（あなたの番には、置ける場所に小さな点が出ます）。")
                .Append("マスにカーソルを乗せると、裏返る駒と予想ダメージが表示されます。\n");
            return sb.ToString();
        }
    }
}
