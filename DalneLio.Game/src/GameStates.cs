/*
 * Holds the small state enums that game screens read: art sync, live-ops loading, portrait mood
 * and the update band.
 */
namespace DalneLio.Game
{
    /// <summary>画像の同期状態</summary>
    public enum ArtSyncState
    {
        /// <summary>
        /// As the first member, Off is the default value of a field of this type.
        /// </summary>
        Off,
        Waiting,
        Checking,
        Downloading,
        Done,
        Failed,
    }

    /// <summary>配信データの読み込み状態</summary>
    public enum LiveOpsState
    {
        Off,
        Loading,
        Ok,
        Failed,
    }

    /// <summary>立ち絵の表情</summary>
    public enum PortraitMood
    {
        Base,
        Attack,
        Hurt,
        Joy,
        Blink,
    }

    /// <summary>更新のお知らせ帯の種類</summary>
    public enum UpdateBandKind
    {
        /// <summary>
        /// As the first member, None is the default, so an unset band is treated as nothing to
        /// show.
        /// </summary>
        None,
        /// <summary>確認中（まだ何も見つかっていない）</summary>
        Info,
        Downloading,
        Ready,
        Installing,
        Done,
        Blocked,
        Failed,
    }
}
