/*
 * Turns operator-supplied campaign records into a checked, normalized form, folds the ones running
 * now into a CampaignState of reward modifiers, applies those modifiers to match rewards and gift
 * claims on a PlayerProfile, and formats them for the central panel. Validate runs Check and then
 * Clean. Evaluate calls Validate on every raw item, so callers may pass unvalidated data. CanClaim
 * and Claim look only at the CampaignState that Evaluate returned, so Evaluate must run with the
 * current time before a gift can be claimed. Claimed gift ids are kept in
 * PlayerProfile.ClaimedCampaigns, which Claim appends to and TrimClaimed keeps bounded.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core.Net;
using DalneLio.Core.Update;

namespace DalneLio.Core
{
    /// <summary>
    /// 運営キャンペーン（イベント開催・ボーナス付与）の取り込みと適用ルール。
    /// 表示（中央枠）と特典を 1 つの JSON から作る。
    ///
    /// - 特典の種類は 3 つだけ：coin_boost（対戦報酬の倍率）/ free_pulls（無料ガチャの追加回数）/
    ///   gift（1 回だけ受け取れるコイン・キャラ）。
    /// - gift の受取済みは PlayerProfile.ClaimedCampaigns の鍵で見る。
    /// - 時刻（開始・終了）は端末の時刻（Unix ミリ秒）で見る。
    /// </summary>
    public static class Campaigns
    {
        /// <summary>見出しの上限。中央枠に収まる長さ。</summary>
        public const int MaxTitleLength = 24;
        /// <summary>説明の上限。中央枠に収まる長さ。</summary>
        public const int MaxBodyLength = 200;
        /// <summary>coin_boost の倍率の下限（百分率。100＝等倍＝意味がない）。</summary>
        public const int MinCoinPercent = 100;
        /// <summary>coin_boost の倍率の上限（百分率。500＝5 倍）。</summary>
        public const int MaxCoinPercent = 500;
        /// <summary>free_pulls の追加回数の上限。</summary>
        public const int MaxExtraFreePulls = 9;
        /// <summary>gift の配るコイン上限。</summary>
        public const int MaxGiftCoins = 10000;
        /// <summary>期間の上限（90 日）。</summary>
        public const long MaxDurationMs = 90L * 24 * 60 * 60 * 1000;
        /// <summary>受取済み鍵の保持上限。</summary>
        public const int MaxClaimed = 100;
        /// <summary>同時に開催できる件数の上限（これを超える分は無視）。</summary>
        public const int MaxActive = 20;
        /// <summary>gift が読めるスキーマ版（これ以上は「知らない形」）。</summary>
        public const int GiftSchema = 1;

        // ---------------------------------------------------------------
        // 取り込み（厳密に弾く）
        // ---------------------------------------------------------------

        /// <summary>
        /// 1 件を検査する。きれいな形（前後の空白を落とす等）と、弾いた理由（error。null＝通った）を返す。
        /// </summary>
        public static CampaignDto Validate(CampaignDto raw, out string error)
        {
            // Check returns null on success, so any non-null message means the record is rejected;
            // Check only reads raw and never changes it.
            error = Check(raw);
            if (error != null)
            {
                // id が読める時は、どの 1 件かを名指す
                error = (raw != null && !string.IsNullOrEmpty(raw.id) ? raw.id + ": " : "") + error;
                // A rejected record yields null, and Evaluate relies on that null to skip it.
                return null;
            }
            // On success the result is a new object built by Clean rather than raw itself, so
            // later edits to raw do not reach it.
            return Clean(raw);
        }

        /// <summary>未知の書き方・範囲外の値・配るもののない特典は捨てる。</summary>
        private static string Check(CampaignDto c)
        {
            if (c == null) return "中身がありません";
            // Each rule returns at its first failure, so only one message is reported even when
            // several fields are wrong.
            if (!NewsRules.IsValidId(c.id)) return "id は英小文字・数字・_ と - の 1〜" + NewsRules.MaxIdLength + " 文字にしてください";
            if (!CampaignKinds.IsKnown(c.kind)) return "種類は " + string.Join(" / ", CampaignKinds.All) + " のどれかにしてください";

            // 見出しは必須（中央枠の目立つ所）
            string title = NewsRules.Clean(c.title, int.MaxValue, false);
            // The title is cleaned without a length cap so that its full length is measured; an
            // over-long title is rejected here rather than silently cut by Clean.
            if (title.Length == 0) return "名前が空です";
            if (title.Length > MaxTitleLength) return "名前は " + MaxTitleLength + " 文字までにしてください";
            // The body is checked the same way, except that an empty body is allowed.
            if (NewsRules.Clean(c.body, int.MaxValue, true).Length > MaxBodyLength) return "説明は " + MaxBodyLength + " 文字までにしてください";

            // 時刻（2020-01-01 UTC より前は Unix ミリ秒の書き間違いとみなす）
            if (c.startsAtMs < NewsRules.MinTimeMs) return "始まり（startsAtMs）は Unix ミリ秒で書いてください";
            // An end equal to the start is rejected, so every accepted campaign has a non-empty
            // half-open period [start, end) for IsActive.
            if (c.endsAtMs <= c.startsAtMs) return "終わり（endsAtMs）を始まりより後にしてください（キャンペーンは必ず終わりを決める）";
            // A period of exactly 90 days passes; the difference is taken in long milliseconds.
            if (c.endsAtMs - c.startsAtMs > MaxDurationMs) return "期間は 90 日までにしてください";

            // 対象版の形
            if (!string.IsNullOrEmpty(c.minAppVersion) && !SemVer.TryParse(c.minAppVersion.Trim(), out _))
                return "minAppVersion の形が違います";

            switch (c.kind)
            {
                case "coin_boost":
                    // Accepted values run from 101 to 500, because 100 would leave rewards
                    // unchanged and fails the <= test. Example: 150 passes, while 100 and 501
                    // fail.
                    if (c.coinPercent <= MinCoinPercent || c.coinPercent > MaxCoinPercent)
                        return "倍率（coinPercent）は " + (MinCoinPercent + 1) + "〜" + MaxCoinPercent + " にしてください（百分率。200 = 2 倍）";
                    break;
                case "free_pulls":
                    if (c.extraFreePulls < 1 || c.extraFreePulls > MaxExtraFreePulls)
                        return "無料の追加回数（extraFreePulls）は 1〜" + MaxExtraFreePulls + " にしてください";
                    break;
                case "gift":
                    // Schema 0 and 1 are accepted; a higher number marks a layout this build
                    // cannot read.
                    if (c.giftSchema < 0 || c.giftSchema > GiftSchema)
                        return "このアプリの知らない配布の形です（giftSchema " + c.giftSchema + "）。新しいアプリで受け取れます";
                    if (c.giftCoins < 0 || c.giftCoins > MaxGiftCoins)
                        return "配るコインは 0〜" + MaxGiftCoins + " にしてください";
                    bool hasCard = !string.IsNullOrEmpty(c.giftCardId);
                    // The id is looked up through CardDatabase.TryGet, which checks an active
                    // match override before the built-in table.
                    if (hasCard && !CardDatabase.TryGet(c.giftCardId, out _))
                        return "配るキャラを知りません: " + c.giftCardId;
                    // A gift must hand out at least one thing: coins alone, a card alone, or both.
                    if (c.giftCoins == 0 && !hasCard)
                        return "配るもの（giftCoins か giftCardId）がありません";
                    break;
            }
            return null;
        }

        /// <summary>正規化した 1 件（前後の空白を落とし長さを詰めたコピー）。</summary>
        private static CampaignDto Clean(CampaignDto c)
        {
            // Title and body are cut to their caps here, although Check has already rejected
            // anything longer. A null minAppVersion or giftCardId becomes an empty string, which
            // Evaluate depends on when it reads minAppVersion.Length.
            return new CampaignDto
            {
                id = c.id, kind = c.kind,
                title = NewsRules.Clean(c.title, MaxTitleLength, false),
                body = NewsRules.Clean(c.body, MaxBodyLength, true),
                startsAtMs = c.startsAtMs, endsAtMs = c.endsAtMs,
                minAppVersion = (c.minAppVersion ?? "").Trim(),
                coinPercent = c.coinPercent, extraFreePulls = c.extraFreePulls,
                giftCoins = c.giftCoins, giftCardId = c.giftCardId ?? "", giftSchema = c.giftSchema
            };
        }

        /// <summary>現在の時刻が期間の中か（開始ちょうどは開催中、終了ちょうどは終わり）。</summary>
        public static bool IsActive(CampaignDto c, long nowMs) =>
            c != null && c.startsAtMs <= nowMs && nowMs < c.endsAtMs;

        // ---------------------------------------------------------------
        // 集計
        // ---------------------------------------------------------------

        /// <summary>
        /// 開催中（items から期間と対象版で絞ったもの）を特典ごとに束ねる。
        /// <para>同種の重なりは強いものを 1 つ採る（倍率は掛け算にしない）。</para>
        /// </summary>
        public static CampaignState Evaluate(IEnumerable<CampaignDto> items, long nowMs, string appVersion)
        {
            // Null input returns an empty state, so callers always get a non-null result.
            var state = new CampaignState();
            if (items == null) return state;
            // If the app's own version does not parse, the minAppVersion filter below is skipped
            // and version-gated campaigns are kept.
            bool parsed = SemVer.TryParse(appVersion, out var mine);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int extraPulls = 0;
            foreach (var raw in items)
            {
                var c = Validate(raw, out _);
                // Invalid or inactive records are skipped before their id is recorded, so only the
                // first valid, active record for an id counts; a later one with the same id is
                // dropped even if its contents differ.
                if (c == null || !IsActive(c, nowMs) || !seen.Add(c.id)) continue;   // 形／期間／同じ id はひとつだけ
                // A minAppVersion that fails to parse here is treated as no requirement.
                if (parsed && c.minAppVersion.Length > 0 && SemVer.TryParse(c.minAppVersion, out var min) && mine < min) continue;   // 対象外の版

                // When campaigns of one kind overlap, the strongest value wins: 150 and 200
                // running together give 200, not 300.
                if (c.kind == "coin_boost" && c.coinPercent > state.CoinPercent) state.CoinPercent = c.coinPercent;
                if (c.kind == "free_pulls" && c.extraFreePulls > extraPulls) extraPulls = c.extraFreePulls;
                state.Active.Add(c);
            }
            // Daily free pulls are one plus the largest extra, so overlapping extras of 2 and 3
            // give 4.
            state.FreePullsPerDay = 1 + extraPulls;
            // Active is sorted by end time, soonest first. Ties are broken by ordinal id so that
            // the order does not depend on input order.
            state.Active.Sort((a, b) =>
            {
                int cmp = a.endsAtMs.CompareTo(b.endsAtMs);   // 期限が近い順
                return cmp != 0 ? cmp : string.CompareOrdinal(a.id, b.id);
            });
            // Only the 20 campaigns ending soonest stay in Active. CoinPercent and FreePullsPerDay
            // were already computed from all of them, so a dropped campaign can still raise those
            // values.
            if (state.Active.Count > MaxActive) state.Active.RemoveRange(MaxActive, state.Active.Count - MaxActive);
            return state;
        }

        /// <summary>対戦報酬をキャンペーンの倍率にする（0 以下・等倍以下は変えない。倍率は上限で止める）。</summary>
        public static int Boost(int coins, int percent)
        {
            // Non-positive coins return 0, with negatives clamped. A percent of 100 or less
            // returns the coins unchanged.
            if (coins <= 0 || percent <= MinCoinPercent) return Math.Max(0, coins);
            // The product is taken in long to avoid int overflow and is truncated by integer
            // division: 333 coins at 150 give 499. A percent of 800 is capped at 500, so 1000
            // coins give 5000.
            long v = (long)coins * Math.Min(percent, MaxCoinPercent) / 100;
            // Results beyond int range are clamped to int.MaxValue.
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }

        /// <summary>この端末はこの特典を受け取り済みか（鍵が無い＝未受取）。</summary>
        public static bool IsClaimed(PlayerProfile p, string campaignId) =>
            p != null && p.ClaimedCampaigns != null && p.ClaimedCampaigns.Contains(campaignId);

        /// <summary>いま受け取れるか＝開催中の gift で、まだ受け取っていない。</summary>
        public static bool CanClaim(PlayerProfile p, CampaignState state, string campaignId)
        {
            // A null profile or a null state never allows a claim.
            if (p == null || state == null) return false;
            // Only ids present in Active qualify, so a gift whose period has ended, or one cut by
            // MaxActive, cannot be claimed.
            foreach (var c in state.Active)
                if (c.id == campaignId && c.kind == "gift") return !IsClaimed(p, c.id);
            return false;
        }

        /// <summary>
        /// gift を受け取った結果。受け取ったもの／受け取れない理由。
        /// </summary>
        public sealed class GiftResult
        {
            public bool Success;
            public int Coins;
            public string CardId = "";
            public bool CardIsNew;      // false＝既に持っていた→欠片に換算
            public int Shards;
            public string Error = "";
        }

        /// <summary>
        /// gift を受け取る（受け取れるかを見て、受取済みの鍵を記録し、コインとキャラを足す）。
        /// </summary>
        public static GiftResult Claim(PlayerProfile p, CampaignState state, string campaignId)
        {
            var result = new GiftResult();
            if (!CanClaim(p, state, campaignId))
            {
                // IsClaimed is used only to pick the message; both branches return an unsuccessful
                // result and leave the profile untouched.
                result.Error = IsClaimed(p, campaignId) ? "もう受け取りました" : "いまは受け取れません";
                return result;
            }
            CampaignDto c = null;
            // CanClaim has succeeded, so this loop always finds the campaign; Evaluate
            // deduplicates ids, so Active holds each id at most once.
            foreach (var it in state.Active) if (it.id == campaignId) c = it;

            if (p.ClaimedCampaigns == null) p.ClaimedCampaigns = new List<string>();
            // Removing the key before adding it moves it to the end. The list therefore stays
            // ordered from oldest to newest, and TrimClaimed drops keys from the front.
            p.ClaimedCampaigns.Remove(c.id); p.ClaimedCampaigns.Add(c.id);
            // Passing state protects the keys of every active campaign from trimming, including
            // the key just recorded.
            TrimClaimed(p.ClaimedCampaigns, state);

            if (c.giftCoins > 0)
            {
                p.AddCoins(c.giftCoins);
                result.Coins = c.giftCoins;
            }
            if (!string.IsNullOrEmpty(c.giftCardId))
            {
                result.CardId = c.giftCardId;
                result.CardIsNew = Rewards.GrantCharacter(p, c.giftCardId, out result.Shards);   // 新規＝所持へ ／ 重複＝欠片
            }
            result.Success = true;
            return result;
        }

        /// <summary>保持上限を超えたら、開催中でなく歓迎特典でもない鍵から古い順に捨てる。</summary>
        public static void TrimClaimed(List<string> claimed, CampaignState state = null)
        {
            if (claimed == null) return;
            var inUse = new HashSet<string>(StringComparer.Ordinal);
            // Keys of campaigns still in Active are protected; removing one would make IsClaimed
            // false and let that running gift be claimed again.
            if (state != null) foreach (var c in state.Active) inUse.Add(c.id);
            // The scan starts at the oldest key and stops once the count is at most 100. The i--
            // after RemoveAt re-reads the slot that shifted down. Example: with 102 keys whose
            // first two are unprotected, indices 0 and 1 are removed and 100 remain. If every key
            // left is protected, the list stays above the cap.
            for (int i = 0; i < claimed.Count && claimed.Count > MaxClaimed; i++)
                if (!inUse.Contains(claimed[i]) && !AuthRules.IsWelcomeClaim(claimed[i])) claimed.RemoveAt(i--);
        }

        // ---------------------------------------------------------------
        // 見せ方（中央枠）
        // ---------------------------------------------------------------

        /// <summary>百分率を倍率の文字にする。125 → "1.25"・200 → "2"。</summary>
        public static string PercentText(int percent) =>
            percent % 100 == 0 ? (percent / 100).ToString() : ((double)percent / 100).ToString("0.##");

        /// <summary>中央枠の 1 行目（効き方）。</summary>
        public static string EffectText(CampaignDto c)
        {
            // An unknown kind falls through to an empty string.
            switch (c.kind)
            {
                case "coin_boost":
                    return "対戦でもらえるコインが " + PercentText(c.coinPercent) + " 倍";
                case "free_pulls":
                    // The text shows the total per day, so an extra of 2 reads as 3, matching
                    // FreePullsPerDay.
                    return "無料ガチャが 1 日 " + (1 + c.extraFreePulls) + " 回";
                case "gift":
                    var parts = new List<string>();
                    if (c.giftCoins > 0) parts.Add(c.giftCoins + " コイン");
                    // A card id that is not found is left out. With neither coins nor a known
                    // card, the text ends right after the label.
                    if (!string.IsNullOrEmpty(c.giftCardId) && CardDatabase.TryGet(c.giftCardId, out var card)) parts.Add(card.Name);
                    return "プレゼント: " + string.Join("・", parts);
            }
            return "";
        }

        /// <summary>期間の言い方（JST で「M/D H:mm」）。</summary>
        public static string PeriodText(CampaignDto c) => TimeText(c.startsAtMs) + " 〜 " + TimeText(c.endsAtMs);

        private static string TimeText(long ms)
        {
            // The JST offset is added before conversion and the UTC fields are then read, so
            // Month, Day and Hour come out as JST wall-clock values whatever the device's time
            // zone.
            var t = DateTimeOffset.FromUnixTimeMilliseconds(ms + GameDay.JstOffsetMs).UtcDateTime;   // JST
            // Only the minutes are zero-padded: hour 9 and minute 5 give 9:05.
            return t.Month + "/" + t.Day + " " + t.Hour + ":" + t.Minute.ToString("00");
        }
    }
}
