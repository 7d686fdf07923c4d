/*
 * Client-side account rules: when a failed response should trigger a fresh registration, the auth
 * limits as constants, and pure helpers that normalize email addresses, one-time codes and
 * welcome-bonus claim IDs or explain why a password is refused. PasswordProblem reuses
 * NormalizeEmail, so its email comparison sees the same trimmed lowercase form. All three
 * welcome-claim helpers share WelcomeClaimPrefix. The serializable request and response classes
 * below carry these values as public fields, with strings and nested objects starting as empty
 * values instead of null. None of the static methods keeps state, so they can be called in any
 * order.
 */
using System;
using System.Text;

namespace DalneLio.Core.Net
{
    /// <summary>アカウントの応答の扱い</summary>
    public static class AccountRules
    {
        /// <summary>401 の unauthorized なら登録をやり直す</summary>
        public static bool ShouldReRegister(int status, string errorCode)
        {
            // Both must hold. A 401 with any other error code, or this code under another status,
            // returns false, and the string match is exact and case-sensitive.
            return status == 401 && errorCode == "unauthorized";
        }
    }

    /// <summary>アカウント機能の規約</summary>
    public static class AuthRules
    {
        /// <summary>
        /// Consent counts when the stored versions are at least these. Raising either one makes
        /// every earlier acceptance fail HasConsent.
        /// </summary>
        public const int TermsVersion = 1;
        public const int PrivacyVersion = 1;

        /// <summary>認証コードのけた数・有効秒数・試行回数・再送までの秒数</summary>
        public const int CodeLength = 6;
        /// <summary>
        /// Ten minutes per code.
        /// </summary>
        public const int CodeTtlSeconds = 600;
        public const int CodeMaxAttempts = 5;
        public const int ResendAfterSeconds = 60;

        /// <summary>ログインの有効日数</summary>
        public const int SessionDays = 180;

        /// <summary>パスワードの長さ</summary>
        public const int PasswordMinLength = 8;
        public const int PasswordMaxLength = 128;

        /// <summary>メールアドレスの長さの上限</summary>
        public const int EmailMaxLength = 254;  // RFC 5321

        /// <summary>セーブデータの大きさの上限</summary>
        public const int SaveMaxBytes = 64 * 1024;

        /// <summary>新規登録のボーナスのコイン（既定と上限）</summary>
        public const int WelcomeBonusDefault = 500;
        public const int WelcomeBonusMax = 10000;

        /// <summary>ボーナスの受け取り記録の ID の頭</summary>
        public const string WelcomeClaimPrefix = "welcome:";

        /// <summary>
        /// True only when both accepted versions reach the current ones. A user with terms version
        /// 1 but privacy version 0 gets false.
        /// </summary>
        public static bool HasConsent(int termsVersion, int privacyVersion)
        {
            return termsVersion >= TermsVersion && privacyVersion >= PrivacyVersion;
        }

        /// <summary>
        /// Returns the trimmed, lowercased address, or null when any check fails. Callers treat
        /// null as invalid.
        /// </summary>
        public static string NormalizeEmail(string email)
        {
            if (email == null) return null;
            string e = email.Trim().ToLowerInvariant();
            // Length is measured after trimming, so surrounding spaces do not count toward the
            // 254-character cap.
            if (e.Length < 3 || e.Length > EmailMaxLength) return null;
            int at = e.IndexOf('@');
            if (at <= 0 || at != e.LastIndexOf('@') || at > 64) return null;
            string domain = e.Substring(at + 1);
            // The domain needs at least three characters, a dot that is neither first nor last,
            // and no empty labels. "c.de" passes, while ".de", "cde", "c.de." and "c..de" fail.
            if (domain.Length < 3 || domain.IndexOf('.') <= 0
                || domain.EndsWith(".") || domain.Contains("..")) return null;
            // Rejects spaces, control characters, DEL, anything outside ASCII and the listed
            // punctuation anywhere in the address, so non-ASCII addresses return null.
            foreach (char ch in e)
                if (ch <= 0x20 || ch == 0x7f || ch >= 0x80
                    || ch == '<' || ch == '>' || ch == '"' || ch == ',' || ch == ';'
                    || ch == '\\') return null;
            return e;
        }

        /// <summary>メールアドレスを伏せて見せる（先頭の一文字と @ から後だけ）</summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return "";
            int at = email.IndexOf('@');
            if (at <= 0) return "***";
            return email.Substring(0, 1) + "***" + email.Substring(at);
        }

        /// <summary>
        /// パスワードの規約。問題なければ null、でなければ理由の文章。
        /// </summary>
        public static string PasswordProblem(string password, string email)
        {
            // Checks run in order and the first failure is returned. A 3-character password
            // reports the minimum length even if it is also all one letter. Length counts UTF-16
            // code units.
            if (string.IsNullOrEmpty(password) || password.Length < PasswordMinLength)
                return "パスワードは " + PasswordMinLength + " 文字以上にしてください";
            if (password.Length > PasswordMaxLength)
                return "パスワードは " + PasswordMaxLength + " 文字までにしてください";
            // Length is already at least 8 here, so this only catches passwords made entirely of
            // whitespace.
            if (password.Trim().Length == 0) return "パスワードに空白だけは使えません";
            // An address that does not normalize skips both email comparisons instead of failing
            // the password.
            string e = NormalizeEmail(email);
            if (e != null)
            {
                string pw = password.ToLowerInvariant();
                if (pw == e) return "メールアドレスと同じパスワードは使えません";
                // NormalizeEmail guarantees exactly one '@' after index 0, so IndexOf cannot
                // return -1 and the local part is never empty.
                if (pw == e.Substring(0, e.IndexOf('@')))
                    return "メールアドレスの @ の前と同じパスワードは使えません";
            }
            // Compares each character from index 1 against the first. "aaaaaaaa" keeps same true
            // and is refused, while "aaaaaaab" breaks out at index 7.
            bool same = true;
            for (int i = 1; i < password.Length; i++)
                if (password[i] != password[0]) { same = false; break; }
            if (same) return "同じ文字だけのパスワードは使えません";
            return null;
        }

        /// <summary>
        /// 認証コードを半角数字 6 けたにする（全角数字は半角に、空白・長音・ハイフンは無視）。
        /// 形が合わなければ null。
        /// </summary>
        public static string NormalizeCode(string code)
        {
            // Null in, null out. There is no trim step because spaces are skipped one character at
            // a time.
            if (code == null) return null;
            StringBuilder sb = new StringBuilder(CodeLength);
            foreach (char ch in code)
            {
                // Full-width digits U+FF10 to U+FF19 map by offset, so '３' becomes '3'. Example:
                // "１２３-４５６" yields "123456".
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= '\uFF10' && ch <= '\uFF19') sb.Append((char)('0' + (ch - '\uFF10')));
                else if (ch == ' ' || ch == '\u3000' || ch == '-' || ch == '\u30fc' || ch == '\uff0d')
                    continue;
                else return null;
                // Returns as soon as a seventh digit arrives, so long input is not scanned to the
                // end.
                if (sb.Length > CodeLength) return null;
            }
            // Fewer than six digits also gives null, as does any other character, such as a
            // letter.
            return sb.Length == CodeLength ? sb.ToString() : null;
        }

        /// <summary>
        /// Concatenates without checking userId. The result passes IsValidWelcomeClaim only when
        /// the ID itself is 1 to 64 allowed characters.
        /// </summary>
        public static string WelcomeClaimId(string userId)
        {
            return WelcomeClaimPrefix + userId;
        }

        public static bool IsWelcomeClaim(string id)
        {
            // Ordinal comparison keeps the prefix match case-sensitive and culture-independent, so
            // "Welcome:x" is not a claim.
            return id != null && id.StartsWith(WelcomeClaimPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// 受け取り記録の ID の形が正しいか（頭のあとは 1〜64 文字の英数字・_・-）。
        /// </summary>
        public static bool IsValidWelcomeClaim(string id)
        {
            if (!IsWelcomeClaim(id)) return false;
            // n is the length after the 8-character prefix. "welcome:" alone gives n = 0 and is
            // rejected.
            int n = id.Length - WelcomeClaimPrefix.Length;
            if (n < 1 || n > 64) return false;
            for (int i = WelcomeClaimPrefix.Length; i < id.Length; i++)
            {
                char c = id[i];
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                        || c == '_' || c == '-')) return false;
            }
            return true;
        }
    }

    [Serializable]
    public sealed class EmailRegisterRequest
    {
        public string email = "";
        public string password = "";
        public int termsVersion;
        public int privacyVersion;
        public bool newsletter;
        public string name = "";
        public string platform = "";
        public string anonToken = "";
    }

    [Serializable]
    public sealed class EmailLoginRequest
    {
        public string email = "";
        public string password = "";
        public string platform = "";
    }

    [Serializable]
    public sealed class EmailVerifyRequest
    {
        public string email = "";
        public string code = "";
        public string purpose = "";
        public string platform = "";
    }

    [Serializable]
    public sealed class EmailResetRequest
    {
        public string email = "";
    }

    [Serializable]
    public sealed class EmailResetConfirmRequest
    {
        public string email = "";
        public string code = "";
        public string password = "";
        public string platform = "";
    }

    [Serializable]
    public sealed class CodeSentResponse
    {
        public int expiresInSec;
        public int resendAfterSec;
        public string devCode = "";
    }

    [Serializable]
    public sealed class GoogleAuthRequest
    {
        public string code = "";
        public string codeVerifier = "";
        public string redirectUri = "";
        public string platform = "";
        public int termsVersion;
        public int privacyVersion;
        public bool newsletter;
        public string name = "";
        public string anonToken = "";
        /// <summary>
        /// The same pendingToken field also exists on AuthResponse.
        /// </summary>
        public string pendingToken = "";
    }

    [Serializable]
    public sealed class AuthResponse
    {
        public string token = "";
        /// <summary>
        /// user starts as an empty UserDto, not null.
        /// </summary>
        public UserDto user = new UserDto();
        public bool isNew;
        public int welcomeBonusCoins;
        public string pendingToken = "";
    }

    [Serializable]
    public sealed class AccountDto
    {
        public UserDto user = new UserDto();
        public string email = "";
        public bool hasPassword;
        public bool hasGoogle;
        public int termsVersion;
        public int privacyVersion;
        public bool newsletter;
        public int welcomeBonusCoins;
    }

    [Serializable]
    public sealed class WelcomeBonusClaimResponse
    {
        public int coins;
    }

    [Serializable]
    public sealed class SessionDto
    {
        public string id = "";
        public string platform = "";
        public long createdAtMs;
        public long lastUsedAtMs;
        public bool current;
    }

    [Serializable]
    public sealed class SessionListDto
    {
        /// <summary>
        /// Written fully qualified because this file imports only System and System.Text.
        /// </summary>
        public System.Collections.Generic.List<SessionDto> sessions =
            new System.Collections.Generic.List<SessionDto>();
    }

    [Serializable]
    public sealed class SaveDto
    {
        public string data = "";
        public int rev;
        public long updatedAtMs;
        public string platform = "";
    }

    [Serializable]
    public sealed class SaveConflictDto
    {
        /// <summary>
        /// Unlike the other strings, code starts as "save_conflict", so a new instance already
        /// carries that value.
        /// </summary>
        public string code = "save_conflict";
        public string message = "";
        public SaveDto server = new SaveDto();
    }

    [Serializable]
    public sealed class SavePutRequest
    {
        public int baseRev;
        public string data = "";
        public string platform = "";
        public bool backupPrevious;
    }

    [Serializable]
    public sealed class SaveBackupRequest
    {
        public string data = "";
        public string platform = "";
    }

    [Serializable]
    public sealed class SaveBackupDto
    {
        public bool exists;
        public string data = "";
        public long savedAtMs;
        public long expiresAtMs;
        public string platform = "";
    }
}
