/*
 * Plain serializable request and response bodies for the HTTP side: registration, following by
 * code, user lists, error bodies, feedback and gacha pickups. Alongside them sits MatchUpdate, the
 * in-process result MatchCore returns from a play, timeout, tick or forfeit. The serializable
 * classes hold only public fields with non-null defaults. MatchUpdate holds per-seat messages that
 * a caller picks out with AppliedFor and GameOverFor.
 */
using System;
using System.Collections.Generic;

/*
 * ---------------------------------------------------------------------------
 * HTTP のリクエスト／レスポンス本文を表す DTO 集。
 *
 * リアルタイム対戦で運ぶもの（MatchStart・Applied・GameOver …）は
 * ProtocolDtos.cs。
 * ---------------------------------------------------------------------------
 */

namespace DalneLio.Core.Net
{
    // ------------- 開催中の催し（ガチャ） -------------

    [Serializable]
    public sealed class GachaPickupDto
    {
        public string cardId = "";
        public int weight = 1;
    }

    // ------------- プレイヤー名・登録 -------------

    [Serializable]
    public sealed class NameRequest
    {
        public string name = "";
    }

    [Serializable]
    public sealed class RegisterResponse
    {
        public string userId = "";
        public string token = "";
        public string code = "";
        public string name = "";
    }

    // ------------- 参加コードによるフォロー -------------

    [Serializable]
    public sealed class FollowRequest
    {
        /// <summary>相手の参加コード</summary>
        public string code = "";
    }

    /// <summary>ユーザー一覧。</summary>
    [Serializable]
    public sealed class UserListDto
    {
        public List<UserDto> users = new List<UserDto>();
    }

    // ------------- REST レスポンスの共通部 -------------

    /// <summary>失敗時の本文（code／message の 2 欄）。</summary>
    [Serializable]
    public sealed class HttpErrorDto
    {
        public string code = "";
        public string message = "";
    }

    [Serializable]
    public sealed class FeedbackRequest
    {
        /// <summary>request | bug | other</summary>
        public string kind = "";
        public string text = "";
        /// <summary>game | web ほか</summary>
        public string source = "";
        public string version = "";
        public string os = "";
        public string website = "";
    }

    [Serializable]
    public sealed class FeedbackResponse
    {
        public long id;
    }

    /// <summary>
    /// ApplyPlay / Tick の結果。Ok=false のときは Error にコードと日本語文が入り、
    /// Applied／GameOver は null。
    /// </summary>
    public sealed class MatchUpdate
    {
        /// <summary>
        /// Ok is false only in results built by Fail; every other result MatchCore builds sets it
        /// true, including a forfeit that carries GameOver but no Applied.
        /// </summary>
        public bool         Ok;
        public ErrorMsg     Error;
        /// <summary>
        /// Stays -1 for failures and forfeits; Apply sets it to the seat whose move was played,
        /// whether the player's own or a timeout substitute.
        /// </summary>
        public int          Seat = -1;
        public bool         ByTimeout;
        public List<BattleEvent> Events = new List<BattleEvent>();

        /// <summary>席Index ごとに値が違います。</summary>
        public AppliedMsg[] Applied;
        public GameOverMsg[] GameOver;

        /// <summary>
        /// True whenever GameOver is set, which happens both on a forfeit and on an applied move
        /// that ends the game.
        /// </summary>
        public bool IsOver { get { return GameOver != null; } }

        /// <summary>
        /// The seat indexes the two-element array MatchCore builds, where each index holds that
        /// seat's own view; the result is null when nothing was applied.
        /// </summary>
        public AppliedMsg AppliedFor(int seat) { return Applied != null ? Applied[seat] : null; }
        public GameOverMsg GameOverFor(int seat) { return GameOver != null ? GameOver[seat] : null; }

        /// <summary>
        /// Leaves Applied and GameOver null, Seat at -1 and Events empty, so a failed result only
        /// carries Error.
        /// </summary>
        internal static MatchUpdate Fail(string code, string message)
        {
            return new MatchUpdate
            {
                Ok = false,
                Error = new ErrorMsg { code = code, message = message },
            };
        }
    }
}
