/*
 * Computes daily login rewards from a PlayerProfile and a day number supplied by the caller. Peek
 * decides whether a claim is possible and works out the streak and amount without writing
 * anything; TryClaim calls Peek and, if claimable, records the day, streak and total and adds the
 * coins. The amount depends on the count of past claims, not on the streak, so a broken streak
 * does not restart the 7-day table.
 */
using System;

namespace DalneLio.Core
{
    /// <summary>
    /// 毎日のログイン報酬。
    ///
    /// 端末の時計は見ず、今日の年月日は呼び出し側（アプリ層）が渡す。
    /// 額は受け取った合計回数から 7日サイクルで決まる（同じ額が7回ごとに繰り返す）。
    /// 続けた日数は、前に受け取った日の翌日なら伸び、とぎれたら 1 に戻る。
    /// </summary>
    public static class LoginBonus
    {
        /// <summary>7日サイクルの表。毎週このまま繰り返す</summary>
        public static readonly int[] Table = { 50, 50, 100, 50, 100, 100, 300 };

        public static int CycleLength { get { return Table.Length; } }

        public sealed class Result
        {
            /// <summary>受け取れる日か（false＝今日すでに受け取った／日付が記録より前など）</summary>
            public bool Claimable;
            /// <summary>受け取った後の続けた日数（今日すでに受け取ったときは記録の値）</summary>
            public int Streak;
            /// <summary>7日サイクルの何日目（1〜7）</summary>
            public int DayInCycle;
            /// <summary>この日の額</summary>
            public int Coins;
            /// <summary>Claimable=false の理由</summary>
            public string Reason = "";
        }

        /// <summary>どれだけもらえるか（記録は変えない）</summary>
        /// <param name="p">記録。null ならセーブなしとして受け取れない</param>
        /// <param name="gameDay">今日の年月日（アプリ層から渡す）</param>
        public static Result Peek(PlayerProfile p, int gameDay)
        {
            var r = new Result();
            if (p == null) { r.Reason = "セーブがありません"; return r; }
            if (!GameDay.IsValid(gameDay)) { r.Reason = "日付が分かりません"; return r; }

            // total counts past claims, so the claim being checked uses table index total.
            int total = Math.Max(0, p.LoginTotal);  // いままで受け取った合計回数

            if (p.LoginLastDay != 0)
            {
                int diff = GameDay.DaysBetween(p.LoginLastDay, gameDay);
                if (diff == 0)
                {
                    r.Reason = "今日はもう受け取りました";
                    // total − 1 shows the amount of the claim already made today. r.Streak is
                    // still 0 here, so FillCycle takes the recorded streak.
                    FillCycle(r, total - 1, p.LoginStreak); // 今日受け取った回の額
                    return r;
                }
                if (diff < 0)
                {
                    r.Reason = "日付が前に受け取った日より前です";
                    return r;
                }
                // A gap of exactly one day extends the streak, and any longer gap restarts it. For
                // example, with a last claim on day 10 and a streak of 4, claiming on day 11 gives
                // 5 and claiming on day 13 gives 1.
                r.Streak = diff == 1 ? Math.Max(0, p.LoginStreak) + 1 : 1; // とぎれていたら 1 からやり直す
            }
            else
            {
                r.Streak = 1; // 初回＝1日目
            }

            r.Claimable = true;
            FillCycle(r, total, r.Streak);
            return r;
        }

        /// <summary>受け取る＝記録を進めて額を所持金に足す（保存は呼び出し側）</summary>
        public static Result TryClaim(PlayerProfile p, int gameDay)
        {
            Result r = Peek(p, gameDay);
            if (!r.Claimable) return r;
            p.LoginLastDay = gameDay;
            p.LoginStreak = r.Streak;
            // The total advances on every claim, which moves the table forward whether or not the
            // streak continued.
            p.LoginTotal = Math.Max(0, p.LoginTotal) + 1;
            p.AddCoins(r.Coins);
            return r;
        }

        /// <summary>受け取り回数の順番から 7日サイクルの何日目かと額を埋める</summary>
        private static void FillCycle(Result r, int index, int streak)
        {
            if (index < 0) index = 0;
            // For example, total 6 gives day 7 and 300 coins, and total 7 wraps to day 1 and 50
            // coins.
            r.DayInCycle = (index % CycleLength) + 1;
            r.Coins = Table[r.DayInCycle - 1];
            if (r.Streak == 0) r.Streak = Math.Max(0, streak);
        }
    }
}
