/*
 * Decides how the app's version relates to the server's card catalog. Judge checks, in order: not
 * fetched, below the minimum, server newer, else match. Unreadable versions make both comparisons
 * false and end in Match. Blocks stops only AppOutdated.
 */
using DalneLio.Core.Update;

namespace DalneLio.Core.Net
{
    /// <summary>サーバのカード一覧とアプリの版の突き合わせ</summary>
    public static class CatalogGate
    {
        public static CatalogGateKind Judge(string minAppVersion, string serverAppVersion,
            string appVersion, bool fetched = true)
        {
            if (!fetched) return CatalogGateKind.Unknown;
            if (UpdateRules.IsBelowMinimum(appVersion, minAppVersion))
                return CatalogGateKind.AppOutdated;
            if (UpdateRules.IsNewer((appVersion ?? "").Trim(), (serverAppVersion ?? "").Trim()))
                return CatalogGateKind.NewerAvailable;
            return CatalogGateKind.Match;
        }

        /// <summary>止めるのは最低版に満たないときだけ</summary>
        public static bool Blocks(CatalogGateKind kind)
        {
            return kind == CatalogGateKind.AppOutdated;
        }
    }
}
