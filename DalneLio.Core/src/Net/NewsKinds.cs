/*
 * Lists the four news kind strings and maps a kind to its Japanese display label. IsValid is an
 * exact, case-sensitive membership test, and Label falls back to the generic notice label for
 * anything else, including Info and null.
 */
namespace DalneLio.Core.Net
{
    /// <summary>おしらせ の 種別。画面で アイコン や 言い回し を変える 役 にしか 使わない。</summary>
    public static class NewsKinds
    {
        public const string Info = "info";
        public const string Event = "event";
        public const string Update = "update";
        public const string Maintenance = "maintenance";

        public static readonly string[] All = { Info, Event, Update, Maintenance };

        public static bool IsValid(string kind)
        {
            // Null is never a member, so null returns false.
            return System.Array.IndexOf(All, kind) >= 0;
        }

        /// <summary>画面に種別を出すときの言い回し。未知の種別は おしらせ 扱い。</summary>
        public static string Label(string kind)
        {
            switch (kind)
            {
                case Event:
                    return "イベント";
                case Update:
                    return "アップデート";
                case Maintenance:
                    return "メンテナンス";
                default:
                    return "おしらせ";
            }
        }
    }
}
