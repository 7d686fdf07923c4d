/*
 * Exercises GachaSystem against a fresh PlayerProfile: coin charges, duplicates turning into
 * shards, the ten-pull SR guarantee, the pity SSR, the daily free pull, shard exchange, rates and
 * banner validation. Each test seeds Rng with a fixed value, so the rolls repeat run to run. Tests
 * that need known rarities pass the OnlyN banner instead of the default one.
 */
using System.Linq;
using DalneLio.Core;
using Xunit;

namespace DalneLio.Tests
{
    public class GachaTests
    {
        // Only N is rolled, so an SR can only come from the ten-pull guarantee
        static GachaBanner OnlyN()
        {
            // Starts from the default banner so only the id and rates change; the rates must still
            // add up to exactly 1000 or TryCreate refuses them.
            var dto = GachaBanner.DefaultDto();
            dto.id = "only_n";
            (dto.rateN, dto.rateR, dto.rateSR, dto.rateSSR) = (1000, 0, 0, 0);
            // The error text is passed as the assertion message, so a refused banner shows why.
            Assert.True(GachaBanner.TryCreate(dto, out var b, out var error), error);
            return b;
        }

        [Fact]
        public void TenPull_ChargesAndConvertsDuplicates()
        {
            var p = PlayerProfile.CreateNew();
            int owned = p.OwnedCount;
            var r = GachaSystem.PullTen(p, new Rng(7));
            Assert.True(r.Success);
            // A new profile starts with 1000 coins: the ten-pull costs 900, leaving 100, while ten
            // singles at 100 each would cost 1000.
            Assert.Equal(900, r.CoinsSpent);
            Assert.Equal(100, p.Coins);
            Assert.Equal(10, r.Pulls.Count);
            Assert.True(r.HighestRarity >= Rarity.SR);
            // Only new cards raise OwnedCount; every duplicate must instead show up in the shard
            // total below.
            Assert.Equal(owned + r.NewCount, p.OwnedCount);
            // Equality holds because a new profile starts with 0 shards, so the sum of per-pull
            // shards is the whole balance.
            Assert.Equal(r.Pulls.Sum(x => x.Shards), p.Shards);
            Assert.Equal(10, p.TotalPulls);
        }

        [Fact]
        public void TenPull_WithoutSr_MakesTheLastOneSr()
        {
            var p = PlayerProfile.CreateNew();   // owns every N already
            var r = GachaSystem.Pull(p, 10, new Rng(1), OnlyN());
            // Each of the first nine is an already-owned N and yields exactly 1 shard.
            Assert.All(r.Pulls.Take(9), x => Assert.Equal((Rarity.N, false, 1), (x.Rarity, x.IsNew, x.Shards)));
            Assert.Equal((Rarity.SR, true, true), (r.Pulls[9].Rarity, r.Pulls[9].BySrGuarantee, r.Pulls[9].IsNew));
            // Nine duplicates at 1 shard each; the guaranteed SR is new, so it adds none.
            Assert.Equal(9, p.Shards);
            // The guaranteed SR does not reset pity; only the pity SSR does (see the next test).
            Assert.Equal(10, p.PityCount);
        }

        [Fact]
        public void Pity_GivesSsrAndResets()
        {
            var p = PlayerProfile.CreateNew();
            // Pity is reached at 60: PullsUntilPity is 60 minus PityCount, so 60 on a fresh
            // profile and 0 once PityCount is 60.
            Assert.Equal(60, GachaSystem.PullsUntilPity(p));
            p.PityCount = 60;
            Assert.Equal(0, GachaSystem.PullsUntilPity(p));
            var pull = GachaSystem.PullSingle(p, new Rng(1)).Pulls.Single();
            Assert.Equal((Rarity.SSR, true), (pull.Rarity, pull.ByPity));
            Assert.Equal(0, p.PityCount);
            // A single pull costs 100, taking the starting 1000 down to 900.
            Assert.Equal(900, p.Coins);
        }

        [Fact]
        public void TooFewCoins_IsRefusedAndCostsNothing()
        {
            var p = PlayerProfile.CreateNew();
            p.Coins = 899;
            // 899 is one short of the 900 a ten-pull needs but covers a 100-coin single.
            Assert.False(GachaSystem.CanPull(p, 10));
            Assert.True(GachaSystem.CanPull(p, 1));
            var r = GachaSystem.PullTen(p, new Rng(1));
            // A refused pull leaves both the coins and TotalPulls untouched.
            Assert.Equal((false, "コインが足りません", 899, 0), (r.Success, r.Error, p.Coins, p.TotalPulls));
        }

        [Fact]
        public void DailyFree_TriplesNShardsAndOncePerDay()
        {
            var p = PlayerProfile.CreateNew();
            // A day value of 0 means the date is unknown, and the free pull is refused.
            Assert.Equal("日付が分かりません（サーバーにつながると引けます）", GachaSystem.PullDaily(p, 0, new Rng(1), OnlyN()).Error);
            var r = GachaSystem.PullDaily(p, 20260312, new Rng(1), OnlyN());
            // The free pull costs no coins, and an owned N gives 3 shards instead of the usual 1.
            Assert.Equal((true, 0, 3), (r.Success, r.CoinsSpent, p.Shards));
            Assert.Equal(1000, p.Coins);
            // A second claim with the same day value is refused, while the next day value is
            // allowed again.
            Assert.Equal("今日の無料ガチャはもう引きました", GachaSystem.PullDaily(p, 20260312, new Rng(1), OnlyN()).Error);
            Assert.True(GachaSystem.PullDaily(p, 20260313, new Rng(1), OnlyN()).Success);
        }

        [Fact]
        public void Exchange_CostsShardsByRarity()
        {
            // Shard costs in rarity order N, R, SR, SSR.
            Assert.Equal(new[] { 5, 15, 60, 150 }, RarityNames.All.Select(GachaSystem.ExchangeCost));
            var p = PlayerProfile.CreateNew();
            p.Shards = 59;
            Assert.False(GachaSystem.TryExchange(p, "f_kaen", out var error));
            Assert.Equal("かけらが足りません", error);
            p.Shards = 60;
            // Exactly 60 shards are enough, and all of them are spent.
            Assert.True(GachaSystem.TryExchange(p, "f_kaen", out _));
            Assert.Equal(0, p.Shards);
            Assert.True(p.Owns("f_kaen"));
            Assert.Equal("すでに持っています", GachaSystem.ExchangeBlockReason(p, "f_kaen"));
        }

        [Fact]
        public void Rates_MatchTheBannerAndTheRolls()
        {
            // Percentages are the banner rates out of 1000 divided by 10, e.g. 500 becomes 50.0.
            Assert.Equal(new[] { 50.0, 35.0, 12.0, 3.0 }, RarityNames.All.Select(GachaSystem.RatePercent));
            Assert.Equal(0.5, GachaSystem.CardRatePercent("a_mio"), 6);   // SSR 3% ÷ 6 体
            var rng = new Rng(3);
            var counts = new int[4];
            // The counts are indexed by the rarity's integer value, matching the order of the
            // expected list.
            for (int i = 0; i < 100000; i++) counts[(int)GachaSystem.RollRarity(rng)]++;
            // Each count must fall within ±5% of its expectation; for SSR, 3000 allows 2850 to
            // 3150.
            Assert.All(new[] { 50000, 35000, 12000, 3000 }.Zip(counts), c => Assert.InRange(c.Second, c.First * 0.95, c.First * 1.05));
        }

        [Fact]
        public void Banner_WithRatesNotSummingTo1000_IsRefused()
        {
            var dto = GachaBanner.DefaultDto();
            // The default rates 500 + 350 + 120 + 30 drop to 499 + 350 + 120 + 30 = 999, which the
            // message reports.
            dto.rateN = 499;
            Assert.False(GachaBanner.TryCreate(dto, out _, out var error));
            Assert.Equal("builtin: 率の合計がちょうど 1000 になっていません（今は 999）", error);
        }
    }
}
