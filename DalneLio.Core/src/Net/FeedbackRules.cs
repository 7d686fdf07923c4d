/*
 * Input rules for player feedback. Validate checks the kind and the body length, SanitizeText and
 * SanitizeMeta clean free text, NormalizeSource maps the source to a known value, and IssueTitle
 * builds a short title from the body's first line. All lengths are counted in code points through
 * CountChars and Truncate, so a surrogate pair counts as one character and is never split.
 */
using System;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// 意見受付の入力規則（種類・本文の長さ・掃除・件名）。
    /// </summary>
    public static class FeedbackRules
    {
        public const string KindRequest = "request";
        public const string KindBug     = "bug";
        public const string KindOther   = "other";
        public static readonly string[] Kinds = { KindRequest, KindBug, KindOther };

        public const string SourceGame    = "game";
        public const string SourceWeb     = "web";
        /// <summary>送られてこなかった／知らない値。</summary>
        public const string SourceUnknown = "unknown";

        /// <summary>本文の下限・上限（文字数 = コードポイント数）。</summary>
        public const int MinTextLength = 5;
        public const int MaxTextLength = 1000;
        /// <summary>version / os の上限。</summary>
        public const int MaxMetaLength = 64;
        /// <summary>件名に使う本文の先頭文字数。</summary>
        public const int TitleTextLength = 40;

        /// <summary>
        /// Matching is exact and case-sensitive, so "Bug", an empty string or null is rejected.
        /// </summary>
        public static bool IsValidKind(string kind) { return Array.IndexOf(Kinds, kind) >= 0; }

        /// <summary>
        /// Any value other than request or bug, null included, gets the other label; the kind is
        /// not validated here.
        /// </summary>
        public static string KindLabel(string kind)
        {
            switch (kind)
            {
                case KindRequest: return "要望";
                case KindBug:     return "不具合";
                default:          return "その他";
            }
        }

        /// <summary>知らない値は unknown に丸める（拒まない）。</summary>
        public static string NormalizeSource(string source)
        {
            // Example: " WEB " becomes "web", while "ios" or null becomes unknown.
            string s = (source ?? "").Trim().ToLowerInvariant();
            return s == SourceGame || s == SourceWeb ? s : SourceUnknown;
        }

        /// <summary>
        /// 本文の掃除。制御文字を落とし（タブは残す）、行末の空白と
        /// 連続する空行を詰める。
        /// </summary>
        public static string SanitizeText(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Line endings are normalized first so that \r\n and a lone \r split the same way as
            // \n.
            string s = raw.Replace("\r\n", "\n").Replace('\r', '\n');

            var sb = new System.Text.StringBuilder(s.Length);
            var lines = s.Split('\n');
            int blankRun = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = new System.Text.StringBuilder(lines[i].Length);
                foreach (char c in lines[i])
                    if (c == '\t' || !char.IsControl(c)) line.Append(c);
                string cleaned = line.ToString().TrimEnd();

                // Example: "a\r\n\r\n\r\nb  " splits into a, "", "", "b  "; the first blank line
                // is kept, the second is dropped, and after the final Trim the result is "a\n\nb".
                if (cleaned.Trim().Length == 0)
                {
                    blankRun++;
                    if (blankRun > 1) continue;        // 空行は 1 行まで
                    cleaned = "";
                }
                else blankRun = 0;
                sb.Append(cleaned).Append('\n');
            }
            // The outer Trim drops the trailing newline, any blank lines at either end and the
            // leading spaces of the first line.
            return sb.ToString().Trim();
        }

        /// <summary>version / os の掃除（制御文字を空白に直す）。</summary>
        public static string SanitizeMeta(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new System.Text.StringBuilder(raw.Length);
            // Unlike SanitizeText, control characters (tabs and newlines included) become spaces
            // instead of being removed, and the result is trimmed before being cut to
            // MaxMetaLength code points.
            foreach (char c in raw) sb.Append(char.IsControl(c) ? ' ' : c);
            return Truncate(sb.ToString().Trim(), MaxMetaLength);
        }

        /// <summary>コードポイント数</summary>
        public static int CountChars(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // A valid high/low pair advances past both units and counts once: "a" plus one
                // emoji is three UTF-16 units but returns 2; an unpaired surrogate counts as one.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
                n++;
            }
            return n;
        }

        /// <summary>
        /// リクエスト全体の検証。通れば null、だめならプレイヤーに見せる文。
        /// 本文の長さは掃除「後」で測る。
        /// </summary>
        public static string Validate(FeedbackRequest req)
        {
            if (req == null) return "本文を読めませんでした";
            if (!IsValidKind(req.kind)) return "種類を選んでください";

            // Length is measured on the sanitized text, so characters SanitizeText removes, such
            // as control characters and surrounding whitespace, do not count toward the minimum of
            // 5.
            int n = CountChars(SanitizeText(req.text));
            if (n < MinTextLength) return "本文を " + MinTextLength + " 文字以上で書いてください";
            if (n > MaxTextLength) return "本文は " + MaxTextLength + " 文字までです（いま " + n + " 文字）";
            return null;
        }

        /// <summary>
        /// 件名。本文の 1 行目を種類ラベルで包む。件名の @ は ＠ に直す。
        /// </summary>
        public static string IssueTitle(string kind, string text)
        {
            string body = SanitizeText(text);
            int nl = body.IndexOf('\n');
            string first = (nl >= 0 ? body.Substring(0, nl) : body).Trim();

            string head = Truncate(first, TitleTextLength);
            // Comparing UTF-16 lengths is enough here because Truncate returns either first itself
            // or a strictly shorter prefix of it.
            if (head.Length < first.Length) head += "…";
            // The swap runs after truncation and replaces one char with one char, so the counted
            // length does not change.
            head = head.Replace('@', '＠');
            return "[" + KindLabel(kind) + "] " + head;
        }

        /// <summary>
        /// 先頭から max 文字（コードポイント）まで。サロゲートペアの半分を
        /// 落とさない。
        /// </summary>
        public static string Truncate(string s, int max)
        {
            // A max of 0 or less yields an empty string.
            if (string.IsNullOrEmpty(s) || max <= 0) return "";
            int count = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // The check runs before s[i] is consumed, so the prefix ends right before the next
                // code point; "abcdef" with max 3 returns "abc".
                if (count == max) return s.Substring(0, i);
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
                count++;
            }
            // Reaching the end means s had max code points or fewer, so the original string is
            // returned unchanged.
            return s;   // max 以下だった
        }
    }
}
