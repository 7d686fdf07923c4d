/*
 * Spawns a self-destroying popup text, with an optional smaller line above it, and animates it
 * every frame. Over its life it rises 70 units with ease-out, pops from scale 0.4 up to 1.25 and
 * settles at 1, and fades out during the last 35 percent. Speed scales elapsed time, so the fixed
 * 1.1 life lasts 0.55 s at speed 2.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public sealed class FloatingText : MonoBehaviour
    {
        private RectTransform rt;
        private CanvasGroup group;
        private Vector2 start;
        private float t, life = 1.1f, speed = 1f;

        public static FloatingText Spawn(Transform parent, string main, Color color, Vector2 pos, int size,
                                         float speed, string sub = null, Color? subColor = null)
        {
            var go = UIKit.CreateRect("Floating", parent);
            // The height scales with font size: size 40 gives 88 units, enough room for the
            // outline and shadow.
            UIKit.Place(go, pos, new Vector2(420f, size * 2.2f));
            var ft = go.gameObject.AddComponent<FloatingText>();
            ft.rt = go;
            ft.group = go.gameObject.AddComponent<CanvasGroup>();
            ft.group.blocksRaycasts = false;
            ft.group.interactable = false;
            ft.start = pos;
            // This keeps the lifetime finite for a zero or negative speed.
            ft.speed = Mathf.Max(0.1f, speed);

            var mainText = UIKit.CreateText("Main", go, main, size, color, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(mainText.rectTransform, 0f, 0f, 0f, 0f);
            UIKit.AddOutline(mainText, new Color(0, 0, 0, 0.85f), 2.5f);
            UIKit.AddShadow(mainText, new Color(0, 0, 0, 0.5f), 4f);

            if (!string.IsNullOrEmpty(sub))
            {
                // The sub line uses half the main size but never less than 14, and sits 0.95×size
                // above centre; size 40 gives font 20 at y 38.
                var subText = UIKit.CreateText("Sub", go, sub, Mathf.Max(14, size / 2),
                    subColor ?? Theme.Accent, new Vector2(0f, size * 0.95f), new Vector2(420f, size),
                    TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.AddOutline(subText, new Color(0, 0, 0, 0.85f), 2f);
            }
            return ft;
        }

        private void Update()
        {
            t += Time.deltaTime * speed;
            float p = Mathf.Clamp01(t / life);
            // Quadratic ease-out: p = 0.5 gives 0.75, so the text is already 52.5 units up halfway
            // through.
            float eased = 1f - (1f - p) * (1f - p);
            rt.anchoredPosition = start + new Vector2(0, 70f * eased);
            // Pop in over the first 12 percent (p 0.06 gives scale 0.825), then settle back to 1
            // by p 0.27.
            float scale = p < 0.12f ? Mathf.Lerp(0.4f, 1.25f, p / 0.12f) : Mathf.Lerp(1.25f, 1f, Mathf.Clamp01((p - 0.12f) / 0.15f));
            rt.localScale = Vector3.one * scale;
            // Alpha stays full until p 0.65 and then falls linearly: p 0.825 gives 0.5, and p 1
            // gives 0.
            group.alpha = p < 0.65f ? 1f : 1f - (p - 0.65f) / 0.35f;
            if (p >= 1f) Destroy(gameObject);
        }
    }
}
