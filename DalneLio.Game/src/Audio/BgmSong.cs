/*
 * A song description for BgmComposer: BgmPatch holds one instrument's synthesis, filter,
 * modulation and send settings; BgmTrack pairs a patch with its notes; and BgmSong holds tempo,
 * length, swing, mix settings and the tracks. BgmSong.BeatToSeconds converts note beats to
 * seconds, and BgmStats receives the measurements Render takes when it is given one.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Game.Audio
{
    // シンセ部品一式の設定。音源・エンベロープ・フィルタ・LFO・エフェクト。
    internal sealed class BgmPatch
    {
        public BgmOsc Osc = BgmOsc.Sine;
        public float Gain = 1f;

        // ADSR（秒）。
        public float Attack = 0.010f;
        public float Decay = 0.300f;
        public float Sustain = 0.80f;
        public float Release = 0.15f;

        // ローパスフィルタ。
        public float Cutoff = 4000f;
        /// <summary>
        /// CutoffEnv is extra cutoff in Hz at note start that decays away with FilterDecay;
        /// KeyTrack is the exponent applied to the pitch ratio from middle C.
        /// </summary>
        public float CutoffEnv;
        public float KeyTrack;
        public float FilterDecay = 0.20f;
        public float Q = 0.70f;
        public float Detune;
        /// <summary>
        /// Duty is the pulse width as a fraction of the cycle; Unison is clamped to 1..3 when
        /// rendering, and Sub is the level of the octave-down sine.
        /// </summary>
        public float Duty = 0.5f;
        public int Unison = 1;
        public float Sub;

        // ビブラート・トレモロ。
        public float VibratoDepth;
        public float VibratoRate = 5.2f;
        public float VibratoDelay = 0.30f;
        public float Tremolo;
        public float TremoloRate = 4.5f;
        public float Brightness = 0.5f;

        // 息の音と反響。
        public float Breath;
        public float Reverb = 0.2f;
        public float Echo;

        /// <summary>
        /// Duck is the fraction of the level removed when the kick envelope is at full; 0 disables
        /// ducking for this track.
        /// </summary>
        public float Duck;

        public BgmPatch Clone()
        {
            // Every field is a number or an enum value, so the shallow copy is fully independent
            // of the original.
            return (BgmPatch)MemberwiseClone();
        }
    }

    internal sealed class BgmTrack
    {
        public string Name;
        public BgmPatch Patch;
        public readonly List<BgmNote> Notes = new List<BgmNote>();
    }

    internal sealed class BgmSong
    {
        public BgmId Id;
        public string Title;
        public double Bpm = 120;
        public int Bars = 16;
        public const int BeatsPerBar = 4;
        public double Swing = 0.5;

        /// <summary>
        /// TargetRmsDb is the loudness that Render normalises the whole mix to.
        /// </summary>
        public float TargetRmsDb = -16.5f;
        public float ReverbRoom = 0.80f;
        public float ReverbDamp = 0.35f;
        public float ReverbWet = 1f;
        /// <summary>
        /// EchoBeats is the echo delay in beats, so the delay time follows the tempo.
        /// </summary>
        public double EchoBeats = 0.75;
        public float EchoFeedback = 0.30f;

        public readonly List<BgmTrack> Tracks = new List<BgmTrack>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// For example, 16 bars at 120 bpm give 64 beats of 0.5 s each, or 32 s.
        /// </summary>
        public double TotalBeats { get { return Bars * BeatsPerBar; } }
        public double SecondsPerBeat { get { return 60.0 / Bpm; } }
        public double LengthSeconds { get { return TotalBeats * SecondsPerBeat; } }

        // スウィングはオフビートだけを後ろへ送る（swing=0.5で均等、2/3で三連ぶんのゴロ感）。
        public double BeatToSeconds(double beat)
        {
            var whole = Math.Floor(beat);
            var frac = beat - whole;
            // For example, with Swing 2/3, beat 1.5 maps to 1.667 beats (0.833 s at 120 bpm) and
            // beat 1.25 maps to 1.333; beats on whole numbers never move.
            if (Math.Abs(Swing - 0.5) > 0.000001)
            {
                frac = frac < 0.5
                    ? frac * (Swing / 0.5)
                    : Swing + (frac - 0.5) * ((1.0 - Swing) / 0.5);
            }
            return (whole + frac) * SecondsPerBeat;
        }
    }

    internal sealed class BgmStats
    {
        public int Samples;
        public float Peak;
        public float RmsDb;
        public float GainDb;
        public float LimiterDb;
        public float ReverbDb;
        public readonly List<KeyValuePair<string, float>> TrackDb = new List<KeyValuePair<string, float>>();
    }
}
