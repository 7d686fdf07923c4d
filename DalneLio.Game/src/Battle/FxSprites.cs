/*
 * Builds effect sprites lazily: each public property returns its cached sprite or, on first
 * access, hands a shape function to Make. Make evaluates the function over coordinates running
 * from -1 to 1 on both axes and bakes the averaged coverage into a new texture. Most shape
 * functions build a signed distance (positive inside) and pass it through Edge, and Shard also
 * uses Side for its straight cuts.
 */
using System;
using UnityEngine;

namespace DalneLio.Game.Battle
{
    /// <summary>
    /// Procedurally drawn, monochrome silhouettes (white RGB, coverage in alpha)
    /// used by the battle effects. The coverage ramp is anti-aliased
    /// so the edges stay crisp at any scale; each pixel averages a 2x2 supersample.
    /// </summary>
    public static class FxSprites
    {
        const int Res = 64;

        /// <summary>
        /// Each field caches one sprite; the != null test uses Unity's object comparison, so a
        /// sprite that has been destroyed is rebuilt on the next access.
        /// </summary>
        static Sprite spark;
        static Sprite star;
        static Sprite diamond;
        static Sprite bubble;
        static Sprite leaf;
        static Sprite cross;
        static Sprite shard;
        static Sprite ember;
        static Sprite chevron;
        static Sprite softRing;
        static Sprite glow;
        static Sprite dot;

        public static Sprite Spark
        {
            // A long, thin anisotropic streak.
            get { return spark != null ? spark : (spark = Make("FxSpark", 128, 32, (x, y) =>
            {
                float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
                // The texture is 128x32 but x and y both span -1 to 1, so the streak is stretched
                // four times wider than tall. Here a falls from 1 at the centre to 0 at the ends
                // and the allowed half-height shrinks with it, while the 0.05 floor keeps the
                // division finite. At x = 0, y = 0.5: a = 1, b = 0.5, coverage 0.25.
                float a = Mathf.Clamp01(1f - ax);
                float b = Mathf.Clamp01(1f - ay / Mathf.Max(0.05f, a));
                return Mathf.Pow(a, 0.8f) * b * b;
            })); }
        }

        public static Sprite Star
        {
            get { return star != null ? star : (star = Make("FxStar", Res, Res, (x, y) =>
            {
                // A four-point star: thin bright spires plus a small round core.
                float hSpire = Mathf.Clamp01(1f - Mathf.Abs(x)) * Mathf.Clamp01(1f - Mathf.Abs(y) * 9f / Mathf.Max(0.2f, 1f - Mathf.Abs(x) + 0.2f));
                float vSpire = Mathf.Clamp01(1f - Mathf.Abs(y)) * Mathf.Clamp01(1f - Mathf.Abs(x) * 9f / Mathf.Max(0.2f, 1f - Mathf.Abs(y) + 0.2f));
                float core = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) * 3.2f);
                return Mathf.Clamp01(Mathf.Max(hSpire, vSpire) + core);
            })); }
        }

        public static Sprite Diamond
        {
            get { return diamond != null ? diamond : (diamond = Make("FxDiamond", Res, Res, (x, y) =>
            {
                return Edge(1f - (Mathf.Abs(x) + Mathf.Abs(y)));
            })); }
        }

        public static Sprite Bubble
        {
            get { return bubble != null ? bubble : (bubble = Make("FxBubble", Res, Res, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                float outer = Edge(0.95f - d);
                // A bright specular highlight and a slim inner ring.
                float ring = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.13f);
                // Shifting by (+0.35, -0.35) centres the highlight at (-0.35, 0.35), up and left
                // because texture rows count from the bottom; it fades out at radius 0.22.
                float hx = x + 0.35f, hy = y - 0.35f;
                float spec = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.22f);
                return Mathf.Clamp01(outer * 0.22f + ring * 0.9f + spec);
            })); }
        }

        public static Sprite Leaf
        {
            // Two offset circles intersected form a lens; a midline gives the
            // leaf its vein.
            get { return leaf != null ? leaf : (leaf = Make("FxLeaf", Res, Res, (x, y) =>
            {
                // Circles of radius 1.25 centred at y = ±0.75 overlap in a lens reaching x = ±1 on
                // the midline and y = ±0.5 at x = 0; Min keeps only the overlap, and 1.6 steepens
                // the edge ramp.
                float c1 = 1.25f - Mathf.Sqrt(x * x + (y - 0.75f) * (y - 0.75f));
                float c2 = 1.25f - Mathf.Sqrt(x * x + (y + 0.75f) * (y + 0.75f));
                float shape = Edge(Mathf.Min(c1, c2) * 1.6f);
                // The vein runs along y = 0 with half-width 0.06 and fades toward |x| = 0.8, so at
                // the centre it dims the leaf by 0.8 * 0.45 = 0.36.
                float vein = Mathf.Clamp01(1f - Mathf.Abs(y) / 0.06f) * Mathf.Clamp01(0.8f - Mathf.Abs(x));
                return Mathf.Clamp01(shape * (1f - vein * 0.45f));
            })); }
        }

        public static Sprite Cross
        {
            get { return cross != null ? cross : (cross = Make("FxCross", Res, Res, (x, y) =>
            {
                float ax = Mathf.Abs(x), ay = Mathf.Abs(y);
                // Union of a long-thin bar and a short-wide bar.
                float barA = Mathf.Min(0.9f - ax, 0.3f - ay);
                float barB = Mathf.Min(0.9f - ay, 0.3f - ax);
                return Edge(Mathf.Max(barA, barB));
            })); }
        }

        public static Sprite Shard
        {
            get { return shard != null ? shard : (shard = Make("FxShard", Res, Res, (x, y) =>
            {
                // A triangular "torn piece": intersect three half-planes.
                float d1 = Side(x, y, -0.90f, -0.70f, 0.95f, -0.35f);
                float d2 = Side(x, y, 0.95f, -0.35f, -0.20f, 0.95f);
                float d3 = Side(x, y, -0.20f, 0.95f, -0.90f, -0.70f);
                return Edge(Mathf.Min(d1, Mathf.Min(d2, d3)));
            })); }
        }

        public static Sprite Ember
        {
            // A teardrop: a lower bulb with a tapering flame above it.
            get { return ember != null ? ember : (ember = Make("FxEmber", Res, Res, (x, y) =>
            {
                // The bulb is a disc of radius 0.6 centred at y = -0.3; the tip's half-width falls
                // from 0.6 there to zero at y = 0.95. The flash disc below adds up to 0.5, so the
                // middle saturates while the rest stays at 0.75.
                float cy = y + 0.30f;
                float bulb = 0.6f - Mathf.Sqrt(x * x + cy * cy);
                float tip = Mathf.Min(0.95f - y, 0.6f * (1f - (y + 0.30f) / 1.25f) - Mathf.Abs(x));
                // No taper below the bulb's centre.
                if (y < -0.30f) tip = -1f;
                float shape = Edge(Mathf.Max(bulb, tip));
                float flash = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + (cy + 0.05f) * (cy + 0.05f)) / 0.35f);
                return Mathf.Clamp01(shape * 0.75f + flash * 0.5f);
            })); }
        }

        public static Sprite Chevron
        {
            get { return chevron != null ? chevron : (chevron = Make("FxChevron", Res, Res, (x, y) =>
            {
                // A V: the vertical distance to the arm below the apex.
                float apex = 0.45f - Mathf.Abs(x) * 1.0f;
                return Edge(Mathf.Min(0.22f - Mathf.Abs(y - apex), 0.95f - Mathf.Abs(x)));
            })); }
        }

        public static Sprite SoftRing
        {
            // The glow falloff baked into geometry: a thin feathered ring.
            get { return softRing != null ? softRing : (softRing = Make("FxSoftRing", 128, 128, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                float ring = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.15f);
                return ring * ring * (3f - 2f * ring); // smoothstep
            })); }
        }

        public static Sprite Glow
        {
            get { return glow != null ? glow : (glow = Make("FxGlow", Res, Res, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                float t = Mathf.Clamp01(1f - d);
                return t * t;
            })); }
        }

        public static Sprite Dot
        {
            get { return dot != null ? dot : (dot = Make("FxDot", 32, 32, (x, y) =>
            {
                float d = Mathf.Sqrt(x * x + y * y);
                // A hard-edged core of radius 0.55 plus a half-strength halo out to radius 1; at d
                // = 0.8 only the halo remains, giving 0.1.
                return Mathf.Clamp01(Edge(0.55f - d) + Mathf.Clamp01(1f - d) * 0.5f);
            })); }
        }

        // Signed distance mapped to a 1px anti-aliased coverage ramp.
        static float Edge(float d)
        {
            // d = 0 gives 0.5 coverage; the ramp reaches 0 at d = -1/36 and 1 at d = +1/36.
            return Mathf.Clamp01(d * 18f + 0.5f);
        }

        // Distance to the half-plane on the far side of line A→B.
        static float Side(float x, float y, float ax, float ay, float bx, float by)
        {
            // The 2D cross product of A→B with A→P, divided by the edge length, is the signed
            // perpendicular distance from P to the line, positive to the left of A→B.
            float dx = bx - ax, dy = by - ay;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            return ((y - ay) * dx - (x - ax) * dy) / len;
        }

        static Sprite Make(string name, int w, int h, Func<float, float, float> alpha)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = name
            };
            var pixels = new Color32[w * h];
            // 2x2 supersample per pixel for soft, jaggy-free edges.
            const int S = 2;
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    float sum = 0f;
                    for (int sy = 0; sy < S; sy++)
                    {
                        for (int sx = 0; sx < S; sx++)
                        {
                            // Each sample sits at a quarter-pixel centre mapped to -1..1; for w =
                            // 64, pixel 0 samples x = -0.992 and -0.977.
                            float x = ((px + (sx + 0.5f) / S) / w) * 2f - 1f;
                            float y = ((py + (sy + 0.5f) / S) / h) * 2f - 1f;
                            sum += Mathf.Clamp01(alpha(x, y));
                        }
                    }
                    float a = sum / (S * S);
                    pixels[py * w + px] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploads without recomputing mipmaps and marks the texture non-readable, dropping its
            // CPU-side copy.
            tex.Apply(false, true);
            // Pivot is centred at 100 pixels per unit, so a 64-pixel sprite spans 0.64 units.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        }
    }
}
