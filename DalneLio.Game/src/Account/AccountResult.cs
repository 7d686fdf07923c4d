namespace DalneLio.Game.Account
{
    /// <summary>Result shape shared by account calls.</summary>
    public sealed class AccountResult<T>
    {
        /// <summary>
        /// Code, Message and Body start empty rather than null.
        /// </summary>
        public bool Ok;
        public int Status;
        public T Value;
        public string Code = "";
        public string Message = "";
        public string Body = "";
    }
}
