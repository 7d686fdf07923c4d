using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 駒まわりのスプライト。<see cref="Sprites"/> と同じくコードで描き、一度作ったら使い回す。
    /// </summary>
    public static class PieceSprites
    {
        static Sprite thinRing;

        /// <summary>立ち絵の上に重ねる細い輪（<see cref="Sprites.Ring"/> の帯は大きさの 8%、こちらは 3%）。</summary>
        public static Sprite ThinRing => thinRing != null ? thinRing : (thinRing = MakeRing(256, 0.03f));

        static Sprite MakeRing(int size, float band)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "GeneratedThinRing"
            };
            var pixels = new Color32[size * size];
            float r = size * 0.5f;
            float edge = size * band;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) - r, dy = (y + 0.5f) - r;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // 外縁と内縁の両方を 1px でなめらかにする
                    float a = Mathf.Clamp01(r - d) * Mathf.Clamp01(d - (r - edge));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
