/*
 * These tests check the converters between core data and transfer objects. Card definitions must
 * survive a round trip unchanged, and bad ids or unknown values must be rejected or defused. A
 * game state is encoded from seat 1's point of view with the opponent's hand hidden, and event
 * seats are mirrored. The tests also check that version strings compare by number, that news links
 * are checked by resolved path, and that the art manifest's JSON survives a round trip and gives
 * fixed error messages.
 */
using System.Linq;
using DalneLio.Core;
using DalneLio.Core.Art;
using DalneLio.Core.Net;
using DalneLio.Core.Update;
using Xunit;

namespace DalneLio.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// A null skill gives "-", so an absent skill matches only another absent skill. Describe()
        /// is part of the signature, so a changed value also shows up in the generated text.
        /// </summary>
        static string Sig(SkillDef k) => k == null ? "-" : $"{k.Effect}/{k.Value}/{k.Turns}/{k.Condition}/{k.ConditionValue}/{k.Describe()}";

        /// <summary>
        /// The signature joins every scalar field with all three skills, so a round trip that loses
        /// or alters any of them makes the strings differ.
        /// </summary>
        static string Sig(CardDefinition c) => string.Join("|", c.Id, c.Name, c.ShortName, c.Element, c.Role, c.Power, c.Rarity,
            c.Released, c.Limited, c.Flavor, Sig(c.PlaceSkill), Sig(c.ComboSkill),
            c.LeaderSkill == null ? "-" : $"{c.LeaderSkill.Effect}/{c.LeaderSkill.Percent}/{c.LeaderSkill.Element}/{c.LeaderSkill.Describe()}");

        [Fact]
        public void CardDefCodec_RoundTripsEveryCard()
        {
            // Each card is encoded to a DTO and decoded back, and its signature must be unchanged.
            Assert.All(CardDatabase.All, card => Assert.Equal(Sig(card), Sig(CardDefCodec.FromDto(CardDefCodec.ToDto(card)))));
        }

        [Fact]
        public void CardDefCodec_DropsBadIdsAndDefusesUnknownValues()
        {
            // An id that the codec refuses drops the whole card: FromDto gives null rather than a
            // partial definition.
            Assert.Null(CardDefCodec.FromDto(new CardDefDto { id = "Bad-Id" }));
            var d = CardDefCodec.ToDto(CardDatabase.Get("a_mio"));
            d.placeSkill.effect = "Teleport";
            d.placeSkill.text = "";
            d.element = "1";
            d.name = "<b>ミオ</b>";
            var c = CardDefCodec.FromDto(d);
            // An unknown effect with empty text becomes SkillEffect.None with a fixed fallback
            // text, instead of failing the card.
            Assert.Equal((SkillEffect.None, "（このアプリの版では説明を出せないスキル）"), (c.PlaceSkill.Effect, c.PlaceSkill.Text));
            Assert.Equal(Element.Flame, c.Element);   // 数字の値は受けない
            // Only the angle brackets are removed, not the tag letters, so "<b>ミオ</b>" becomes
            // "bミオ/b".
            Assert.Equal("bミオ/b", c.Name);
        }

        [Fact]
        public void StateCodec_SeatOneSeesItselfAsZeroWithTheOpponentHandHidden()
        {
            var s = GameEngine.CreateGame(GameEngineTests.Mono("f_ryuu"), GameEngineTests.Mono("g_kogarashi"), 1, 0);
            var dto = StateCodec.Encode(s, 1);
            Assert.Equal(0, dto.cellOwners[3 * 8 + 3]);   // (3,3) は席 1 の駒
            Assert.Equal(1, dto.cellOwners[3 * 8 + 4]);
            Assert.Equal((1, "CPU", "あなた"), (dto.current, dto.players[0].name, dto.players[1].name));
            Assert.Equal(4, dto.players[0].hand.Count);
            // The opponent's hand is sent as hidden: its list is empty, and only handCount still
            // tells how many cards it holds.
            Assert.Equal((true, 0, 4), (dto.players[1].handHidden, dto.players[1].hand.Count, dto.players[1].handCount));
            Assert.Equal(0, dto.rngState);

            var back = StateCodec.Decode(dto);
            Assert.Equal(("CPU", 8400, 1), (back.Players[0].Name, back.Players[0].Hp, back.Current));
            // On decode, the hidden hand comes back as four cards, matching handCount.
            Assert.Equal(new[] { "f_ryuu", "f_ryuu", "f_ryuu", "f_ryuu" }, back.Players[1].Hand);
        }

        [Theory]
        [InlineData(BattleEventType.PoisonTick)]
        [InlineData(BattleEventType.StatusApplied)]
        [InlineData(BattleEventType.CrestLit)]
        [InlineData(BattleEventType.CrestStrike)]
        public void StateCodec_MirrorsSeatTargetsForSeatOne(BattleEventType type)
        {
            var e = new BattleEvent { Type = type, Actor = 0, Target = 1 };
            var dto = StateCodec.EncodeEvent(e, 1);
            // Encoding for seat 1 swaps seat numbers: actor 0 and target 1 become 1 and 0. Mirror
            // swaps them back on the DTO, and also swaps them on a raw event.
            Assert.Equal((1, 0), (dto.actor, dto.target));
            StateCodec.Mirror(dto);
            Assert.Equal((0, 1), (dto.actor, dto.target));
            Assert.Equal(0, StateCodec.Mirror(e).Target);
        }

        [Fact]
        public void StateCodec_KeepsNonSeatTargetsAndNoOwner()
        {
            // TurnStart's target is not a seat, so it is kept as 1. A target of -1 (no owner) also
            // stays unchanged.
            Assert.Equal(1, StateCodec.EncodeEvent(new BattleEvent { Type = BattleEventType.TurnStart, Target = 1 }, 1).target);
            Assert.Equal(-1, StateCodec.EncodeEvent(new BattleEvent { Type = BattleEventType.CrestLit, Target = -1 }, 1).target);
        }

        [Fact]
        public void SemVer_ComparesNumerically()
        {
            Assert.True(SemVer.TryParse("1.4.9", out var a));
            Assert.True(SemVer.TryParse("v1.4.10", out var b));
            // Parts compare as numbers: 10 > 9, though as text "1.4.10" sorts before "1.4.9". The
            // leading "v" is accepted and dropped by ToString.
            Assert.True(a < b);
            Assert.Equal("1.4.10", b.ToString());
            Assert.True(SemVer.TryParse("1.4.10", out var c) && c == b);
        }

        [Theory]
        [InlineData("")]
        [InlineData("1.2")]
        [InlineData("1..3")]
        [InlineData("1.2.x")]
        [InlineData("1234567890.0.0")]
        public void SemVer_RefusesBadText(string text)
        {
            // Refused cases: empty text, only two parts, an empty part, a non-digit part, and a
            // ten-digit part.
            Assert.False(SemVer.TryParse(text, out _));
        }

        [Theory]
        [InlineData("https://news.example/dalnelio-releases/v1.2.0", true)]
        [InlineData("https://news.example/dalnelio-releases/../elsewhere", false)]
        public void NewsLink_IsAllowedOnlyWhenItResolvesUnderTheAllowedPath(string url, bool allowed)
        {
            // The ".." segment resolves outside the allowed prefix, so a link that starts with
            // that prefix as text is still refused.
            Assert.Equal(allowed, NewsRules.IsAllowedLink(url));
        }

        [Fact]
        public void ArtManifest_RoundTripsAndRefusesBrokenJson()
        {
            var m = new ArtManifest { version = 3, generatedAt = "2026-03-12" };
            m.Upsert(new ArtFileEntry { name = "portraits/f_kaen.png", hash = "ab12", size = 2048, url = "https://a.example/\"x\"" });
            m.Upsert(new ArtFileEntry { name = "poses/a_mio.png", hash = "cd34", size = 0, url = "" });
            string json = ArtManifestCodec.Write(m);
            Assert.True(ArtManifestCodec.TryParse(json, out var back, out var error), error);
            Assert.Equal((3, "2026-03-12", 2), (back.version, back.generatedAt, back.files.Count));
            Assert.Equal(("ab12", 2048L, "https://a.example/\"x\""), (back.Find("portraits/f_kaen.png").hash, back.files[0].size, back.files[0].url));
            // Writing the parsed manifest gives the same JSON, so the quotes inside the url, the
            // zero size and the empty url all survive escaping and parsing.
            Assert.Equal(json, ArtManifestCodec.Write(back));

            // Truncated JSON fails with a null manifest and a prefixed error. A top-level array
            // fails with its own message.
            Assert.False(ArtManifestCodec.TryParse("{\"version\": 1,", out var none, out error));
            Assert.Null(none);
            Assert.StartsWith("目録の JSON を読めません（", error);
            Assert.False(ArtManifestCodec.TryParse("[]", out _, out error));
            Assert.Equal("目録の外側がオブジェクトではありません", error);
        }
    }
}
