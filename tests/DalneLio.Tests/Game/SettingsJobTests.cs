/*
 * Checks the settings overlay. One test changes volumes, mutes and three on/off rows, reads the
 * stored preference values, and restarts on the same data folder to find the overlay unchanged.
 * The other walks through starting over as a guest: it cancels once, then confirms twice, and
 * checks what the new save keeps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class SettingsJobTests
    {
        /// <summary>
        /// Each of the three rows has an On and an Off button; Shown reports the colour of all six
        /// so that the lit choice is compared as well.
        /// </summary>
        private static readonly string[] Toggles = { "自動で更新Row/On", "自動で更新Row/Off", "利用状況Row/On", "利用状況Row/Off", "会話Row/On", "会話Row/Off" };

        /// <summary>The open settings overlay as the eye reads it: its texts, then the fill of each 入/切 (the selected one is lit).</summary>
        private static string Shown(GameProcess game)
        {
            string screen = game.Screen();
            // Everything from the Dimmer button onward is the overlay; this needs the overlay
            // open, because a missing marker gives IndexOf -1 and Substring then throws.
            return screen.Substring(screen.IndexOf("button: [Dimmer]")) + "\n"
                + string.Join("\n", Toggles.Select(t => t + " " + game.Do("color " + t)));
        }

        [Fact]
        public void Settings_VolumesMutesAndToggles_KeptInPlayerPrefsAcrossARestart()
        {
            string shown;
            string dir;
            using (var game = GameProcess.Start())
            {
                dir = game.DataDir;
                game.SkipTutorialToTitle();
                game.Click("設定");
                // Six steps take BGM to 0%, and a seventh click must then be refused as disabled.
                for (int i = 0; i < 6; i++) game.Click("BGMRow/Down");
                Assert.StartsWith("! disabled", game.Send("click BGMRow/Down"));
                game.Click("BGMRow/Mute");
                game.Click("効果音Row/Up");
                game.Click("効果音Row/Mute");
                game.Click("自動で更新Row/Off");
                game.Click("利用状況Row/Off");
                game.Click("会話Row/On");
                shown = Shown(game);
                Assert.Contains("text: BGM\ntext: 0%\nbutton: ◀ [disabled]\nbutton: ▶\nbutton: 消音中\n"
                    + "text: 効果音\ntext: 90%\nbutton: ◀\nbutton: ▶\nbutton: 消音中\n", shown);
                // The selected buttons share one colour, and the unselected Off button of the 会話
                // row must differ from it.
                string lit = game.Do("color 会話Row/On");
                Assert.Equal(lit, game.Do("color 利用状況Row/Off"));
                Assert.Equal(lit, game.Do("color 自動で更新Row/Off"));
                Assert.NotEqual(lit, game.Do("color 会話Row/Off"));
            }

            // The stand-in's PlayerPrefs file: type, key, value per line.
            var prefs = File.ReadAllLines(Path.Combine(dir, "prefs")).Select(l => l.Split('\t'))
                .ToDictionary(p => p[1], p => float.Parse(p[2], CultureInfo.InvariantCulture));
            // Each value follows from a change above: BGM at 0 and muted, effects at 0.9 and
            // muted, usage off, 会話 on, and auto update off; the flags are stored as 1 or 0.
            var expected = new Dictionary<string, float>
            {
                ["fc.bgm.volume"] = 0f, ["fc.bgm.muted"] = 1f, ["fc.sfx.volume"] = 0.9f, ["fc.sfx.muted"] = 1f,
                ["fc.metrics.enabled"] = 0f, ["fc.story.autoSkipRead"] = 1f, ["fc.update.auto"] = 0f,
            };
            // Compared to three decimal places, so 0.9 stored as a float still matches.
            foreach (var e in expected) Assert.Equal(e.Value, prefs[e.Key], 3);

            using (var game = GameProcess.Start(dir))
            {
                game.WaitFor("デッキ編集");
                game.Click("設定");
                // After the restart, the overlay text and the button colours must match what was
                // captured before.
                Assert.Equal(shown, Shown(game));
            }
        }

        [Fact]
        public void RestartAsGuest_TwoConfirmations_NewProfileKeepsStoryRead_CancelChangesNothing()
        {
            using var game = GameProcess.Start();
            game.SkipTutorialToTitle();
            // Something read in the story: the chapter 1 opening, re-read to its end.
            game.Click("ストーリー");
            game.Click("はじまりの話");
            game.WaitFor("早送り ▶▶");
            game.Click("早送り ▶▶");
            game.Do("wait 5");
            game.Click("← 戻る");
            // The save before any reset, with the intro read and ten pulls already made.
            string played = game.ReadFile("save.json");
            Assert.Contains("\"c1:intro\"", played);
            Assert.Contains("\"TotalPulls\": 10", played);

            game.Click("設定");
            game.Click("最初からやり直す");
            Assert.Contains("セーブを消して、はじめから遊びますか？", game.Screen());
            game.Click("やめる");
            // Cancelling at the first question must leave save.json exactly as it was, character
            // for character.
            Assert.Equal(played, game.ReadFile("save.json"));
            Assert.DoesNotContain("最初からやり直す [disabled]", game.Screen());

            game.Click("最初からやり直す");
            // A second confirmation follows the first one; only its last button resets the save.
            game.Click("消して進む");
            Assert.Contains("本当にやり直しますか？", game.Screen());
            game.Click("やり直す");
            game.WaitFor("はじめる");
            string reset = game.ReadFile("save.json");
            // The fresh profile starts at 1000 coins, with no pulls and tutorial step 0, yet it
            // keeps c1:intro in StoryRead.
            Assert.Contains("\"Coins\": 1000", reset);
            Assert.Contains("\"TotalPulls\": 0", reset);
            Assert.Contains("\"TutorialStep\": 0", reset);
            // Carriage returns are stripped so that the indented JSON array matches with either
            // line ending.
            Assert.Contains("\"StoryRead\": [\n        \"c1:intro\"\n    ]", reset.Replace("\r", ""));
        }
    }
}
