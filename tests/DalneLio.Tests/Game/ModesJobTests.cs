/*
 * Runs the game in two modes that drive themselves from command-line flags while stdin stays idle.
 * Each test waits for the process to exit, then checks its exit code and the files left in the
 * data folder. Capture mode must write exactly one PNG per listed screen. The update-install mode
 * must refuse on this OS, write a JSON result and leave no lock file behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DalneLio.Tests.Game
{
    /// <summary>The modes the game starts in from its command line and that run on their own, with stdin open but idle.</summary>
    public class ModesJobTests
    {
        /// <summary>
        /// Builds a unique path without creating it; GameProcess.Start creates the folder.
        /// </summary>
        static string NewDataDir() => Path.Combine(Path.GetTempPath(), "dalnelio-test-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void Capture_WalksEveryScreen_WritesAPngEachAndExitsZero()
        {
            string data = NewDataDir();
            string shots = Path.Combine(data, "shots");
            using var game = GameProcess.Start(data, "-fc-capture", shots);
            // The whole walk through every screen must finish within 120 s.
            Assert.Equal(0, game.WaitForExit(120));

            // capture-failed.txt appearing marks a failed walk, and the game's stderr log is
            // attached to the failure message.
            Assert.False(File.Exists(Path.Combine(shots, "capture-failed.txt")), game.Log);
            string[] expected =
            {
                "title", "title_mydeck", "settings", "rules", "login_bonus", "feedback",
                "account_choice", "account_register", "account_code", "account_done", "account_settings", "account_delete",
                "title_account", "account_save_conflict", "news_empty", "title_news", "news", "title_campaign", "campaign",
                "title_update", "update_required", "update_required_downloading",
                "gallery", "character_detail", "character_detail_fallback", "gallery_scroll", "gallery_scroll_end",
                "gacha_banner", "gacha", "gacha_free", "gacha_pickup", "gacha_rates",
                "deck", "deck_full", "deck_scroll", "deck_scroll_end",
                "story", "story_chapter", "dialogue", "dialogue_summary", "story_reward",
                "online", "online_invite", "online_outdated", "online_newer", "online_invite_outdated", "online_battle",
                "tutorial_title", "tutorial_battle", "tutorial_element", "tutorial_gacha", "tutorial_tip",
                "effects", "pop", "cutin", "battle", "result",
            };
            // Both lists are sorted ordinally, so the check demands exactly this set of files,
            // with none missing and none extra.
            var written = Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(expected.Select(n => n + ".png").OrderBy(n => n, StringComparer.Ordinal), written);
        }

        [Fact]
        public void UpdateInstall_OnThisOs_WritesRefusalResultAndExitsOne()
        {
            string data = NewDataDir();
            string result = Path.Combine(data, "result.json");
            // The target folder is only a path. The result file is where the mode reports its
            // outcome.
            using var game = GameProcess.Start(data, "-fc-update-install", Path.Combine(data, "target"), "-fc-update-result", result);
            // A refusal ends the process with exit code 1.
            Assert.Equal(1, game.WaitForExit(60));

            string json = File.ReadAllText(result);
            Assert.Contains("\"ok\":false", json);
            Assert.Contains("\"error\":\"この OS では入れ替えられません\"", json);
            // The installer lock must not be left in the Update folder after the refusal.
            Assert.False(File.Exists(Path.Combine(data, "Update", "installer.lock")), "the lock is released");
        }
    }
}
