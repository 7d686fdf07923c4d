/*
 * Describes the online play service: connection state, the player's profile, matchmaking queue and
 * invites, moves within a match, and follow lists. Callers watch its events for changes and server
 * messages. The request methods take callbacks with an OnlineResult, while the match actions
 * return a bool at once.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core.Net;

namespace DalneLio.Game.Online
{
    /// <summary>オンライン対戦の窓口</summary>
    public interface IOnlineService : IDisposable
    {
        /// <summary>
        /// IsFake lets a caller tell implementations apart through the interface alone.
        /// </summary>
        bool IsFake { get; }
        string ServerUrl { get; }
        OnlineConnection Connection { get; }
        string LastError { get; }
        UserDto Me { get; }
        bool InQueue { get; }
        float QueueSeconds { get; }
        string ActiveMatchId { get; }

        /// <summary>
        /// Events carry the typed server messages, so a handler receives the parsed message rather
        /// than raw data.
        /// </summary>
        event Action ConnectionChanged;
        event Action MeChanged;
        event Action<InviteReceivedMsg> InviteReceived;
        event Action<InviteResultMsg> InviteResult;
        event Action<MatchStartMsg> MatchStarted;
        event Action<AppliedMsg> Applied;
        event Action<GameOverMsg> GameOver;
        event Action<OpponentStatusMsg> OpponentStatus;
        event Action<ErrorMsg> ServerError;

        void Connect();
        void Disconnect();
        void Tick();
        /// <summary>
        /// These calls report later through an OnlineResult callback instead of a return value.
        /// </summary>
        void RefreshMe(Action<OnlineResult<UserDto>> done);
        void Rename(string name, Action<OnlineResult<UserDto>> done);
        void Follow(string code, Action<OnlineResult<UserDto>> done);
        void Unfollow(string userId, Action<OnlineResult<bool>> done);
        void GetFollowing(Action<OnlineResult<List<UserDto>>> done);
        void GetFollowers(Action<OnlineResult<List<UserDto>>> done);
        /// <summary>
        /// Queue, Invite, ReplyInvite, Play and Resign return a bool immediately rather than
        /// reporting through a callback.
        /// </summary>
        bool Queue(DeckDto deck);
        void CancelQueue();
        bool Invite(string toUserId, DeckDto deck);
        bool ReplyInvite(string inviteId, bool accept, DeckDto deck);
        /// <summary>
        /// Play names the match, a sequence number, a hand index and x and y coordinates.
        /// </summary>
        bool Play(string matchId, int seq, int handIndex, int x, int y);
        bool Resign(string matchId);
    }

    /// <summary>サーバーとの接続状態</summary>
    public enum OnlineConnection
    {
        /// <summary>
        /// As the first member, Offline is the default value of a connection field that was never
        /// set.
        /// </summary>
        Offline,
        Connecting,
        Online,
        Reconnecting,
        Failed,
    }
}
