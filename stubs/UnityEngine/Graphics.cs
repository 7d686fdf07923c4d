// Stand-in for the Unity engine: textures, sprites, fonts and text metrics, camera and canvas.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep their pixels in memory, and text is measured by the fixed TextMetrics rule
    /// rather than by real font glyphs. Texture2D.Apply does nothing, so unlike Unity it neither
    /// uploads to a GPU nor makes the texture unreadable.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Keeps its pixels (row 0 is the bottom row, as in Unity).</summary>
    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        private int w, h;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            pixels = new Color32[w * h];
        }

        public int width => w;
        public int height => h;

        internal void SetData(Color32[] data, int width, int height)
        {
            w = width; h = height; pixels = data;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public Color[] GetPixels()
        {
            var r = new Color[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }

        /// <summary>No GPU: the pixels stay readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>PNG decoding for Texture2D, handed on to BigGustave.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Unity's LoadImage decodes both PNG and JPG data; this stub decodes PNG only.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            try
            {
                var png = BigGustave.Png.Open(data);
                int w = png.Width, h = png.Height;
                var px = new Color32[w * h];
                // BigGustave's row 0 is the top row; the texture's is the bottom row.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var p = png.GetPixel(x, y);
                        px[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                tex.SetData(px, w, h);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture");
            return new Sprite
            {
                texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size),
                pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
            };
        }
    }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public struct CharacterInfo
    {
        public int advance { get; set; }
    }

    /// <summary>A font with a simple deterministic metric (no glyphs are rasterised).</summary>
    public sealed class Font : Object
    {
        internal Font(string name) { this.name = name; }

        /// <summary>
        /// No OS font is loaded here and the size argument is ignored; only the first name is kept,
        /// as the font's name.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");

        /// <summary>
        /// Empty here, unlike Unity, which renders the requested characters into the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        /// <summary>
        /// Always returns true, unlike Unity, which returns false for a character not yet requested
        /// into the font texture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = new CharacterInfo { advance = TextMetrics.Advance(ch, size) };
            return true;
        }
    }

    /// <summary>The stand-in's text measure: half-width characters take 0.55 em, the rest 1 em;
    /// a line is 1.2 em times the line spacing.</summary>
    internal static class TextMetrics
    {
        private static readonly Regex Tag = new Regex(@"</?(b|i|size|color|material|quad)(=[^<>]*)?>", RegexOptions.IgnoreCase);

        internal static string StripRich(string s) => string.IsNullOrEmpty(s) ? s ?? "" : Tag.Replace(s, "");

        internal static int Advance(char c, int size)
        {
            if (c == '\n' || c == '\r' || char.IsLowSurrogate(c)) return 0;
            bool half = c < 0x2E80 || (c >= 0xFF61 && c <= 0xFFDC);
            return half ? (int)Math.Round(size * 0.55f) : size;
        }

        internal static float LineHeight(int size, float lineSpacing) => size * 1.2f * lineSpacing;

        /// <summary>Widths of the laid-out lines (wrapWidth &lt;= 0: no wrapping).</summary>
        internal static List<float> Lines(string text, int size, bool rich, float wrapWidth)
        {
            var lines = new List<float>();
            string s = rich ? StripRich(text) : text ?? "";
            float cur = 0f;
            foreach (char c in s)
            {
                if (c == '\n') { lines.Add(cur); cur = 0f; continue; }
                int a = Advance(c, size);
                if (wrapWidth > 0f && cur > 0f && cur + a > wrapWidth) { lines.Add(cur); cur = 0f; }
                cur += a;
            }
            lines.Add(cur);
            return lines;
        }

        internal static float Width(string text, int size, bool rich)
        {
            float m = 0f;
            foreach (var l in Lines(text, size, rich, 0f)) m = Math.Max(m, l);
            return m;
        }

        internal static float Height(string text, int size, bool rich, float wrapWidth, float lineSpacing) =>
            Lines(text, size, rich, wrapWidth).Count * LineHeight(size, lineSpacing);
    }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
    }

    /// <summary>Measures with <see cref="TextMetrics"/>: extents in units, results in pixels (units × scaleFactor).</summary>
    public sealed class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float s = settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? Math.Max(0.0001f, settings.generationExtents.x) : 0f;
            return TextMetrics.Height(str, settings.fontSize, settings.richText, wrap,
                settings.lineSpacing <= 0f ? 1f : settings.lineSpacing) * s;
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool orthographic { get; set; }

        public static Camera main
        {
            get
            {
                foreach (var go in Engine.AllGameObjects(false))
                {
                    if (go.tag != "MainCamera") continue;
                    var c = go.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Only ScreenSpaceOverlay exists here; Unity also has ScreenSpaceCamera and WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Engine.Touch(); } }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }

        internal Canvas rootCanvas
        {
            get
            {
                Canvas r = this;
                for (var t = transform.m_Parent; t != null; t = t.m_Parent)
                {
                    var c = t.m_GameObject.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) r = c;
                }
                return r;
            }
        }

        /// <summary>From the CanvasScaler on the root canvas (1 without one).</summary>
        public float scaleFactor
        {
            // Unity's Canvas.scaleFactor is settable and CanvasScaler writes to it; here it is
            // read-only and is computed from the root canvas's scaler on each read.
            get
            {
                var scaler = rootCanvas.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.isActiveAndEnabled ? scaler.ComputeScale() : 1f;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public enum TouchScreenKeyboardType { Default = 0, NumberPad = 4 }
}
