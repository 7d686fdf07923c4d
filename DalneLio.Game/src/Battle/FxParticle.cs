using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    /// <summary>
    /// Plain value describing one effect particle: its motion, rotation, scale and colour over its
    /// life, plus fade, delay, wobble and orbit settings.
    /// </summary>
    public struct FxParticle
    {
        public Sprite Sprite;
        public Vector2 Pos;
        public Vector2 Velocity;
        public float Gravity;
        public float Drag;
        public float Rotation, Spin;
        public bool FaceVelocity;
        public Vector2 Size;
        public float StartScale, EndScale;
        public Color Color, EndColor;
        public float FadePower, FadeIn;
        public float Life, Delay;
        public float WobbleAmp, WobbleFreq;
        public float OrbitSpeed;
        public Vector2 OrbitCenter;
        public float OrbitGrow;

        /// <summary>
        /// Make fills only the basics: square size, constant scale 1, and a colour that fades to
        /// the same RGB at zero alpha. It keeps Life at least 0.01; every other field stays at its
        /// default zero or false.
        /// </summary>
        public static FxParticle Make(Sprite sprite, Vector2 pos, float size, Color color, float life)
            => new FxParticle
            {
                Sprite = sprite, Pos = pos, Size = new Vector2(size, size),
                StartScale = 1f, EndScale = 1f,
                Color = color, EndColor = new Color(color.r, color.g, color.b, 0f),
                FadePower = 1f, Life = Mathf.Max(0.01f, life)
            };
    }
}
