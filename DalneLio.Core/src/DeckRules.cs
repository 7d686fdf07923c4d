using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>One reason a deck is not ready to fight with.</summary>
    public sealed class DeckIssue
    {
        public DeckProblem Problem;
        public string CardId = "";
        public string Message = "";
    }

    /// <summary>
    /// Everything wrong with a deck, collected together. One issue is normally enough to stop a battle,
    /// but the builder wants to show them all at once rather than one per attempt.
    /// </summary>
    public sealed class DeckValidation
    {
        public readonly List<DeckIssue> Issues = new List<DeckIssue>();

        public bool IsValid { get { return Issues.Count == 0; } }

        /// <summary>The first issue's message, or empty when the deck is valid.</summary>
        public string FirstMessage { get { return Issues.Count > 0 ? Issues[0].Message : ""; } }

        public bool Has(DeckProblem problem)
        {
            foreach (var issue in Issues) if (issue.Problem == problem) return true;
            return false;
        }

        internal void Add(DeckProblem problem, string message, string cardId = "")
        {
            Issues.Add(new DeckIssue { Problem = problem, Message = message, CardId = cardId ?? "" });
        }
    }

    /// <summary>
    /// The rules for a player built deck, kept as pure decisions so they can be checked without the UI.
    /// </summary>
    public static class DeckRules
    {
        public const int DeckSize = 16;
        public const int MaxCopies = 2;

        /// <summary>Id prefix for a player deck battle, so a reward can be recorded against the right slot.</summary>
        public const string MyDeckIdPrefix = "my";

        /// <summary>
        /// Check a deck against what the player owns and against the rules, listing every problem. A null
        /// profile is a programming error (there is always one), not something a deck can get wrong.
        /// </summary>
        public static DeckValidation Validate(MyDeck deck, PlayerProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");

            var v = new DeckValidation();
            var picked = deck != null && deck.Cards != null ? deck.Cards : new List<string>();

            // Size problems are exclusive: a deck is either too small or too large, never both.
            if (picked.Count < DeckSize) v.Add(DeckProblem.TooFewCards, "あと" + (DeckSize - picked.Count) + "枚必要です");
            else if (picked.Count > DeckSize) v.Add(DeckProblem.TooManyCards, (picked.Count - DeckSize) + "枚多すぎます");

            // A list is enough here since a deck holds at most a few dozen ids.
            var reported = new List<string>();
            foreach (var id in picked)
            {
                if (reported.Contains(id)) continue; // One message per card, not one per copy.
                reported.Add(id);

                CardDefinition def;
                if (!CardDatabase.TryGet(id, out def))
                {
                    // An unknown id skips the ownership and copy checks, which need its definition
                    // for the message.
                    v.Add(DeckProblem.UnknownCard, "知らないキャラが入っています", id);
                    continue;
                }
                if (!profile.Owns(id))
                    v.Add(DeckProblem.NotOwned, "未所持の" + def.ShortName + "が入っています", id);
                // deck cannot be null here: a null deck gives an empty picked list and the loop
                // never runs.
                if (deck.CountOf(id) > MaxCopies)
                    v.Add(DeckProblem.TooManyCopies, def.ShortName + "は" + MaxCopies + "枚までです", id);
            }

            // The leader is checked against the deck even when other issues exist, so every
            // problem is listed together.
            var leaderId = deck == null ? null : deck.LeaderId;
            if (string.IsNullOrEmpty(leaderId)) v.Add(DeckProblem.NoLeader, "リーダーを選んでください");
            else if (!picked.Contains(leaderId)) v.Add(DeckProblem.LeaderNotInDeck, "リーダーがデッキにいません", leaderId);

            return v;
        }

        /// <summary>True when the deck may be used for a battle.</summary>
        public static bool IsPlayable(MyDeck deck, PlayerProfile profile)
        {
            return Validate(deck, profile).IsValid;
        }

        /// <summary>
        /// Whether one more of <paramref name="cardId"/> could be added to <paramref name="deck"/> right
        /// now: it must exist, be owned, fit in the sixteen and not be a third copy.
        /// </summary>
        public static bool CanAdd(MyDeck deck, string cardId, PlayerProfile profile)
        {
            return AddBlockReason(deck, cardId, profile) == null;
        }

        /// <summary>
        /// Why <paramref name="cardId"/> cannot be added, or null when it can. The first problem only,
        /// because adding needs one answer to show, not a list.
        /// </summary>
        public static string AddBlockReason(MyDeck deck, string cardId, PlayerProfile profile)
        {
            if (deck == null) throw new ArgumentNullException("deck");
            if (profile == null) throw new ArgumentNullException("profile");

            CardDefinition def;
            if (!CardDatabase.TryGet(cardId, out def)) return "知らないキャラです";
            if (!profile.Owns(cardId)) return "まだ持っていません";
            // A null card list counts as empty, so it never blocks on size.
            if (deck.Cards != null && deck.Cards.Count >= DeckSize) return "デッキがいっぱいです";
            // At MaxCopies of 2, this blocks the third copy; the check is >= because it asks about
            // adding one more.
            if (deck.CountOf(cardId) >= MaxCopies) return def.ShortName + "は" + MaxCopies + "枚までです";

            return null;
        }

        /// <summary>The element id a player deck battle is recorded under. One id per slot.</summary>
        public static string MyDeckId(int slot)
        {
            // Slot 0 gives "my0", slot 2 gives "my2".
            return MyDeckIdPrefix + slot;
        }

        /// <summary>
        /// Turn a player built deck into the value the battle engine plays. The list order
        /// is the opening hand order, so it is preserved exactly as the player arranged it.
        /// </summary>
        /// <remarks>
        /// If the saved leader is somehow missing from the list, the first card stands in rather than the
        /// battle failing to start. Validation catches that case before a battle is ever offered.
        /// </remarks>
        public static DeckDefinition ToDeckDefinition(MyDeck deck, string id)
        {
            if (deck == null) throw new ArgumentNullException("deck");

            // Copied so later edits to the player's deck cannot change a battle already built from
            // it.
            var cards = new List<string>(deck.Cards ?? new List<string>());
            if (cards.Count == 0) throw new ArgumentException("デッキが空です", "deck");

            var leader = string.IsNullOrEmpty(deck.LeaderId) || !cards.Contains(deck.LeaderId)
                ? cards[0] : deck.LeaderId;
            var name = string.IsNullOrEmpty(deck.Name) ? "マイデッキ" : deck.Name;

            return new DeckDefinition(id, name, leader, cards, "自分で組んだデッキ。");
        }

        /// <summary>
        /// Build the battle deck for a slot of a profile, or report why it cannot be built.
        /// </summary>
        public static bool TryBuild(MyDeck deck, PlayerProfile profile, string id,
            out DeckDefinition definition, out DeckValidation validation)
        {
            validation = Validate(deck, profile);
            // The definition is built only after validation passes, so ToDeckDefinition's fallback
            // leader and empty-deck throw are not reached through this path.
            definition = validation.IsValid ? ToDeckDefinition(deck, id) : null;
            return definition != null;
        }

        /// <summary>
        /// Build the battle deck for <paramref name="slot"/> of a profile, using the battle id for that
        /// slot: 'my' plus its zero based slot.
        /// </summary>
        public static bool TryBuildFromProfile(PlayerProfile profile, int slot,
            out DeckDefinition definition, out DeckValidation validation)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            if (profile.Decks == null || slot < 0 || slot >= profile.Decks.Count)
                throw new ArgumentOutOfRangeException("slot");

            return TryBuild(profile.Decks[slot], profile, MyDeckId(slot), out definition, out validation);
        }

        /// <summary>
        /// Suggest a sixteen card deck from what the player owns, trying to follow the element they
        /// picked while keeping anything else they own to fill the rest. Only cards from the collection
        /// are proposed.
        /// </summary>
        public static MyDeck AutoBuild(PlayerProfile profile, Element element, Rng rng = null, string name = null)
        {
            if (profile == null) throw new ArgumentNullException("profile");

            var owned = new List<CardDefinition>();
            foreach (var def in CardDatabase.All) if (profile.Owns(def.Id)) owned.Add(def);

            // How strong each card is, with a little randomness when a generator is given so repeated
            // suggestions vary.
            var score = new Dictionary<string, double>();
            // Random jitter of up to 60 is small beside the 250 per rarity step, so it reorders
            // mostly cards of the same rarity.
            foreach (var def in owned) score[def.Id] = Strength(def) + (rng == null ? 0 : rng.NextDouble() * 60);

            var own = new List<CardDefinition>();
            var other = new List<CardDefinition>();
            foreach (var def in owned) (def.Element == element ? own : other).Add(def);

            Comparison<CardDefinition> byScore = (a, b) =>
            {
                int c = score[b.Id].CompareTo(score[a.Id]);
                // Equal scores fall back to ordinal id order so the result is the same on every
                // run without a generator.
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            };
            own.Sort(byScore);
            other.Sort(byScore);

            var picked = new List<CardDefinition>();

            // One healer up front, since an all attack deck loses as often as it wins.
            var healer = own.Find(c => c.Role == Role.Heal);
            // The healer is added before the loop, which then skips it via Contains.
            if (healer != null) picked.Add(healer);

            foreach (var def in own)
            {
                // Up to six cards from the chosen element, leaving at least two places for other
                // elements.
                if (picked.Count >= 6) break;
                if (picked.Contains(def)) continue;
                // At most two healers, so the deck keeps enough attackers.
                if (def.Role == Role.Heal && CountRole(picked, Role.Heal) >= 2) continue;
                picked.Add(def);
            }
            // A healer from another element is taken only when the chosen element had none; this
            // can make seven before the next loop fills to eight.
            if (CountRole(picked, Role.Heal) == 0)
            {
                var heal = other.Find(c => c.Role == Role.Heal);
                if (heal != null) picked.Add(heal);
            }
            foreach (var def in other)
            {
                if (picked.Count >= 8) break;
                if (picked.Contains(def)) continue;
                if (def.Role == Role.Heal && CountRole(picked, Role.Heal) >= 2) continue;
                picked.Add(def);
            }

            // Fill up to eight distinct cards from whatever is left; each goes in twice.
            foreach (var source in new[] { own, other })
                foreach (var def in source)
                {
                    if (picked.Count >= 8) break;
                    if (!picked.Contains(def)) picked.Add(def);
                }

            // Favourite element first so its cards sit at the front of the opening hand.
            picked.Sort((a, b) =>
            {
                bool favA = a.Element == element, favB = b.Element == element;
                if (favA != favB) return favA ? -1 : 1;
                return byScore(a, b);
            });

            var deck = new MyDeck();
            deck.Name = name ?? (ElementRules.JapaneseName(element) + "のおまかせ");
            // Added as two passes rather than interleaved, so the sixteen-card order is the eight
            // picks and then the same eight again, like the presets.
            foreach (var def in picked) deck.Cards.Add(def.Id);
            foreach (var def in picked) deck.Cards.Add(def.Id);
            // No owned cards gives an empty leader, which Validate then reports as NoLeader.
            deck.LeaderId = ChooseLeader(picked, element, score);
            return deck;
        }

        // The card whose leader skill reads strongest among the ones chosen, card strength breaking ties.
        private static string ChooseLeader(List<CardDefinition> picked, Element element, Dictionary<string, double> score)
        {
            CardDefinition best = null;
            double bestScore = double.MinValue;
            foreach (var def in picked)
            {
                // The strength score is divided by 10000 so it only breaks ties; any leader skill
                // bonus (at least 50) outweighs it.
                double s = score[def.Id] / 10000;
                var skill = def.LeaderSkill;
                if (skill != null)
                {
                    switch (skill.Effect)
                    {
                        case LeaderEffect.ElementPowerUp:
                            // A power boost for the deck's chosen element is worth far more than
                            // one for another element: at 20 percent, 420 against 70.
                            s += skill.Element == element ? 400 + skill.Percent : 50 + skill.Percent;
                            break;
                        case LeaderEffect.MaxHpUp: s += 300 + skill.Percent; break;
                        case LeaderEffect.HealUp: s += 200 + skill.Percent / 2.0; break;
                        case LeaderEffect.ComboUp: s += 150 + skill.Percent / 5.0; break;
                    }
                }
                // Strict > keeps the earliest card on an exact tie, so the order of picked
                // decides.
                if (s > bestScore) { bestScore = s; best = def; }
            }
            return best != null ? best.Id : "";
        }

        /// <summary>
        /// Rough strength of a card for autobuild purposes only. Not a ranking the player sees: rarity
        /// weighs heavily, and each skill adds a bonus.
        /// </summary>
        public static double Strength(CardDefinition c)
        {
            // Rarity is cast to its numeric value, each step worth 250. For example rarity 3 with
            // power 120 and both skills gives 750 + 120 + 200 = 1070.
            double s = (int)c.Rarity * 250 + c.Power;
            if (c.PlaceSkill != null) s += 100;
            if (c.ComboSkill != null) s += 100;
            return s;
        }

        private static int CountRole(List<CardDefinition> list, Role role)
        {
            int n = 0;
            foreach (var c in list) if (c.Role == role) n++;
            return n;
        }
    }
}
