/*
 * Defines the platform names sent with auth requests, folding any unknown value to "other", and
 * the body of an account-deletion request.
 */
using System;

namespace DalneLio.Core.Net
{
    /// <summary>接続元の環境の名前</summary>
    public static class AuthPlatform
    {
        public const string Mac = "mac";
        public const string Windows = "win";
        public const string Web = "web";
        public const string Other = "other";

        /// <summary>mac・win・web 以外は other</summary>
        public static string Normalize(string p)
        {
            // Exact, case-sensitive match: "Mac" or null become "other".
            return (p == Mac || p == Windows || p == Web) ? p : Other;
        }
    }

    [Serializable]
    public sealed class AccountDeleteRequest
    {
        public string code = "";
    }
}
