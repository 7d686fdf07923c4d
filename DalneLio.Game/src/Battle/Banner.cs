/*
 * Builds a hidden, click-through banner (dark background, coloured stripe, title and optional
 * subtitle) and plays it through one coroutine at a time. The coroutine fades and stretches the
 * banner in, holds it, then fades it out. Show sets the text and colour for each run and restarts
 * the animation if one is already playing. Speed multiplies elapsed time in every phase, and Show
 * clamps it to at least 0.1 so the loops always advance.
 */
using System.Collections;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public sealed class Banner : MonoBehaviour
    {
        /// <summary>
        /// Visibility of the whole banner. Create sets it to 0, so nothing shows until Run raises
        /// it.
        /// </summary>
        private CanvasGroup group;
        private Image bg, stripe;
        private Text title, sub;
        /// <summary>
        /// Handle of the active Run. It is non-null only while an animation is in progress, and Run
        /// clears it when it finishes.
        /// </summary>
        private Coroutine running;

        public static Banner Create(Transform parent, Vector2 center, Vector2 size)
        {
            var go = UIKit.CreateRect("Banner", parent);
            UIKit.Place(go, center, size);
            var banner = go.gameObject.AddComponent<Banner>();
            banner.group = go.gameObject.AddComponent<CanvasGroup>();
            // With raycasts off, the banner never intercepts clicks meant for the UI beneath it.
            banner.group.blocksRaycasts = false;
            banner.group.interactable = false;
            banner.group.alpha = 0f;

            banner.bg = UIKit.CreateImage("Bg", go, new Color(0.05f, 0.07f, 0.13f, 0.88f), Sprites.RoundedRect, true);
            UIKit.Stretch(banner.bg.rectTransform, 0f, 0f, 0f, 0f);
            banner.stripe = UIKit.CreateImage("Stripe", go, Theme.Accent, Sprites.RoundedRect, true);
            // The stripe sits 5 units above the bottom edge and is inset 20 units per side; for a
            // 600x120 banner that gives centre y -55 and width 560.
            UIKit.Place(banner.stripe.rectTransform, new Vector2(0f, -size.y / 2f + 5f), new Vector2(size.x - 40f, 6f));

            banner.title = UIKit.CreateText("Title", go, "", 36, Theme.Accent, new Vector2(0f, 16f), new Vector2(size.x - 40f, 52f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.BestFit(banner.title, 20, 36);
            UIKit.AddOutline(banner.title, new Color(0f, 0f, 0f, 0.7f), 2f);
            banner.sub = UIKit.CreateText("Sub", go, "", 20, Theme.Text, new Vector2(0f, -26f), new Vector2(size.x - 40f, 32f), TextAnchor.MiddleCenter);
            return banner;
        }

        public void Show(string titleText, string subText, Color color, float hold, float speed)
        {
            // Without stopping the previous run, two coroutines would fight over alpha and scale.
            // The stopped run never reaches its own cleanup, so the handle is replaced here.
            if (running != null) StopCoroutine(running);
            // A speed of 0 would leave t at zero forever and the loops would never end.
            running = StartCoroutine(Run(titleText, subText, color, hold, Mathf.Max(0.1f, speed)));
        }

        private IEnumerator Run(string titleText, string subText, Color color, float hold, float speed)
        {
            title.text = titleText;
            title.color = color;
            stripe.color = color;
            UIKit.FitWrappedText(sub, subText ?? "", 12, 20);
            sub.gameObject.SetActive(!string.IsNullOrEmpty(subText));
            // Without a subtitle the title moves to the vertical centre; with one it returns to
            // the y 16 used in Create.
            title.rectTransform.anchoredPosition = new Vector2(0f, string.IsNullOrEmpty(subText) ? 0 : 16);

            var rt = (RectTransform)transform;
            // Phase lengths are in speed-scaled seconds: at speed 2 the 0.15 fade-in takes about
            // 0.075 s.
            float t = 0f, fadeIn = 0.15f;
            while (t < fadeIn)
            {
                t += Time.deltaTime * speed;
                float a = Mathf.Clamp01(t / fadeIn);
                group.alpha = a;
                // Vertical stretch from 0.3 to 1 as alpha rises; at a = 0.5 the y scale is 0.65.
                rt.localScale = new Vector3(1f, Mathf.Lerp(0.3f, 1f, a), 1f);
                yield return null;
            }
            group.alpha = 1f;
            rt.localScale = Vector3.one;

            t = 0f;
            // A hold of zero or less skips the pause and goes straight to fading out.
            while (t < hold)
            {
                t += Time.deltaTime * speed;
                yield return null;
            }

            t = 0f;
            float fadeOut = 0.25f;
            while (t < fadeOut)
            {
                t += Time.deltaTime * speed;
                group.alpha = 1f - Mathf.Clamp01(t / fadeOut);
                yield return null;
            }
            group.alpha = 0f;
            // Reached only when the run completes, so a later Show starts without a stale handle.
            running = null;
        }
    }
}
