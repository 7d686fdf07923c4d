using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DalneLio.Tests.Game
{
    public class AudioJobTests
    {
        /// <summary>The player's `audio` line for a playing source on that GameObject: its clip, volume and the clip's peak.</summary>
        private static (string clip, float volume, float peak) Playing(string audio, string source)
        {
            var m = Regex.Match(audio, "^" + source + ": clip=(\\S+) volume=(\\S+) loop=\\S+ peak=(\\S+)$", RegexOptions.Multiline);
            Assert.True(m.Success, "no " + source + " source playing:\n" + audio);
            return (m.Groups[1].Value, float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void Audio_TitlePlaysSynthesisedBgm_AndAClickPlaysAnAudibleSfx()
        {
            using var game = GameProcess.Start();
            game.WaitFor("フリップ・クレスト");
            // The songs are rendered on a worker thread (seconds of real time); the title song is first.
            var clock = Stopwatch.StartNew();
            string audio;
            while (!(audio = game.Do("audio")).Contains("clip=Bgm_Title") && clock.Elapsed < TimeSpan.FromSeconds(90)) game.Do("wait 1");
            var bgm = Playing(audio, "Bgm");
            Assert.True(bgm.volume > 0f && bgm.peak > 0.05f, audio);

            game.Click("スキップ");
            var sfx = Playing(game.Do("audio"), "Sfx");
            Assert.Equal("Sfx_Button", sfx.clip);
            Assert.True(sfx.volume > 0f && sfx.peak > 0.05f, sfx.ToString());
        }
    }
}
