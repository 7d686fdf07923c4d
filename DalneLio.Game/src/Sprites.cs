/*
 * Draws white sprites pixel by pixel into RGBA32 textures, so the shape lives in the alpha channel
 * and UI colour tints it. Each public property builds its sprite on first read and caches it in a
 * static field. MakeCircle covers three shapes through softness and ringOnly, and MakeRoundedRect
 * makes a 9-slice sprite.
 */
using UnityEngine;

namespace DalneLio.Game;

/// <summary>
/// 円・角丸のスプライトをコードで作る。アトラスも画像アセットも置かない
/// （外部ファイル不要にすれば、配布 zip の置き忘れで読み込みに失敗することがない）。
/// </summary>
public static class Sprites
{
    static Sprite? circle;
    static Sprite? roundedRect;
    static Sprite? softCircle;
    static Sprite? ring;

    /// <summary>
    /// A sprite is rebuilt only when its field compares equal to null, which in Unity also covers a
    /// destroyed object.
    /// </summary>
    public static Sprite Circle => circle != null ? circle : (circle = MakeCircle(256, 0f, false));   // 縁：ごくわずかに
    public static Sprite SoftCircle => softCircle != null ? softCircle : (softCircle = MakeCircle(256, 0.5f, false)); // 輪郭をほどいておく（光など）
    public static Sprite Ring => ring != null ? ring : (ring = MakeCircle(256, 0f, true));         // 中抜き（スピナー用）
    public static Sprite RoundedRect => roundedRect != null ? roundedRect : (roundedRect = MakeRoundedRect(96, 28));

    internal static Sprite MakeCircle(int size, float softness, bool ringOnly, float band = 0.08f)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "GeneratedCircle"
        };
        var pixels = new Color32[size * size];
        float r = size * 0.5f;
        // The ring thickness is band (8% by default) of the size. At 256 px that is about 20 px.
        float edge = size * band;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f) - r, dy = (y + 0.5f) - r;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float a;
                if (softness > 0f)
                {
                    float inner = r * (1f - softness);
                    // Soft falloff: with r 128 and softness 0.5, inner is 64, so at d 96 alpha is
                    // 0.5 before squaring and 0.25 after, fading faster toward the rim.
                    a = d <= inner ? 1f : Mathf.Clamp01(1f - (d - inner) / (r - inner));
                    a *= a;
                }
                else
                {
                    a = Mathf.Clamp01(r - d);                 // 外縁のアンチエイリアス
                    // Ring: at size 256 the band is 20.48 px, so alpha is zero inside about 107.5
                    // px from the centre and ramps to full over one pixel.
                    if (ringOnly) a *= Mathf.Clamp01(d - (r - edge));
                }
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(pixels);
        // Uploads without mipmaps and drops the CPU-side pixel copy, so these textures can't be
        // read or rewritten afterwards.
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    static Sprite MakeRoundedRect(int size, int radius)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "GeneratedRoundedRect"
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float px = x + 0.5f, py = y + 0.5f;
                // 角丸外側の四隅だけ透明にし、矩形本体は不透明。Slicedの中央・辺が崩れないように。
                float cx = Mathf.Clamp(px, radius, size - radius);
                float cy = Mathf.Clamp(py, radius, size - radius);
                // Distance to the nearest point of the inner square [radius, size - radius], which
                // is 0 inside it; with size 96 and radius 28, pixel (0.5, 0.5) is about 38.9 away
                // and fully transparent.
                float d = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                float a = Mathf.Clamp01((radius - d) + 0.5f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);

        // A border of radius + 2 (30 px) on every side keeps each curved corner and its
        // antialiased edge inside the corner slices when the sprite is stretched.
        float b = radius + 2;
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
    }
}
