/*
 * Stores the story auto-skip-read option in PlayerPrefs as 0 or 1. In capture mode reads give
 * false and writes are ignored. Any PlayerPrefs exception is swallowed, and a failed read gives
 * false.
 */
using UnityEngine;

namespace DalneLio.Game.Story
{
    /// <summary>ストーリー横断の設定（PlayerPrefs）。</summary>
    public static class StorySettings
    {
        /// <summary>既読の会話でも押し続けて早送りする設定のキー。</summary>
        public const string PrefAutoSkipRead = "fc.story.autoSkipRead";

        static bool Capture => GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode;

        public static bool AutoSkipRead
        {
            get
            {
                if (Capture) return false;
                try { return PlayerPrefs.GetInt(PrefAutoSkipRead, 0) != 0; } catch (System.Exception) { return false; }
            }
            set
            {
                if (Capture) return;
                try { PlayerPrefs.SetInt(PrefAutoSkipRead, value ? 1 : 0); PlayerPrefs.Save(); } catch (System.Exception) { }
            }
        }
    }
}
