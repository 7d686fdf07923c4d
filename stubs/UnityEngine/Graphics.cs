// Stand-in for the Unity engine: textures, sprites, fonts and text metrics, camera and canvas.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace UnityEngine
{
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

    /// <summary>PNG decoding for Texture2D.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            try
            {
                var px = Png.Decode(data, out int w, out int h);
                tex.SetData(px, w, h);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }

    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        private static uint Crc(byte[] type, byte[] data)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in type) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        /// <summary>RGBA8 PNG, rows top to bottom.</summary>
        internal static byte[] Encode(Color32[] px, int w, int h)
        {
            var raw = new byte[(w * 4 + 1) * h];
            int o = 0;
            for (int y = 0; y < h; y++)
            {
                int row = y;
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = px[row * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
                z = ms.ToArray();
            }
            var ihdr = new byte[13];
            ihdr[0] = (byte)(w >> 24); ihdr[1] = (byte)(w >> 16); ihdr[2] = (byte)(w >> 8); ihdr[3] = (byte)w;
            ihdr[4] = (byte)(h >> 24); ihdr[5] = (byte)(h >> 16); ihdr[6] = (byte)(h >> 8); ihdr[7] = (byte)h;
            ihdr[8] = 8; ihdr[9] = 6;
            using (var s = new MemoryStream())
            {
                s.Write(Signature, 0, 8);
                Chunk(s, "IHDR", ihdr);
                Chunk(s, "IDAT", z);
                Chunk(s, "IEND", Array.Empty<byte>());
                return s.ToArray();
            }
        }

        private static int BE(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        /// <summary>8-bit non-interlaced PNG (grey, grey+alpha, RGB, RGBA, palette) to bottom-up pixels.</summary>
        internal static Color32[] Decode(byte[] data, out int w, out int h)
        {
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) throw new InvalidDataException("not a PNG");
            int pos = 8, colorType = 0, bitDepth = 0, interlace = 0;
            w = h = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = BE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (type == "IHDR")
                {
                    w = BE(data, start); h = BE(data, start + 4);
                    bitDepth = data[start + 8]; colorType = data[start + 9]; interlace = data[start + 12];
                }
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, start, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, start, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, start, len);
                else if (type == "IEND") break;
                pos = start + len + 4;
            }
            if (bitDepth != 8 || interlace != 0) throw new NotSupportedException("only 8-bit non-interlaced PNG");
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException("colour type") };
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int n = zs.Read(raw, read, raw.Length - read);
                    if (n <= 0) throw new InvalidDataException("truncated PNG");
                    read += n;
                }
            }
            var cur = new byte[stride];
            var prev = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    int v = cur[i];
                    switch (f)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    cur[i] = (byte)v;
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int i = x * channels;
                    Color32 col;
                    switch (colorType)
                    {
                        case 0: col = new Color32(cur[i], cur[i], cur[i], trns != null && trns.Length >= 2 && trns[1] == cur[i] ? (byte)0 : (byte)255); break;
                        case 2: col = new Color32(cur[i], cur[i + 1], cur[i + 2], 255); break;
                        case 3:
                            int k = cur[i];
                            col = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255);
                            break;
                        case 4: col = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                        default: col = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                    }
                    px[row + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return px;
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

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");

        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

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
