/*
 * Cleans player-entered display names, and generates, normalizes and checks user codes made of the
 * FC- prefix plus eight characters from a fixed alphabet. SanitizeName is the single cleaning
 * path, and IsValidName only asks whether it leaves anything. NormalizeUserCode turns typed input
 * into the canonical form and then defers to IsValidUserCode.
 */
using System;
using System.Text;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// オンラインで扱う名前と ID まわりの最小の規則。
    /// 全角+半角 12 文字，空白を落として数える。
    /// </summary>
    public static class NetText
    {
        /// <summary>呼称の最大字数。</summary>
        public const int MaxNameLength = 12;

        /// <summary>ユーザー ID の先頭（大文字）。</summary>
        public const string UserCodePrefix = "FC-";

        /// <summary>ユーザー ID の本体の字数。</summary>
        public const int UserCodeLength = 8;

        /// <summary>
        /// ユーザー ID の本体に使える字。ひと目で見誤るものを外してある。
        /// （I・O・0・1 などは使わないので，外してある）
        /// </summary>
        public const string UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// 呼称として受け取る形に整える。
        /// 制御文字（改行・タブ）と角括弧は落とす。端の空白も落とす。
        /// 全角+半角 12 文字 で 切る。
        /// </summary>
        public static string SanitizeName(string raw, int maxLength = MaxNameLength)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // 字幕に差し込まれて枠を壊される元なので サニタイズしておく。
                if (ch == '<' || ch == '>')
                {
                    continue;
                }

                if (char.IsControl(ch))
                {
                    continue;
                }

                sb.Append(ch);
            }

            // Trim runs after filtering, so spaces left at the ends once brackets or control
            // characters are removed also go.
            var s = sb.ToString().Trim();
            // Length counts UTF-16 units. With the default of 12, eleven letters followed by an
            // emoji make 13 units and s[11] is the emoji's high surrogate, so cut drops to 11 and
            // only the letters remain. TrimEnd then removes any space left at the cut.
            if (s.Length > maxLength)
            {
                var cut = maxLength;
                // 絵文字などは 2 文字で 1 つ なので 切った後ろに 半端を残さない。
                if (cut > 0 && char.IsHighSurrogate(s[cut - 1]))
                {
                    cut--;
                }

                s = s.Substring(0, cut).TrimEnd();
            }

            return s;
        }

        /// <summary>呼称として受け取れるか（sanitize しても空にならないか）。</summary>
        public static bool IsValidName(string raw)
        {
            // A name made only of spaces, angle brackets or control characters is invalid, and so
            // are null and empty input.
            return SanitizeName(raw) != "";
        }

        /// <summary>
        /// ランダムに振る。0..n-1 を返す関数 を受け取る。
        /// </summary>
        public static string CreateUserCode(Func<int, int> nextIndex)
        {
            if (nextIndex == null)
            {
                throw new ArgumentNullException(nameof(nextIndex));
            }

            // The capacity is the final length: 3 + 8 = 11.
            var sb = new StringBuilder(UserCodePrefix, UserCodePrefix.Length + UserCodeLength);
            for (int i = 0; i < UserCodeLength; i++)
            {
                // nextIndex is called with 32 once per character, eight times in all. Any result
                // outside 0..31 throws rather than being wrapped.
                var at = nextIndex(UserCodeAlphabet.Length);
                if (at < 0 || at >= UserCodeAlphabet.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(nextIndex));
                }

                sb.Append(UserCodeAlphabet[at]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 打ち込まれた ID を 正本の形に直す（端の空白を落とす・大文字にする）。
        /// 接頭辞なしで打たれて も 受ける。形が違う なら null。
        /// </summary>
        public static string NormalizeUserCode(string raw)
        {
            if (raw == null)
            {
                return null;
            }

            // Upper-casing before the prefix test lets "fc-abcd2345" and "abcd2345" both become
            // "FC-ABCD2345". Input that already carries FC- twice fails the length check and gives
            // null.
            var s = raw.Trim().ToUpperInvariant();
            if (!s.StartsWith(UserCodePrefix, StringComparison.Ordinal))
            {
                s = UserCodePrefix + s;
            }

            return IsValidUserCode(s) ? s : null;
        }

        /// <summary>正本の形の ID か（本体が 字の列か まで）。</summary>
        public static bool IsValidUserCode(string code)
        {
            if (code == null || code.Length != UserCodePrefix.Length + UserCodeLength)
            {
                return false;
            }

            if (!code.StartsWith(UserCodePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            for (int i = UserCodePrefix.Length; i < code.Length; i++)
            {
                if (UserCodeAlphabet.IndexOf(code[i]) < 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
