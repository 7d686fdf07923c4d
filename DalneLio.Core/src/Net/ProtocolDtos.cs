/*
 * Message types exchanged between client and host in an online match. MsgType names every type
 * string, and each message class presets its type field to one of them. Queue, invite and
 * invite-reply messages carry the protocol number, deck, catalog version and app version that
 * Catalog uses to decide whether two players can be paired. Play, resign and resume address a
 * running match; match_start, applied, game_over, opponent_status and error come from the host,
 * and ping and pong carry only their type.
 */
using System;
using System.Collections.Generic;

/*
 * ---------------------------------------------------------------------------
 * クライアント⇄ホスト間のメッセージ語彙。
 * ---------------------------------------------------------------------------
 */

namespace DalneLio.Core.Net
{
    /// <summary>メッセージの型名。</summary>
    public static class MsgType
    {
        public const string Queue                = "queue";
        public const string CancelQueue          = "cancel_queue";
        public const string Invite               = "invite";
        public const string InviteReply          = "invite_reply";
        public const string Play                 = "play";
        public const string Resign               = "resign";
        public const string Resume               = "resume";
        public const string InviteReceived       = "invite_received";
        public const string InviteResult         = "invite_result";
        public const string MatchStart           = "match_start";
        public const string Applied              = "applied";
        public const string GameOver             = "game_over";
        public const string OpponentStatus       = "opponent_status";
        public const string Error                = "error";
        public const string Ping                 = "ping";
        public const string Pong                 = "pong";

        /// <summary>すべての型名。</summary>
        public static readonly string[] All =
        {
            Queue, CancelQueue, Invite, InviteReply, Play, Resign, Resume,
            InviteReceived, InviteResult, MatchStart, Applied, GameOver,
            OpponentStatus, Error, Ping, Pong,
        };
    }

    /// <summary>
    /// 対戦待ちに入る。
    /// </summary>
    [Serializable]
    public sealed class QueueMsg
    {
        public string type = MsgType.Queue;
        /// <summary>
        /// Checked by Catalog.IsCompatClient; it stays 0 unless the sender sets it, and 0 counts as
        /// a client below protocol 2.
        /// </summary>
        public int    protocol;
        public DeckDto deck = new DeckDto();
        /// <summary>キャラ一覧の版。</summary>
        public string catalogVersion = "";
        /// <summary>アプリの版。</summary>
        public string appVersion = "";
    }

    [Serializable]
    public sealed class CancelQueueMsg
    {
        public string type = MsgType.CancelQueue;
    }

    [Serializable]
    public sealed class InviteMsg
    {
        public string  type = MsgType.Invite;
        public int     protocol;
        public string  toUserId = "";
        public DeckDto deck = new DeckDto();
        public string  catalogVersion = "";
        public string  appVersion = "";
    }

    [Serializable]
    public sealed class InviteReplyMsg
    {
        public string type = MsgType.InviteReply;
        public int    protocol;
        public string inviteId = "";
        public bool   accept;
        public DeckDto deck = new DeckDto();
        public string  catalogVersion = "";
        public string  appVersion = "";
    }

    /// <summary>キャラ一覧の版の照合。</summary>
    public static class Catalog
    {
        /// <summary>
        /// catalogVersion を送ってこない古い端末が話すキャラ一覧の版。
        /// </summary>
        public const string Legacy = "4910da845448";

        public const string MismatchMessage =
            "キャラの一覧が新しくなっています。アプリを更新してから対戦してください";
        public const string OpponentOutdatedMessage =
            "相手のアプリが古いため、対戦できませんでした。相手がアプリを更新すると遊べます";

        /// <summary>
        /// 送られた catalogVersion を解決します。空なら Legacy。
        /// </summary>
        public static string Of(string sent)
        {
            // Null and empty both resolve to Legacy, so a client that omits the field is treated
            // as using the legacy catalog.
            return !string.IsNullOrEmpty(sent) ? sent
                 : Legacy;
        }

        /// <summary>このビルドのキャラ一覧と一致するか。</summary>
        public static bool Matches(string sent)
        {
            // Exact string comparison with this build's CardDatabase.CatalogVersion, after
            // resolving empties.
            return Of(sent) == CardDatabase.CatalogVersion;
        }

        /// <summary>
        /// 一致しないときに返すエラーコード。
        /// </summary>
        public static string MismatchCode(string sent)
        {
            // A client that named a catalog gets catalog_mismatch; one that sent nothing gets
            // bad_deck.
            return !string.IsNullOrEmpty(sent) ? "catalog_mismatch" : "bad_deck";
        }

        /// <summary>カード定義を受け取れる版のクライアントか。</summary>
        public static bool IsCompatClient(int protocol)
        {
            return protocol >= NetProtocol.CardDefinitions;  // ≥ 2
        }

        /// <summary>
        /// 受け入れられるクライアントか。
        /// </summary>
        public static bool Accepts(int protocol, string sentCatalog)
        {
            // A client at protocol 2 or above passes whatever catalog it sent, while an older one
            // passes only if its resolved catalog matches this build. Example: protocol 1 with an
            // empty catalog passes only when CardDatabase.CatalogVersion equals Legacy.
            return IsCompatClient(protocol) || Matches(sentCatalog);
        }

        /// <summary>
        /// 二人とも受け入れられるときだけ対戦を組める。
        /// </summary>
        public static bool CanPair(int protocolA, string catalogA, int protocolB, string catalogB)
        {
            // Each side is checked on its own, and one failing side blocks the pairing.
            return Accepts(protocolA, catalogA) && Accepts(protocolB, catalogB);
        }
    }

    // ------------- クライアント → サーバー -------------

    [Serializable]
    public sealed class PlayMsg
    {
        public string type = MsgType.Play;
        public string matchId = "";
        /// <summary>
        /// MatchCore compares it with Seq, which is State.TurnNumber.
        /// </summary>
        public int    seq;          // 現在の適用済み指し手数。古ければ bad_seq で拒まれる。
        public int    handIndex;
        public int    x;
        public int    y;
    }

    [Serializable]
    public sealed class ResignMsg
    {
        public string type = MsgType.Resign;
        public string matchId = "";
    }

    [Serializable]
    public sealed class ResumeMsg
    {
        public string type = MsgType.Resume;
        public string matchId = "";
    }

    // ------------- サーバー → クライアント -------------

    /// <summary>招待を受けたときの通知</summary>
    [Serializable]
    public sealed class InviteReceivedMsg
    {
        public string  type = MsgType.InviteReceived;
        public string  inviteId = "";
        public UserDto from = new UserDto();
        /// <summary>
        /// Defaults to 30 unless the sender sets another value.
        /// </summary>
        public int     timeoutSeconds = 30;
    }

    /// <summary>
    /// 招待した側への結果。
    /// </summary>
    [Serializable]
    public sealed class InviteResultMsg
    {
        public string type     = MsgType.InviteResult;
        public string inviteId = "";
        public bool   accepted;
        public string reason   = "";
    }

    // ------------- マッチング・戦況 -------------

    /// <summary>
    /// 対局の開始（再接続時を含む）。
    /// </summary>
    [Serializable]
    public sealed class MatchStartMsg
    {
        public string         type     = MsgType.MatchStart;
        public string         matchId  = "";
        /// <summary>相手のユーザー情報。</summary>
        public UserDto        opponent = new UserDto();
        /// <summary>自分の席から見た初期状態。</summary>
        public GameStateDto   state    = new GameStateDto();
        /// <summary>
        /// MatchCore fills turnSeconds with TurnSeconds (60) and sends a deadline of 0 once the
        /// game is over. Resumed starts get no events.
        /// </summary>
        public int            turnSeconds;
        /// <summary>制限時間が切れる締め切り。</summary>
        public long           deadlineMs;
        /// <summary>サーバーの現在時刻。</summary>
        public long           serverNowMs;
        /// <summary>開始時のイベント。resume には入れない。</summary>
        public System.Collections.Generic.List<BattleEventDto> events = new System.Collections.Generic.List<BattleEventDto>();
        /// <summary>
        /// この対局に現れる駒の図鑑情報だけ。
        /// </summary>
        public System.Collections.Generic.List<CardDefDto> cards = new System.Collections.Generic.List<CardDefDto>();
        /// <summary>再接続による開始なら true。</summary>
        public bool           resumed;
    }

    /// <summary>反映された行動の内容。</summary>
    [Serializable]
    public sealed class AppliedMsg
    {
        public string  type = MsgType.Applied;
        public string  matchId = "";
        /// <summary>
        /// MatchCore reads this before applying the move, so for a player's own move it equals the
        /// seq that passed the bad_seq check.
        /// </summary>
        public int     seq;          // 反映された指し手数（<see cref="PlayMsg.seq"/> と比較する）。
        public int     actor;        // 0 = 自分の手、1 = 相手の手。
        /// <summary>
        /// 0 once the game is over.
        /// </summary>
        public long    deadlineMs;   // 次の締め切り。
        public long    serverNowMs;
        public bool    byTimeout;    // 制限時間経過による自動行動のとき true。
        public System.Collections.Generic.List<BattleEventDto> events = new System.Collections.Generic.List<BattleEventDto>();
        public GameStateDto state = new GameStateDto();   // 自分の席から見た次の状態。
    }

    /// <summary>対局終了の通知。</summary>
    [Serializable]
    public sealed class GameOverMsg
    {
        public string type = MsgType.GameOver;
        public string matchId = "";
        /// <summary>
        /// For seat 1, MatchCore passes the winner through StateCodec.MirrorSeat before sending.
        /// </summary>
        public int    winner = -1;             // 0／1 = 勝った席。勝者なしのときは -1。
        /// <summary>
        /// Forfeit can also store any other reason string passed to it, and a null reason becomes
        /// resign.
        /// </summary>
        public string reason = "";             // "hp"／"end"／"timeout"／"resign"。
        /// <summary>
        /// moves counts both seats, while myMoves counts only the recipient's.
        /// </summary>
        public int    moves;
        public int    myMoves;
    }

    /// <summary>対戦相手の接続状態の変わり目。</summary>
    [Serializable]
    public sealed class OpponentStatusMsg
    {
        public string type = MsgType.OpponentStatus;
        public string matchId = "";
        public bool   connected;
        public int    graceSeconds;  // 猶予時間。
    }

    /// <summary>エラー通知。</summary>
    [Serializable]
    public sealed class ErrorMsg
    {
        public string type = MsgType.Error;
        /// <summary>
        /// MatchCore's failures use game_over, not_your_turn, bad_seq and illegal_move here, with
        /// player-facing text in message.
        /// </summary>
        public string code = "";
        public string message = "";
    }

    [Serializable]
    public sealed class PingMsg
    {
        public string type = MsgType.Ping;
    }

    [Serializable]
    public sealed class PongMsg
    {
        public string type = MsgType.Pong;
    }
}
