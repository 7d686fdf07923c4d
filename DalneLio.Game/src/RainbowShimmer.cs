/*
 * Animates a UI Graphic's color every frame by blending a base color toward a cycling rainbow hue,
 * with the blend amount pulsing, on unscaled time so it keeps moving when Time.timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// 虹色風シマー。色相を回しつつ混ぜ具合を揺らして「SSR のメタル感」を出す（コアではなくゲーム側のフレーバー）
    /// </summary>
    public sealed class RainbowShimmer : MonoBehaviour
    {
        public Graphic Target;
        public Color Base = RarityStyle.SSR;
        public float Strength = 0.5f;
        public float Speed = 0.25f;
        public float Alpha = 1f;

        private float offset;

        /// <summary>
        /// The random phase keeps several shimmers from moving in step.
        /// </summary>
        private void Awake() => offset = Random.value;

        private void Update()
        {
            if (Target == null)
                return;

            float hue = Mathf.Repeat(Time.unscaledTime * Speed + offset, 1f);
            var rainbow = UnityEngine.Color.HSVToRGB(hue, 0.45f, 1f);
            // mix ranges 0..Strength; with Strength 0.5 the color swings between Base and halfway
            // to the rainbow.
            float mix = Strength * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.1f + offset * 6f));
            var c = Color.Lerp(Base, rainbow, mix);
            c.a = Alpha;
            Target.color = c;
        }
    }
}
