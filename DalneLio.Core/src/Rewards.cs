/*
 * Computes coin and card rewards after CPU, story and online battles and applies them to a
 * PlayerProfile. Base amounts come from difficulty tables, outcome or stage data, and each is
 * passed through Campaigns.Boost with a coin percentage. The Grant methods credit the result
 * through AddCoins, which clamps the total. A story first-clear gift goes through GrantCharacter,
 * which turns a card the player already owns into shards. GrantWelcome records a claim id in
 * ClaimedCampaigns so the bonus is paid at most once per profile.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>ストーリー1戦ぶんの報酬。はじめて勝った結果でキャラ・コインを受け取る。</summary>
    public sealed class StoryRewardResult
    {
        /// <summary>
        /// Coins already boosted by the campaign percentage.
        /// </summary>
        public int Coins;
        public bool FirstClear;
        /// <summary>入手したカードID。</summary>
        public string GiftCardId = "";
        /// <summary>はじめて入手するなら true。すでに持っているなら false（シャードに化ける）。</summary>
        public bool GiftIsNew;
        /// <summary>
        /// Set only when the gift was already owned and was converted to shards.
        /// </summary>
        public int GiftShards;
        public bool HasGift => !string.IsNullOrEmpty(GiftCardId);
    }

    /// <summary>CPU戦・ストーリー・オンライン対戦の報酬。</summary>
    public static class Rewards
    {
        /// <summary>
        /// The online win and lose amounts double as the Normal CPU amounts, through the default
        /// branches below.
        /// </summary>
        public const int OnlineWinCoins = 100;
        public const int OnlineLoseCoins = 30;
        /// <summary>
        /// Online resigns before this many moves give no coins.
        /// </summary>
        public const int OnlineMinMoves = 5;

        /// <summary>CPU戦で勝ったときの基本コイン（難易度別）。</summary>
        public static int WinCoins(Difficulty d)
        {
            switch (d)
            {
                case Difficulty.Easy: return 60;
                case Difficulty.Hard: return 150;
                // Normal and any other difficulty value get 100.
                default: return OnlineWinCoins;
            }
        }

        public static int LoseCoins(Difficulty d)
        {
            switch (d)
            {
                case Difficulty.Easy: return 20;
                case Difficulty.Hard: return 40;
                // Normal and any other difficulty value get 30.
                default: return OnlineLoseCoins;
            }
        }

        /// <summary>CPU戦1戦ぶんのコイン。noReward=true なら 0。</summary>
        public static int Calculate(Difficulty cpuDifficulty, BattleOutcome outcome,
                                    bool noReward = false, int coinPercent = 100)
        {
            // Returns before Boost, so a campaign cannot turn a no-reward match into coins.
            if (noReward) return 0;
            switch (outcome)
            {
                case BattleOutcome.Win:
                    return Campaigns.Boost(WinCoins(cpuDifficulty), coinPercent);
                case BattleOutcome.Surrender:
                    // Integer halving happens before Boost: Easy 20 becomes 10, Normal 30 becomes
                    // 15, Hard 40 becomes 20.
                    return Campaigns.Boost(LoseCoins(cpuDifficulty) / 2, coinPercent);
                default:
                    // Lose, Draw and any other outcome pay the full losing amount.
                    return Campaigns.Boost(LoseCoins(cpuDifficulty), coinPercent);
            }
        }

        /// <summary>コインを加算する（上限のクランプは AddCoins が行う）。</summary>
        public static int Grant(PlayerProfile profile, Difficulty cpuDifficulty, BattleOutcome outcome,
                                bool noReward = false, int coinPercent = 100)
        {
            int r = Calculate(cpuDifficulty, outcome, noReward, coinPercent);
            // The computed amount is returned even when profile is null or nothing is added.
            if (profile != null && r > 0) profile.AddCoins(r);
            return r;
        }

        /// <summary>対戦結果から報酬の区分を作る。</summary>
        public static BattleOutcome OutcomeOf(GameState s, int player)
        {
            // A negative Winner is treated as a draw; player must use the same index numbering as
            // Winner.
            if (s.Winner < 0) return BattleOutcome.Draw;
            return s.Winner == player ? BattleOutcome.Win : BattleOutcome.Lose;
        }

        // ================================================================== ストーリー報酬

        /// <summary>はじめて勝ったときは初回報酬とキャラ、それ以外は通常のコイン。</summary>
        public static StoryRewardResult StoryReward(StoryStage stage, bool firstClear, bool won, Difficulty difficulty, int coinPercent = 100)
        {
            if (stage == null) throw new ArgumentNullException(nameof(stage));
            var r = new StoryRewardResult();
            // A first clear replaces the normal win coins rather than adding to them. StoryData
            // sets FirstClearCoins to 100, 150 or 200 by chapter, and 300 for a boss.
            if (won && firstClear)
            {
                r.FirstClear = true;
                r.Coins = Campaigns.Boost(stage.FirstClearCoins, coinPercent);
                r.GiftCardId = stage.GiftCardId ?? "";
            }
            else
            {
                // A repeat win or a loss uses the difficulty tables; this path never applies the
                // surrender halving.
                r.Coins = Campaigns.Boost(won ? WinCoins(difficulty) : LoseCoins(difficulty), coinPercent);
            }
            return r;
        }

        /// <summary>ストーリー1戦の報酬を入れる。勝利かつ初回だけキャラを持ち帰る。</summary>
        public static StoryRewardResult GrantStory(PlayerProfile profile, StoryStage stage, BattleOutcome outcome, bool noReward = false, int coinPercent = 100)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (stage == null) throw new ArgumentNullException(nameof(stage));
            // With noReward the stage is not even marked cleared, so a later win still counts as
            // the first clear.
            if (noReward) return new StoryRewardResult();
            StoryRewardResult r;
            if (outcome == BattleOutcome.Win)
            {
                // Marking comes before the reward, and its true result means first clear; a second
                // win therefore reads false and gets normal coins.
                bool first = profile.MarkStageCleared(stage.Id);
                r = StoryReward(stage, first, true, stage.Difficulty, coinPercent);
            }
            else
            {
                // Losses go through Calculate, so a surrender here is halved.
                r = new StoryRewardResult { Coins = Calculate(stage.Difficulty, outcome, false, coinPercent) };
            }
            if (r.Coins > 0) profile.AddCoins(r.Coins);
            // The out parameter writes the shard count directly into the result.
            if (r.HasGift) r.GiftIsNew = GrantCharacter(profile, r.GiftCardId, out r.GiftShards);
            return r;
        }

        /// <summary>キャラクターを持ち帰る。2体目以降はシャードに化ける。</summary>

        public static bool GrantCharacter(PlayerProfile profile, string cardId, out int shards)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            shards = 0;
            CardDefinition def;
            // An unknown card returns false with 0 shards and changes nothing.
            if (!CardDatabase.TryGet(cardId, out def)) return false;
            if (profile.AddOwned(cardId)) return true;
            // Shards depend on the card's rarity; Shards itself is not clamped here.
            shards = GachaSystem.ShardsForDuplicate(def.Rarity);
            profile.Shards += shards;
            return false;
        }

        // ================================================================== 登録ユーザー向けウェルカム報酬

        public static int GrantWelcome(PlayerProfile profile, string userId, int coins)
        {
            // Missing profile, missing user id or a non-positive amount pays nothing.
            if (profile == null || string.IsNullOrEmpty(userId) || coins <= 0) return 0;
            if (coins > DalneLio.Core.Net.AuthRules.WelcomeBonusMax) coins = DalneLio.Core.Net.AuthRules.WelcomeBonusMax;

            var claim = DalneLio.Core.Net.AuthRules.WelcomeClaimId(userId);
            if (profile.ClaimedCampaigns == null) profile.ClaimedCampaigns = new List<string>();
            // Any existing welcome claim blocks the payment, even one made for a different user
            // id, so each profile gets the bonus at most once.
            foreach (var c in profile.ClaimedCampaigns)
                if (DalneLio.Core.Net.AuthRules.IsWelcomeClaim(c)) return 0;
            profile.ClaimedCampaigns.Add(claim);
            profile.AddCoins(coins);
            return coins;
        }

        public static int OnlineReward(bool won, bool draw, int movesPlayed, bool resigned, int coinPercent = 100)
        {
            // Example: resigning after 4 moves pays 0; resigning after 5 moves pays 15 before the
            // boost. The draw check comes before the resign check.
            if (resigned && movesPlayed < OnlineMinMoves) return 0;
            return Campaigns.Boost(won ? OnlineWinCoins : draw ? OnlineLoseCoins : (resigned ? 15 : OnlineLoseCoins), coinPercent);
        }
    }
}
