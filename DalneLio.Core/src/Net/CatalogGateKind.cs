namespace DalneLio.Core.Net
{
    /// <summary>カード一覧とアプリの版の突き合わせ結果。Unknown はまだ取得していない状態。</summary>
    public enum CatalogGateKind
    {
        /// <summary>
        /// First member, so a default-initialised CatalogGateKind reads as Unknown.
        /// </summary>
        Unknown,
        Match,
        NewerAvailable,
        AppOutdated,
    }
}
