namespace DalneLio.Core
{
    /// <summary>レア度の一覧と表示名</summary>
    public static class RarityNames
    {
        /// <summary>低い順。</summary>
        public static readonly Rarity[] All = { Rarity.N, Rarity.R, Rarity.SR, Rarity.SSR };

        /// <summary>
        /// The label is the enum member name, so Rarity.SSR shows as "SSR".
        /// </summary>
        public static string Label(Rarity r) => r.ToString();

        /// <summary>はじめから持っているカードのレア度か。</summary>
        public static bool IsStarter(Rarity r) => r == Rarity.N;
    }
}
