/*
 * Exercises the reward rules that credit a PlayerProfile: CPU battle coins by difficulty and
 * outcome with an optional boost, online match coins, story first-clear gifts, the weekly login
 * bonus and its streak, and campaigns. Campaigns are evaluated against a fixed millisecond clock
 * and client version, then claimed against that evaluated state. A fresh profile starts with 1000
 * coins, which the coin totals build on.
 */
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Core.Net;
using Xunit;

namespace DalneLio.Tests
{
    public class RewardsTests
    {
        [Fact]
        public void CpuWin_GrantsBoostedCoins()
        {
            var p = PlayerProfile.CreateNew();
            // Hard wins pay 150, and the boost of 200 percent doubles that to 300.
            Assert.Equal(300, Rewards.Grant(p, Difficulty.Hard, BattleOutcome.Win, false, 200));
            Assert.Equal(1300, p.Coins);
            // With noReward nothing is paid, and the balance stays at 1300.
            Assert.Equal(0, Rewards.Grant(p, Difficulty.Hard, BattleOutcome.Win, noReward: true));
            Assert.Equal(1300, p.Coins);
        }

        [Theory]
        [InlineData(Difficulty.Easy, BattleOutcome.Win, 60)]
        [InlineData(Difficulty.Easy, BattleOutcome.Lose, 20)]
        [InlineData(Difficulty.Normal, BattleOutcome.Win, 100)]
        [InlineData(Difficulty.Normal, BattleOutcome.Lose, 30)]
        [InlineData(Difficulty.Hard, BattleOutcome.Win, 150)]
        [InlineData(Difficulty.Hard, BattleOutcome.Lose, 40)]
        [InlineData(Difficulty.Hard, BattleOutcome.Surrender, 20)]   // 負けの半分
        public void CpuCoins_ByDifficultyAndOutcome(Difficulty d, BattleOutcome o, int coins)
        {
            Assert.Equal(coins, Rewards.Calculate(d, o));
        }

        [Theory]
        [InlineData(true, false, 10, false, 100)]
        [InlineData(false, true, 10, false, 30)]
        [InlineData(false, false, 4, true, 0)]    // 5 手未満の投了
        [InlineData(false, false, 5, true, 15)]
        public void OnlineCoins_ResignNeedsFiveMoves(bool won, bool draw, int moves, bool resigned, int coins)
        {
            // A win pays 100 and a draw 30; a resignation pays 15 only from the fifth move on, and
            // 0 before that.
            Assert.Equal(coins, Rewards.OnlineReward(won, draw, moves, resigned));
        }

        [Fact]
        public void Story_FirstClearPaysGiftOnce()
        {
            var p = PlayerProfile.CreateNew();
            var boss = StoryData.GetStage("1-5");
            Assert.False(p.IsStageUnlocked("1-2"));
            // On a new profile only the first stage is open.
            Assert.True(p.IsStageUnlocked("1-1"));

            var first = Rewards.GrantStory(p, boss, BattleOutcome.Win);
            // A first clear of stage 1-5 pays 300 coins plus the card f_kaen, which is new to this
            // profile.
            Assert.Equal((true, 300, "f_kaen", true), (first.FirstClear, first.Coins, first.GiftCardId, first.GiftIsNew));
            Assert.True(p.Owns("f_kaen"));
            var again = Rewards.GrantStory(p, boss, BattleOutcome.Win);
            Assert.Equal((false, 100, false), (again.FirstClear, again.Coins, again.HasGift));   // Normal の勝ち
            // 1000 starting coins + 300 for the first clear + 100 for the repeat win.
            Assert.Equal(1400, p.Coins);
            Assert.Equal(30, Rewards.GrantStory(p, boss, BattleOutcome.Lose).Coins);
        }

        [Fact]
        public void Story_GiftAlreadyOwned_BecomesShards()
        {
            var p = PlayerProfile.CreateNew();
            p.AddOwned("f_kaen");
            var r = Rewards.GrantStory(p, StoryData.GetStage("1-5"), BattleOutcome.Win);
            // An already-owned gift card is turned into 10 shards instead of a second copy.
            Assert.Equal((false, 10), (r.GiftIsNew, r.GiftShards));
            Assert.Equal(10, p.Shards);
        }

        [Fact]
        public void LoginBonus_FollowsTheWeekAndStreak()
        {
            var p = PlayerProfile.CreateNew();
            var got = new List<int>();
            // Seven consecutive day values follow the weekly table 50, 50, 100, 50, 100, 100, 300;
            // these add up to 750, giving 1750 coins.
            for (int day = 20260101; day <= 20260107; day++) got.Add(LoginBonus.TryClaim(p, day).Coins);
            Assert.Equal(new[] { 50, 50, 100, 50, 100, 100, 300 }, got);
            Assert.Equal((7, 1750), (p.LoginStreak, p.Coins));

            var again = LoginBonus.TryClaim(p, 20260107);
            Assert.Equal((false, "今日はもう受け取りました"), (again.Claimable, again.Reason));
            // Peek reports the refusal without claiming anything, for an earlier day value and for
            // 0 alike.
            Assert.Equal("日付が前に受け取った日より前です", LoginBonus.Peek(p, 20260105).Reason);
            Assert.Equal("日付が分かりません", LoginBonus.Peek(p, 0).Reason);

            var afterGap = LoginBonus.TryClaim(p, 20260109);   // 1 日あいた
            Assert.Equal((1, 1, 50), (afterGap.Streak, afterGap.DayInCycle, afterGap.Coins));
        }

        /// <summary>
        /// A fixed clock in milliseconds, so campaign activity does not depend on the real time.
        /// </summary>
        const long Now = 1800000000000L;

        /// <summary>
        /// By default a campaign starts 1000 ms before Now and lasts 100000 ms, so it is active at
        /// Now.
        /// </summary>
        static CampaignDto C(string id, string kind, int percent = 0, int pulls = 0, long start = Now - 1000, string minApp = "")
            => new CampaignDto { id = id, kind = kind, title = id, startsAtMs = start, endsAtMs = start + 100000, coinPercent = percent, extraFreePulls = pulls, minAppVersion = minApp };

        [Fact]
        public void Campaigns_TakeTheStrongestActiveBoostAndGiftOnce()
        {
            var gift = C("gift1", "gift");
            gift.giftCoins = 500;
            gift.giftCardId = "a_mio";
            var state = Campaigns.Evaluate(new[]
            {
                C("b200", "coin_boost", 200), C("b150", "coin_boost", 150),
                C("old", "coin_boost", 400, start: Now - 200000),
                C("newer", "coin_boost", 300, minApp: "9.0.0"),
                C("p3", "free_pulls", pulls: 3), C("p2", "free_pulls", pulls: 2),
                C("bad", "coin_boost", 100), gift,
            }, Now, "1.0.0");
            // The coin boost is the largest active one, 200, not the sum of 200 and 150.
            Assert.Equal((200, 4, 5), (state.CoinPercent, state.FreePullsPerDay, state.Active.Count));
            // 123 × 150% = 184.5, which comes out as 184, so the fraction is dropped.
            Assert.Equal(184, Campaigns.Boost(123, 150));

            var p = PlayerProfile.CreateNew();
            var r = Campaigns.Claim(p, state, "gift1");
            // The gift pays its 500 coins and its card, which this profile does not yet own.
            Assert.Equal((true, 500, true), (r.Success, r.Coins, r.CardIsNew));
            Assert.Equal(1500, p.Coins);
            Assert.Equal("もう受け取りました", Campaigns.Claim(p, state, "gift1").Error);
            // A coin-boost campaign has nothing to claim, so it is refused.
            Assert.Equal("いまは受け取れません", Campaigns.Claim(p, state, "b200").Error);
        }
    }
}
