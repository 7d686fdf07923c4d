using System;

namespace DalneLio.Core
{
    /// <summary>
    /// ゲーム内の「きょう」（毎日の無料ガチャに使う）。
    /// 区切りは JST の朝 4 時。日付は YYYYMMDD の 8 けたで表す。
    /// </summary>
    public static class GameDay
    {
        /// <summary>JST は UTC+9（固定）。</summary>
        public const long JstOffsetMs = 9 * 3600 * 1000;

        /// <summary>毎日の区切り時刻（JST の時）。</summary>
        public const int ResetHourJst = 4;

        /// <summary>1 日の長さ。</summary>
        public const long DayMs = 24L * 3600 * 1000;

        /// <summary>JST の 4 時から始まる 1 日を 0 から数えるための時刻の足し込み。</summary>
        private const long ShiftMs = JstOffsetMs - ResetHourJst * 3600 * 1000L;

        /// <summary>
        /// その時刻（Unix ミリ秒）にいる「ゲーム内の日」。YYYYMMDD の 8 けた（例: 20260312）。
        /// </summary>
        public static int Of(long unixMs)
        {
            // The day index times DayMs is UTC midnight of the game day, which gives its calendar
            // date. 03:59 JST on 2026-03-12 is 18:59 UTC on 03-11; adding 5 hours gives 23:59, so
            // the result is 20260311. At 04:00 JST it becomes 20260312.
            DateTime utc = DateTimeOffset.FromUnixTimeMilliseconds((DayIndex(unixMs) * DayMs))
                .UtcDateTime;
            return utc.Year * 10000 + utc.Month * 100 + utc.Day;
        }

        /// <summary>
        /// その時刻をふくむ 1 日の終わり（=次の JST 4 時）の Unix ミリ秒。
        /// </summary>
        public static long NextStartMs(long unixMs)
        {
            // Subtracting ShiftMs (5 hours) maps the day boundary back to real time: 19:00 UTC,
            // which is 04:00 JST.
            return (DayIndex(unixMs) + 1) * DayMs - ShiftMs;
        }

        /// <summary>日付を受けるか（8 けたで実在の年月日）。</summary>
        public static bool IsValid(int day)
        {
            DateTime ignored;
            return TryToDate(day, out ignored);
        }

        /// <summary>2 つの日（<see cref="Of"/> の値）の差を日数で。b - a（a が過去なら正）。どちらかが日付でなければ int.MinValue。</summary>
        public static int DaysBetween(int a, int b)
        {
            DateTime da, db;
            return TryToDate(a, out da) && TryToDate(b, out db)
                ? (int)(db - da).TotalDays
                : int.MinValue;
        }

        private static long DayIndex(long unixMs)
        {
            return FloorDiv(unixMs + ShiftMs, DayMs);
        }

        private static long FloorDiv(long a, long b)
        {
            // This floors toward negative infinity, so -1 ms maps to day -1 rather than 0.
            return a < 0 ? -((-a + b - 1) / b) : a / b;
        }

        private static bool TryToDate(int day, out DateTime date)
        {
            date = default(DateTime);
            // A year below 2000 rejects 0 and numbers with fewer than eight digits.
            int year = day / 10000, month = day / 100 % 100, dayOfMonth = day % 100;
            if (year < 2000 || year > 9999 || month < 1 || month > 12 || dayOfMonth < 1 || dayOfMonth > DateTime.DaysInMonth(year, month))
            {
                return false;   // 形だけが 8 けたでも本当の日付でなければ受けない
            }
            date = new DateTime(year, month, dayOfMonth, 0, 0, 0, DateTimeKind.Utc);
            return true;
        }
    }
}
