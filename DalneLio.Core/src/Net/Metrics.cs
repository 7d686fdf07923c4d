/*
 * Usage metrics sent in batches. A MetricsBatchDto holds up to fifty MetricEventDto entries.
 * MetricsRules.Validate accepts a batch only if its ids are 32 lowercase hex digits, its short
 * text fields are small lowercase tokens, each event kind is in MetricKinds.All and no count is
 * negative. It returns the first problem found as text, or null.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    /// <summary>利用状況の計測をまとめて送る本文。</summary>
    [Serializable]
    public sealed class MetricsBatchDto
    {
        public string batchId = "";
        public string installId = "";
        public string appVersion = "";
        public string os = "";
        public List<MetricEventDto> events = new List<MetricEventDto>();
    }

    /// <summary>計測 1 件分。</summary>
    [Serializable]
    public sealed class MetricEventDto
    {
        public string kind = "";
        public string mode = "";
        public string result = "";
        public int    moves;
        public int    durationMs;
        public int    value;
        public int    ageSec;
    }

    /// <summary>計測の種類。</summary>
    public static class MetricKinds
    {
        public const string AppStart  = "app_start";
        public const string MatchEnd  = "match_end";
        public const string GachaPull = "gacha_pull";
        public const string Claim     = "claim";
        public const string Funnel    = "funnel";
        public static readonly string[] All = { AppStart, MatchEnd, GachaPull, Claim, Funnel };
    }

    /// <summary>計測の送り先と検証。</summary>
    public static class MetricsRules
    {
        public const int    MaxEventsPerBatch = 50;
        public const int    MaxShortText = 32;
        /// <summary>
        /// 7 days × 86400 seconds = 604800.
        /// </summary>
        public const int    MaxAgeSec = 604800;   // 7 日
        public const string Path = "/api/metrics";

        /// <summary>通れば null、だめなら理由の文。</summary>
        public static string Validate(MetricsBatchDto b)
        {
            if (b == null) return "本文がありません";
            if (!IsHex32(b.batchId)) return "batchId の形が違います";
            if (!IsHex32(b.installId)) return "installId の形が違います";
            // Empty appVersion and os pass because allowEmpty is true, and the same holds for mode
            // and result below.
            if (!IsToken(b.appVersion, true) || !IsToken(b.os, true)) return "appVersion か os の形が違います";
            // A null or empty list is refused, as is anything above MaxEventsPerBatch; exactly 50
            // passes.
            if (b.events == null || b.events.Count == 0) return "events が空です";
            if (b.events.Count > MaxEventsPerBatch) return "events が多すぎます";

            foreach (MetricEventDto e in b.events)
            {
                // The loop stops at the first bad event, so one reason is reported per batch.
                if (e == null) return "events に空があります";
                if (Array.IndexOf(MetricKinds.All, e.kind) < 0) return "知らない kind です";
                if (!IsToken(e.mode, true) || !IsToken(e.result, true)) return "mode か result の形が違います";
                if (e.moves < 0 || e.durationMs < 0 || e.value < 0 || e.ageSec < 0) return "負の数があります";
            }
            return null;
        }

        /// <summary>小文字の 16 進 32 桁か。</summary>
        public static bool IsHex32(string s)
        {
            // Uppercase hex fails: only 0–9 and a–f are accepted, and the length must be exactly
            // 32.
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
            {
                bool digit = c >= '0' && c <= '9';
                bool hex   = c >= 'a' && c <= 'f';
                if (!digit && !hex) return false;
            }
            return true;
        }

        /// <summary>英小文字・数字・「_」「.」「-」だけの短い語か。</summary>
        public static bool IsToken(string s, bool allowEmpty)
        {
            // null and "" both return allowEmpty, and text longer than MaxShortText (32) is
            // rejected before the character scan.
            if (string.IsNullOrEmpty(s)) return allowEmpty;
            if (s.Length > MaxShortText) return false;
            foreach (char c in s)
            {
                bool lower = c >= 'a' && c <= 'z';
                bool digit = c >= '0' && c <= '9';
                // Example: "1.2.3-beta_1" passes, while "Win" or "a b" fails on the capital letter
                // or the space.
                if (!lower && !digit && c != '_' && c != '.' && c != '-') return false;
            }
            return true;
        }
    }
}
