/*
 * Builds a BgmSong from short text notations. A chord progression is parsed first and stored as
 * beat-positioned spans; the part-writing methods then add BgmNote entries to tracks, looking up
 * the chord at each beat when they need harmony. Positions are counted in beats from zero, bar n
 * starts at (n-1)*4, and problems are added to the song's warning list instead of throwing. Call
 * Chords before Pad, Rhythm, Arp or Bass: with no spans, Pad adds nothing and the others fall back
 * to a C major triad. One xorshift state feeds every velocity jitter, so call order decides each
 * note's variation, while the fixed seed makes an identical call sequence give an identical song.
 */
namespace DalneLio.Game.Audio;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// 文字列で書いた和音進行・旋律・刻みから BGM の曲データを組み立てる。1 小節 = 4 拍。
///
/// 音の番号を直接書くのではなく、音名（<c>"C4"</c> 等）・和音の記号
/// （<c>"Am7"</c>・<c>"F/A"</c> 等）・度数・刻みの升目で書く。
/// </summary>
internal sealed class BgmSongBuilder
{
    /// <summary>積み上がった曲。</summary>
    public readonly BgmSong Song;
    /// <summary>
    /// Spans in the order Chords appended them, so their Beat values rise; ChordAt scans this list
    /// backwards and relies on that order.
    /// </summary>
    readonly List<ChordSpan> chords = [];

    /// <summary>揺らぎ用の乱数（再現できるように決まった値から始める）。</summary>
    uint rng = 2463534242u;

    /// <summary>曲をひとつ始める。</summary>
    /// <param name="bpm">1 分あたりの拍数。</param>
    /// <param name="bars">小節数。</param>
    public BgmSongBuilder(BgmId id, string title, double bpm, int bars)
    {
        this.Song = new BgmSong { Id = id, Title = title, Bpm = bpm, Bars = bars };
    }

    /// <summary>パートをひとつ始める。鳴らす方法は初めに決める。</summary>
    public BgmTrack Track(string name, BgmPatch patch)
    {
        var track = new BgmTrack { Name = name, Patch = patch };
        // The track is registered on the song right away, so notes added to it later by the other
        // methods end up in the song without a further step.
        this.Song.Tracks.Add(track);
        return track;
    }

    /// <summary>置き方のずれはどの曲で起きたかわかるように書き留める。</summary>
    void Warn(string message) => this.Song.Warnings.Add($"{this.Song.Title}: {message}");

    /// <summary>
    /// Returns a velocity multiplier near 1 and advances the shared rng state on every call.
    /// </summary>
    float Jitter(float amount)
    {
        // Xorshift 乱数。1 を中心に ±amount の範囲で揺らす。
        this.rng ^= this.rng << 13;
        this.rng ^= this.rng >> 17;
        this.rng ^= this.rng << 5;
        // The low 16 bits divided by 32768 give 0 up to just under 2; subtracting 1 centres this
        // on 0. With amount 0.04 the result lies between 0.96 and about 1.04.
        return 1f + (amount * (((this.rng & 0xFFFF) / 32768f) - 1f));
    }

    /// <summary>
    /// 空白で切る。縦線は前後に空白がなくても単独のトークンにする。
    /// </summary>
    static string[] Tokens(string text) =>
        text.Replace("|", " | ").Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>"2.5" → 2.5（拍数）。読めなければ fallback。</summary>
    static double ParseLength(string s, double fallback)
    {
        // Parsing uses the invariant culture, so "0.5" means half a beat on any system locale; a
        // malformed length keeps the caller's fallback instead of failing.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    }

    /// <summary>
    /// 音名（と後ろの # / b）を読んで 12 で割った余りにする。pos は読んだ分だけ進む。読めなければ -1。
    /// </summary>
    static int PitchClass(string s, ref int pos)
    {
        var pitch = char.ToUpperInvariant(s[pos]) switch
        {
            'C' => 0,
            'D' => 2,
            'E' => 4,
            'F' => 5,
            'G' => 7,
            'A' => 9,
            'B' => 11,
            _ => -1,
        };
        if (pitch < 0)
        {
            return -1;
        }

        // Only one accidental is read, so a second # or b stays in the string for the caller to
        // deal with.
        pos++;
        if (pos < s.Length && s[pos] == '#')
        {
            pitch++;
            pos++;
        }
        else if (pos < s.Length && s[pos] == 'b')
        {
            pitch--;
            pos++;
        }

        // Adding 12 before the modulo keeps flats of C in range: "Cb" gives -1, which becomes 11.
        return (pitch + 12) % 12;
    }

    /// <summary>
    /// 音名を音の番号に直す（<c>"C4"</c>・<c>"F#3"</c>・<c>"Db5"</c>）。
    /// 真ん中の C が 60。記号が読めなければ -1。
    /// </summary>
    public static int ParseNote(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return -1;
        }

        var pos = 0;
        var pitch = PitchClass(s, ref pos);
        // A pitch class with nothing after it has no octave, so it is rejected here rather than
        // defaulting to one.
        if (pitch < 0 || pos >= s.Length)
        {
            return -1;
        }

        // The spacing in this string makes the index of each letter equal its natural semitone in
        // the octave, e.g. 'E' at 4 and 'F' at 5.
        var letter = "C D EF G A B".IndexOf(char.ToUpperInvariant(s[0]));
        if (!int.TryParse(s[pos..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var octave))
        {
            return -1;
        }

        // # や b による差を -6〜5 に収めて足す。Cb や B# でもオクターブがずれない。
        return (((octave + 1) * 12) + letter) + (((pitch - (letter % 12)) + 12 + 6) % 12 - 6);
    }

    /// <summary>
    /// 和音の記号（<c>"Am7"</c>・<c>"Fmaj7/A"</c> 等）を読む。"/" の後ろは最低音。読めなければ false。
    /// </summary>
    bool ParseChord(string s, out ChordSpan c)
    {
        c = default;
        var slash = s.IndexOf('/');
        var head = slash >= 0 ? s[..slash] : s;
        var pos = 0;
        var root = PitchClass(head, ref pos);
        if (root < 0)
        {
            return false;
        }

        // The suffix after the root has to match one of these names exactly, so "min" or "M7" are
        // rejected. Intervals are semitones above the root; 14 is the ninth an octave up.
        int[]? intervals = head[pos..] switch
        {
            "" => new[] { 0, 4, 7 },
            "m" => new[] { 0, 3, 7 },
            "7" => new[] { 0, 4, 7, 10 },
            "maj7" => new[] { 0, 4, 7, 11 },
            "m7" => new[] { 0, 3, 7, 10 },
            "6" => new[] { 0, 4, 7, 9 },
            "m6" => new[] { 0, 3, 7, 9 },
            "sus4" => new[] { 0, 5, 7 },
            "sus2" => new[] { 0, 2, 7 },
            "7sus4" => new[] { 0, 5, 7, 10 },
            "add9" => new[] { 0, 4, 7, 14 },
            "madd9" => new[] { 0, 3, 7, 14 },
            "dim" => new[] { 0, 3, 6 },
            "dim7" => new[] { 0, 3, 6, 9 },
            "m7b5" => new[] { 0, 3, 6, 10 },
            "aug" => new[] { 0, 4, 8 },
            _ => null,
        };
        if (intervals is null)
        {
            return false;
        }

        var bass = root;
        if (slash >= 0)
        {
            var bassPos = 0;
            // Only the pitch class of the text after the slash is read, so "F/A" keeps the F major
            // intervals and sets the bass pitch class to 9.
            bass = PitchClass(s[(slash + 1)..], ref bassPos);
            if (bass < 0)
            {
                return false;
            }
        }

        c.Root = root;
        c.Bass = bass;
        c.Intervals = intervals;
        return true;
    }

    /// <summary>
    /// 和音進行を書く（<c>"Am7 F:2 G:2 | C"</c>）。":" の後ろは拍数で、省けば 1 小節。
    /// </summary>
    public void Chords(string text)
    {
        var beat = 0.0;
        foreach (var token in Tokens(text))
        {
            if (token == "|")
            {
                continue;
            }

            var colon = token.IndexOf(':');
            var name = colon >= 0 ? token[..colon] : token;
            var length = colon >= 0 ? ParseLength(token[(colon + 1)..], 4.0) : 4.0;
            if (!this.ParseChord(name, out var chord))
            {
                this.Warn($"読めない和音 {token}");
                // An unreadable chord still takes up its length as C major, so the chords after it
                // keep their positions and the warning is the only sign of the error.
                chord.Root = chord.Bass = 0;
                chord.Intervals = [0, 4, 7];
            }

            chord.Beat = beat;
            chord.Length = length;
            this.chords.Add(chord);
            beat += length;
        }

        // Compares the summed chord length with the song's total beats, allowing for rounding in
        // fractional lengths such as 1.5.
        if (Math.Abs(beat - this.Song.TotalBeats) > 1e-6)
        {
            this.Warn($"和音進行の長さ {beat} 拍（曲は {this.Song.TotalBeats} 拍）");
        }
    }

    /// <summary>その拍で鳴っている和音（曲の長さで折り返す）。</summary>
    ChordSpan ChordAt(double beat)
    {
        // Wraps past the end of the song. With spans Am7 at 0, F at 4 and G at 6 in a 64-beat
        // song, beat 5 gives F and beat 70 wraps to 6 and gives G.
        var pos = beat % this.Song.TotalBeats;
        for (var i = this.chords.Count - 1; i >= 0; i--)
        {
            // The small tolerance lets a beat reached by adding fractional lengths still count as
            // the start of a span that begins at that beat.
            if (this.chords[i].Beat <= pos + 1e-9)
            {
                return this.chords[i];
            }
        }

        // Reached only when the list is empty or pos is earlier than every span.
        return this.chords.Count > 0 ? this.chords[0] : new ChordSpan { Intervals = [0, 4, 7] };
    }

    /// <summary>小節の拍を数える。</summary>
    static double BarStart(int bar) => (bar - 1) * 4.0;

    /// <summary>小節の頭をいちばん強く、拍の頭を次に強くする。</summary>
    static float Accent(double beat)
    {
        // Example: beat 8 gives 1, beat 9 gives 0.92 and beat 4.5 gives 0.85.
        var inBar = beat % 4;
        if (inBar < 1e-6)
        {
            return 1f;
        }

        if (Math.Abs(inBar - Math.Round(inBar)) < 1e-6)
        {
            return 0.92f;
        }

        return 0.85f;
    }

    /// <summary>
    /// 旋律を書く（<c>"E5:0.5 D5 C5:1 r:2 | ..."</c>）。":" の後ろは拍数で、省けば直前の長さ。r は休み。
    /// </summary>
    public void Melody(BgmTrack t, int bar, string text, float vel = 0.85f, int transpose = 0)
    {
        var beat = BarStart(bar);
        // len carries from token to token, so "C5:0.5 D5 E5" makes three half-beat notes.
        var len = 1.0;
        foreach (var token in Tokens(text))
        {
            if (token == "|")
            {
                // Checks that the bar line falls on a multiple of 4 beats; the warning shows the
                // bar it actually landed in, such as 2.5.
                if (Math.Abs((beat / 4) - Math.Round(beat / 4)) > 1e-6)
                {
                    this.Warn($"{t.Name} の小節線の位置がずれている（{((beat / 4) + 1).ToString("0.##")} 小節目）");
                }

                continue;
            }

            var colon = token.IndexOf(':');
            var name = colon >= 0 ? token[..colon] : token;
            if (colon >= 0)
            {
                len = ParseLength(token[(colon + 1)..], len);
            }

            if (name == "r")
            {
                beat += len;
                continue;
            }

            var midi = ParseNote(name);
            if (midi < 0)
            {
                this.Warn($"{t.Name} の読めない音 {token}");
                // An unreadable note still advances by its length, so the notes after it stay in
                // time.
                beat += len;
                continue;
            }

            // The transpose is applied after parsing, so the note names in the text stay as
            // written.
            t.Notes.Add(new BgmNote { Beat = beat, Length = len, Midi = midi + transpose, Velocity = vel * Accent(beat) * this.Jitter(0.04f) });
            beat += len;
        }
    }

    /// <summary>
    /// 和音の音を low から上の 1 オクターブに並べる。4 音以上の和音では根を省く。
    /// </summary>
    static List<int> Voicing(ChordSpan c, int low)
    {
        var notes = new List<int>();
        foreach (var interval in c.Intervals)
        {
            // Four-note chords drop the root to keep the voicing inside one octave. Example: Am7
            // from low 60 gives C, E and G as 60, 64 and 67.
            if (c.Intervals.Length >= 4 && interval == 0)
            {
                continue;
            }

            var pitch = (c.Root + interval) % 12;

            // low 以上でいちばん近い高さに置く。
            var n = low + ((pitch - (low % 12) + 12) % 12);
            if (!notes.Contains(n))
            {
                notes.Add(n);
            }
        }

        notes.Sort();
        return notes;
    }

    /// <summary>
    /// 和音進行をそのまま伸ばした和音で鳴らす。</summary>
    public void Pad(BgmTrack t, int fromBar, int toBar, int low, float vel = 0.8f)
    {
        var from = BarStart(fromBar);
        // The end is the start of the bar after toBar, so toBar is included.
        var to = BarStart(toBar + 1);
        // Reads the spans directly rather than through ChordAt, so there is no wrap: spans outside
        // the bar range are skipped.
        foreach (var chord in this.chords)
        {
            // 指定した小節の範囲に切り詰める。
            var start = Math.Max(from, chord.Beat);
            var end = Math.Min(to, chord.Beat + chord.Length);
            if (end - start < 1e-6)
            {
                continue;
            }

            foreach (var pitch in Voicing(chord, low))
            {
                t.Notes.Add(new BgmNote { Beat = start, Length = end - start, Midi = pitch, Velocity = vel * this.Jitter(0.03f) });
            }
        }
    }

    /// <summary>
    /// 和音の刻み。x で和音を鳴らし（X は強く）、ほかは休み。":" の後ろは拍数で、省けば直前の長さ。
    /// </summary>
    public void Rhythm(BgmTrack t, int fromBar, int toBar, string pattern, int low, float vel = 0.7f, float gate = 0.9f)
    {
        var pcs = Tokens(pattern);
        for (var bar = fromBar; bar <= toBar; bar++)
        {
            var beat = BarStart(bar);
            // The pattern and len restart in every bar, so one bar's pattern repeats from fromBar
            // to toBar.
            var len = 1.0;
            foreach (var raw in pcs)
            {
                if (raw == "|")
                {
                    continue;
                }

                var colon = raw.IndexOf(':');
                var mark = colon >= 0 ? raw[..colon] : raw;
                if (colon >= 0)
                {
                    len = ParseLength(raw[(colon + 1)..], len);
                }

                if (mark == "x" || mark == "X")
                {
                    // "X" is 15% louder than "x"; accent and jitter scale both, and all voices of
                    // one hit share this velocity.
                    var velocity = vel * (mark == "X" ? 1.15f : 1f) * Accent(beat) * this.Jitter(0.05f);
                    foreach (var pitch in Voicing(this.ChordAt(beat), low))
                    {
                        t.Notes.Add(new BgmNote { Beat = beat, Length = len * gate, Midi = pitch, Velocity = velocity });
                    }
                }

                // Rests, and any mark other than x or X, only advance the beat.
                beat += len;
            }

            if (Math.Abs(beat - BarStart(bar + 1)) > 1e-6)
            {
                this.Warn($"{t.Name} の刻みが 1 小節にならない: {pattern}");
            }
        }
    }

    /// <summary>
    /// アルペジオ。刻みの各トークンは、low から上に数えた和音の音の番号（0 がいちばん下、- は休み）。
    /// step 拍ごとに順に使い、足りなければ頭から繰り返す。
    /// </summary>
    public void Arp(BgmTrack t, int fromBar, int toBar, string pattern, double step, int low, float vel = 0.7f, float gate = 0.9f)
    {
        var pcs = Tokens(pattern);
        // Example: step 0.5 gives 8 slots per bar; the pattern index restarts at every bar.
        var perBar = (int)Math.Round(4 / step);
        for (var bar = fromBar; bar <= toBar; bar++)
        {
            for (var j = 0; j < perBar; j++)
            {
                var mark = pcs[j % pcs.Length];
                if (mark == "-")
                {
                    continue;
                }

                if (!int.TryParse(mark, out var numeral))
                {
                    this.Warn($"{t.Name} の読めないアルペジオ {mark}");
                    continue;
                }

                var beat = BarStart(bar) + (j * step);
                var chord = this.ChordAt(beat);

                // 和音に含まれる音を low から上に拾い、番号の位置のものを使う（足りなければいちばん上）。
                var tones = new List<int>();
                foreach (var interval in chord.Intervals)
                {
                    // Unlike Voicing, the root is kept here, and intervals are reduced to pitch
                    // classes.
                    tones.Add((chord.Root + interval) % 12);
                }

                var notes = new List<int>();
                // Collects chord tones upwards from low until numeral+1 are found, searching at
                // most five octaves. Example: C major from low 48 with numeral 2 collects 48, 52
                // and 55 and plays 55.
                for (var n = low; notes.Count <= numeral && n < low + 60; n++)
                {
                    if (tones.Contains(n % 12))
                    {
                        notes.Add(n);
                    }
                }

                // A numeral beyond the tones found plays the highest tone that was collected.
                t.Notes.Add(new BgmNote { Beat = beat, Length = step * gate, Midi = notes[Math.Min(numeral, notes.Count - 1)], Velocity = vel * Accent(beat) * this.Jitter(0.06f) });
            }
        }
    }

    /// <summary>打楽器。1 マス = 16 分音符の升目（X/x/o/. で強さ、ほかは休み、空白は無視）。
    /// 升目が 1 小節より長ければ小節をまたいで続ける。</summary>
    /// <param name="midi">鳴らす音の番号。</param>
    public void Drum(BgmTrack t, int fromBar, int toBar, string pattern, float vel = 1f, int midi = 60)
    {
        var steps = pattern.Replace(" ", string.Empty);
        // A length that is not a multiple of 16 only warns and is still played; an empty pattern
        // stops here.
        if (steps.Length == 0 || steps.Length % 16 != 0)
        {
            this.Warn($"{t.Name} の打楽器の升目が 16 の倍数でない: {pattern}");
            if (steps.Length == 0)
            {
                return;
            }
        }

        for (var bar = fromBar; bar <= toBar; bar++)
        {
            for (var s = 0; s < 16; s++)
            {
                // The step index keeps counting across bars, so a 32-step pattern alternates
                // between its two halves bar by bar.
                var mark = steps[((bar - fromBar) * 16 + s) % steps.Length];
                var vol = mark switch
                {
                    'X' => 1f,
                    'x' => 0.72f,
                    'o' => 0.48f,
                    '.' => 0.28f,
                    _ => 0f,
                };
                if (vol <= 0f)
                {
                    continue;
                }

                t.Notes.Add(new BgmNote { Beat = BarStart(bar) + (s * 0.25), Length = 0.25, Midi = midi, Velocity = vol * vel * this.Jitter(0.05f) });
            }
        }
    }

    /// <summary>
    /// ベース。刻みの各トークンは度数（R は最低音、O はその八度上、5 は五度、L は下の五度、3 は三度、7 は七度、- は休み）。
    /// ":" の後ろは拍数で、省けば直前の長さ。最低音は和音の最低音を low から上に置いたもの。
    /// </summary>
    public void Bass(BgmTrack t, int fromBar, int toBar, string pattern, int low, float vel = 0.85f, float gate = 0.85f)
    {
        var pcs = Tokens(pattern);
        for (var bar = fromBar; bar <= toBar; bar++)
        {
            var beat = BarStart(bar);
            // As in Rhythm, the pattern and the carried length restart each bar.
            var len = 1.0;
            foreach (var raw in pcs)
            {
                if (raw == "|")
                {
                    continue;
                }

                var mark = raw;
                var colon = mark.IndexOf(':');
                if (colon >= 0)
                {
                    len = ParseLength(raw[(colon + 1)..], len);
                    mark = mark[..colon];
                }

                if (mark == "-")
                {
                    beat += len;
                    continue;
                }

                var chord = this.ChordAt(beat);
                // The lowest note is the chord's bass pitch class placed at low or just above.
                // Example: F/A from low 36 gives 45.
                var bottom = low + ((chord.Bass - (low % 12) + 12) % 12);

                // Gives the chord tone at root+interval, placed at or above bottom and less than
                // an octave above it. With F/A and bottom 45, Above(7) is C at 48 and "L" gives
                // 36.
                int Above(int interval) => bottom + ((((chord.Root + interval - chord.Bass) % 12) + 12) % 12);

                int? pitch = mark switch
                {
                    "R" => bottom,
                    "O" => bottom + 12,
                    "5" => Above(7),
                    "L" => Above(7) - 12,
                    "3" => Above(Array.IndexOf(chord.Intervals, 3) >= 0 ? 3 : 4),
                    "7" => Above(Array.IndexOf(chord.Intervals, 11) >= 0 ? 11 : 10),
                    _ => null,
                };
                if (pitch is null)
                {
                    this.Warn($"{t.Name} の知らない度数 {raw}");
                    // An unknown degree still sounds, as the lowest note, so the bar keeps its
                    // notes and timing.
                    pitch = bottom;
                }

                t.Notes.Add(new BgmNote { Beat = beat, Length = len * gate, Midi = pitch.Value, Velocity = vel * Accent(beat) * this.Jitter(0.04f) });

                beat += len;
            }

            if (Math.Abs(beat - BarStart(bar + 1)) > 1e-6)
            {
                this.Warn($"{t.Name} のベースが 1 小節にならない: {pattern}");
            }
        }
    }

    /// <summary>音をひとつだけ置く。位置は小節と、その小節の中の拍で決める。</summary>
    public void Hit(BgmTrack t, int bar, double beatInBar = 0, float vel = 1f, int midi = 60, double length = 0.25) =>
        t.Notes.Add(new BgmNote { Beat = BarStart(bar) + beatInBar, Length = length, Midi = midi, Velocity = vel });

    /// <summary>和音進行のひとまとまり。置く位置と長さは拍の数で。</summary>
    struct ChordSpan
    {
        /// <summary>
        /// Beat is where the span starts, counted from the start of the song; Length is how many
        /// beats it lasts.
        /// </summary>
        public double Beat;
        public double Length;
        public int Root;   // 和音の根（12 で割った余り）
        public int Bass;   // 最低音（12 で割った余り）
        public int[] Intervals; // 根から数えた高さ
    }
}
