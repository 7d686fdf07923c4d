/*
 * Defines the game's five background-music pieces as data. Build maps a BgmId to a private method
 * that composes that song through a BgmSongBuilder. Each song method makes a new builder with a
 * tempo and bar count and adjusts mix fields on b.Song. It then writes the chord progression,
 * creates tracks from patch presets, and fills each track over bar ranges with melody, arpeggio,
 * rhythm, pad, bass and drum calls. Across those calls the bar ranges fit together into sections,
 * and every text pattern adds up to four beats or sixteen steps per bar.
 */
namespace DalneLio.Game.Audio
{
    /// <summary>
    /// 各BGMの音楽データ定義。すべて 1 小節=4 拍・16 分グリッドで記述する。
    /// 和音・旋律は小節を | で区切り、E5:1.5 の :1.5 は拍単位の長さ、r は休符。
    /// 打楽器パターンは 1 小節=16 個の 16 分文字（X/x/o がヒット、- が休み）。
    /// </summary>
    static class BgmSongs
    {
        /// <summary>
        /// Lists the same five ids, in the same order, that Build has cases for; an id added here
        /// also needs a case in Build.
        /// </summary>
        public static readonly BgmId[] All =
            { BgmId.Title, BgmId.Menu, BgmId.Story, BgmId.Battle, BgmId.Boss };

        /// <summary>曲データを構築する。</summary>
        public static BgmSong Build(BgmId id)
        {
            // Each call runs the song method again, so it creates a new builder and new patches
            // rather than returning a cached song.
            switch (id)
            {
                case BgmId.Title: return Title();
                case BgmId.Menu: return Menu();
                case BgmId.Story: return Story();
                case BgmId.Battle: return Battle();
                case BgmId.Boss: return Boss();
            }
            // Reached only for an id with no case above, such as a value cast from an out-of-range
            // integer.
            throw new System.ArgumentOutOfRangeException(nameof(id), id, null);
        }

        // ------------------------------------------------------------
        //  音色プリセット
        // ------------------------------------------------------------

        /// <summary>フルート風リード（タイトル・メニュー・ストーリー）。</summary>
        private static BgmPatch SoftLead(float gain) => new BgmPatch
        {
            Osc = BgmOsc.Pulse, Duty = 0.32f, Gain = gain,
            Attack = 0.012f, Decay = 0.5f, Sustain = 0.72f, Release = 0.14f,
            Cutoff = 1500f, CutoffEnv = 1400f, FilterDecay = 0.16f,
            KeyTrack = 0.6f, Q = 0.8f,
            VibratoDepth = 0.18f, VibratoRate = 5.3f, VibratoDelay = 0.28f,
            Reverb = 0.28f, Echo = 0.14f
        };

        /// <summary>金管風リード（バトル・ボス）。</summary>
        private static BgmPatch BrassLead(float gain) => new BgmPatch
        {
            Osc = BgmOsc.Saw, Unison = 2, Detune = 9f, Gain = gain,
            Attack = 0.020f, Decay = 0.35f, Sustain = 0.75f, Release = 0.12f,
            Cutoff = 1300f, CutoffEnv = 1900f, FilterDecay = 0.12f,
            KeyTrack = 0.5f, Q = 0.9f,
            VibratoDepth = 0.15f, VibratoRate = 5.6f, VibratoDelay = 0.30f,
            Reverb = 0.22f, Echo = 0.12f
        };

        /// <summary>アンビエントパッド（持続ストリングス/和音）。</summary>
        private static BgmPatch Pad(float gain, float cutoff, float attack, float duck) => new BgmPatch
        {
            Osc = BgmOsc.Saw, Unison = 3, Detune = 11f, Gain = gain,
            Attack = attack, Decay = 1.2f, Sustain = 0.85f, Release = 0.5f,
            Cutoff = cutoff, Q = 0.6f, Reverb = 0.4f, Duck = duck
        };

        /// <summary>シンセベース。</summary>
        private static BgmPatch SynthBass(float gain, float cutoff) => new BgmPatch
        {
            Osc = BgmOsc.Saw, Sub = 0.6f, Gain = gain,
            Attack = 0.004f, Decay = 0.25f, Sustain = 0.7f, Release = 0.06f,
            Cutoff = cutoff, CutoffEnv = 900f, FilterDecay = 0.07f,
            Q = 0.9f, Reverb = 0.03f
        };

        /// <summary>
        /// The percussion presets fix only the drum voice and its reverb send, and each song passes
        /// in its own level; Kick(0.52f) in Title and Kick(0.3f) in Boss differ only in gain.
        /// </summary>
        private static BgmPatch Kick(float gain) => new BgmPatch { Osc = BgmOsc.Kick, Gain = gain, Reverb = 0.03f };
        private static BgmPatch Snare(float gain) => new BgmPatch { Osc = BgmOsc.Snare, Gain = gain, Reverb = 0.2f };
        private static BgmPatch Hat(float gain) => new BgmPatch { Osc = BgmOsc.Hat, Gain = gain, Reverb = 0.05f };
        private static BgmPatch OpenHat(float gain) => new BgmPatch { Osc = BgmOsc.OpenHat, Gain = gain, Reverb = 0.08f };
        private static BgmPatch Crash(float gain) => new BgmPatch { Osc = BgmOsc.Crash, Gain = gain, Reverb = 0.25f };
        private static BgmPatch Toms(float gain) => new BgmPatch { Osc = BgmOsc.Tom, Gain = gain, Reverb = 0.2f };

        // ------------------------------------------------------------
        //  🎵 タイトル — 明るく冒険感のあるトラック
        //  Dメジャー / 112 BPM / 24 小節
        // ------------------------------------------------------------
        private static BgmSong Title()
        {
            // The 24 here matches the bars written below: the three eight-bar melody phrases start
            // at bars 1, 9 and 17, and the drum loop covers bars 1 to 24.
            var b = new BgmSongBuilder(BgmId.Title, "Title", 112, 24);
            b.Song.TargetRmsDb = -16.5f;
            // The chord string has six groups of four chords, 24 in all, one per bar of the song;
            // compare Menu, where :2 makes two chords share a bar.
            b.Chords("D A/C# Bm G | D A G A |G A F#m Bm | Em A D D |Bm G D A | Bm G Em A");

            BgmTrack lead = b.Track("メロディ", SoftLead(0.34f));
            // A note without a :length reuses the previous note's length, so each bar adds up to
            // four beats: "F#5:1.5 E5:.5 D5:1 A4" is 1.5 + .5 + 1 + 1 = 4, and "F#5:1 A5 B5 A5" is
            // 4 × 1.
            b.Melody(lead, 1,
                "F#5:1.5 E5:.5 D5:1 A4 | C#5:1.5 D5:.5 E5:2 | F#5:1 A5 B5 A5 | G5:1.5 F#5:.5 D5:2 |" +
                "F#5:1.5 E5:.5 D5:1 F#5 | A5:1.5 G5:.5 E5:1 C#5 | D5:1 E5 G5 F#5 | E5:3 r:1", 0.85f);
            b.Melody(lead, 9,
                "D6:1.5 B5:.5 G5:1 B5 | C#6:1.5 A5:.5 E5:2 | F#5:1 A5 C#6 A5 | D6:2 B5:1 C#6 |" +
                "E6:1.5 D6:.5 B5:1 G5 | A5:1 C#6 E6 C#6 | D6:1.5 C#6:.5 A5:1 F#5 | A5:3 r:1", 0.85f);
            b.Melody(lead, 17,
                "B4:1 D5 F#5:1.5 E5:.5 | D5:1.5 B4:.5 D5:2 | A4:1 D5 F#5:1.5 A5:.5 | E5:3 r:1 |" +
                "F#5:1 B5 D6:1.5 C#6:.5 | B5:1.5 A5:.5 G5:1 B5 | A5:1 G5 E5 G5 | A5:2 G5:1 E5", 0.80f);

            BgmTrack bell = b.Track("ベル", new BgmPatch
            { Osc = BgmOsc.Mallet, Gain = 0.22f, Decay = 0.9f, Release = 0.3f, Brightness = 0.7f, Tremolo = 0.25f, TremoloRate = 5f, Reverb = 0.35f, Echo = 0.25f });
            // The arpeggio covers bars 1-8 and 17-24 but skips 9-16, where the guitar rhythm below
            // takes over; changing either range alters that hand-off.
            b.Arp(bell, 1, 8, "0 2 1 3 2 4 3 2", 0.5, 62, 0.6f, 0.9f);
            b.Arp(bell, 17, 24, "0 2 1 3 2 4 3 2", 0.5, 62, 0.6f, 0.9f);

            BgmTrack guitar = b.Track("ギター", new BgmPatch
            { Osc = BgmOsc.Pluck, Gain = 0.55f, Decay = 1.4f, Release = 0.10f, Brightness = 0.45f, Reverb = 0.25f });
            // The strum pattern fills one bar, 1 + .5 + 1 + .5 + 1 = 4 beats. It runs only in bars
            // 9 to 16, the gap the bell arpeggio leaves.
            b.Rhythm(guitar, 9, 16, "x:1 x:.5 x:1 x:.5 x:1", 57, 0.65f, 0.8f);

            BgmTrack chord = b.Track("和音", Pad(0.10f, 1500f, 0.25f, 0.35f));
            // The pad alone spans the whole song, bars 1 to 24, under every section.
            b.Pad(chord, 1, 24, 57, 0.8f);

            BgmTrack bass = b.Track("ベース", SynthBass(0.36f, 520f));
            // Bars 1 to 23 end each bar on O. Bar 24 is written separately so its last beat is 3
            // instead. Both patterns come to 1.5 + .5 + 1 + 1 = 4 beats.
            b.Bass(bass, 1, 23, "R:1.5 R:.5 5:1 O:1", 33, 0.85f, 0.85f);
            b.Bass(bass, 24, 24, "R:1.5 R:.5 5:1 3:1", 33, 0.85f, 0.85f);

            BgmTrack kick = b.Track("キック", Kick(0.52f));
            BgmTrack snare = b.Track("スネア", Snare(0.70f));
            BgmTrack hat = b.Track("ハイハット", Hat(0.45f));
            BgmTrack crash = b.Track("シンバル", Crash(0.20f));
            BgmTrack toms = b.Track("タム", Toms(0.40f));
            // Each pass writes one eight-bar section: bars m to m+6 get the main groove and bar
            // m+7 a fill. With m = 1, 9 and 17 that covers bars 1–7/8, 9–15/16 and 17–23/24, all
            // 24 bars.
            foreach (int m in new[] { 1, 9, 17 })
            {
                b.Drum(kick, m, m + 6, "X-------X-x-----");
                b.Drum(snare, m, m + 6, "----X-------X---");
                b.Drum(hat, m, m + 6, "x-o-x-o-x-o-x-oo");
                // The crash marks the downbeat of each section, at position 0 of bar m.
                b.Hit(crash, m, 0, 0.9f);
                // In the fill bar the kick drops its extra hit and the hats stop halfway, which
                // leaves room for the snare roll and toms.
                b.Drum(kick, m + 7, m + 7, "X-------X-------");
                b.Drum(snare, m + 7, m + 7, "----X-----o-x-xX");
                b.Drum(hat, m + 7, m + 7, "x-o-x-o---------");
                // Each drum string is sixteen characters, one per sixteenth: here toms hit on
                // steps 9 and 11, the third beat and the sixteenth after it, with two extra
                // arguments passed to the builder.
                b.Drum(toms, m + 7, m + 7, "--------X-x-----", 0.9f, 50);
            }
            return b.Song;
        }

        // ------------------------------------------------------------
        //  🎵 メニュー — スムーズで洗練されたラウンジジャズ
        //  F メジャー7 系 / 96 BPM / シャッフル / 16 小節
        // ------------------------------------------------------------
        private static BgmSong Menu()
        {
            // The nested initializer { Song = { ... } } sets Swing, TargetRmsDb and EchoBeats on
            // the Song object the builder already holds, instead of assigning a new one. Title and
            // Battle do the same with plain assignments.
            var b = new BgmSongBuilder(BgmId.Menu, "Menu", 96, 16)
            { Song = { Swing = 0.6, TargetRmsDb = -17f, EchoBeats = 1.5 } };
            // Unsuffixed chords fill a whole bar and :2 chords half a bar. The last group is
            // Bbmaj7 (bar 13), Am7:2 D7:2 (bar 14), Gm7 (bar 15) and C7sus4:2 C7:2 (bar 16), so 16
            // bars in total.
            b.Chords("Fmaj7 Dm7 Gm7 C7 | Fmaj7 Dm7 Gm7 C7 |Bbmaj7 Am7 Gm7 Fmaj7 | Bbmaj7 Am7:2 D7:2 Gm7 C7sus4:2 C7:2");

            BgmTrack vibe = b.Track("マリンバ", new BgmPatch
            { Osc = BgmOsc.Mallet, Gain = 0.42f, Decay = 0.55f, Release = 0.12f, Brightness = 0.9f, Reverb = 0.25f, Echo = 0.12f });
            // The mixed lengths still add to four per bar: bar 7 is G5 .5, A5 .5, Bb5 1, D6 1, C6
            // .5, Bb5 .5 = 4, with each unsuffixed note taking the previous length.
            b.Melody(vibe, 1,
                "A5:1 C6:.5 A5:.5 G5:1 E5 | F5:1.5 D5:.5 A5:1 r | Bb5:1 A5:.5 G5:.5 F5:1 D5 | E5:1 G5 C6:1.5 r:.5 |" +
                "A5:1 C6:.5 A5:.5 E6:1 C6 | D6:1.5 A5:.5 F5:1 r | G5:.5 A5 Bb5:1 D6 C6:.5 Bb5 | G5:2 E5:1 r", 0.85f);
            b.Melody(vibe, 9,
                "D6:1.5 C6:.5 A5:1 F5 | E5:1 G5 C6:1.5 A5:.5 | Bb5:1.5 A5:.5 G5:1 D5 | E5:1 F5 A5:2 |" +
                "F6:1 D6:.5 C6:.5 A5:1 F5 | E6:1 C6 F#5 A5 | G5:1.5 Bb5:.5 D6:1 C6 | F5:1 G5 E5:1.5 r:.5", 0.85f);

            BgmTrack rhodes = b.Track("電気ピアノ", new BgmPatch
            { Osc = BgmOsc.EPiano, Gain = 0.15f, Decay = 1.1f, Release = 0.12f, Brightness = 0.35f, Reverb = 0.3f });
            // The "-" steps are timed rests, so the piano plays three chord hits per bar at beats
            // 0, 1.5 and 3: 1 + .5 + 1 + .5 + 1 = 4.
            b.Rhythm(rhodes, 1, 16, "x:1 -:.5 x:1 -:.5 x:1", 53, 0.6f, 0.85f);

            BgmTrack strings = b.Track("ストリングス", Pad(0.08f, 1100f, 0.6f, 0f));
            // The strings enter only for the second half, bars 9 to 16, where the second melody
            // phrase begins.
            b.Pad(strings, 9, 16, 57, 0.7f);

            BgmTrack bass = b.Track("ベース", new BgmPatch
            { Osc = BgmOsc.Triangle, Sub = 0.4f, Gain = 0.35f, Attack = 0.006f, Decay = 0.4f, Sustain = 0.55f, Release = 0.08f, Cutoff = 900f, Reverb = 0.05f });
            b.Bass(bass, 1, 15, "R:1 5:1 O:1 5:1", 33, 0.85f, 0.8f);
            // The final bar swaps the last two steps to 3 and L, and the split at 15/16 keeps the
            // bars from overlapping.
            b.Bass(bass, 16, 16, "R:1 5:1 3:1 L:1", 33, 0.85f, 0.8f);

            BgmTrack kick = b.Track("キック", Kick(0.42f));
            BgmTrack rim = b.Track("リム", new BgmPatch { Osc = BgmOsc.Rim, Gain = 0.35f, Reverb = 0.2f });
            BgmTrack shaker = b.Track("シェイカー", new BgmPatch { Osc = BgmOsc.Shaker, Gain = 0.30f, Reverb = 0.08f });
            b.Drum(kick, 1, 16, "X-------x-------");
            // The rim part is split into four ranges so that bars 8 and 16, the phrase ends, each
            // get an extra ghost hit; the other bars repeat the plain backbeat.
            b.Drum(rim, 1, 7, "----x-------x---");
            b.Drum(rim, 8, 8, "----x-------x-o-");
            b.Drum(rim, 9, 15, "----x-------x---");
            b.Drum(rim, 16, 16, "----x-----o-x-o-");
            b.Drum(shaker, 1, 16, "x-o-x-o-x-o-x-o-");
            return b.Song;
        }

        // ------------------------------------------------------------
        //  🎵 ストーリー — 穏やかで幻想的なオーケストラ
        //  Aマイナー / 84 BPM / 16 小節
        // ------------------------------------------------------------
        private static BgmSong Story()
        {
            var b = new BgmSongBuilder(BgmId.Story, "Story", 84, 16)
            { Song = { TargetRmsDb = -17.5f, ReverbRoom = 0.86f, EchoBeats = 1.5 } };
            // Four groups of four give one chord per bar for all 16 bars; unlike Title and Battle,
            // this song has no two-chord bars.
            b.Chords("Am F C G | F Em Dm E |F G Em Am | Dm G C E");

            BgmTrack flute = b.Track("フルート", new BgmPatch
            {
                Osc = BgmOsc.Flute, Gain = 0.40f, Breath = 0.06f,
                Attack = 0.07f, Decay = 0.8f, Sustain = 0.85f, Release = 0.25f,
                Cutoff = 3200f, KeyTrack = 0.3f, VibratoDepth = 0.2f, VibratoRate = 4.8f, VibratoDelay = 0.35f,
                Reverb = 0.4f, Echo = 0.1f
            });
            // Bar 8 ends the phrase on the G#4 of the E chord: D5 1 + B4 1 + G#4 2 = 4 beats.
            b.Melody(flute, 1,
                "E5:2 A4:1 C5 | C5:1.5 A4:.5 F4:2 | G4:1 C5 E5:1.5 D5:.5 | D5:3 r:1 |" +
                "A5:2 G5:1 F5 | E5:1.5 G5:.5 B4:2 | A4:1 D5 F5:1.5 E5:.5 | D5:1 B4 G#4:2", 0.85f);
            b.Melody(flute, 9,
                "A4:1 C5 F5:1.5 E5:.5 | D5:1 G5 B5:1.5 A5:.5 | G5:2 E5:1 B4 | C5:1.5 B4:.5 A4:2 |" +
                "F5:1.5 E5:.5 D5:1 A5 | G5:1.5 F5:.5 D5:1 B4 | C5:1 E5 G5:1.5 E5:.5 | B4:1 G#4 B4 D5", 0.85f);

            BgmTrack harp = b.Track("ハープ", new BgmPatch
            { Osc = BgmOsc.Pluck, Gain = 0.8f, Decay = 2.2f, Release = 0.4f, Brightness = 0.4f, Reverb = 0.4f });
            // The harp arpeggio runs through all 16 bars and is the one part besides the strings
            // and bass that never drops out.
            b.Arp(harp, 1, 16, "0 1 2 3 4 3 2 1", 0.5, 45, 0.65f, 1.6f);

            BgmTrack strings = b.Track("ストリングス", Pad(0.10f, 1200f, 0.7f, 0f));
            b.Pad(strings, 1, 16, 52, 0.75f);

            BgmTrack bass = b.Track("ベース", new BgmPatch
            { Osc = BgmOsc.Triangle, Sub = 0.3f, Gain = 0.32f, Attack = 0.03f, Decay = 1.5f, Sustain = 0.6f, Release = 0.3f, Cutoff = 700f, Reverb = 0.15f });
            // Each bar is one long root note for three beats and one beat on 5, 3 + 1 = 4.
            b.Bass(bass, 1, 16, "R:3 5:1", 33, 0.8f, 0.95f);

            BgmTrack kick = b.Track("大太鼓", Kick(0.40f));
            BgmTrack shaker = b.Track("シェイカー", new BgmPatch { Osc = BgmOsc.Shaker, Gain = 0.35f, Reverb = 0.15f });
            BgmTrack timpani = b.Track("ティンパニ", Toms(0.28f));
            // Kick and shaker enter only at bar 9. Before that the only percussion is the timpani
            // pair at the end of bar 8.
            b.Drum(kick, 9, 16, "X-------o-------");
            b.Drum(shaker, 9, 16, "--o---o---o---o-");
            // Each pair lands at beat positions 3 and 3.5 of bars 8 and 16, the second hit louder
            // than the first, leading into the next bar.
            b.Hit(timpani, 8, 3, 0.6f, 45);
            b.Hit(timpani, 8, 3.5, 0.75f, 45);
            b.Hit(timpani, 16, 3, 0.6f, 40);
            b.Hit(timpani, 16, 3.5, 0.75f, 40);
            return b.Song;
        }

        // ------------------------------------------------------------
        //  🎵 バトル — 緊迫感ある疾走トラック
        //  Eマイナー / 132 BPM / 24 小節
        // ------------------------------------------------------------
        private static BgmSong Battle()
        {
            var b = new BgmSongBuilder(BgmId.Battle, "Battle", 132, 24);
            b.Song.TargetRmsDb = -16f;
            // Six groups of four chords give one chord per bar across 24 bars; bars 23 and 24 both
            // hold B.
            b.Chords("Em C G D | Em C Am B |C D Bm Em | C D B B |Em Em C D | Em Em C B");

            BgmTrack lead = b.Track("メロディ", BrassLead(0.42f));
            b.Melody(lead, 1,
                "E5:1.5 B4:.5 E5:1 G5 | G5:1 A5:.5 G5:.5 E5:2 | D5:1.5 B4:.5 D5:1 G5 | F#5:3 r:1 |" +
                "E5:1.5 B4:.5 E5:1 G5 | B5:1.5 A5:.5 G5:1 E5 | A5:1 C6 B5 A5 | F#5:1 D#5 B4:2", 0.85f);
            // Repeated notes keep the :.5 length: "G5:.5 G5 G5 A5 G5:1 E5" is four halves plus 1 +
            // 1 = 4 beats.
            b.Melody(lead, 9,
                "G5:.5 G5 G5 A5 G5:1 E5 | F#5:.5 F#5 F#5 G5 A5:2 | B5:1.5 A5:.5 F#5:1 D5 | E5:2 G5:1 B5 |" +
                "C6:1.5 B5:.5 G5:1 E5 | D6:1.5 C6:.5 A5:1 F#5 | D#6:2 B5:1 F#5 | B5:3 r:1", 0.85f);
            // The 21-bar phrase is four bars long and overlaps the riff's answer figure below,
            // which fills the rests on beat 3 of bars 21-23.
            b.Melody(lead, 21,
                "E6:.5 D6 B5:1 r:.5 B4 D5 E5 | G5:.5 F#5 E5:1 r:.5 E5 F#5 G5 |A5:.5 G5 E5:1 r:.5 C6 B5 A5 | B5:1 A5:.5 F#5 D#5:2", 0.85f);

            BgmTrack riff = b.Track("リフ", new BgmPatch
            {
                Osc = BgmOsc.Pulse, Duty = 0.40f, Gain = 0.30f, Attack = 0.004f, Decay = 0.18f, Sustain = 0.5f, Release = 0.05f,
                Cutoff = 900f, CutoffEnv = 1500f, FilterDecay = 0.06f, KeyTrack = 0.4f, Reverb = 0.12f, Echo = 0.08f
            });
            // The riff takes over bars 17-20, where the chord pad is left out (the chord pads below
            // cover 1-16 and 21-24) and the lead is silent, creating a breakdown.
            b.Melody(riff, 17,
                "E3:.5 E3 G3 E3 A3 E3 B3 A3 | E3:.5 E3 G3 E3 D4 B3 A3 G3 |" +
                "C4:.5 G3 C4 E4 G4 E4 C4 G3 | D4:.5 A3 D4 F#4 A4:1 F#4:.5 A4", 0.85f);
            // Each bar places one note after a two-beat rest (2 + .5 + 1.5 = 4). The final r:4
            // leaves bar 24 with no riff note.
            b.Melody(riff, 21, "r:2 E4:.5 r:1.5 | r:2 B3:.5 r:1.5 | r:2 E4:.5 r:1.5 | r:4", 0.8f);

            BgmTrack arp = b.Track("アルペジオ", new BgmPatch
            {
                Osc = BgmOsc.Pulse, Duty = 0.25f, Gain = 0.25f, Attack = 0.003f, Decay = 0.12f, Sustain = 0.3f, Release = 0.04f,
                Cutoff = 1800f, CutoffEnv = 1200f, FilterDecay = 0.05f, Reverb = 0.20f, Echo = 0.30f, Duck = 0.3f
            });
            // The arpeggio starts at bar 9 and keeps running through the breakdown at bars 17 to
            // 20. Its eight entries against a 0.25 value make up half a bar of sixteenths.
            b.Arp(arp, 9, 24, "0 1 2 1 3 2 1 2", 0.25, 64, 0.6f, 0.6f);

            BgmTrack chord = b.Track("和音", Pad(0.09f, 1600f, 0.15f, 0.5f));
            b.Pad(chord, 1, 16, 52, 0.75f);
            b.Pad(chord, 21, 24, 52, 0.75f);

            BgmTrack bass = b.Track("ベース", SynthBass(0.32f, 600f));
            // Eight steps of .5, the later ones reusing that length, fill 4 beats. This one
            // pattern drives the bass through all 24 bars, breakdown included.
            b.Bass(bass, 1, 24, "R:.5 R R O R R O R", 33, 0.85f, 0.75f);

            BgmTrack kick = b.Track("キック", Kick(0.40f));
            BgmTrack snare = b.Track("スネア", Snare(0.6f));
            BgmTrack hat = b.Track("ハイハット", Hat(0.45f));
            BgmTrack open = b.Track("オープンハット", OpenHat(0.25f));
            BgmTrack crash = b.Track("シンバル", Crash(0.2f));
            BgmTrack toms = b.Track("タム", Toms(0.4f));
            // This loop covers only bars 1 to 16. The breakdown (17–20), the return (21–23) and
            // the last bar (24) are written out after it because their grooves differ.
            foreach (int m in new[] { 1, 9 })
            {
                b.Drum(kick, m, m + 6, "X-------X-X-----");
                b.Drum(snare, m, m + 6, "----X-------X---");
                b.Drum(hat, m, m + 6, "x-o-x-o-x-o-x-o-");
                b.Drum(open, m, m + 6, "--------------x-");
                b.Hit(crash, m, 0, 0.9f);
                b.Drum(kick, m + 7, m + 7, "X-------X-------");
                b.Drum(snare, m + 7, m + 7, "----X-------xoxX");
                b.Drum(toms, m + 7, m + 7, "--------X-x-----", 0.9f, 52);
                // A second tom pass on the same bar with a different last argument layers one more
                // hit, on step 12, between the step 9 and 11 hits above.
                b.Drum(toms, m + 7, m + 7, "-----------x----", 0.9f, 45);
            }
            // The breakdown uses four-on-the-floor kicks, a single snare on beat 3 and off-beat
            // hats, with the crash marking its start.
            b.Hit(crash, 17, 0, 0.9f);
            b.Drum(kick, 17, 20, "X---X---X---X---");
            b.Drum(snare, 17, 20, "--------X-------");
            b.Drum(hat, 17, 20, "--x---x---x---x-");
            b.Hit(crash, 21, 0, 0.85f);
            b.Drum(kick, 21, 23, "X-------X-X-----");
            b.Drum(snare, 21, 23, "----X-------X---");
            b.Drum(hat, 21, 23, "x-o-x-o-x-o-x-o-");
            // The closing fill ends on accented snares in the last two sixteenths, then the song
            // returns to bar 1.
            b.Drum(kick, 24, 24, "X-------X-------");
            b.Drum(snare, 24, 24, "----X---x-x-xxXX");
            return b.Song;
        }

        // ------------------------------------------------------------
        //  🎵 ボス戦 — 強力で壮大なトラック
        //  Cマイナー / 144 BPM / 24 小節
        // ------------------------------------------------------------
        private static BgmSong Boss()
        {
            var b = new BgmSongBuilder(BgmId.Boss, "Boss", 144, 24);
            b.Song.TargetRmsDb = -16f;
            b.Song.ReverbRoom = 0.84f;
            // Six groups of four chords, one per bar, fill the 24 bars. Each group ends on two
            // bars of the same chord except the third, so most eight-bar halves end by holding one
            // chord.
            b.Chords("Cm Cm Ab Ab | Fm Fm G G |Cm Ab Eb Bb | Fm Db G G |Ab Bb Cm Cm | Db Db G G");

            BgmTrack lead = b.Track("メロディ", BrassLead(0.42f));
            b.Melody(lead, 1,
                "C5:2 Eb5:1 G5 | F5:1 Eb5 D5 Eb5 | C5:2 Eb5:1 Ab5 | G5:1.5 F5:.5 Eb5:2 |" +
                "F5:2 Ab5:1 C6 | Bb5:1 Ab5 G5 F5 | G5:2 B4:1 D5 | D5:1 F5 Ab5 B5", 0.85f);
            b.Melody(lead, 9,
                "C6:2 G5:1 Eb5 | Eb6:1.5 C6:.5 Ab5:2 | Bb5:1.5 G5:.5 Eb5:1 G5 | F5:1 Bb5 D6:2 |" +
                "C6:1.5 Ab5:.5 F5:1 Ab5 | Db6:1.5 C6:.5 Ab5:1 F5 | B5:2 D6:1 B5 | G5:3 r:1", 0.85f);
            // Bar 20 opens with a one-beat rest and then a rising pickup: 1 + .5 × 4 + 1 = 4
            // beats.
            b.Melody(lead, 17,
                "Eb5:1 Ab5 C6:2 | D6:1 C6 Bb5 F5 | G5:1.5 Eb5:.5 C5:2 | r:1 C5:.5 D5 Eb5 F5 G5:1 |" +
                "Ab5:2 F5:1 Db5 | Ab5:1 Bb5 C6 Db6 | D6:2 B5:1 G5 | F5:1 D5 B4 D5", 0.85f);

            BgmTrack osti = b.Track("オスティナート", new BgmPatch
            {
                Osc = BgmOsc.Saw, Gain = 0.30f, Attack = 0.002f, Decay = 0.10f, Sustain = 0.25f, Release = 0.03f,
                Cutoff = 1100f, CutoffEnv = 1500f, FilterDecay = 0.04f, Q = 1.1f, Reverb = 0.15f, Echo = 0.15f, Duck = 0.35f
            });
            // Sixteen entries against a 0.25 value make up one bar of sixteenths, so the pattern
            // lines up with each bar across all 24 bars.
            b.Arp(osti, 1, 24, "0 1 2 1 0 1 2 1 0 1 2 1 0 2 1 2", 0.25, 60, 0.7f, 0.55f);

            BgmTrack chord = b.Track("和音", Pad(0.09f, 1300f, 0.2f, 0.45f));
            b.Pad(chord, 1, 24, 55, 0.75f);

            BgmTrack bass = b.Track("ベース", SynthBass(0.34f, 500f));
            // Here each | group lasts one beat (.5 + .25 + .25), so four groups fill the bar. The
            // last beat starts on O instead of R.
            b.Bass(bass, 1, 24, "R:.5 R:.25 R | R:.5 R:.25 R | R:.5 R:.25 R | O:.5 R:.25 R", 33, 0.85f, 0.8f);

            BgmTrack kick = b.Track("キック", Kick(0.3f));
            BgmTrack snare = b.Track("スネア", Snare(0.6f));
            BgmTrack hat = b.Track("ハイハット", Hat(0.35f));
            BgmTrack crash = b.Track("シンバル", Crash(0.2f));
            BgmTrack toms = b.Track("タム", Toms(0.4f));
            BgmTrack timpani = b.Track("ティンパニ", new BgmPatch { Osc = BgmOsc.Tom, Gain = 0.34f, Reverb = 0.35f });
            // As in Title, each pass writes bars m to m+6 plus a fill in bar m+7, so m = 1, 9 and
            // 17 covers all 24 bars.
            foreach (int m in new[] { 1, 9, 17 })
            {
                b.Drum(kick, m, m + 6, "X-x-X-x-X-x-X-x-");
                b.Drum(snare, m, m + 6, "----X-------X---");
                b.Drum(hat, m, m + 6, "x-x-x-x-x-x-x-x-");
                b.Hit(crash, m, 0, 0.9f);
                // The timpani strikes at the start of bars m and m+4 (1, 5, 9, 13, 17 and 21),
                // alternating the last argument between 36 and 41.
                b.Hit(timpani, m, 0, 0.9f, 36);
                b.Hit(timpani, m + 4, 0, 0.8f, 41);
                b.Drum(kick, m + 7, m + 7, "X-x-X-x-X-------");
                b.Drum(snare, m + 7, m + 7, "----X-------x-xX");
                b.Drum(toms, m + 7, m + 7, "--------X-xX----", 0.9f, 50);
                // In the fill bar the timpani also uses a sixteen-step pattern, so it plays steps
                // 13 and 15 alongside the snare run.
                b.Drum(timpani, m + 7, m + 7, "------------x-X-", 0.8f, 43);
            }
            return b.Song;
        }
    }
}
