/*
 * Builds a full-screen chapter title card under the given parent and animates it with unscaled
 * time. The whole card fades in over 0.4 s, the central content grows from 94% to full size over
 * 0.6 s, and the fan of rays turns slowly. Show creates the object, stores the callback and the
 * timeout, then Build lays out the widgets. Update drives the animation and closes the card once
 * the auto time has passed, and a click on the dimmer calls Close as well. Close destroys the card
 * and runs the callback once.
 */
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>章タイトルカード。放射光＋装飾線＋タイトルのカットイン。クリックでスキップ可。</summary>
    public sealed class ChapterCard : MonoBehaviour
    {
        /// <summary>
        /// Set only inside Close, just before the object is destroyed.
        /// </summary>
        public bool IsFinished => finished;

        private System.Action onDone;
        private bool finished;
        private float time;
        /// <summary>
        /// Seconds after which Update closes the card by itself; zero or less turns the timeout
        /// off, so only a click ends the card.
        /// </summary>
        private float autoSeconds;
        private CanvasGroup group;
        private RectTransform content;
        private RectTransform rays;

        public const float DefaultAutoSeconds = 3.2f;

        public static ChapterCard Show(Transform parent, StoryChapter chapter, bool ending, System.Action onDone, float autoSeconds = DefaultAutoSeconds)
        {
            var rt = UIKit.CreateRect("ChapterCard", parent);
            UIKit.Stretch(rt);
            var card = rt.gameObject.AddComponent<ChapterCard>();
            card.onDone = onDone;
            card.autoSeconds = autoSeconds;
            card.Build(rt, chapter, ending);
            return card;
        }

        private void Build(RectTransform rt, StoryChapter chapter, bool ending)
        {
            group = gameObject.AddComponent<CanvasGroup>();
            // Starts fully transparent so nothing flashes before the first Update fade.
            group.alpha = 0f;
            var element = Theme.ElementColor(chapter.Element);

            // 全面ディマー（クリックでスキップ）
            StoryClickArea.Attach(UIKit.CreateDimmer(rt, 0.88f), Close);

            // 背後の光
            UIKit.Place(UIKit.CreateImage("Glow", rt, Theme.WithAlpha(element, 0.42f), Sprites.SoftCircle).rectTransform,
                new Vector2(0, 20), new Vector2(1500, 900));

            // 放射光（ゆっくり回転）
            rays = UIKit.CreateRect("Rays", rt);
            // The container is only 10x10. Each beam is anchored to its centre with a bottom
            // pivot, so it extends outward from that point, and turning the container spins the
            // whole fan.
            UIKit.Place(rays, new Vector2(0, 20), new Vector2(10, 10));
            for (var i = 0; i < 10; i++)
            {
                var beam = UIKit.CreateImage("Ray" + i, rays, Theme.WithAlpha(ending ? Theme.Accent : element, 0.07f));
                beam.rectTransform.pivot = new Vector2(0.5f, 0f);
                beam.rectTransform.anchorMin = beam.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                beam.rectTransform.anchoredPosition = Vector2.zero;
                beam.rectTransform.sizeDelta = new Vector2(90, 900);
                // Ten beams 36 degrees apart cover the full circle, e.g. beam 3 points at 108
                // degrees.
                beam.rectTransform.localRotation = Quaternion.Euler(0, 0, i * 36f);
            }

            content = UIKit.CreateRect("Content", rt);
            UIKit.Place(content, Vector2.zero, new Vector2(1400, 600));

            // 光る円盤の装飾
            PieceVisual.Create(content, new Vector2(-470, 60), 96, "DiscL").Set(0, null);
            // The right disc gets the same argument as the left one on the ending card and a
            // different one otherwise.
            PieceVisual.Create(content, new Vector2(470, 60), 96, "DiscR").Set(ending ? 0 : 1, null);

            // 章ラベル
            UIKit.AddShadow(UIKit.CreateText("Chapter", content,
                StoryWidgets.ChapterLabel(chapter.Id) + (ending ? "　クリア" : ""), 44,
                ending ? Theme.Accent : Theme.Text, new Vector2(0, 150), new Vector2(900, 60),
                TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0, 0, 0, 0.6f), 3f);

            // 大見出し
            var title = UIKit.CreateText("Title", content, chapter.Title, 96, Theme.Text,
                new Vector2(0, 60), new Vector2(800, 130), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddOutline(title, Theme.WithAlpha(element, 0.95f), 3f);
            UIKit.AddShadow(title, new Color(0, 0, 0, 0.6f), 6f);

            // 装飾線
            UIKit.Place(UIKit.CreateImage("LineL", content, Theme.WithAlpha(element, 0.9f)).rectTransform,
                new Vector2(-230, -24), new Vector2(380, 3));
            UIKit.Place(UIKit.CreateImage("LineR", content, Theme.WithAlpha(element, 0.9f)).rectTransform,
                new Vector2(230, -24), new Vector2(380, 3));
            var gem = UIKit.CreateImage("Gem", content, element);
            UIKit.Place(gem.rectTransform, new Vector2(0, -24), new Vector2(18, 18));
            gem.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);

            // The ending card uses a fixed cleared message. Otherwise the subtitle joins the
            // element's name with the chapter's stage count.
            var sub = ending
                ? "黒い紋章を、すべて白に戻した！"
                : ElementRules.JapaneseName(chapter.Element) + "の土地　全" + chapter.Stages.Count + "ステージ";
            UIKit.CreateText("Sub", content, sub, 30, Theme.SubText, new Vector2(0, -78), new Vector2(900, 44),
                TextAnchor.MiddleCenter, FontStyle.Bold);

            // Parented to rt rather than content, so the hint is not affected by the entry zoom.
            UIKit.CreateText("Hint", rt, "クリックで進む", 22, Theme.WithAlpha(Theme.SubText, 0.8f),
                new Vector2(0, -440), new Vector2(600, 36), TextAnchor.MiddleCenter, FontStyle.Normal);
        }

        private void Update()
        {
            if (finished) return;
            // Unscaled delta keeps the card animating even when Time.timeScale is zero or changed.
            var dt = Time.unscaledDeltaTime;
            time += dt;
            group.alpha = Mathf.Clamp01(time / 0.4f);
            // Example at time 0.3 s: alpha is 0.75, p is 0.5, and the scale is 0.97.
            var p = Mathf.Clamp01(time / 0.6f);
            var s = Mathf.Lerp(0.94f, 1f, p);
            content.localScale = new Vector3(s, s, 1f);
            // At 8 degrees per second, a full turn takes 45 s.
            rays.localRotation = Quaternion.Euler(0, 0, time * 8f);

            // When autoSeconds is below 0.35, the guard in Close still holds the card until 0.35
            // s, because Update retries every frame.
            if (autoSeconds > 0f && time >= autoSeconds) Close();
        }

        /// <summary>スキップ操作で呼ぶ。カードをすぐ表示状態にする。</summary>
        public void SetVisibleImmediately()
        {
            // Raising time to at least 0.6 puts the fade and zoom at their end values and also
            // lets Close pass its 0.35 s guard.
            time = Mathf.Max(time, 0.6f);
            if (group != null) group.alpha = 1f;
            if (content != null) content.localScale = Vector3.one;
        }

        public void Close()
        {
            if (finished) return;
            // 早すぎるクリックで消さない（読めていない事故防止）
            if (time < 0.35f) return;
            finished = true;
            // The callback is taken and cleared before Destroy and invoked last, so a callback
            // that re-enters Close cannot run twice.
            var done = onDone;
            onDone = null;
            Destroy(gameObject);
            done?.Invoke();
        }
    }
}
