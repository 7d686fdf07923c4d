namespace DalneLio.Game
{
    /// <summary>石の持ち主。白 = あなた、黒 = 相手（CPU）。</summary>
    public static class Disc
    {
        /// <summary>
        /// Each owner is compared by these numbers, so they must stay distinct.
        /// </summary>
        public const int White = 0;
        public const int Black = 1;
    }
}
