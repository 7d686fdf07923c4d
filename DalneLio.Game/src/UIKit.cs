/*
 * Builds Unity UI (uGUI) pieces in code: it creates RectTransform objects on the UI layer, anchors
 * or stretches them, and adds Image, Text, Button, effect and scroll components with fixed
 * styling. The shared font is resolved on first use and kept in a static field that every later
 * text reuses. A Japanese line-wrapper measures glyph advances from the font, groups characters
 * into unbreakable runs by line-start/line-end rules and script class, and inserts newlines into
 * the original string. SetWrappedText and FitWrappedText feed a Text's own width, size and style
 * into that wrapper, and FitWrappedText also lowers the size until the result fits. Scroll helpers
 * build a masked viewport with a Content child; FinishScrollContent must run after the rows are
 * added to re-anchor them and size Content.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>再利用可能なUI部品の生成ファクトリ</summary>
    public static class UIKit
    {
        /// <summary>
        /// Cached font; null until the Font getter first runs, and never cleared afterwards, so
        /// every text shares the first font that resolved.
        /// </summary>
        static Font font;

        /// <summary>バンドル同梱のフォント（Resources/Fonts/MPLUS1p-Medium-FC）</summary>
        public const string BundledFontPath = "Fonts/MPLUS1p-Medium-FC";

        /// <summary>本文フォント。同梱フォントが無ければOSの日本語フォント、それも無ければ組み込みフォント</summary>
        public static Font Font
        {
            get
            {
                // Resolution order is the cached font, then the bundled resource, then an OS font
                // built from the name list, then Unity's built-in font. Any exception while
                // creating the OS font is swallowed so the built-in font is still reached.
                if (font != null) return font;
                font = Resources.Load<Font>(BundledFontPath);
                if (font != null) return font;
                try
                {
                    font = Font.CreateDynamicFontFromOSFont(
                        new[] { "Hiragino Sans", "Hiragino Kaku Gothic ProN", "Hiragino Maru Gothic ProN",
                                "Yu Gothic UI", "Yu Gothic", "Meiryo", "Noto Sans CJK JP", "Noto Sans JP", "Arial" },
                        32);
                }
                catch (Exception) { font = null; }
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        // ---------------- 汎用ヘルパ ----------------

        /// <summary>指定した親の下に RectTransform 付きGameObjectを生成</summary>
        public static RectTransform CreateRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            var rt = (RectTransform)go.transform;
            // worldPositionStays is false, so the new object keeps its local values under the
            // parent instead of being adjusted to keep a world position under a scaled canvas.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>親いっぱいに広げる</summary>
        public static RectTransform Stretch(RectTransform rt, float left = 0f, float bottom = 0f,
            float right = 0f, float top = 0f)
        {
            // Arguments are insets from each parent edge; right and top are negated because
            // offsetMax is measured from the top-right corner. Stretch(rt, 8, 4, 8, 4) leaves 8
            // units left and right and 4 top and bottom, and negative values make the rect larger
            // than the parent.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }

        /// <summary>指定サイズで配置（アンカー中央固定）</summary>
        public static RectTransform Place(RectTransform rt, Vector2 center, Vector2 size)
        {
            // With both anchors at the parent's center, center is an offset from that center and
            // sizeDelta becomes the absolute size.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = center;
            rt.sizeDelta = size;
            return rt;
        }

        /// <summary>
        /// raycast defaults to false so decorative images never block clicks; sliced uses the
        /// sprite's borders so it scales as nine-slice.
        /// </summary>
        public static Image CreateImage(string name, Transform parent, Color color,
            Sprite sprite = null, bool sliced = false, bool raycast = false)
        {
            var img = CreateRect(name, parent).gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>角丸パネルをアンカー付き配置</summary>
        public static Image CreatePanel(string name, Transform parent, Vector2 center, Vector2 size,
            Color color, bool raycast = false)
        {
            // The rounded sprite is drawn sliced, so the corners keep their radius at any panel
            // size.
            var img = CreateImage(name, parent, color, Sprites.RoundedRect, true, raycast);
            Place(img.rectTransform, center, size);
            return img;
        }

        /// <summary>
        /// Both overflow modes are set to Overflow, so Unity neither wraps nor clips; wrapping is
        /// left to SetWrappedText or FitWrappedText. raycastTarget is off so labels never swallow
        /// clicks.
        /// </summary>
        public static Text CreateText(string name, Transform parent, string text, int size, Color color,
            TextAnchor align = TextAnchor.MiddleCenter, FontStyle style = FontStyle.Normal)
        {
            var t = CreateRect(name, parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.fontStyle = style;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = true;
            t.lineSpacing = 1f;
            t.raycastTarget = false;
            return t;
        }

        public static Text CreateText(string name, Transform parent, string text, int size, Color color,
            Vector2 center, Vector2 boxSize, TextAnchor align = TextAnchor.MiddleCenter,
            FontStyle style = FontStyle.Normal)
        {
            var t = CreateText(name, parent, text, size, color, align, style);
            Place(t.rectTransform, center, boxSize);
            return t;
        }

        /// <summary>
        /// Turns on Unity's own best fit; SetWrappedText and FitWrappedText switch it off again, so
        /// it should not be combined with them.
        /// </summary>
        public static Text BestFit(Text t, int min, int max)
        {
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = min;
            t.resizeTextMaxSize = max;
            return t;
        }

        /// <summary>
        /// <para>日本語を自前で折り返しする表示。Unity の Text は日本語の
        /// 行頭・行末禁則を行わないため、「。」が行頭に落ちる・語の途中で割れる、が起きる。
        /// ここで文字幅を実測し、禁則と割れない並びを守って折り返した文字列を作る。
        /// BestFit（resizeTextForBestFit）は無効にする。</para>
        /// </summary>
        public static Text SetWrappedText(Text t, string s)
        {
            if (t == null) return null;
            t.resizeTextForBestFit = false;
            s = s ?? "";
            // The rect width is 0 or tiny before the first layout pass, so no width can be
            // measured yet.
            float width = t.rectTransform.rect.width;
            if (width <= 1f || t.font == null)
            {
                // レイアウト前（Awake 直後）やフォントが無い場合は従来どおり
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.text = s;
                return t;
            }
            // Wrap stays on so Unity still breaks any line that comes out wider than the rect; the
            // 2% margin in WrapJapanese is there so its own newlines are reached first.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.text = WrapJapanese(s, t.font, t.fontSize, t.fontStyle, width, t.supportRichText, t.pixelsPerUnit);
            return t;
        }

        /// <summary>
        /// <para>maxSize から順にサイズを下げ、折り返した結果が枠の高さに収まる最初のサイズで表示する。
        /// minSize まで下げても収まらなければ minSize で表示する。</para>
        /// </summary>
        public static Text FitWrappedText(Text t, string s, int minSize, int maxSize)
        {
            if (t == null) return null;
            t.resizeTextForBestFit = false;
            s = s ?? "";
            // An inverted range collapses to maxSize alone, so the loop runs once.
            if (minSize > maxSize) minSize = maxSize;
            var rect = t.rectTransform.rect;
            if (rect.width <= 1f || t.font == null)
            {
                // Without a usable width, maxSize is applied and SetWrappedText is left to take
                // its unwrapped fallback.
                t.fontSize = maxSize;
                return SetWrappedText(t, s);
            }
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            var wrapped = s;
            // Clamped so the later division by pixelsPerUnit can never divide by zero.
            float ppu = Mathf.Max(0.0001f, t.pixelsPerUnit);
            // Sizes are tried from largest to smallest. At minSize the loop breaks without
            // measuring, so minSize is used even if the text still overflows.
            for (int size = maxSize; size >= minSize; size--)
            {
                t.fontSize = size;
                wrapped = WrapJapanese(s, t.font, size, t.fontStyle, rect.width, t.supportRichText, ppu);
                if (size == minSize) break;
                // Height is 0 here so the generator measures preferred height at the fixed width
                // without a height limit; the result is divided by ppu to return to rect units.
                // For example, with max 30, min 20 and a 100-unit box, size 30 measuring 120 moves
                // on to 29, and so on.
                var generationSettings = t.GetGenerationSettings(new Vector2(rect.width, 0f));
                float h = t.cachedTextGeneratorForLayout
                    .GetPreferredHeight(wrapped, generationSettings) / ppu;
                // The extra 0.5 absorbs rounding in the measured height.
                if (h <= rect.height + 0.5f) break;
            }
            t.text = wrapped;
            return t;
        }

        private enum WrapClass { Other, Space, Newline, Hira, Kata, Kanji, Word, Open, Close }

        /// <summary>
        /// Characters that may not begin a line; a break is allowed right after them.
        /// </summary>
        private const string ClosePunct = "、。，．）」』】〕〉》｝］！？!?)]}：；:;…‥・〟”’";
        /// <summary>
        /// Punctuation that may hang past the line end: a run's trailing hang marks are not counted
        /// when checking fit.
        /// </summary>
        private const string HangPunct = "、。，．";
        /// <summary>
        /// Opening brackets and quotes; a break is never allowed right after them.
        /// </summary>
        private const string OpenPunct = "（「『【〔〈《｛［([{“‘〝";
        /// <summary>
        /// Small kana, prolonged-sound and iteration marks, which may not begin a line.
        /// </summary>
        private const string NoStartKana = "ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶーゝゞヽヾ々";
        /// <summary>
        /// Symbols treated as Word so numbers and units such as "+10" or "1.5%" stay together.
        /// </summary>
        private const string WordSymbols = "+-.,%/×÷±#＋－．，％／～〜~＝=＜＞<>&＆＠@_＿'";
        /// <summary>
        /// \G anchors the match at the index given to Match, so only a tag starting exactly at
        /// '&lt;' counts. Group 1 is the slash, group 2 the name, group 3 the optional "=value".
        /// </summary>
        private static readonly Regex RichTag = new Regex(@"\G<(/?)(b|i|size|color|material)(=[^<>]*)?>",
            RegexOptions.IgnoreCase);

        public const string ScrollHintText = "▼ スクロールで続きを見られます";

        /// <summary>
        /// One entry per character or per rich-text tag. Start and Length point into the original
        /// string, so output is copied from it with tags intact; Size and Style are the values in
        /// effect there, and Width is filled in later.
        /// </summary>
        private struct WrapItem
        {
            public int Start;
            public int Length;
            public bool IsTag;
            public char Ch;
            public int Size;
            public FontStyle Style;
            public float Width;
        }

        /// <summary>
        /// Checks run in order, so the full-width '．' and '，', listed in both ClosePunct and
        /// WordSymbols, classify as Close, while ASCII '.' and ',' classify as Word.
        /// </summary>
        private static WrapClass ClassOf(char c)
        {
            if (c == '\n') return WrapClass.Newline;
            if (c == ' ' || c == '\u3000' || c == '\t') return WrapClass.Space;
            if (ClosePunct.IndexOf(c) >= 0) return WrapClass.Close;
            if (OpenPunct.IndexOf(c) >= 0) return WrapClass.Open;
            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return WrapClass.Word;
            if ((c >= '０' && c <= '９') || (c >= 'Ａ' && c <= 'Ｚ') || (c >= 'ａ' && c <= 'ｚ')) return WrapClass.Word;
            if (WordSymbols.IndexOf(c) >= 0) return WrapClass.Word;
            if (c == '々' || c == '〆' || (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF))
                return WrapClass.Kanji;
            if (c >= 0x3041 && c <= 0x309F) return WrapClass.Hira;
            if ((c >= 0x30A0 && c <= 0x30FF) || (c >= 0x31F0 && c <= 0x31FF) || (c >= 0xFF66 && c <= 0xFF9F))
                return WrapClass.Kata;
            return WrapClass.Other;
        }

        private static bool IsNoStart(char c)
        {
            // A low surrogate is treated as unable to start a line so a surrogate pair is never
            // split.
            return ClosePunct.IndexOf(c) >= 0 || NoStartKana.IndexOf(c) >= 0 || char.IsLowSurrogate(c);
        }

        /// <summary>a と b の間で折り返してよいか（禁則と割れない組）</summary>
        private static bool CanBreak(char a, char b)
        {
            // Rules apply in order: no break before a no-start character, after an opener, or
            // before a space; a break after a space or closer or before an opener; then no break
            // inside one script class, before hiragana following kanji, katakana or Word, or
            // between Word and following kanji or katakana. So "書く" holds together while "く漢" may
            // break.
            if (IsNoStart(b)) return false;
            WrapClass ca = ClassOf(a), cb = ClassOf(b);
            if (ca == WrapClass.Open) return false;
            if (cb == WrapClass.Space) return false;
            if (ca == WrapClass.Space || ca == WrapClass.Close || cb == WrapClass.Open)
                return true;
            if (ca == cb && ca != WrapClass.Other) return false; // 漢字・ひらがな・カタカナ・英数は続けて置く
            if (cb == WrapClass.Hira && (ca == WrapClass.Kanji || ca == WrapClass.Kata || ca == WrapClass.Word))
                return false;
            if (ca == WrapClass.Word && (cb == WrapClass.Kanji || cb == WrapClass.Kata)) return false; // "PS5の" "1枚目が" などを残す
            return true;
        }

        /// <summary>日本語を禁則と割れない並びに配慮して折り返した文字列を返す</summary>
        public static string WrapJapanese(string s, Font f, int fontSize, FontStyle baseStyle,
            float maxWidth, bool richText = true, float pixelsPerUnit = 1f)
        {
            // maxWidth、文字幅、厚みを同じ物理pxへ換算
            float ppu = pixelsPerUnit > 0.0001f ? pixelsPerUnit : 1f;
            // Empty input, no font or no usable width returns the text unchanged, with null turned
            // into "".
            if (string.IsNullOrEmpty(s) || f == null || maxWidth <= 1f) return s ?? "";

            // 表示用の文に現れる大きさは2〜3種なので、文字ごとに引くのではなく
            // 「大きさ × 太さ」ごとにまとめて引いて表を作る
            var items = new List<WrapItem>(s.Length);
            // Nested size tags form a stack; bold and italic are depth counters floored at 0 so
            // stray closing tags cannot go negative.
            var sizeStack = new Stack<int>();
            int bold = 0, italic = 0;
            bool boldBase = baseStyle == FontStyle.Bold || baseStyle == FontStyle.BoldAndItalic;
            bool italicBase = baseStyle == FontStyle.Italic || baseStyle == FontStyle.BoldAndItalic;
            int i = 0;
            while (i < s.Length)
            {
                // Only when rich text is on; a '<' that does not form a recognized tag is measured
                // as an ordinary character.
                if (richText && s[i] == '<' && RichTag.Match(s, i) is Match m && m.Success)
                {
                    bool closing = m.Groups[1].Value == "/";
                    string tag = m.Groups[2].Value.ToLowerInvariant();
                    if (tag == "b") bold = Math.Max(0, bold + (closing ? -1 : 1));
                    else if (tag == "i") italic = Math.Max(0, italic + (closing ? -1 : 1));
                    else if (tag == "size")
                    {
                        // A closing size tag pops only if something is open; an opening one parses
                        // its value, falling back to the current size.
                        if (closing) { if (sizeStack.Count > 0) sizeStack.Pop(); }
                        else sizeStack.Push(ParseTagSize(m.Groups[3].Value,
                            sizeStack.Count > 0 ? sizeStack.Peek() : fontSize));
                    }
                    // color・material は幅に影響しないので何もしない
                    items.Add(new WrapItem { Start = i, Length = m.Length, IsTag = true });
                    // Tags take no width and are skipped as one item.
                    i += m.Length;
                    continue;
                }
                // The Text's base style and the open tags combine, so a bold Text with an italic
                // tag measures as BoldAndItalic.
                bool wantBold = boldBase || bold > 0, wantItalic = italicBase || italic > 0;
                FontStyle style = wantBold && wantItalic ? FontStyle.BoldAndItalic
                    : wantBold ? FontStyle.Bold : wantItalic ? FontStyle.Italic : FontStyle.Normal;
                items.Add(new WrapItem { Start = i, Length = 1, Ch = s[i],
                    Size = sizeStack.Count > 0 ? sizeStack.Peek() : fontSize, Style = style });
                i++;
            }

            // Characters are grouped by size and style (size shifted above an 8-bit style field)
            // so each group needs one RequestCharactersInTexture call instead of one per
            // character.
            var pending = new Dictionary<long, System.Text.StringBuilder>();
            foreach (var it in items)
            {
                if (it.IsTag || it.Ch == '\n' || it.Ch == '\r') continue;
                long key = ((long)it.Size << 8) | (int)it.Style;
                if (!pending.TryGetValue(key, out var sb)) pending[key] = sb = new System.Text.StringBuilder();
                sb.Append(it.Ch);
            }
            var widths = new Dictionary<long, float>();
            foreach (var kv in pending)
            {
                int size = (int)(kv.Key >> 8);
                FontStyle style = (FontStyle)(kv.Key & 0xFF);
                string chars = kv.Value.ToString();
                // Glyphs are requested at the size multiplied by pixelsPerUnit, then each advance
                // is divided back by ppu. Size 24 at ppu 2 requests 48, and an advance of 48
                // becomes width 24.
                var rasterSize = Math.Max(1, Mathf.RoundToInt(size * ppu));
                f.RequestCharactersInTexture(chars, rasterSize, style);
                foreach (char ch in chars)
                {
                    // The character code occupies the low 16 bits of the per-glyph key, above
                    // which sits the size-and-style key.
                    long key2 = (kv.Key << 16) | ch;
                    if (widths.ContainsKey(key2)) continue;
                    float w;
                    // If the font has no info, codes below U+2E80 are guessed at 0.55 of the size
                    // and others at full size: 11 and 20 at size 20.
                    if (f.GetCharacterInfo(ch, out CharacterInfo ci, rasterSize, style))
                        w = ci.advance / ppu;
                    else
                        w = ch < 0x2E80 ? size * 0.55f : size; // 拾えない字はおよそで置く
                    widths[key2] = w;
                }
            }
            // order lists only non-tag items, so the wrap loop sees characters that are adjacent
            // on screen even when a tag sits between them. Newline and carriage-return items keep
            // width 0.
            var order = new List<int>(items.Count);
            for (int idx = 0; idx < items.Count; idx++)
            {
                if (items[idx].IsTag) continue;
                var it = items[idx];
                if (it.Ch != '\n' && it.Ch != '\r')
                {
                    long key = ((long)it.Size << 8) | (int)it.Style;
                    // A character missing from the table is counted as a full square of its size.
                    it.Width = widths.TryGetValue((key << 16) | it.Ch, out float w) ? w : it.Size;
                    items[idx] = it;
                }
                order.Add(idx);
            }

            // 行幅には少し余裕を残す
            float lineMax = maxWidth * 0.98f - 1f;
            // Item indices before which a newline will be inserted; lineMax keeps a margin, e.g.
            // 500 wide gives 489.
            var wrapBefore = new HashSet<int>();
            float line = 0f;
            int u = 0;
            // 割れない並び全体をひとまとまりとして行に収める
            while (u < order.Count)
            {
                // An existing newline resets the running width; carriage returns are skipped
                // without width.
                char ch = items[order[u]].Ch;
                if (ch == '\n') { line = 0f; u++; continue; }
                if (ch == '\r') { u++; continue; }
                // 割れない並びの終わりを探す（末尾の句読点は行末にぶら下げてよい）
                int end = u + 1;
                while (end < order.Count && items[order[end]].Ch != '\n' && !CanBreak(items[order[end - 1]].Ch, items[order[end]].Ch)) end++;
                // The run from u to end cannot be broken inside. Its full width is what the line
                // grows by, but trailing hang marks after the first character are left out of the
                // fit check: "です。" at 20 each needs 40 but adds 60.
                float sectionWidth = 0f;
                for (int j = u; j < end; j++) sectionWidth += items[order[j]].Width;
                float sectionNeeded = sectionWidth;
                for (int j = end - 1; j > u && HangPunct.IndexOf(items[order[j]].Ch) >= 0; j--) sectionNeeded -= items[order[j]].Width;

                // まず現在行に全体が収まるか見る。収まらなければ次の行へ送る。
                if (line + sectionNeeded <= lineMax)
                {
                    // The run fits on the current line, which may now extend past lineMax by the
                    // hanging punctuation.
                    line += sectionWidth;
                }
                else if (sectionNeeded <= lineMax)
                {
                    // The run moves whole to a new line, which starts at the run's width.
                    wrapBefore.Add(order[u]);
                    line = sectionWidth;
                }
                else
                {
                    // 1語が1行に収まらない場合だけ、従来の文字単位の折り返しへ落とす。
                    for (int j = u; j < end; j++)
                    {
                        // Fallback for a run wider than a whole line: breaking by character, but
                        // never before a no-start character or right after an opener. The run's
                        // first character may always break, and the line > 0 check prevents an
                        // empty line.
                        var it = items[order[j]];
                        bool allow = j == u || (!IsNoStart(it.Ch) && ClassOf(items[order[j - 1]].Ch) != WrapClass.Open);
                        if (line > 0f && line + it.Width > lineMax && allow)
                        {
                            wrapBefore.Add(order[j]);
                            line = 0f;
                        }
                        line += it.Width;
                    }
                }
                u = end;
            }
            // With no breaks needed the original string is returned unchanged, carriage returns
            // included.
            if (wrapBefore.Count == 0) return s;
            // 改行の直前に並んだ空白・全角空白は削る
            var sb2 = new System.Text.StringBuilder(s.Length + wrapBefore.Count);
            for (int j = 0; j < items.Count; j++)
            {
                // Spaces and ideographic spaces just before an inserted newline are trimmed, since
                // breaks fall after spaces; tabs are left in place.
                if (wrapBefore.Contains(j))
                {
                    int e = sb2.Length;
                    while (e > 0 && (sb2[e - 1] == ' ' || sb2[e - 1] == '\u3000')) e--;
                    sb2.Length = e;
                    sb2.Append('\n');
                }
                // Each item copies its original slice, so tags come through exactly as written.
                sb2.Append(s, items[j].Start, items[j].Length);
            }
            return sb2.ToString();
        }

        /// <summary>
        /// Reads the first run of digits in the tag value: "=24" gives 24 and "=1.5em" gives 1. No
        /// digits or a zero result returns the fallback size.
        /// </summary>
        private static int ParseTagSize(string value, int fallback)
        {
            int size = 0; bool any = false;
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9') { size = size * 10 + (c - '0'); any = true; }
                else if (any) break;
            }
            return any && size > 0 ? size : fallback;
        }

        /// <summary>角丸パネルのボタン</summary>
        public static Button CreateButton(string name, Transform parent, string label,
            Vector2 center, Vector2 size, Color bg, Action onClick, int fontSize = 30)
        {
            // raycast is on so the panel receives the clicks that drive the Button.
            var panel = CreatePanel(name, parent, center, size, bg, true);
            var button = panel.gameObject.AddComponent<Button>();
            button.targetGraphic = panel;
            var col = button.colors;
            col.normalColor = Color.white;
            // A highlighted tint above 1 makes hover brighter than the base color, and pressed
            // darkens it.
            col.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            col.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            col.selectedColor = Color.white;
            col.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.8f);
            col.colorMultiplier = 1.2f;
            col.fadeDuration = 0.08f;
            button.colors = col;
            // ボタンのSEは自動で鳴らす（呼び出し側でPlayする必要なし）
            button.onClick.AddListener(() => Audio.Sfx.Play(Audio.SfxId.Button));
            if (onClick != null) button.onClick.AddListener(() => onClick());
            var text = CreateText("Label", panel.transform, label, fontSize, Theme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            // The label fills the button minus 8 units on the sides and 4 top and bottom, so long
            // labels overflow instead of wrapping.
            Stretch(text.rectTransform, 8f, 4f, 8f, 4f);
            AddShadow(text, new Color(0f, 0f, 0f, 0.4f), 2f);
            return button;
        }

        /// <summary>
        /// Returns the first Text found under the button, which for CreateButton buttons is the
        /// label.
        /// </summary>
        public static Text GetButtonLabel(Button b) => b.GetComponentInChildren<Text>();

        public static void SetButtonColor(Button b, Color c)
        {
            if (b.targetGraphic != null) b.targetGraphic.color = c;
        }

        public static Outline AddOutline(Graphic g, Color c, float distance = 2f)
        {
            var o = g.gameObject.AddComponent<Outline>();
            o.effectColor = c;
            // y is negated so the effect offsets down and to the right.
            o.effectDistance = new Vector2(distance, -distance);
            return o;
        }

        public static Shadow AddShadow(Graphic g, Color c, float distance = 2f)
        {
            var s = g.gameObject.AddComponent<Shadow>();
            s.effectColor = c;
            s.effectDistance = new Vector2(distance, -distance);
            return s;
        }

        /// <summary>半透明の暗幕（モーダル背景用）</summary>
        public static Image CreateDimmer(Transform parent, float alpha = 0.7f)
        {
            // raycast is on so clicks behind the modal are blocked, and insets of -2000 make it
            // cover far beyond the parent.
            var img = CreateImage("Dimmer", parent, new Color(0f, 0f, 0f, alpha), null, false, true);
            Stretch(img.rectTransform, -2000f, -2000f, -2000f, -2000f);
            return img;
        }

        public static void DestroyChildren(Transform t)
        {
            // Destroy takes effect later in the frame, so these children stay in childCount until
            // then; ClearChildrenNow detaches them first.
            for (int i = t.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
        }

        // ---------------- スクロール ----------------

        /// <summary>表示枠（マスク）＋縦スクロールの中身（Content）を作る。Contentにラベルを置くと
        /// 枠の外の描画が隠れる（RectMask2D）＋枠ごとスクロールする。</summary>
        public static RectTransform CreateScrollContent(string name, Transform parent,
            Vector2 center, Vector2 size)
        {
            // A fully transparent image that still takes raycasts, so drags over empty space reach
            // the ScrollRect; RectMask2D clips Content to it.
            var viewport = CreateImage(name, parent, new Color(0f, 0f, 0f, 0f), null, false, true);
            Place(viewport.rectTransform, center, size);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = CreateRect("Content", viewport.transform);
            // Content spans the viewport width and is pinned to its top with a top pivot, so
            // raising its height extends it downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Starts exactly as tall as the viewport until FinishScrollContent resizes it.
            content.sizeDelta = new Vector2(0f, size.y);
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 50f;
            scroll.inertia = true;
            return content;
        }

        /// <summary>子を即座に親から外して削除する（再構築前に中身を空にする）</summary>
        public static void ClearChildrenNow(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var c = t.GetChild(i);
                // Detaching first drops childCount at once, so a rebuild in the same frame never
                // sees the children being destroyed.
                c.SetParent(null, false);
                UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        /// <summary>Content の中身はすべて上端アンカー配置に整え、実寸に合わせて高さを取る。
        /// designHeight より短い場合は designHeight を下限にする（行を並べ直しているだけで、
        /// 元の画面の配置を壊さないため）。先頭へスクロールする。</summary>
        public static void FinishScrollContent(RectTransform content, float designHeight,
            float bottomMargin = 16f)
        {
            // Children are assumed to be laid out around the center of a designHeight-tall frame
            // and are moved to a top anchor. With designHeight 600, y 200 becomes -100; an 80-tall
            // child with pivot 0.5 ends 140 down, and 156 with the margin stays under 600, so the
            // height remains 600.
            float height = designHeight;
            for (int i = 0; i < content.childCount; i++)
            {
                // Children without a RectTransform are skipped.
                var c = content.GetChild(i) as RectTransform;
                if (c == null) continue;
                var ap = c.anchoredPosition;
                c.anchorMin = c.anchorMax = new Vector2(0.5f, 1f);
                c.anchoredPosition = new Vector2(ap.x, ap.y - designHeight / 2f);
                float bottom = -(ap.y - designHeight / 2f)
                    + c.rect.height * Mathf.Abs(c.localScale.y) * c.pivot.y;
                if (bottom + bottomMargin > height) height = bottom + bottomMargin;
            }
            content.sizeDelta = new Vector2(content.sizeDelta.x, height);
            var scroll = content.parent != null
                ? content.parent.GetComponent<ScrollRect>() : null;
            // 1 is the top, so the view opens at the first row.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f; // 先頭へ
        }

        /// <summary>下へスクロールできることを示す「続きがあります」案内。
        /// <b>表示枠の外</b>に置くこと ⇒ <see cref="AddScrollHintBelow"/>。</summary>
        public static ScrollHint AddScrollHint(RectTransform content, Transform parent,
            Vector2 center, Vector2 size, string text = ScrollHintText)
        {
            // Placed under the given parent rather than in Content, so it does not scroll or get
            // masked.
            var label = CreateText("ScrollHint", parent, text, 18, Theme.SubText,
                center, size, TextAnchor.MiddleRight, FontStyle.Normal);
            label.raycastTarget = false; // 案内の上のタップでコンテンツのスクロールを止めない
            // The CanvasGroup also stops the hint from blocking input; the content and group are
            // passed to ScrollHint.Init.
            var cg = label.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            var hint = label.gameObject.AddComponent<ScrollHint>();
            hint.Init(content, cg);
            return hint;
        }

        /// <summary>スクロール表示枠より<b>下</b>に、右端をそろえて「続きがあります」案内を置く。
        /// gap は表示枠の下端から案内の中心までの距離。</summary>
        public static ScrollHint AddScrollHintBelow(RectTransform content, float gap = 16f,
            float width = 400f)
        {
            // Expects Content's parent to be a viewport placed with center anchors, as
            // CreateScrollContent makes. A view at (0,0) sized 800×400 with width 400 and gap 16
            // puts the hint center at (200,-216), right edges aligned.
            var view = (RectTransform)content.parent;
            var p = view.anchoredPosition;
            var s = view.sizeDelta;
            var center = new Vector2(p.x + s.x / 2f - width / 2f, p.y - s.y / 2f - gap);
            return AddScrollHint(content, view.parent, center, new Vector2(width, 26f));
        }

        /// <summary>Content を指定の位置（1 = 先頭、0 = 末尾）へスクロールし、慣性を止める</summary>
        public static void ScrollContentTo(RectTransform content, float normalized)
        {
            // A missing content or ScrollRect does nothing. Zeroing velocity stops inertia from
            // carrying the view away from the new position.
            var scroll = content != null && content.parent != null
                ? content.parent.GetComponent<ScrollRect>() : null;
            if (scroll == null) return;
            scroll.velocity = Vector2.zero;
            scroll.verticalNormalizedPosition = normalized;
        }
    }
}
