/*
 * Version rules and deck handling for online play. NetProtocol decides which client protocol
 * versions are accepted and which app version to assume for older clients. NetDeck converts decks
 * between DeckDefinition, MyDeck and DeckDto and checks a DeckDto against the deck rules and the
 * built-in card database. It turns a DeckDto into a DeckDefinition through TryBuild only when that
 * check passes.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    public static class NetProtocol
    {
        /// <summary>プロトコルの版。</summary>
        public const int Version = 2;
        /// <summary>受け入れる最小の版。</summary>
        public const int MinSupported = 1;
        /// <summary>カード定義を運ぶ版。</summary>
        public const int CardDefinitions = 2;

        /// <summary>appVersion を送ってこない古い端末に当てる版。</summary>
        public const string LastLegacyAppVersion = "0.3.0";

        /// <summary>送られたアプリ版。空なら protocol から決める。</summary>
        public static string EffectiveAppVersion(int protocol, string appVersion)
        {
            string v = (appVersion ?? "").Trim();
            if (v.Length > 0) return v;
            // Only a protocol below 2 gets the legacy app version; a protocol-2 client that sends
            // nothing is left with an empty string. Example: (1, "  ") gives "0.3.0", while (2, "
            // ") gives "".
            return protocol >= 2 ? "" : LastLegacyAppVersion;
        }

        /// <summary>clientVersion が serverMin〜serverMax に含まれるときに限ります。</summary>
        public static bool Accepts(int clientVersion, int serverMin, int serverMax)
        {
            // Both ends are inclusive: with range 1 to 2, clients 1 and 2 pass and 3 fails.
            return clientVersion >= serverMin && clientVersion <= serverMax;
        }
    }

    /// <summary>
    /// 対戦に出すデッキの変換と検証。
    /// </summary>
    public static class NetDeck
    {
        public const string OnlineDeckId = "online";
        /// <summary>デッキ名の上限（コードポイント数）。</summary>
        public const int MaxDeckNameLength = 16;

        public const string UnknownCardMessage =
            "サーバーがまだ知らないキャラが入っています。別のデッキを選ぶか、しばらく待ってからためしてください";
        public const string UnreleasedMessage =
            "まだ公開されていないキャラが入っています。別のデッキを選んでください";

        /// <summary>
        /// デッキ定義からの変換。
        /// </summary>
        public static DeckDto FromDefinition(DeckDefinition deck)
        {
            if (deck == null) throw new ArgumentNullException("deck");
            var dto = new DeckDto
            {
                name     = deck.Name ?? "",
                leaderId = deck.LeaderId ?? "",
            };
            // The ids are appended into the DTO's own list, so the DTO does not share the source
            // list.
            if (deck.Cards != null) dto.cards.AddRange(deck.Cards);
            return dto;
        }

        /// <summary>
        /// プレイヤーのデッキからの変換。
        /// </summary>
        public static DeckDto FromMyDeck(MyDeck deck)
        {
            if (deck == null) throw new ArgumentNullException("deck");
            var dto = new DeckDto
            {
                name     = deck.Name ?? "",
                leaderId = deck.LeaderId ?? "",
            };
            if (deck.Cards != null) dto.cards.AddRange(deck.Cards);
            return dto;
        }

        /// <summary>
        /// 送られてきたデッキをデッキ定義にする。
        /// 名前は NetText.SanitizeName で <see cref="MaxDeckNameLength"/> まで。空なら「デッキ」。
        /// </summary>
        public static DeckDefinition ToDefinition(DeckDto dto, string id = OnlineDeckId)
        {
            if (dto == null) throw new ArgumentNullException("dto");
            // The name is cut to MaxDeckNameLength (16) code points by NetText, and a fixed
            // default is used when nothing remains.
            string name = NetText.SanitizeName(dto.name, MaxDeckNameLength);
            if (name.Length == 0) name = "デッキ";
            // The card ids are copied, so later changes to dto.cards do not reach the definition;
            // a null list becomes empty.
            var cards = new List<string>(dto.cards ?? new List<string>());
            return new DeckDefinition(id, name, dto.leaderId ?? "", cards, "");
        }

        /// <summary>
        /// 対戦に出してよいか調べる。枚数・未知のカード・未公開・同じカードの枚数・
        /// リーダーを見る。
        /// </summary>
        public static DeckValidation Validate(DeckDto deck)
        {
            DeckValidation v = new DeckValidation();
            // A null deck reports a single TooFewCards problem and returns at once; every other
            // check below adds problems without stopping.
            if (deck == null) { v.Add(DeckProblem.TooFewCards, "デッキがありません", ""); return v; }
            List<string> cards = (deck.cards != null) ? deck.cards : new List<string>();

            // The message states the exact difference between the card count and
            // DeckRules.DeckSize, in either direction.
            if (cards.Count < DeckRules.DeckSize) v.Add(DeckProblem.TooFewCards, "あと" + (DeckRules.DeckSize - cards.Count) + "枚必要です", "");
            else if (cards.Count > DeckRules.DeckSize) v.Add(DeckProblem.TooManyCards, "" + (cards.Count - DeckRules.DeckSize) + "枚多すぎます", "");

            var seen = new List<string>();
            foreach (string cardId in cards)
            {
                // seen ensures each distinct id is checked once, so a repeated card yields at most
                // one problem of each kind.
                if (seen.Contains(cardId)) continue;
                seen.Add(cardId);

                CardDefinition def;
                if (!CardDatabase.TryGetBuiltIn(cardId, out def))
                {
                    v.Add(DeckProblem.UnknownCard, UnknownCardMessage, cardId);
                    // Unknown ids skip the release and copy checks, since there is no definition
                    // to read.
                    continue;
                }
                if (!def.Released)
                    v.Add(DeckProblem.Unreleased, UnreleasedMessage, cardId);

                int copies = 0;
                // Copies are counted over the whole list; an id above DeckRules.MaxCopies reports
                // TooManyCopies once, carrying that id.
                foreach (string other in cards) if (other == cardId) copies++;
                if (copies > DeckRules.MaxCopies)
                    v.Add(DeckProblem.TooManyCopies, def.ShortName + "は2枚までです", cardId);
            }

            string leader = deck.leaderId;
            // The leader must be named and must also appear among the deck's cards.
            if (string.IsNullOrEmpty(leader)) v.Add(DeckProblem.NoLeader, "リーダーを選んでください", "");
            else if (!cards.Contains(leader)) v.Add(DeckProblem.LeaderNotInDeck, "リーダーがデッキにいません", leader);

            return v;
        }

        public static bool IsValid(DeckDto deck) { return Validate(deck).IsValid; }

        /// <summary>
        /// 検証に通れば定義まで作る。通らなければ definition は null。
        /// </summary>
        public static bool TryBuild(DeckDto deck, string id,
                                    out DeckDefinition definition, out DeckValidation validation)
        {
            validation = Validate(deck);
            definition = null;
            // The definition is built only after validation passes; on failure it stays null and
            // validation holds the problems.
            if (!validation.IsValid) return false;
            definition = ToDefinition(deck, id);
            return definition != null;
        }
    }

}
