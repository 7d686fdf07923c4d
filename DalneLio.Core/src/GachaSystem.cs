/*
 * Runs paid and daily free draws against a banner and updates the player profile, and also runs a
 * shard exchange. Pull charges coins and PullDaily records the day's free use, then both call
 * PullCore. For each draw, PullCore decides pity, rolls rarity and card through the banner, and
 * applies the ten-pull SR guarantee on the last draw. It then grants a new card or shards and
 * advances PityCount and TotalPulls. Overloads without a banner use GachaBanner.Default, whose
 * construction copies the permanent pools cached here in PoolCache, and every outcome is collected
 * as one GachaPull per card inside a GachaResult.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>ガチャ 1 回ぶんの結果 1 件（1 枚）。</summary>
    public sealed class GachaPull
    {
        /// <summary>
        /// CardId is a card from the banner pool, and Rarity is the rarity rolled or forced for
        /// that draw.
        /// </summary>
        public string CardId;
        public Rarity Rarity;
        /// <summary>初めて手に入れたか（true = 新キャラ）。</summary>
        public bool IsNew;
        /// <summary>重複だったときにもらった「かけら」の数。</summary>
        public int Shards;
        /// <summary>今回が SSR 確定の「天井」の対象だったか。</summary>
        public bool ByPity;
        /// <summary>10 回引きの「最低 SR 以上」保障で補正されたか（10 回に SR 以上が 1 枚もなかったときだけ）。</summary>
        public bool BySrGuarantee;
        /// <summary>
        /// Looks the id up in CardDatabase on every access.
        /// </summary>
        public CardDefinition Card { get { return CardDatabase.Get(CardId); } }
    }

    /// <summary>ガチャを引いた結果（1 回でも 10 回でも使う）。</summary>
    public sealed class GachaResult
    {
        /// <summary>
        /// Success becomes true only after PullCore finishes. CoinsSpent stays 0 for free draws and
        /// for draws rejected before charging.
        /// </summary>
        public bool Success;
        public int CoinsSpent;
        public int ShardsGained;
        /// <summary>毎日の無料ガチャかどうか（コインを使わない。天井も進む）。</summary>
        public bool Free;
        public int NewCount
        {
            get
            {
                // Counts the pulls marked IsNew; a ten-pull with four new cards and six duplicates
                // gives 4.
                int n = 0;
                foreach (GachaPull p in Pulls)
                {
                    if (p.IsNew)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public Rarity HighestRarity
        {
            get
            {
                // Starts from N, so an empty or failed result reports N; the comparison uses the
                // enum's order.
                Rarity best = Rarity.N;
                foreach (GachaPull p in Pulls)
                {
                    if (p.Rarity > best)
                    {
                        best = p.Rarity;
                    }
                }
                return best;
            }
        }

        /// <summary>失敗したときの理由。成功時は空文字。</summary>
        public string Error = "";
        /// <summary>
        /// PullCore fills this list in draw order.
        /// </summary>
        public readonly List<GachaPull> Pulls = new List<GachaPull>();
    }

    /// <summary>
    /// ガチャの抽選と、かけらの交換所。
    ///
    /// UI も乱数の種も持たない純粋クラスで、同じ乱数を渡せば同じ結果になる。
    ///
    /// 天井の仕様: <see cref="PityLimit"/> 回続けて SSR が出ていない状態で引くと、必ず SSR。
    /// SSR が出ると天井の回数は 0 に戻る。
    /// </summary>
    public static class GachaSystem
    {
        /// <summary>まとめて引く回数。</summary>
        public const int TenCount = 10;

        /// <summary>1 回引く値段（恒常のバナーが決める）。</summary>
        public static int SingleCost { get { return GachaBanner.Default.SingleCost; } }
        /// <summary>
        /// These static values read GachaBanner.Default, so the first access builds the default
        /// banner and throws if its DTO is invalid.
        /// </summary>
        public static int TenCost { get { return GachaBanner.Default.TenCost; } }
        /// <summary>天井（恒常のバナーが決める）。</summary>
        public static int PityLimit { get { return GachaBanner.Default.PityLimit; } }

        /// <summary>無料ガチャの重複で N・R の「かけら」に掛ける倍率。</summary>
        public const int FreeShardMultiplier = 3;

        /// <summary>そのレアリティの千分率（合計 1000）。例: SSR は 30 のバナーなら 3.0%。</summary>
        public static int RatePermille(Rarity r)
        {
            return GachaBanner.Default.RatePermille(r);
        }

        /// <summary>そのレアリティの確率（%）。</summary>
        public static double RatePercent(Rarity r)
        {
            return GachaBanner.Default.RatePercent(r);
        }

        /// <summary>そのキャラを引く確率（%）。</summary>
        public static double CardRatePercent(string cardId)
        {
            return GachaBanner.Default.CardRatePercent(cardId);
        }

        /// <summary>重複したときにもらえる「かけら」の数（レアリティごと）。</summary>
        public static int ShardsForDuplicate(Rarity r)
        {
            // Shards granted for a duplicate before any multiplier; an unlisted rarity gives 0.
            switch (r)
            {
                case Rarity.N:
                    return 1;
                case Rarity.R:
                    return 3;
                case Rarity.SR:
                    return 10;
                case Rarity.SSR:
                    return 30;
            }
            return 0;
        }

        /// <summary>かけらで直接手に入れるときの値段。</summary>
        public static int ExchangeCost(Rarity r)
        {
            switch (r)
            {
                case Rarity.N:
                    return 5;
                case Rarity.R:
                    return 15;
                case Rarity.SR:
                    return 60;
                case Rarity.SSR:
                    return 150;
            }
            // An unlisted rarity costs int.MaxValue, which a shard total below int.MaxValue cannot
            // meet, so ExchangeBlockReason reports too few shards.
            return int.MaxValue;
        }

        /// <summary>回数ぶんの値段（恒常のバナー）。</summary>
        public static int CostFor(int count)
        {
            return GachaBanner.Default.CostFor(count);
        }

        /// <summary>そのレアリティの抽選対象になるキャラの一覧（限定を除いたもの。無ければ空）。</summary>
        public static IReadOnlyList<CardDefinition> Pool(Rarity r)
        {
            // PoolCache has an entry for every rarity in RarityNames.All, so lookups for those
            // rarities never miss.
            return PoolCache[r];
        }

        /// <summary>天井まであと何回引けば SSR 確定か。</summary>
        public static int PullsUntilPity(PlayerProfile p)
        {
            return PullsUntilPity(p, GachaBanner.Default);
        }

        public static int PullsUntilPity(PlayerProfile p, GachaBanner b)
        {
            // Never negative. With limit 60, PityCount 45 leaves 15, and PityCount 70 gives 0.
            return Math.Max(0, b.PityLimit - p.PityCount);
        }

        /// <summary>いま引いたら天井対象になるか。</summary>
        public static bool IsPityReady(PlayerProfile p)
        {
            return IsPityReady(p, GachaBanner.Default);
        }

        public static bool IsPityReady(PlayerProfile p, GachaBanner b)
        {
            // PityCount counts draws since the last SSR. With limit 60, after 60 non-SSR draws the
            // 61st is forced to SSR.
            return p.PityCount >= b.PityLimit;
        }

        /// <summary>指定の回数ぶん引けるか（コインが足りるか）。</summary>
        public static bool CanPull(PlayerProfile p, int count)
        {
            return CanPull(p, count, GachaBanner.Default);
        }

        public static bool CanPull(PlayerProfile p, int count, GachaBanner b)
        {
            // Returns false instead of throwing for a null profile or banner, or for a count that
            // is not positive.
            return p != null && b != null && count > 0 && p.Coins >= b.CostFor(count);
        }

        /// <summary>1 回引く。コインが足りないときは何もしない（<see cref="GachaResult.Success"/> が false）。</summary>
        public static GachaResult PullSingle(PlayerProfile p, Rng rng)
        {
            return Pull(p, 1, rng);
        }

        /// <summary>10 回引く。SR 以上が 1 枚は保障。コインが足りないときは何もしない。</summary>
        public static GachaResult PullTen(PlayerProfile p, Rng rng)
        {
            return Pull(p, TenCount, rng);
        }

        /// <summary>指定の回数だけ引く（10 回なら SR 以上が 1 枚は保障）。</summary>
        public static GachaResult Pull(PlayerProfile p, int count, Rng rng)
        {
            return Pull(p, count, rng, GachaBanner.Default);
        }

        public static GachaResult Pull(PlayerProfile p, int count, Rng rng, GachaBanner banner)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }
            if (rng == null)
            {
                throw new ArgumentNullException("rng");
            }
            if (banner == null)
            {
                throw new ArgumentNullException("banner");
            }

            GachaResult result = new GachaResult();
            // Both early errors return before any change, leaving the profile untouched and
            // Success false.
            if (count <= 0)
            {
                result.Error = "引く回数が正しくありません";
                return result;
            }
            int cost = banner.CostFor(count);
            if (p.Coins < cost)
            {
                result.Error = "コインが足りません";
                return result;
            }

            // Coins are taken before drawing. PullCore then runs with shard multiplier 1.
            p.AddCoins(-cost);
            result.CoinsSpent = cost;
            PullCore(p, count, rng, 1, banner, result);
            return result;
        }

        /// <summary>
        /// 今日の無料ガチャが引けるか（1 日 1 回）。
        /// 日付が分からないとき（<see cref="GameDay.IsValid"/> が false）は引けない。
        /// 前に引いた日より前の日付（時計が戻されている）でも引けない。
        /// </summary>
        public static bool CanPullFree(PlayerProfile p, int gameDay)
        {
            return FreeError(p, gameDay, 1) == null;
        }

        /// <summary>1 日に <paramref name="perDay"/> 回まで引けるときの版。</summary>
        public static bool CanPullFree(PlayerProfile p, int gameDay, int perDay)
        {
            return FreeError(p, gameDay, perDay) == null;
        }

        /// <summary>今日（<paramref name="gameDay"/>）のあいだに、もう何回引いたか。引いていない日は 0。</summary>
        public static int FreePullsUsed(PlayerProfile p, int gameDay)
        {
            // If the stored day equals today, it counts as at least 1 use even when FreePullCount
            // is 0; any other stored day gives 0.
            return p != null && p.FreePullLastDay == gameDay ? Math.Max(1, p.FreePullCount) : 0;
        }

        /// <summary>今日の残り回数。日付が分からないときは 0。</summary>
        public static int FreePullsLeft(PlayerProfile p, int gameDay, int perDay)
        {
            // A perDay below 1 is treated as 1. With perDay 3 and one use today, 2 remain.
            return p != null && GameDay.IsValid(gameDay)
                ? Math.Max(0, Math.Max(1, perDay) - FreePullsUsed(p, gameDay))
                : 0;
        }

        private static string FreeError(PlayerProfile p, int gameDay, int perDay)
        {
            if (p == null)
            {
                return "セーブがありません";
            }
            if (!GameDay.IsValid(gameDay))
            {
                return "日付が分かりません（サーバーにつながると引けます）";
            }
            if (FreePullsUsed(p, gameDay) >= Math.Max(1, perDay))
            {
                return "今日の無料ガチャはもう引きました";
            }
            // Rejects a day earlier than the last recorded one. A nonzero stored day that is not a
            // valid date makes DaysBetween return int.MinValue, which also blocks the draw.
            if (p.FreePullLastDay != 0 && GameDay.DaysBetween(p.FreePullLastDay, gameDay) < 0)
            {
                return "日付が前に引いた日より前です";
            }
            return null;
        }

        /// <summary>
        /// 毎日の無料ガチャを 1 回引く。コインは使わない。
        /// 当たったのが重複だったら、N・R のかけらは <see cref="FreeShardMultiplier"/> 倍になる。
        /// </summary>
        public static GachaResult PullDaily(PlayerProfile p, int gameDay, Rng rng)
        {
            return PullDaily(p, gameDay, rng, GachaBanner.Default);
        }

        public static GachaResult PullDaily(PlayerProfile p, int gameDay, Rng rng, GachaBanner banner)
        {
            return PullDaily(p, gameDay, rng, banner, 1);
        }

        public static GachaResult PullDaily(PlayerProfile p, int gameDay, Rng rng, GachaBanner banner, int perDay)
        {
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }
            if (rng == null)
            {
                throw new ArgumentNullException("rng");
            }
            if (banner == null)
            {
                throw new ArgumentNullException("banner");
            }
            GachaResult result = new GachaResult { Free = true };
            string error = FreeError(p, gameDay, perDay);
            if (error != null)
            {
                result.Error = error;
                return result;
            }
            // 使った回数と日付を覚える。
            p.FreePullCount = FreePullsUsed(p, gameDay) + 1;
            // The count on the previous line is read before FreePullLastDay changes. A stored
            // earlier day therefore yields 0 uses and the count restarts at 1. Day and count are
            // saved before drawing.
            p.FreePullLastDay = gameDay;
            // Free draws use FreeShardMultiplier, so a duplicate N gives 3 shards and a duplicate
            // R gives 9.
            PullCore(p, 1, rng, FreeShardMultiplier, banner, result);
            return result;
        }

        /// <summary>
        /// Pull と PullDaily の共通部分。
        /// 10 回引きでは、10 回に SR 以上が 1 枚も出ていなければ最後の 1 枚だけ SR にする。
        /// </summary>
        private static void PullCore(PlayerProfile p, int count, Rng rng, int nrShardMultiplier, GachaBanner banner, GachaResult result)
        {
            // Only a count of exactly TenCount gets the SR guarantee; other counts, including 20,
            // do not.
            bool tenPull = count == TenCount;
            bool gotSrOrHigher = false;

            for (int i = 0; i < count; i++)
            {
                // Pity reads the PityCount that earlier iterations updated, so it can fire in the
                // middle of a ten-pull. A pity draw skips RollRarity and consumes one fewer value
                // from rng.
                bool pityReady = IsPityReady(p, banner);           // 天井で SSR 確定
                Rarity rarity = pityReady ? Rarity.SSR : banner.RollRarity(rng);

                // 10 回引きの保障: 最後の 1 回だけ SR に補正する（天井とは別）
                bool guaranteedBySr = false;
                // Applies only on the last draw of a ten-pull that has produced no SR or SSR so
                // far, pity SSRs included. It raises the rarity to SR, never SSR, and does not set
                // ByPity.
                if (tenPull && i == count - 1 && !gotSrOrHigher && rarity < Rarity.SR)
                {
                    rarity = Rarity.SR;
                    guaranteedBySr = true;
                }
                if (rarity >= Rarity.SR)
                {
                    gotSrOrHigher = true;
                }

                // The card draw takes one more rng value after the rarity, from the pool of the
                // final rarity.
                CardDefinition card = banner.RollCard(rarity, rng);
                GachaPull pull = new GachaPull
                {
                    CardId = card.Id,
                    Rarity = rarity,
                    ByPity = pityReady,
                    BySrGuarantee = guaranteedBySr,
                };
                // AddOwned's result decides new versus duplicate; only duplicates yield shards.
                if (p.AddOwned(card.Id))
                {
                    pull.IsNew = true;
                }
                else
                {
                    // 重複 ⇒ かけらをもらう（N・R は倍率を掛ける）
                    pull.Shards = ShardsForDuplicate(rarity) * (rarity <= Rarity.R ? nrShardMultiplier : 1);
                    // The multiplier applies only to N and R, so a duplicate SR from a free draw
                    // still gives 10 and an SSR 30.
                    p.Shards += pull.Shards;
                    result.ShardsGained += pull.Shards;
                }

                // Any SSR, whether rolled or forced, resets pity. An SR from the guarantee still
                // counts toward it.
                p.PityCount = rarity == Rarity.SSR ? 0 : p.PityCount + 1;
                p.TotalPulls++;
                result.Pulls.Add(pull);
            }

            // Set only after every draw has completed.
            result.Success = true;
        }

        /// <summary>乱数の値でレアリティを出す（恒常のバナー）。</summary>
        public static Rarity RollRarity(Rng rng)
        {
            return GachaBanner.Default.RollRarity(rng);
        }

        // ---- 交換所 ----

        /// <summary>交換所で直接手に入れられない理由。手に入るなら null。</summary>
        public static string ExchangeBlockReason(PlayerProfile p, string cardId)
        {
            // Unlike CanPull, a null profile throws here, and so also through CanExchange and
            // TryExchange.
            if (p == null)
            {
                throw new ArgumentNullException("p");
            }
            CardDefinition card;
            if (!CardDatabase.TryGet(cardId, out card))
            {
                return "知らないキャラです";
            }
            if (!card.Released)
            {
                return "まだ手に入らないキャラです";
            }
            if (card.Limited)
            {
                return "期間限定のキャラは交換所では手に入りません";
            }
            if (p.Owns(cardId))
            {
                return "すでに持っています";
            }
            // The checks run in order so that the first failing reason is reported, and the shard
            // check comes last.
            int cost = ExchangeCost(card.Rarity);
            if (p.Shards < cost)
            {
                return "かけらが足りません";
            }
            return null;
        }

        /// <summary>交換所で直接手に入れられるか（持っていない・公開済み・限定でない・かけらが足りる）。</summary>
        public static bool CanExchange(PlayerProfile p, string cardId)
        {
            return ExchangeBlockReason(p, cardId) == null;
        }

        /// <summary>かけらで手に入れる。できないときは何もしない（失敗理由を <paramref name="error"/> に入れる）。</summary>
        public static bool TryExchange(PlayerProfile p, string cardId, out string error)
        {
            error = ExchangeBlockReason(p, cardId);
            if (error != null)
            {
                return false;
            }
            CardDefinition card = CardDatabase.Get(cardId);
            // Shards are deducted before AddOwned, and ExchangeBlockReason has already confirmed
            // the card is not owned.
            p.Shards -= ExchangeCost(card.Rarity);
            p.AddOwned(cardId);
            // On success error is an empty string, not null.
            error = "";
            return true;
        }

        private static Dictionary<Rarity, List<CardDefinition>> BuildPools()
        {
            Dictionary<Rarity, List<CardDefinition>> pools = new Dictionary<Rarity, List<CardDefinition>>();
            foreach (Rarity r in RarityNames.All)
            {
                // Every rarity gets a list, even an empty one, before any cards are sorted in.
                pools[r] = new List<CardDefinition>();
            }
            // Only CardDatabase.Permanent cards enter the base pools; limited cards join only per
            // banner, in GachaBanner.TryCreate.
            foreach (CardDefinition c in CardDatabase.Permanent)
            {
                pools[c.Rarity].Add(c);
            }
            return pools;
        }

        /// <summary>
        /// Built once during type initialization, so later changes to CardDatabase are not
        /// reflected. GachaBanner.TryCreate copies these lists rather than sharing them.
        /// </summary>
        private static readonly Dictionary<Rarity, List<CardDefinition>> PoolCache = BuildPools();
    }
}
