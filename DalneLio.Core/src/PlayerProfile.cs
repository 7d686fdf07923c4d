/*
 * Holds one player's saved state as public fields so it can be serialized: coins, owned card ids,
 * shards, gacha counters, up to three deck slots, login and free-pull days, tutorial, tips, story
 * progress and register-prompt counters. CreateNew and CreateResetFrom build profiles. The
 * mutators recreate a null list before using it and reject ids that CardDatabase or StoryData do
 * not know. Normalize repairs a loaded profile in place: it clamps counters, drops invalid or
 * duplicate ids, re-grants starter cards, trims deck slots and stamps the current version. Clone
 * builds a copy with new lists and copies each deck through its own Clone.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>コレクション・Mデッキスロットを含む、1人のプレイヤーの全持ち物。シリアライズ可能。</summary>
    [Serializable]
    public sealed class PlayerProfile
    {
        /// <summary>
        /// Normalize overwrites Version with this value, so every normalized profile carries it
        /// whatever was loaded.
        /// </summary>
        public const int CurrentVersion = 1;
        /// <summary>
        /// Used both as the field default for Coins and explicitly by CreateNew.
        /// </summary>
        public const int StartingCoins = 1000;       // 開始手当
        public int Version = CurrentVersion;

        /// <summary>
        /// Kept within 0..MaxCoins by AddCoins and Normalize; a direct write bypasses the clamp
        /// until the next Normalize.
        /// </summary>
        public int Coins = StartingCoins;
        /// <summary>
        /// Holds at most one entry per card id: AddOwned refuses duplicates, and Normalize removes
        /// them together with ids CardDatabase does not know.
        /// </summary>
        public List<string> Owned = new List<string>();
        /// <summary>
        /// Grows when GrantCharacter converts a duplicate card; Normalize only floors it at 0 and
        /// sets no upper bound.
        /// </summary>
        public int Shards;                          // ダブりのカードから得る

        /// <summary>確定枠までの引き回数（10連を引くたび+1、確定で0 戻す）。0〜GachaBanner.MaxPityLimit。</summary>
        public int PityCount;                       // v11
        /// <summary>累計引き回数（10連1回＝1）。</summary>
        public int TotalPulls;                      // v11

        /// <summary>my デッキスロット。最大3。各スロットはその時点のコレクションの部分集合で保存する。</summary>
        public List<MyDeck> Decks = new List<MyDeck>();
        /// <summary>
        /// Enforced by TryAddDeck, SetDeck and Normalize; Normalize drops decks past the third in
        /// list order.
        /// </summary>
        public const int MaxMyDecks = 3;

        /// <summary>最終ログイン日（GameDay 値）。</summary>
        public int LoginLastDay;                    // v22
        /// <summary>連続ログイン日数。</summary>
        public int LoginStreak;                     // v22
        /// <summary>累計ログイン日数（連続が途切れても減らない）。</summary>
        public int LoginTotal;                      // v22
        /// <summary>
        /// Fits in an int; AddCoins does its sum in long, so adding near the cap is clamped instead
        /// of wrapping.
        /// </summary>
        public const int MaxCoins = 99999999;

        /// <summary>無料10連を最後に受け取った日（GameDay 形式）。0=未受け取り。</summary>
        public int FreePullLastDay;
        /// <summary>備蓄されている無料10連チケット（0〜10）。</summary>
        public int FreePullCount;
        /// <summary>
        /// Its range is left to TutorialProgress.Normalize, which Normalize calls near its end.
        /// </summary>
        public int TutorialStep;

        public bool TutorialSkipped;
        /// <summary>
        /// Normalize keeps only ids that pass NewsRules.IsValidId or AuthRules.IsValidWelcomeClaim,
        /// removes duplicates, and passes the list through Campaigns.TrimClaimed.
        /// </summary>
        public List<string> ClaimedCampaigns = new List<string>();  // 受け取り済みのお知らせ・ウェルカム報酬ID
        /// <summary>
        /// Normalize does not filter this list, and CreateResetFrom does not carry it over.
        /// </summary>
        public List<string> TipsSeen = new List<string>();          // v27 出現済みのヒントID（一度きり表示）

        /// <summary>クリア済みのストーリーの戦いID。</summary>
        public List<string> StoryCleared = new List<string>();
        /// <summary>読了済みの会話。「見た」事実だけを端末に保存し、本文はデータベースから取る。</summary>
        public List<string> StoryRead = new List<string>();

        /// <summary>
        /// Normalize floors this and RegisterPromptLater at 0 and applies no upper limit.
        /// </summary>
        public int RegisterPromptAtMin;             // v37 次に出す総プレイ時間（未登録のみ）
        public int RegisterPromptLater;             // v37 「登録は後で」を押した数


        /// <summary>新規プレイヤー。初期コインとスターターカードを持つ。</summary>
        public static PlayerProfile CreateNew()
        {
            var p = new PlayerProfile { Coins = StartingCoins};
            // Adds every permanent card with a starter rarity, so a new profile begins owning
            // them.
            p.GrantStarters();
            return p;
        }

        /// <summary>新しいアカウントの状態に戻し、既読の会話とウェルカム報酬の受け取り記録だけを引き継ぐ。</summary>

        public static PlayerProfile CreateResetFrom(PlayerProfile old)
        {
            // Builds on a fresh profile, so the old coins, cards, decks, story clears, pity and
            // login data are all discarded.
            var p = CreateNew();
            // The old read log comes through StoryReadLog.CarryOver; the Normalize call below then
            // filters and de-duplicates its keys.
            p.StoryRead = StoryReadLog.CarryOver(old);
            // Only welcome-reward claims survive the reset, and news claims are dropped. Keeping
            // them means GrantWelcome cannot pay the bonus again on the new profile.
            if (old?.ClaimedCampaigns != null)
                foreach (var c in old.ClaimedCampaigns)
                    if (DalneLio.Core.Net.AuthRules.IsValidWelcomeClaim(c) && !p.ClaimedCampaigns.Contains(c))
                        p.ClaimedCampaigns.Add(c);
            // Validates the carried-over lists and stamps CurrentVersion before the profile is
            // handed out.
            p.Normalize();
            return p;
        }

        // ---------------------------------------------------------------- 所持

        public bool Owns(string cardId) => cardId != null && Owned != null && Owned.Contains(cardId);

        /// <summary>所持に加える。既に持っているか未知のカードなら false。</summary>
        public bool AddOwned(string cardId)
        {
            // A deserialized profile can have a null list, so it is recreated before use.
            if (Owned == null) Owned = new List<string>();
            CardDefinition def;
            // Unknown ids and already-owned ids both return false, so callers cannot tell the two
            // apart. GrantCharacter checks TryGet first, which means a false there signals a
            // duplicate.
            if (!CardDatabase.TryGet(cardId, out def)) return false;
            if (Owned.Contains(cardId)) return false;
            Owned.Add(cardId);
            return true;
        }

        public int OwnedCount => Owned != null ? Owned.Count : 0;

        // ---------------------------------------------------------------- コイン

        public void AddCoins(int amount)
        {
            // Example: 99,999,990 + 100 = 100,000,090 in long, clamped to 99,999,999. Example: 50
            // + (-80) = -30, floored to 0.
            long v = (long)Coins + amount;
            if (v < 0) v = 0;
            if (v > MaxCoins) v = MaxCoins;
            Coins = (int)v;
        }

        // ---------------------------------------------------------------- Myデッキスロット

        /// <summary>新しいデッキを空きスロットに追加する。空きがあれば true。</summary>
        public bool TryAddDeck(MyDeck deck)
        {
            if (deck == null) return false;
            if (Decks == null) Decks = new List<MyDeck>();
            // Once three decks are stored, this returns false and leaves the list unchanged.
            if (Decks.Count >= MaxMyDecks) return false;
            Decks.Add(deck);
            return true;
        }

        /// <summary>指定スロットのデッキを差し替える。空きスロットなら追加する。</summary>
        public bool SetDeck(int slot, MyDeck deck)
        {
            if (deck == null) return false;
            if (Decks == null) Decks = new List<MyDeck>();
            // Range is checked against the slot limit first, before the current deck count.
            if (slot < 0 || slot >= MaxMyDecks) return false;
            // 間に空きスロットを作らず、未配置のスロットへは末尾だけ追加できる。
            if (slot > Decks.Count) return false;
            // With two decks, slot 2 appends and slots 0–1 replace. With one deck, slot 2 is
            // refused by the gap check above.
            if (slot == Decks.Count) Decks.Add(deck);
            else Decks[slot] = deck;
            return true;
        }

        public bool RemoveDeck(int slot)
        {
            if (Decks == null || slot < 0 || slot >= Decks.Count) return false;
            // RemoveAt shifts later decks down one slot, so the indices of the decks after it
            // change.
            Decks.RemoveAt(slot);
            return true;
        }

        // ---------------------------------------------------------------- ストーリー進捗

        public bool IsStageCleared(string stageId) => stageId != null && StoryCleared != null && StoryCleared.Contains(stageId);

        /// <summary>挑戦できるか。クリア済み、最初の戦い、または前の戦いを勝っていれば挑める。</summary>
        public bool IsStageUnlocked(string stageId)
        {
            // An id unknown to StoryData is never unlocked, even if it sits in StoryCleared.
            if (!StoryData.TryGetStage(stageId, out var stage)) return false;
            if (IsStageCleared(stageId)) return true;
            var prev = StoryData.PreviousStage(stageId);
            // A null previous stage means the very first stage. StageList runs across chapters, so
            // 2-1 opens only after 1-5 is cleared.
            return prev == null || IsStageCleared(prev.Id);
        }

        /// <summary>勝ったときに記録する。はじめてのクリアなら true。</summary>
        public bool MarkStageCleared(string stageId)
        {
            // Unknown ids are not recorded and return false, the same result as a repeat clear.
            if (!StoryData.TryGetStage(stageId, out var _)) return false;
            if (StoryCleared == null) StoryCleared = new List<string>();
            if (StoryCleared.Contains(stageId)) return false;
            StoryCleared.Add(stageId);
            return true;
        }

        // --------------------------------------------------------

        public void Normalize()
        {
            // Clamps counters to their ranges before the lists are rebuilt.
            if (Coins < 0) Coins = 0;
            if (Coins > MaxCoins) Coins = MaxCoins;
            if (Shards < 0) Shards = 0;
            if (PityCount < 0) PityCount = 0;
            // Pity is capped at the banner limit, so an oversized saved value cannot go past it.
            if (PityCount > GachaBanner.MaxPityLimit) PityCount = GachaBanner.MaxPityLimit;
            if (TotalPulls < 0) TotalPulls = 0;
            // 0 means unset and is kept; any other value that GameDay.IsValid rejects resets to 0.
            if (LoginLastDay != 0 && !GameDay.IsValid(LoginLastDay)) LoginLastDay = 0;
            if (LoginStreak < 0) LoginStreak = 0;
            if (LoginTotal < 0) LoginTotal = 0;
            if (FreePullLastDay != 0 && !GameDay.IsValid(FreePullLastDay)) FreePullLastDay = 0;
            if (FreePullCount < 0) FreePullCount = 0;
            // Free tickets are stored between 0 and 10.
            if (FreePullCount > 10) FreePullCount = 10;

            // Rebuilds the claim list from valid ids, keeping the first occurrence of each.
            var cleanC = new List<string>();
            if (ClaimedCampaigns != null)
                foreach (var c in ClaimedCampaigns)
                    if (DalneLio.Core.Net.NewsRules.IsValidId(c) ||
                        DalneLio.Core.Net.AuthRules.IsValidWelcomeClaim(c))
                        if (!cleanC.Contains(c)) cleanC.Add(c);
            // Campaigns.TrimClaimed receives the filtered list before it replaces
            // ClaimedCampaigns.
            Campaigns.TrimClaimed(cleanC);
            ClaimedCampaigns = cleanC;

            // Rebuilds Owned from known card ids without duplicates, keeping the first-seen order.
            var cleanOwned = new List<string>();
            if (Owned != null)
                foreach (var id in Owned)
                    if (CardDatabase.TryGet(id, out _) && !cleanOwned.Contains(id)) cleanOwned.Add(id);
            Owned = cleanOwned;
            // Run after the rebuild so that any starter card missing from a loaded save is
            // restored; AddOwned skips the ones already present.
            GrantStarters();

            var cleanDecks = new List<MyDeck>();
            if (Decks != null)
                foreach (var deck in Decks)
                {
                    if (deck == null) continue;
                    // Null entries are skipped and do not use up a slot; anything past the third
                    // valid deck is dropped.
                    if (cleanDecks.Count >= MaxMyDecks) break;
                    if (deck.Name == null) deck.Name = "";
                    if (deck.LeaderId == null) deck.LeaderId = "";
                    var cards = new List<string>();
                    if (deck.Cards != null)
                        foreach (var id in deck.Cards) if (CardDatabase.TryGet(id, out _)) cards.Add(id);
                    deck.Cards = cards;
                    // The deck objects are repaired in place rather than copied.
                    cleanDecks.Add(deck);
                }
            Decks = cleanDecks;

            // Keeps stage ids that StoryData knows, each once.
            var cleared = new List<string>();
            if (StoryCleared != null)
                foreach (var stageId in StoryCleared)
                    if (StoryData.TryGetStage(stageId, out _) && !cleared.Contains(stageId)) cleared.Add(stageId);
            StoryCleared = cleared;
            var seenRead = new List<string>();
            if (StoryRead != null)
                foreach (var key in StoryRead)
                    if (StoryReadLog.IsValidKey(key) && !seenRead.Contains(key)) seenRead.Add(key);
            StoryRead = seenRead;

            // Receives the whole profile, so it can adjust TutorialStep and TutorialSkipped
            // together.
            TutorialProgress.Normalize(this);
            if (RegisterPromptAtMin < 0) RegisterPromptAtMin = 0;
            if (RegisterPromptLater < 0) RegisterPromptLater = 0;
            Version = CurrentVersion;
        }

        /// <summary>ディープコピー。</summary>
        public PlayerProfile Clone()
        {
            // Every list is new, so changes to the clone's lists leave this profile untouched;
            // null lists become empty lists.
            var clone = new PlayerProfile
            {
                Version = Version,
                Coins = Coins,
                Owned = new List<string>(Owned ?? new List<string>()),
                Shards = Shards,
                PityCount = PityCount,
                TotalPulls = TotalPulls,
                Decks = new List<MyDeck>(),
                StoryCleared = new List<string>(StoryCleared ?? new List<string>()),
                LoginLastDay = LoginLastDay,
                LoginStreak = LoginStreak,
                LoginTotal = LoginTotal,
                FreePullLastDay = FreePullLastDay,
                FreePullCount = FreePullCount,
                ClaimedCampaigns = new List<string>(ClaimedCampaigns ?? new List<string>()),
                TutorialStep = TutorialStep,
                TutorialSkipped = TutorialSkipped,
                TipsSeen = new List<string>(TipsSeen ?? new List<string>()),
                StoryRead = new List<string>(StoryRead ?? new List<string>()),
                RegisterPromptAtMin = RegisterPromptAtMin,
                RegisterPromptLater = RegisterPromptLater,
            };
            // Null deck entries are dropped from the copy; each remaining deck is copied through
            // MyDeck.Clone.
            if (Decks != null) foreach (var deck in Decks) if (deck != null) clone.Decks.Add(deck.Clone());
            return clone;
        }

        /// <summary>
        /// AddOwned's duplicate check makes repeated calls harmless, which is why Normalize can
        /// call this every time.
        /// </summary>
        private void GrantStarters()
        {
            foreach (var def in CardDatabase.Permanent)
                if (RarityNames.IsStarter(def.Rarity)) AddOwned(def.Id);
        }
    }
}
