/*
 * Sets a CanvasGroup's alpha from how much content is still hidden beyond its parent viewport.
 * Init supplies the content and the group, and LateUpdate refreshes the alpha every frame.
 */
using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// スクロールの続きがあることを伝える表示の濃さを決める。
    /// 最後までスクロールすると消える。
    /// </summary>
    public sealed class ScrollHint : MonoBehaviour
    {
        private const float FadeDistance = 48f;

        private RectTransform content;
        private RectTransform viewport;
        private CanvasGroup group;

        public void Init(RectTransform content, CanvasGroup group)
        {
            this.content = content;
            viewport = content != null ? content.parent as RectTransform : null;
            this.group = group;
            Refresh();
        }

        public bool Overflows
        {
            get { return content != null && viewport != null && Overflow() > 1f; }
        }

        public float Alpha
        {
            get
            {
                if (group == null) return 0f;
                return group.alpha;
            }
        }

        private void LateUpdate()
        {
            Refresh();
        }

        private float Overflow()
        {
            return content.rect.height - viewport.rect.height;
        }

        public void Refresh()
        {
            if (group == null) return;
            if (content == null || viewport == null)
            {
                group.alpha = 0f;
                return;
            }
            float overflow = Overflow();
            // Remaining is the overflow not yet scrolled past. For content 900 high in a 740
            // viewport the overflow is 160: alpha is 1 at y 0, 24/48 = 0.5 at y 136 and 0 at y
            // 160.
            float remaining = overflow - content.anchoredPosition.y;
            group.alpha = overflow <= 1f ? 0f : Mathf.Clamp01(remaining / FadeDistance);
        }
    }
}
