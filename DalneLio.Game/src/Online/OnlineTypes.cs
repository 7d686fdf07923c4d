/*
 * Carries the outcome of an online call as an Ok flag with either a value or a message, code and
 * status, and describes a started match together with a display-ready opponent name.
 */
using DalneLio.Core;
using DalneLio.Core.Net;

namespace DalneLio.Game.Online
{
    /// <summary>
    /// Success always reports status 200 with an empty code and message. Fail turns null text into
    /// empty strings, so readers need no null checks, and leaves Value at its default.
    /// </summary>
    public sealed class OnlineResult<T>
    {
        public bool Ok;
        public T Value;
        public string Code = "";
        public string Message = "";
        public int Status;

        public static OnlineResult<T> Success(T value) =>
            new OnlineResult<T> { Ok = true, Value = value, Status = 200 };

        public static OnlineResult<T> Fail(string message, string code = "", int status = 0) =>
            new OnlineResult<T>
            {
                Ok = false,
                Message = message ?? "",
                Code = code ?? "",
                Status = status
            };
    }

    public sealed class OnlineMatchInfo
    {
        public DalneLio.Core.Net.MatchStartMsg Start;
        public UserDto Opponent = new UserDto();
        public string MatchId = "";
        public IOnlineService Service;

        /// <summary>
        /// The name is sanitised to the allowed length; a null opponent, or a name that sanitises
        /// to nothing, falls back to a fixed label.
        /// </summary>
        public string OpponentName
        {
            get
            {
                var name = NetText.SanitizeName(Opponent != null ? Opponent.name : "", NetText.MaxNameLength);
                return name.Length > 0 ? name : "相手";
            }
        }
    }
}
