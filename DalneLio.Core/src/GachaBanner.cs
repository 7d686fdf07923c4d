/*
 * Validates a banner description DTO, turns it into a read-only banner, and performs the two-step
 * draw against it. TryCreate runs Check first. Only then does it fill the rates, pickup weights
 * and limited set, and build each rarity's pool from a copy of GachaSystem.Pool plus this banner's
 * limited cards. The per-rarity weight sums and the Version fingerprint come last, computed from
 * the finished state. RollRarity then RollCard pick a card, and CardRatePercent reports the same
 * odds; Select builds every DTO and picks one that is currently open, falling back to the lazily
 * cached built-in Default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DalneLio.Core.Net;

namespace DalneLio.Core
{
    /// <summary>ガチャのバナー。</summary>
    /// <remarks>
    /// 出る確率・出やすいキャラ・いつまで引けるか、を 1 つにまとめる。
    /// 内容は JSON（<see cref="GachaBannerDto"/>）から作り、作ったあとは読み取り専用。
    /// </remarks>
    public sealed class GachaBanner
    {
        /// <summary>バナーに描くキャラの上限。</summary>
        public const int MaxFeatured = 6;
        /// <summary>名前の上限。</summary>
        public const int MaxNameLength = 20;
        /// <summary>一行の説明の上限。</summary>
        public const int MaxSubtitleLength = 30;
        /// <summary>札の上限。</summary>
        public const int MaxTagLength = 12;
        /// <summary>確率・重みの 100.0% 相当の千分率上限。</summary>
        public const int MaxWeight = 1000;
        /// <summary>天井の上限。</summary>
        public const int MaxPityLimit = 1000;
        /// <summary>1 回引く値段の上限。</summary>
        public const int MaxSingleCost = 100000;
        /// <summary>10 回引く値段の上限。</summary>
        public const int MaxTenCost = 1000000;

        /// <summary>
        /// Name, Subtitle and Tag hold the NewsRules.Clean output of the DTO text, and Check has
        /// already limited those lengths to the Max constants above.
        /// </summary>
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Subtitle { get; private set; }
        public string Tag { get; private set; }
        /// <summary>いつから引けるか（Unix ミリ秒。0 はいつでも）。</summary>
        public long StartsAtMs { get; private set; }
        /// <summary>いつまで引けるか（Unix ミリ秒。0 は無期限）。</summary>
        public long EndsAtMs { get; private set; }
        /// <summary>
        /// Costs and the pity limit are copied unchanged after Check bounds them: SingleCost
        /// 1–100000, TenCost 1–1000000, PityLimit 1–1000.
        /// </summary>
        public int SingleCost { get; private set; }
        public int TenCost { get; private set; }
        public int PityLimit { get; private set; }
        /// <summary>レアリティごとの千分率（N・R・SR・SSR の順）。</summary>
        private readonly int[] rates = new int[4];
        /// <summary>ピックアップのキャラの ID → プールの中の重み。</summary>
        private readonly Dictionary<string, int> weights = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Per rarity, the sum of Weight over that rarity's pool, filled by TryCreate. RollCard
        /// draws in [0, sum) and CardRatePercent divides by it; a sum of 0 means the rarity has no
        /// cards.
        /// </summary>
        private readonly int[] weightSums = new int[4];
        /// <summary>バナーに描くキャラ（最大 6 体）。</summary>
        public IReadOnlyList<string> Featured { get { return featured; } }
        /// <summary>引き当てに使うプール。恒常のキャラにこのバナーの限定キャラを足したもの。</summary>
        private readonly List<CardDefinition>[] pools = new List<CardDefinition>[4];
        /// <summary>
        /// Ids from limitedCards, which Check has found to be released, limited and distinct.
        /// Membership adds them to the pools and makes Contains accept them.
        /// </summary>
        private readonly HashSet<string> limited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the DTO order, and that order feeds the fingerprint, so reordering the featured
        /// cards changes Version.
        /// </summary>
        private readonly List<string> featured = new List<string>();

        /// <summary>
        /// Private so that every instance comes from TryCreate and has passed Check.
        /// </summary>
        private GachaBanner()
        {
        }

        /// <summary>バナーの内容から作る指紋（64 bit FNV-1a の 16 進）。</summary>
        public string Version { get; private set; }
        /// <summary>
        /// Serializes every field that affects drawing or display into newline-separated text and
        /// hashes it, so equal banner contents give equal Version strings.
        /// </summary>
        private static string Fingerprint(GachaBanner b)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(b.Id).Append('\n').Append(b.Name).Append('\n').Append(b.Subtitle).Append('\n').Append(b.Tag).Append('\n');
            sb.Append(b.StartsAtMs.ToString(CultureInfo.InvariantCulture)).Append('\n')
              .Append(b.EndsAtMs.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(b.SingleCost).Append(',').Append(b.TenCost).Append(',').Append(b.PityLimit).Append('\n');
            foreach (int r in b.rates)
            {
                sb.Append(r).Append(',');
            }
            // Dictionary and set enumeration order is not fixed, so pickup ids and limited ids are
            // sorted ordinally before they are appended; the featured list is appended in its
            // given order.
            List<string> weightIds = new List<string>(b.weights.Keys);
            weightIds.Sort(StringComparer.Ordinal);
            foreach (string id in weightIds)
            {
                sb.Append('\n').Append(id).Append('=').Append(b.weights[id]);
            }
            sb.Append('\n').Append(string.Join(",", b.featured));
            List<string> limitedIds = new List<string>(b.limited);
            limitedIds.Sort(StringComparer.Ordinal);
            sb.Append('\n').Append(string.Join(",", limitedIds));

            // 64 bit FNV-1a。
            ulong hash = 14695981039346656037UL;
            // Each UTF-16 char is XORed in whole (up to 16 bits) before the multiply by the FNV
            // prime. The ulong multiplication wraps in the default unchecked context, which FNV
            // relies on.
            string text = sb.ToString();
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 1099511628211UL;
            }
            // x16 pads the hash to exactly 16 lowercase hex digits.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        public int RatePermille(Rarity r)
        {
            return rates[(int)r];
        }

        public double RatePercent(Rarity r)
        {
            // Converts permille to percent, so 30 becomes 3.0.
            return rates[(int)r] / 10.0;
        }

        /// <summary>プール内の重み。ピックアップでないキャラは 1。</summary>
        public int Weight(string cardId)
        {
            int w;
            // A card with no pickup entry weighs 1. A pickup entry of weight 1 therefore behaves
            // like no entry, and IsPickup stays false for it.
            return weights.TryGetValue(cardId, out w) ? w : 1;
        }

        public IReadOnlyList<CardDefinition> Pool(Rarity r)
        {
            return pools[(int)r];
        }

        /// <summary>このバナーだけに出る限定キャラがあるか。</summary>
        public bool HasLimited { get { return limited.Count > 0; } }

        /// <summary>知っているキャラ。このバナーに出る限定キャラも入る。</summary>
        public bool Contains(string cardId)
        {
            CardDefinition d;
            // True for a known card that is either one of this banner's limited cards or released
            // and not limited.
            return CardDatabase.TryGet(cardId, out d)
                   && (limited.Contains(cardId) || (d.Released && !d.Limited));
        }

        public bool IsPickup(string cardId)
        {
            return Weight(cardId) > 1;
        }

        /// <summary>そのキャラを引く確率（%）。レアリティの確率をプール内の重みで割り振った値。</summary>
        public double CardRatePercent(string cardId)
        {
            CardDefinition d;
            // Unknown cards and cards outside this banner give 0. Example: SSR rate 30 (3.0%), SSR
            // weight sum 12 and card weight 3 give 3.0 * 3 / 12 = 0.75%.
            if (!CardDatabase.TryGet(cardId, out d) || !Contains(cardId))
            {
                return 0.0;
            }
            int sum = weightSums[(int)d.Rarity];
            return sum == 0 ? 0.0 : RatePercent(d.Rarity) * Weight(cardId) / sum;
        }

        /// <summary>回数ぶんの値段。</summary>
        public int CostFor(int count)
        {
            // Only a count of exactly TenCount uses the ten price. Any other count is priced
            // linearly, and negative counts cost 0. With the built-in banner, 1 costs 100, 10
            // costs 900 and 11 costs 1100.
            return count == GachaSystem.TenCount ? TenCost : SingleCost * Math.Max(0, count);
        }

        /// <summary>引ける時間か（始まりの時刻から。終わりの時刻ちょうどでは引けない）。</summary>
        public bool IsActive(long nowMs)
        {
            // The start is inclusive and the end exclusive, and EndsAtMs 0 means no end. With
            // start 1000 and end 2000, now 1000 is active and now 2000 is not.
            return StartsAtMs <= nowMs && (EndsAtMs == 0 || nowMs < EndsAtMs);
        }

        /// <summary>
        /// 乱数の値からレアリティを出す。Rng は 0 … 999。
        /// SSR から順に千分率を足していき、乱数が合計を下回ったところで決める。
        /// </summary>
        public Rarity RollRarity(Rng rng)
        {
            // Makes one draw per call. Each rate widens the cumulative band, walking
            // RarityNames.All in reverse, and the first band that contains the roll wins. In
            // SSR-first order with rates N 500, R 350, SR 120 and SSR 30, rolls 0–29 give SSR,
            // 30–149 SR, 150–499 R and 500–999 N.
            int roll = rng.Next(1000);
            int cumulative = 0;
            for (int i = RarityNames.All.Length - 1; i >= 0; i--)
            {
                Rarity r = RarityNames.All[i];
                cumulative += rates[(int)r];
                if (roll < cumulative)
                {
                    return r;
                }
            }
            // Reached only when the roll is not below the total of the rates. Check requires that
            // total to be exactly 1000, which rules this out for rolls below 1000.
            return Rarity.N;
        }

        /// <summary>
        /// そのレアリティの中から重みつきで 1 体選ぶ。
        /// 重みはレアリティが決まったあとの選び方にだけ使う。
        /// </summary>
        public CardDefinition RollCard(Rarity r, Rng rng)
        {
            List<CardDefinition> list = pools[(int)r];
            int total = weightSums[(int)r];
            // Only a rarity with no cards ends up here. Check always requires cards for SR and
            // SSR, and requires them for N and R whenever their rate is above 0.
            if (list.Count == 0 || total <= 0)
            {
                throw new InvalidOperationException(RarityNames.Label(r) + " のキャラがいません");
            }
            // Walks the pool subtracting weights until pick goes negative. With pool A (weight 5),
            // B (1), C (1), total 7: picks 0–4 give A, 5 gives B and 6 gives C.
            int pick = rng.Next(total);
            for (int i = 0; i < list.Count; i++)
            {
                pick -= Weight(list[i].Id);
                if (pick < 0)
                {
                    return list[i];
                }
            }
            // Fallback for a walk that ends without pick going negative, which cannot happen while
            // total equals the weight sum of list.
            return list[list.Count - 1];
        }

        /// <summary>恒常の箱（内蔵の設定）。</summary>
        public static GachaBanner Default
        {
            get
            {
                // Built on first access and cached in a static field, so later reads return the
                // same instance.
                if (defaultBanner != null)
                {
                    return defaultBanner;
                }
                GachaBanner built;
                string error;
                // An invalid built-in DTO throws here. There is no further fallback, because
                // Select itself ends at Default.
                if (!TryCreate(DefaultDto(), out built, out error))
                {
                    throw new InvalidOperationException("内蔵のガチャの設定が不正です: " + error);
                }
                // IsBuiltIn is set only on this path, so banners built from DTOs through TryCreate
                // or Select report false.
                built.IsBuiltIn = true;
                defaultBanner = built;
                return built;
            }
        }

        private static GachaBanner defaultBanner;
        public bool IsBuiltIn { get; private set; }

        /// <summary>
        /// 恒常の箱をバナーの形にする。いつでも引ける（endsAtMs = 0 は無期限）。
        /// </summary>
        public static GachaBannerDto DefaultDto()
        {
            // TryCreate accepts this DTO only if all six featured ids are known, released,
            // non-limited cards. The rates sum to 1000, and start and end are both 0.
            return new GachaBannerDto
            {
                id = "builtin", name = "星降りの招来", subtitle = "6 体の SSR が新しく仲間に", tag = "SSR 新キャラ登場",
                startsAtMs = 0, endsAtMs = 0,
                singleCost = 100, tenCost = 900, pityLimit = 60,
                rateN = 500, rateR = 350, rateSR = 120, rateSSR = 30,
                featured = new List<string> { "a_mio", "f_benika", "g_tsumuji", "a_yura", "f_kagerou", "g_haruka" },
            };
        }

        public static bool TryCreate(GachaBannerDto dto, out GachaBanner banner, out string error)
        {
            banner = null;
            // Check returns the first problem found, or null. On failure the message is prefixed
            // with the DTO id when one is present, and banner stays null.
            error = Check(dto);
            if (error != null)
            {
                error = (dto != null && !string.IsNullOrEmpty(dto.id) ? dto.id + ": " : "") + error;
                return false;
            }
            GachaBanner b = new GachaBanner
            {
                Id = dto.id,
                Name = NewsRules.Clean(dto.name, MaxNameLength, false),
                Subtitle = NewsRules.Clean(dto.subtitle, MaxSubtitleLength, false),
                Tag = NewsRules.Clean(dto.tag, MaxTagLength, false),
                StartsAtMs = dto.startsAtMs,
                EndsAtMs = dto.endsAtMs,
                SingleCost = dto.singleCost,
                TenCost = dto.tenCost,
                PityLimit = dto.pityLimit,
            };
            // Rates are indexed by (int)Rarity in N, R, SR, SSR order, the same order Check uses
            // for its labels.
            b.rates[0] = dto.rateN;
            b.rates[1] = dto.rateR;
            b.rates[2] = dto.rateSR;
            b.rates[3] = dto.rateSSR;
            foreach (GachaPickupDto p in dto.pickups ?? new List<GachaPickupDto>())
            {
                // Check has already rejected duplicate and null pickup entries, so each card ends
                // up with exactly one stored weight.
                b.weights[p.cardId] = p.weight;
            }
            foreach (string id in dto.limitedCards ?? new List<string>())
            {
                b.limited.Add(id);
            }
            foreach (Rarity r in RarityNames.All)
            {
                // Each rarity's pool starts as a fresh copy of the shared permanent pool, so
                // adding limited cards never alters GachaSystem's cached lists.
                List<CardDefinition> pool = new List<CardDefinition>(GachaSystem.Pool(r));
                foreach (CardDefinition c in CardDatabase.All)
                {
                    if (c.Rarity == r && b.limited.Contains(c.Id))
                    {
                        pool.Add(c);
                    }
                }
                b.pools[(int)r] = pool;
                // The weights are summed only after the pool is final. For example, a permanent
                // card of weight 1 and a pickup of weight 5 add up to 6.
                int sum = 0;
                foreach (CardDefinition c in pool)
                {
                    sum += b.Weight(c.Id);
                }
                b.weightSums[(int)r] = sum;
            }
            b.featured.AddRange(dto.featured ?? new List<string>());
            // Version is computed last, after every hashed field has been filled.
            b.Version = Fingerprint(b);
            banner = b;
            return true;
        }

        /// <summary>
        /// Applies its rules in order and returns the first message: id format, name present, text
        /// lengths after Clean, time window, prices, pity, rates, limited cards, per-rarity
        /// presence, pickups, then featured.
        /// </summary>
        private static string Check(GachaBannerDto d)
        {
            if (d == null)
            {
                return "中身がありません";
            }
            if (!NewsRules.IsValidId(d.id))
            {
                return "id は英小文字・数字・_ と - の 1〜" + NewsRules.MaxIdLength + " 文字にしてください";
            }
            if (NewsRules.Clean(d.name, int.MaxValue, false).Length == 0)
            {
                return "名前が空です";
            }
            if (NewsRules.Clean(d.name, int.MaxValue, false).Length > MaxNameLength)
            {
                return "名前は " + MaxNameLength + " 文字までにしてください";
            }
            if (NewsRules.Clean(d.subtitle, int.MaxValue, false).Length > MaxSubtitleLength)
            {
                return "一行の説明は " + MaxSubtitleLength + " 文字までにしてください";
            }
            if (NewsRules.Clean(d.tag, int.MaxValue, false).Length > MaxTagLength)
            {
                return "札は " + MaxTagLength + " 文字までにしてください";
            }
            // startsAtMs must be 0 or at least NewsRules.MinTimeMs. The end must be 0, or else at
            // least MinTimeMs and strictly after the start.
            if (d.startsAtMs < 0 || (d.startsAtMs != 0 && d.startsAtMs < NewsRules.MinTimeMs))
            {
                return "公開の始まり（startsAtMs）は Unix ミリ秒で書いてください（いつでもなら 0）";
            }
            if (d.endsAtMs != 0 && (d.endsAtMs < NewsRules.MinTimeMs || d.endsAtMs <= d.startsAtMs))
            {
                return "公開の終わり（endsAtMs）が始まりより前か、ミリ秒ではありません（無期限は 0）";
            }
            if (d.singleCost < 1 || d.singleCost > MaxSingleCost)
            {
                return "1 回の費用は 1〜" + MaxSingleCost + " にしてください";
            }
            if (d.tenCost < 1 || d.tenCost > MaxTenCost)
            {
                return "10 回の費用は 1〜" + MaxTenCost + " にしてください";
            }
            if (d.pityLimit < 1 || d.pityLimit > MaxPityLimit)
            {
                return "天井（pityLimit）は 1〜" + MaxPityLimit + " にしてください";
            }

            int[] rates = { d.rateN, d.rateR, d.rateSR, d.rateSSR };
            for (int i = 0; i < rates.Length; i++)
            {
                if (rates[i] < 0 || rates[i] > MaxWeight)
                {
                    return RarityNames.Label((Rarity)i) + " の率は 0〜" + MaxWeight + " にしてください";
                }
            }
            // Each rate is 0–1000, so the sum cannot overflow. It must equal exactly 1000 for
            // RollRarity's bands to cover every roll.
            int sum = rates[0] + rates[1] + rates[2] + rates[3];
            if (sum != MaxWeight)
            {
                return "率の合計がちょうど " + MaxWeight + " になっていません（今は " + sum + "）";
            }

            HashSet<string> inBanner = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in d.limitedCards ?? new List<string>())
            {
                CardDefinition c;
                if (!CardDatabase.TryGet(id, out c))
                {
                    return "期間限定に知らないキャラがあります: " + id;
                }
                if (!c.Released)
                {
                    return "公開前のキャラは出せません: " + id;
                }
                if (!c.Limited)
                {
                    return "期間限定でないキャラです（恒常キャラはいつものプールに入っています）: " + id;
                }
                if (!inBanner.Add(id))
                {
                    return "期間限定のキャラが重なっています: " + id;
                }
            }
            foreach (Rarity r in RarityNames.All)
            {
                // SR and SSR need cards even at rate 0, because pity forces SSR and the ten-pull
                // guarantee forces SR in GachaSystem.PullCore. N and R need cards only when their
                // rate can select them.
                bool present = rates[(int)r] > 0 || (r != Rarity.N && r != Rarity.R);
                int count = GachaSystem.Pool(r).Count;
                foreach (string id in inBanner)
                {
                    // Every id in inBanner passed TryGet above, so Get is used directly.
                    if (CardDatabase.Get(id).Rarity == r)
                    {
                        count++;
                    }
                }
                if (present && count == 0)
                {
                    return RarityNames.Label(r) + " のキャラがいません";
                }
            }

            HashSet<string> weighted = new HashSet<string>(StringComparer.Ordinal);
            foreach (GachaPickupDto p in d.pickups ?? new List<GachaPickupDto>())
            {
                CardDefinition c;
                if (p == null || !CardDatabase.TryGet(p.cardId, out c))
                {
                    return "ピックアップに知らないキャラがあります: " + (p != null ? p.cardId : null);
                }
                if (!c.Released)
                {
                    return "公開前のキャラはピックアップにできません: " + p.cardId;
                }
                // A limited card may be picked up or featured only when it is listed in
                // limitedCards, since only those limited cards enter this banner's pools.
                if (c.Limited && !inBanner.Contains(p.cardId))
                {
                    return "このバナーに出ない期間限定キャラはピックアップにできません（limitedCards に入れる）: " + p.cardId;
                }
                if (!weighted.Add(p.cardId))
                {
                    return "ピックアップのキャラが重なっています: " + p.cardId;
                }
                // Pickup weights share the 1–1000 range of the rates.
                if (p.weight < 1 || p.weight > MaxWeight)
                {
                    return "ピックアップの重みは 1〜" + MaxWeight + " にしてください: " + p.cardId;
                }
            }

            // A null featured list counts as empty. At most MaxFeatured distinct, released ids
            // that belong to this banner are allowed.
            List<string> f = d.featured ?? new List<string>();
            if (f.Count > MaxFeatured)
            {
                return "バナーに描くキャラは 6 体までにしてください";
            }
            HashSet<string> shown = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in f)
            {
                CardDefinition c;
                if (!CardDatabase.TryGet(id, out c))
                {
                    return "バナーに知らないキャラがあります: " + id;
                }
                if (!c.Released)
                {
                    return "公開前のキャラはバナーに描けません: " + id;
                }
                if (c.Limited && !inBanner.Contains(id))
                {
                    return "このバナーに出ない期間限定キャラは描けません（limitedCards に入れる）: " + id;
                }
                if (!shown.Add(id))
                {
                    return "バナーのキャラが重なっています: " + id;
                }
            }
            return null;
        }

        /// <summary>
        /// dtos の中から引ける 1 つを選ぶ。引ける中で始まりが最も新しいもの（同じなら id の小さいもの）。
        /// サーバーの時刻が取れないときは期限つきのバナーを選ばない。
        /// 不正な dto の理由は <paramref name="errors"/> に入れる。
        /// 1 つも選べなければ恒常の箱（<see cref="Default"/>）を返す。
        /// </summary>
        public static GachaBanner Select(IEnumerable<GachaBannerDto> dtos, long nowMs, bool hasServerTime,
                                         List<string> errors = null)
        {
            // Each DTO is fully built before it is filtered, so invalid ones are reported even
            // when inactive.
            GachaBanner chosen = null;
            if (dtos != null)
            {
                foreach (GachaBannerDto d in dtos)
                {
                    GachaBanner b;
                    string err;
                    if (!TryCreate(d, out b, out err))
                    {
                        if (errors != null)
                        {
                            errors.Add(err);
                        }
                        continue;
                    }
                    // Without server time, only banners with no end time qualify; the start is
                    // still checked against nowMs.
                    if (!b.IsActive(nowMs) || (!hasServerTime && b.EndsAtMs != 0))
                    {
                        continue;
                    }
                    // The later start wins, and on equal starts the ordinally smaller id wins.
                    // Banners "b" and "a" both starting at 5000 resolve to "a", and one starting
                    // at 6000 beats both.
                    if (chosen == null || b.StartsAtMs > chosen.StartsAtMs
                        || (b.StartsAtMs == chosen.StartsAtMs
                            && string.CompareOrdinal(b.Id, chosen.Id) < 0))
                    {
                        chosen = b;
                    }
                }
            }
            // Default never goes through the activity filter; its start and end are both 0.
            return chosen ?? Default;
        }
    }
}
