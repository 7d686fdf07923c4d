/*
 * Lists the cloud-save sync states that the status display can show.
 */
namespace DalneLio.Game.Account
{
    /// <summary>クラウドセーブの同期状態</summary>
    public enum CloudSaveStatus
    {
        Off,
        Syncing,
        Synced,
        Unsent,
        Offline,
        Conflict,
        Blocked,
    }
}
