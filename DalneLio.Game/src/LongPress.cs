/*
 * Adds long-press detection next to a Button by tracking one left-button press. OnPointerDown
 * records the time and position, Update cancels on movement or waits for Duration, and then it
 * invokes OnLongPress. Because the Button still raises its own click on release, OnLongPress sets
 * a flag that the click handler reads once through TakeClickSuppression.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DalneLio.Game
{
    /// <summary>長押しを足す（Button は長押しを受け取れないので、置いて使う）。</summary>
    /// <remarks>
    /// Button の <c>onClick</c> の隣に置く（長押しのあとのクリックは <see cref="TakeClickSuppression"/> で見分ける）。
    /// <see cref="Enabled"/> は長押しが成立した時点で確かめる。
    /// </remarks>
    public sealed class LongPress : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        /// <summary>押し続ける秒数。</summary>
        public const float DefaultDuration = 0.5f;

        /// <summary>
        /// Measured in unscaled time, so it also works while the game is paused.
        /// </summary>
        public float Duration = DefaultDuration;
        public System.Action OnLongPress;
        /// <summary>
        /// Checked when the hold completes, not when the press starts.
        /// </summary>
        public System.Func<bool> Enabled;

        /// <summary>
        /// Pixels of pointer travel allowed before the press is cancelled. Update compares squared
        /// distance against 14² = 196.
        /// </summary>
        private const float MoveTolerance = 14f;
        private bool pressing;
        private float pressedAt;
        private Vector2 pressPos;
        private bool suppressClick;

        public static LongPress Attach(GameObject go, System.Action onLongPress, System.Func<bool> enabled = null)
        {
            LongPress lp = go.GetComponent<LongPress>();
            if (lp == null)
            {
                lp = go.AddComponent<LongPress>();
            }

            // Both are replaced on every call, so passing null for enabled drops an earlier
            // condition.
            lp.OnLongPress = onLongPress;
            lp.Enabled = enabled;
            return lp;
        }

        /// <summary>長押しだったとき、続くクリックを抑えるための印を 1 回だけ読む。</summary>
        public bool TakeClickSuppression()
        {
            bool was = suppressClick;
            // Read-once: a second call returns false until another long press completes.
            suppressClick = false;
            return was;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Cleared on each new press so a leftover flag cannot swallow an unrelated click.
            suppressClick = false;
            // Without a handler, no hold is tracked at all.
            if (eventData.button != PointerEventData.InputButton.Left || OnLongPress == null)
            {
                return;
            }

            pressing = true;
            pressedAt = Time.unscaledTime;
            pressPos = eventData.position;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            pressing = false;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pressing = false;
        }

        private void OnDisable()
        {
            pressing = false;
            suppressClick = false;   // 表示が外れたあとのクリックは抑えない
        }

        private void Update()
        {
            if (!pressing)
            {
                return;
            }

            // Input.mousePosition is read each frame instead of drag events, and compared with the
            // position at press time.
            if ((Vector2)Input.mousePosition - pressPos
                is var move && move.sqrMagnitude > MoveTolerance * MoveTolerance)
            {
                pressing = false;
                return;
            }

            if (Time.unscaledTime - pressedAt < Duration)
            {
                return;
            }

            // Cleared before the checks so the hold fires at most once per press.
            pressing = false;
            if (Enabled != null && !Enabled())
            {
                return;   // 条件が消えていたらクリック扱い（クリックは通る）
            }

            suppressClick = true;   // 続くクリックを抑える
            OnLongPress?.Invoke();
        }
    }
}
