using System;
using System.Text.RegularExpressions;

namespace DalneLio.Core
{
    /// <summary>
    /// The rules for keeping a logged-in player's save on the server, kept as pure decisions so they can
    /// be checked without a device.
    ///
    /// The client remembers the revision it last saw ("serverRev" is the current one, "baseRev" the one the
    /// last push was built on). Reconciling the two is then a single comparison.
    /// </summary>
    public static class CloudSaveRules
    {
        /// <summary>
        /// How long to wait before pushing after a local change, so a burst of small changes becomes one
        /// write.
        /// </summary>
        public const float PushDelaySeconds = 3f;

        /// <summary>
        /// What to do when the local save and the cloud save disagree about which is newer.
        ///
        /// serverRev is the cloud's current revision, baseRev the one this device last saw or wrote.
        /// </summary>
        public static CloudSyncAction Decide(bool dirty, int baseRev, int serverRev,
                                             int serverVersion, bool serverReadable, bool localFresh)
        {
            // A revision of zero or less means the cloud holds nothing yet, so pushing loses
            // nothing; this is checked before readability because there is nothing to read.
            if (serverRev <= 0) return CloudSyncAction.Push;
            if (!serverReadable) return CloudSyncAction.Blocked;

            // A save written by a build this one cannot read must never be overwritten from here: two
            // different builds sharing a login could otherwise destroy each other's progress.
            if (serverVersion > PlayerProfile.CurrentVersion) return CloudSyncAction.Blocked;

            // Same revision on both sides means nothing changed in the cloud since this device
            // last met it, so only local edits matter.
            if (serverRev == baseRev) return dirty ? CloudSyncAction.Push : CloudSyncAction.UpToDate;

            // The cloud moved while this device had no changes of its own: just take it.
            if (localFresh) return CloudSyncAction.Pull;
            // A baseRev of zero means this device never met the cloud's history, so even a clean
            // local save falls through to Conflict unless it is fresh.
            if (baseRev > 0 && !dirty) return CloudSyncAction.Pull;

            // Both sides changed since they last met, or the two revision histories are unrelated.
            // Put the choice in front of the player rather than silently throwing one of them away.
            return CloudSyncAction.Conflict;
        }

        /// <summary>
        /// A profile that could have been written by pressing the new-game button once.
        /// Used to avoid treating a brand-new install as a device whose save should win.
        /// </summary>
        public static bool IsFresh(PlayerProfile p)
        {
            // A missing profile has nothing to lose, so it counts as fresh and lets the cloud save
            // win.
            if (p == null) return true;
            if (p.TotalPulls > 0) return false;
            if (p.StoryCleared != null && p.StoryCleared.Count > 0) return false;
            if (p.Decks != null && p.Decks.Count > 0) return false;
            // Compared with a brand-new profile so that starter cards are not mistaken for
            // progress; any card beyond that count makes the profile not fresh.
            return p.OwnedCount <= PlayerProfile.CreateNew().OwnedCount;
        }

        // The version is read without parsing the whole document. Matches "Version": 30 and tolerates
        // spacing.
        private static readonly Regex VersionPattern =
            new Regex("\"Version\"\\s*:\\s*(-?\\d+)", RegexOptions.CultureInvariant);

        public static int ReadVersion(string json)
        {
            // Empty input gives 0, distinct from 1 for a document that exists but has no Version
            // field.
            if (string.IsNullOrWhiteSpace(json)) return 0;
            var m = VersionPattern.Match(json);
            if (!m.Success) return 1; // Version 1 saves predate the field entirely.
            int v;
            // A negative version is clamped to 0; a number too large for int also gives 0 because
            // TryParse fails.
            return int.TryParse(m.Groups[1].Value, out v) ? Math.Max(0, v) : 0;
        }
    }

    /// <summary>
    /// The part of a cloud save a login picker can show without downloading the full profile.
    /// </summary>
    public sealed class SaveSummary
    {
        public int Coins;
        public int Owned;
        public int StoryCleared;
        public int TotalPulls;
        public long UpdatedAtMs;
        public string Platform = "";

        /// <summary>
        /// A null profile still yields a summary carrying the timestamp and platform, with all
        /// counts at zero.
        /// </summary>
        public static SaveSummary From(PlayerProfile p, long updatedAtMs, string platform)
        {
            var s = new SaveSummary { UpdatedAtMs = updatedAtMs, Platform = platform ?? "" };
            if (p == null) return s;
            s.Coins = p.Coins;
            s.Owned = p.OwnedCount;
            s.StoryCleared = p.StoryCleared != null ? p.StoryCleared.Count : 0;
            s.TotalPulls = p.TotalPulls;
            return s;
        }

        /// <summary>Japanese name of the platform a save came from, for the picker. Empty if unknown.</summary>
        public static string PlatformName(string platform)
        {
            switch (DalneLio.Core.Net.AuthPlatform.Normalize(platform))
            {
                case "mac": return "Mac";
                case "win": return "Windows";
                case "web": return "ブラウザ";
                // An unrecognised but non-empty platform still gets a generic label so the picker
                // shows something.
                default: return string.IsNullOrEmpty(platform) ? "" : "ほかの端末";
            }
        }
    }
}
