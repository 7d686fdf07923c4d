/*
 * Renders a BgmSong offline into one mono buffer that loops without a seam at the loop point.
 * Render works out the longest ringing tail, then renders each track's notes into a shared scratch
 * buffer through RenderNote, which picks a voice function by patch.Osc. It folds anything past the
 * loop length back onto the start, then sums the track into a dry bus, a reverb send and an echo
 * send, with a kick-driven duck applied along the way. Every later stage treats the buffer as
 * circular: the echo, reverb, high-pass and limiter each run over it twice and write only on the
 * second pass, so filter state carries across the loop point. Loudness is then normalised to the
 * song's target and the peaks are limited.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Game.Audio
{
    /// <summary>
    /// Renders a BgmSong into a mono float buffer at 22.05 kHz: per-voice synthesis
    /// written into per-track buses, a send/return echo and Schroeder reverb, a duck
    /// driven by the kick track, a high-pass, loudness normalisation and a peak limiter.
    /// </summary>
    internal static class BgmComposer
    {
        /// <summary>
        /// Every sample count below comes from this rate; for example, a 0.42 s kick is 9261
        /// samples.
        /// </summary>
        public const int Rate = 22050;
        // Limiter ceiling, about -1 dBFS.
        public const float Ceiling = 0.89f;

        private const double TwoPi = 6.283185307179586;

        /// <summary>
        /// A 32-bit xorshift generator. A zero state would stay zero forever, so a zero seed is
        /// replaced.
        /// </summary>
        private struct NoiseGen
        {
            private uint s;
            public NoiseGen(uint seed) { s = seed == 0 ? 0x01234567u : seed; }
            public float Next()
            {
                s ^= s << 13;
                s ^= s >> 17;
                s ^= s << 5;
                // The low 24 bits, divided by 2^23 and shifted down by 1, give a value in [-1, 1).
                return (float)(s & 0xFFFFFF) / 8388608f - 1f;
            }
            /// <summary>
            /// Maps Next onto [0, 1); Subtractive uses it for random start phases.
            /// </summary>
            public double Next01() { return (Next() + 1f) * 0.5f; }
        }

        /// <summary>Trapezoidal state-variable low-pass filter.</summary>
        private struct Svf
        {
            /// <summary>
            /// ic1 and ic2 are the two integrator states; a1 to a3 are the coefficients that Set
            /// derives from the cutoff and Q.
            /// </summary>
            private float ic1, ic2;
            private float a1, a2, a3;

            public void Set(float cutoff, float q)
            {
                // The cutoff is clamped between 30 Hz and 0.42 × Rate (9261 Hz) so tan stays
                // finite below Nyquist. g is the prewarped gain, and k = 1/Q with Q floored at
                // 0.5, so the damping never goes above 2.
                float fc = Math.Max(30f, Math.Min(cutoff, Rate * 0.42f));
                float g = (float)Math.Tan(Math.PI * fc / Rate);
                float k = 1f / Math.Max(0.5f, q);
                a1 = 1f / (1f + g * (g + k));
                a2 = g * a1;
                a3 = g * a2;
            }

            /// <summary>
            /// One trapezoidal step: v2 is the low-pass output, and each state is updated as 2v −
            /// ic.
            /// </summary>
            public float LowPass(float x)
            {
                float v3 = x - ic2;
                float v1 = a1 * ic1 + a2 * v3;
                float v2 = ic2 + a2 * ic1 + a3 * v3;
                ic1 = 2f * v1 - ic1;
                ic2 = 2f * v2 - ic2;
                return v2;
            }
        }

        // ---------------- public entry ----------------

        /// <summary>
        /// Render a song to a float[] mono buffer in [-Ceiling, Ceiling]. Deterministic
        /// for a given BgmSong: every noise voice's seed is a fixed function of the song
        /// id and note order.
        /// </summary>
        public static float[] Render(BgmSong song, BgmStats stats = null)
        {
            // The loop is at least one second long. For example, 16 bars of 4 beats at 120 bpm
            // give 32 s, or 705600 samples.
            int len = Math.Max(Rate, (int)Math.Round(song.LengthSeconds * Rate));

            // Tails can outlast the loop (release, ringing voices). Render into a
            // buffer longer than the song and fold the overhang back onto the head
            // afterwards, so the loop point does not chop a tail.
            int maxEnd = len;
            for (int t = 0; t < song.Tracks.Count; t++)
            foreach (var n in song.Tracks[t].Notes)
            {
                // Each note's end is its start sample plus its full ringing length (gate and
                // release, or a fixed drum length), so the scratch buffer can hold every tail.
                int end = SampleAt(song, n.Beat)
                        + NoteSamples(song.Tracks[t].Patch, GateSamples(song, n),
                                      MidiToHz(n.Midi));
                if (end > maxEnd) maxEnd = end;
            }
            // The scratch buffer has 8 spare samples past the latest tail.
            int bufLen = maxEnd + 8;

            bool anyEcho = false;
            for (int t = 0; t < song.Tracks.Count; t++)
                if (song.Tracks[t].Patch.Echo > 0f) { anyEcho = true; break; }

            // voiceBuf is one track's scratch and is cleared before each track; the buses are
            // exactly one loop long.
            var voiceBuf = new float[bufLen];
            var dryBus = new float[len];
            var fxBus = new float[len];
            var echoBus = anyEcho ? new float[len] : null;

            // Null when no patch ducks, or when no kick notes exist; in either case no track is
            // ducked.
            var duck = BuildDuckEnvelope(song, len);

            // The song id is folded into every voice seed, so two songs still
            // synthesise different noise.
            uint seedBase = unchecked(0x9E3779B9u ^ ((uint)song.Id * 7919u + 17u));

            var trackEnergy = new double[song.Tracks.Count];
            for (int t = 0; t < song.Tracks.Count; t++)
            {
                var track = song.Tracks[t];
                var patch = track.Patch;

                Array.Clear(voiceBuf, 0, voiceBuf.Length);
                foreach (var n in track.Notes)
                {
                    // The seed advances by a linear congruential step for every note across all
                    // tracks in order, so each voice gets a different but repeatable seed.
                    seedBase = seedBase * 1664525u + 1013904223u;
                    RenderNote(song, patch, n, voiceBuf, seedBase);
                }

                // The overhang wraps onto the head. For example, with len 705600, a tail reaching
                // sample 705700 adds its last 100 samples onto samples 0..99; an overhang longer
                // than a whole loop wraps more than once.
                for (int i = len; i < voiceBuf.Length; i++) voiceBuf[i % len] += voiceBuf[i];

                double energy = 0;
                // Ducking needs both an envelope and a patch Duck above zero. For example, Duck
                // 0.6 at full envelope leaves 0.4 of the level.
                bool ducked = duck != null && patch.Duck > 0f;
                for (int i = 0; i < len; i++)
                {
                    float dry = voiceBuf[i] * patch.Gain;
                    if (ducked)
                    {
                        dry *= 1f - patch.Duck * duck[i];
                    }
                    dryBus[i]  += dry;
                    // Both sends are taken after gain and ducking, so ducked parts also duck their
                    // reverb and echo.
                    fxBus[i]   += dry * patch.Reverb;
                    if (echoBus != null) echoBus[i] += dry * patch.Echo;
                    // This track energy feeds only the per-track levels in stats.
                    energy += (double)dry * dry;
                }
                trackEnergy[t] = energy;
            }

            voiceBuf = null;
            duck = null;

            if (anyEcho)
            {
                // For example, 0.75 beats at 120 bpm is 0.375 s, or 8268.75 samples, which rounds
                // to 8269; the delay is at least 1 sample.
                int delaySamp = Math.Max(1, (int)Math.Round(song.EchoBeats * song.SecondsPerBeat * Rate));
                EchoLoop(echoBus, delaySamp, song.EchoFeedback);
                for (int i = 0; i < len; i++)
                {
                    float e = echoBus[i];
                    dryBus[i] += e;
                    // The echo return goes into the dry mix and, at half level, into the reverb
                    // send, so echoes pick up reverb too.
                    fxBus[i]  += e * 0.5f;
                }
                echoBus = null;
            }

            // The reverb replaces fxBus with its wet signal, which is then scaled by ReverbWet
            // below.
            ReverbLoop(fxBus, song.ReverbRoom, song.ReverbDamp);

            double fxEnergy = 0;
            for (int i = 0; i < len; i++)
            {
                float r = fxBus[i] * song.ReverbWet;
                dryBus[i] += r;
                fxEnergy += (double)r * r;
            }
            fxBus = null;

            // The 28 Hz high-pass acts on the whole mix, reverb included, before the level is
            // measured.
            HighPassLoop(dryBus, 28f);

            // Loudness normalisation: one gain toward the song's target RMS.
            double sum = 0;
            for (int i = 0; i < len; i++) sum += (double)dryBus[i] * dryBus[i];
            double rms = Math.Sqrt(sum / len);
            // For example, a target of −16.5 dB is a linear RMS of 0.1496; a mix measuring 0.05
            // gets a gain of about 2.99. A silent mix keeps gain 1.
            float gainFix = rms > 1e-9
                ? (float)(Math.Pow(10.0, song.TargetRmsDb / 20.0) / rms)
                : 1f;
            for (int i = 0; i < len; i++) dryBus[i] *= gainFix;

            // The limiter runs after normalisation, so loud peaks raised by the gain are pulled
            // back under Ceiling.
            float limiterReduction = LimitLoop(dryBus, Ceiling);

            // Peak and RMS are measured on the final buffer. The track and reverb levels are
            // pre-normalisation energies scaled by gainFix, so they leave out the limiter.
            if (stats != null)
            {
                stats.Samples = len;
                double peak = 0, s = 0;
                for (int i = 0; i < len; i++)
                {
                    double a = Math.Abs(dryBus[i]);
                    if (a > peak) peak = a;
                    s += (double)dryBus[i] * dryBus[i];
                }
                stats.Peak       = (float)peak;
                stats.RmsDb      = Db(Math.Sqrt(s / len));
                stats.GainDb     = Db(gainFix);
                stats.LimiterDb  = Db(limiterReduction);
                stats.ReverbDb   = Db(Math.Sqrt(fxEnergy / len) * gainFix);
                for (int t = 0; t < song.Tracks.Count; t++)
                    stats.TrackDb.Add(new KeyValuePair<string, float>(
                        song.Tracks[t].Name, Db(Math.Sqrt(trackEnergy[t] / len) * gainFix)));
            }
            return dryBus;
        }

        /// <summary>20·log10, floored so a silent bus prints as -180 instead of -inf.</summary>
        public static float Db(double x)
        {
            // For example, 0.5 gives −6.02 dB.
            return x > 1e-9 ? (float)(20.0 * Math.Log10(x)) : -180f;
        }

        public static float MidiToHz(int midi)
        {
            // MIDI 69 is 440 Hz, and each semitone is a factor of 2^(1/12); MIDI 60 gives 261.63
            // Hz, the reference used for key tracking.
            return (float)(440.0 * Math.Pow(2.0, (midi - 69) / 12.0));
        }

        private static int SampleAt(BgmSong song, double beat)
        {
            // Swing is applied through BeatToSeconds before rounding to a sample.
            return (int)Math.Round(song.BeatToSeconds(beat) * Rate);
        }

        /// <summary>Length of the key press itself: same rounding on both edges, so adjacent notes never overlap.</summary>
        private static int GateSamples(BgmSong song, BgmNote n)
        {
            return Math.Max(1, SampleAt(song, n.Beat + n.Length) - SampleAt(song, n.Beat));
        }

        /// <summary>
        /// How long a voice is allowed to ring. Percussion voices are short one-shots
        /// whose gate is irrelevant, so their length is fixed per drum rather than
        /// held for the length of the note that triggered them.
        /// </summary>
        private static int NoteSamples(BgmPatch p, int gate, float freq)
        {
            // The release is at least one sample, so gate + rel always extends past the key press.
            int rel = Math.Max(1, (int)(p.Release * Rate));
            switch (p.Osc)
            {
                // A mallet is cut after seven decay time constants, when about 0.09% of the level
                // is left; a pluck is capped at 1.3 × Decay, with Decay floored at 0.05 s.
                case BgmOsc.Mallet:   return Math.Min(gate + rel, (int)(MalletTau(p, freq) * 7 * Rate) + 1);
                case BgmOsc.EPiano:   return gate + rel;
                case BgmOsc.Pluck:    return Math.Min(gate + rel, (int)(Math.Max(0.05f, p.Decay) * 1.3f * Rate) + 1);
                // Drum lengths are fixed whatever the note length; for example, the crash rings
                // for 2.4 s, or 52920 samples.
                case BgmOsc.Kick:     return (int)(0.420 * Rate);
                case BgmOsc.Snare:    return (int)(0.320 * Rate);
                case BgmOsc.Hat:      return (int)(0.090 * Rate);
                case BgmOsc.OpenHat:  return (int)(0.550 * Rate);
                case BgmOsc.Crash:    return (int)(2.400 * Rate);
                case BgmOsc.Tom:      return (int)(0.600 * Rate);
                case BgmOsc.Shaker:   return (int)(0.130 * Rate);
                case BgmOsc.Rim:      return (int)(0.060 * Rate);
                default:              return gate + rel; // subtractive: keep ringing through the tail
            }
        }

        private static void RenderNote(BgmSong song, BgmPatch p, BgmNote n, float[] buf, uint seed)
        {
            // Each voice adds into buf from its start sample and stops at the end of buf; the
            // noise-based voices get the per-note seed.
            int start = SampleAt(song, n.Beat);
            int gate  = GateSamples(song, n);
            float freq = MidiToHz(n.Midi);
            int total = NoteSamples(p, gate, freq);
            float vel = n.Velocity;

            switch (p.Osc)
            {
                case BgmOsc.EPiano: EPiano(buf, start, gate, total, freq, vel, p); break;
                case BgmOsc.Mallet: Mallet(buf, start, gate, total, freq, vel, p); break;
                case BgmOsc.Pluck:  Pluck(buf, start, gate, total, freq, vel, p, seed); break;
                case BgmOsc.Kick:   Kick(buf, start, total, vel, p); break;
                case BgmOsc.Snare:  Snare(buf, start, total, vel, seed); break;
                case BgmOsc.Hat:    Hat(buf, start, total, vel, 0.022f, seed); break;
                case BgmOsc.OpenHat: Hat(buf, start, total, vel, 0.160f, seed); break;
                case BgmOsc.Crash:  Crash(buf, start, total, vel, seed); break;
                case BgmOsc.Tom:    Tom(buf, start, total, freq, vel, seed); break;
                case BgmOsc.Shaker: Shaker(buf, start, total, vel, seed); break;
                case BgmOsc.Rim:    Rim(buf, start, total, vel, seed); break;
                default:            Subtractive(buf, start, gate, total, freq, vel, p, seed); break;
            }
        }

        // ---------------- primitive helpers ----------------

        /// <summary>First-order one-pole coefficient: 1 - exp(-2*pi*fc/fs).</summary>
        private static float OnePole(float cutoff)
        {
            // For example, 2600 Hz gives 1 − exp(−0.741) ≈ 0.523.
            return 1f - (float)Math.Exp(-TwoPi * cutoff / Rate);
        }

        /// <summary>
        /// Polynomial band-limited step correction. Subtracting this from a naive saw
        /// or pulse removes the aliasing its hard corners would fold back into the
        /// audible band.
        /// </summary>
        private static double PolyBlep(double t, double dt)
        {
            // t is the phase in 0..1 and dt the phase step per sample; only the sample on each
            // side of the wrap at 0/1 is corrected.
            if (t < dt)
            {
                t /= dt;
                return t + t - t * t - 1.0;
            }
            if (t > 1.0 - dt)
            {
                t = (t - 1.0) / dt;
                return t * t + t + t + 1.0;
            }
            return 0.0;
        }

        private static float Wave(BgmOsc osc, double t, double dt, float duty)
        {
            switch (osc)
            {
                case BgmOsc.Saw:
                    return (float)(2.0 * t - 1.0 - PolyBlep(t, dt));
                case BgmOsc.Pulse:
                    // A pulse has a rising edge at phase 0 and a falling edge at duty, and each
                    // edge gets its own correction. Subtracting 2·duty − 1 removes the DC offset:
                    // at duty 0.25 the mean is 0.25 − 0.75 = −0.5.
                    double p = (t < duty ? 1.0 : -1.0) + PolyBlep(t, dt);
                    double tf = t - duty;
                    if (tf < 0.0) tf += 1.0;
                    return (float)(p - PolyBlep(tf, dt) - (2.0 * duty - 1.0));
                case BgmOsc.Triangle:
                    // The triangle has no hard step, so it gets no correction.
                    return (float)(4.0 * Math.Abs(t - 0.5) - 1.0);
                case BgmOsc.Flute:
                    // A sine with soft 2nd and 3rd partials.
                    return (float)(Math.Sin(TwoPi * t)
                                   + 0.20 * Math.Sin(2.0 * TwoPi * t)
                                   + 0.06 * Math.Sin(3.0 * TwoPi * t));
                default:
                    // Sine, and any other oscillator that reaches this switch, plays a plain sine.
                    return (float)Math.Sin(TwoPi * t);
            }
        }

        /// <summary>Raised-cosine release: x goes 0 (key up) to 1 (silent).</summary>
        private static float ReleaseCurve(float x)
        {
            // For example, x = 0 gives 1, x = 0.5 gives 0.5, and x ≥ 1 gives 0.
            return x >= 1f ? 0f : 0.5f * (1f + (float)Math.Cos(Math.PI * x));
        }

        // ---------------- subtractive (Saw/Pulse/Triangle/Sine/Flute) ----------------

        private static void Subtractive(float[] buf, int start, int gate, int total,
                                        float freq, float vel, BgmPatch p, uint seed)
        {
            var nz = new NoiseGen(seed);

            // Unison is clamped to 1..3 voices, and each voice starts at a random phase so the
            // voices do not start in line.
            int voices = Math.Max(1, Math.Min(3, p.Unison));
            double pA = nz.Next01(), pB = nz.Next01(), pC = nz.Next01();
            double subPhase = 0.0;

            double mulA = 1.0, mulB = 1.0, mulC = 1.0;
            if (voices == 2)
            {
                // Two voices sit half the detune (in cents) below and above; three sit at −Detune,
                // centre and +Detune. For example, 10 cents gives mulA ≈ 0.99424.
                mulA = Math.Pow(2.0, -p.Detune * 0.5 / 1200.0);
                mulB = Math.Pow(2.0, +p.Detune * 0.5 / 1200.0);
            }
            else if (voices == 3)
            {
                mulA = Math.Pow(2.0, -p.Detune / 1200.0);
                mulC = Math.Pow(2.0, +p.Detune / 1200.0);
            }
            float norm = 1.0f / (float)Math.Sqrt(voices); // equal-power: 0.707 for 2 voices, 0.577 for 3

            int attackSamp = Math.Max(1, (int)(p.Attack * Rate));
            int releaseSamp = Math.Max(1, total - gate);
            // After Decay seconds, about e^−3 (5%) of the gap to Sustain remains. A Decay of 0
            // gives a multiplier of 1, which holds the envelope at its attack peak of 1.
            float decayMul = p.Decay > 0f ? (float)Math.Exp(-3.0 / (p.Decay * Rate)) : 1.0f;

            float env = 0f, releaseStart = 0f;
            float fenv = p.CutoffEnv;
            // CutoffEnv is extra cutoff in Hz that falls by a factor of e every FilterDecay
            // seconds (floored at 2 ms).
            float fdecayMul = (float)Math.Exp(-1.0 / (Math.Max(0.002f, p.FilterDecay) * Rate));
            // Cutoff scales with pitch relative to middle C: a KeyTrack of 1 doubles the cutoff
            // one octave up.
            float ktMul = p.KeyTrack > 0f
                ? (float)Math.Pow(freq / 261.63f, p.KeyTrack)
                : 1.0f;

            // Velocity opens the filter: the cutoff is multiplied by 0.65 at velocity 0 and by 1.0
            // at velocity 1.
            float velSens = 0.65f + 0.35f * vel;

            var flt = new Svf();

            int vibDelay = (int)(p.VibratoDelay * Rate);
            float vibRampSamp = 7717.5f; // 0.35 s
            // vibSin advances only while vibrato is running, so each note's vibrato starts at zero
            // phase.
            double vibSin = 0.0, vibInc = p.VibratoRate / (double)Rate;

            // Breath noise: one-pole smoothed noise whose extra level fades out
            // over roughly the first 80 ms of the note.
            float airSm = 0f;
            float na = OnePole(2600f);
            float breathCeiling = 1f;
            float breathDecay = (float)Math.Exp(-1.0 / (0.08 * Rate));

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                // Envelope
                if (i < gate)
                {
                    // A linear attack rises to 1, then an exponential approach to Sustain follows.
                    // releaseStart tracks the level, so a key released mid-attack releases from
                    // wherever it had reached.
                    if (i < attackSamp) env = (float)(i + 1) / attackSamp;
                    else env = p.Sustain + (env - p.Sustain) * decayMul;
                    releaseStart = env;
                }
                else env = releaseStart * ReleaseCurve((float)(i - gate) / releaseSamp);

                // Frequency (vibrato)
                double f = freq;
                if (p.VibratoDepth > 0f && i > vibDelay)
                {
                    float ramp = p.VibratoDepth * Math.Min(1f, (i - vibDelay) / vibRampSamp);
                    // At full depth the pitch swings by ±5.78%; depth ramps in over 0.35 s after
                    // VibratoDelay.
                    f = freq * (1.0 + 0.0578 * ramp * Math.Sin(TwoPi * vibSin));
                    vibSin += vibInc;
                }
                double dt = f / Rate;

                float vS = Wave(p.Osc, pA, dt * mulA, p.Duty); pA += dt * mulA; if (pA >= 1.0) pA -= 1.0;
                if (voices >= 2) { vS += Wave(p.Osc, pB, dt * mulB, p.Duty); pB += dt * mulB; if (pB >= 1.0) pB -= 1.0; }
                if (voices >= 3) { vS += Wave(p.Osc, pC, dt * mulC, p.Duty); pC += dt * mulC; if (pC >= 1.0) pC -= 1.0; }
                vS *= norm;

                // The sub oscillator is a sine one octave below, using half the phase step, added
                // after the unison normalisation.
                if (p.Sub > 0f) { vS += p.Sub * (float)Math.Sin(TwoPi * subPhase); subPhase += dt * 0.5; if (subPhase >= 1.0) subPhase -= 1.0; }

                if (p.Breath > 0f)
                {
                    airSm += na * (nz.Next() - airSm);
                    // Breath noise starts at full extra level and sinks toward 0.35 of Breath with
                    // an 80 ms time constant.
                    vS += p.Breath * airSm * (0.35f + 0.65f * breathCeiling);
                    breathCeiling *= breathDecay;
                }

                // Filter coefficients are recomputed every 8 samples, while the filter envelope
                // decays on every sample.
                if ((i & 7) == 0) flt.Set((p.Cutoff + fenv) * ktMul * velSens, p.Q);
                fenv *= fdecayMul;
                float vF = flt.LowPass(vS);

                buf[idx] += vF * env * vel;
            }
        }

        // ---------------- electric piano (FM) ----------------

        private static void EPiano(float[] buf, int start, int gate, int total,
                                   float freq, float vel, BgmPatch p)
        {
            // Higher keys decay faster: at 523.25 Hz the time constant is Decay × 0.5^0.35 ≈ 0.785
            // × Decay, with Decay floored at 0.2 s.
            float tau = Math.Max(0.2f, p.Decay)
                      * (float)Math.Pow(261.63f / freq, 0.35f); // high keys die faster
            float modIndex = 0.3f + 1.5f * p.Brightness * vel;
            float env = 1f;
            float bell = 0.28f * p.Brightness;

            float envDecay = (float)Math.Exp(-1.0 / (tau * Rate));
            float indexDecay = (float)Math.Exp(-1.0 / (0.45 * Rate));   // bright strike, warms up
            float bellDecay  = (float)Math.Exp(-1.0 / (0.035 * Rate));

            // The 14× bell partial is added only while it stays below 0.45 × Rate, that is for
            // notes under about 709 Hz.
            bool hasBell = freq * 14f < Rate * 0.45f;
            int attackSamp = 45;
            int releaseSamp = Math.Max(1, total - gate);
            double pC = 0.0;
            double cInc = freq / (double)Rate;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                double modPh = Math.Sin(TwoPi * pC);
                // Two-operator FM with a 1:1 ratio. The index decays from modIndex + 0.25 toward 0.25,
                // so the strike is bright and then mellows.
                float y = (float)Math.Sin(TwoPi * pC + (modIndex + 0.25f) * modPh);

                if (hasBell)
                    y += bell * (float)Math.Sin(TwoPi * 14.0 * pC);

                float e = env;
                // The 45-sample attack is about 2 ms.
                if (i < attackSamp) e *= (float)(i) / attackSamp;
                if (i >= gate) e *= ReleaseCurve((float)(i - gate) / releaseSamp);

                buf[idx] += y * e * vel;

                pC += cInc; if (pC >= 1.0) pC -= 1.0;
                env   *= envDecay;
                modIndex *= indexDecay;
                bell  *= bellDecay;
            }
        }

        // ---------------- mallet / kalimba ----------------

        private static float MalletTau(BgmPatch p, float freq)
        {
            // Shared with NoteSamples so the ring-length cap follows the same decay. For example,
            // at 880 Hz the decay is Decay × 0.5^0.3 ≈ 0.81 × Decay.
            return Math.Max(0.1f, p.Decay) * (float)Math.Pow(440f / freq, 0.3f);
        }

        private static void Mallet(float[] buf, int start, int gate, int total,
                                   float freq, float vel, BgmPatch p)
        {
            float tau = MalletTau(p, freq);
            float env = 1f, buzz = 0.32f * p.Brightness, buzz2 = 0.1f * p.Brightness;
            float buzzTau = tau * 0.15f;

            float envD = (float)Math.Exp(-1.0 / (tau * Rate));
            float buzzD = (float)Math.Exp(-1.0 / (buzzTau * Rate));
            float buzz2D = (float)Math.Exp(-1.0 / (0.012 * Rate));

            // The 3.93× and 9.2× partials are added only below 0.45 × Rate (about 2525 Hz and 1079
            // Hz).
            bool hasB = freq * 3.93f < Rate * 0.45f;
            bool hasC = freq * 9.2f < Rate * 0.45f;

            int attackSamp = 34;
            int releaseSamp = Math.Max(1, total - gate);
            double pA = 0.0;
            double aInc = freq / (double)Rate;
            double lfoP = 0.0;
            double lfoInc = p.TremoloRate / (double)Rate;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                // env shapes only the fundamental; the two inharmonic partials decay on their own,
                // at 15% of tau and at 12 ms.
                float y = env * (float)Math.Sin(TwoPi * pA);
                if (hasB) y += buzz * (float)Math.Sin(TwoPi * 3.93 * pA);
                if (hasC) y += buzz2 * (float)Math.Sin(TwoPi * 9.2 * pA);

                float e = 1f;
                if (i < attackSamp) e *= (float)i / attackSamp;
                if (i >= gate) e *= ReleaseCurve((float)(i - gate) / releaseSamp);
                // At Tremolo 1 the gain swings between 1 and 0 once per LFO cycle.
                if (p.Tremolo > 0f) e *= 1f - p.Tremolo * 0.5f * (1f - (float)Math.Cos(TwoPi * lfoP));
                // The last sample is forced to 0 so the hard cut at total cannot click.
                if (i == total - 1) e = 0f;

                buf[idx] += y * e * vel;

                pA += aInc; if (pA >= 1.0) pA -= 1.0;
                lfoP += lfoInc;
                env  *= envD;
                buzz *= buzzD;
                buzz2 *= buzz2D;
            }
        }

        // ---------------- Karplus-Strong ----------------

        private static void Pluck(float[] buf, int start, int gate, int total,
                                  float freq, float vel, BgmPatch p, uint seed)
        {
            var nz = new NoiseGen(seed);
            // L is the period in samples. The two-point average adds half a sample of delay, so D
            // takes the integer part and the all-pass supplies the fraction. For example, at 440
            // Hz, L ≈ 50.11, D = 49, frac ≈ 0.61 and ap ≈ 0.24.
            double L = (double)Rate / freq;

            int D = Math.Max(2, (int)Math.Floor(L - 0.5 - 0.1));
            double frac = (L - 0.5) - D;
            float ap = (float)((1.0 - frac) / (1.0 + frac));

            float[] d = new float[D];
            // This is the smoothing coefficient for the initial noise burst, between 0.15 and
            // 0.85: a brighter patch or a harder hit gives less smoothing and a brighter attack.
            float strength = 0.15f + 0.7f * Math.Max(0f, Math.Min(1f, p.Brightness * (0.6f + 0.4f * vel)));
            float lp = 0f;
            float sum = 0f;
            for (int i = 0; i < D; i++)
            {
                lp += strength * (nz.Next() - lp);
                d[i] = lp;
                sum += lp;
            }
            // The burst's mean is removed so the string carries no DC, then it is scaled to a peak
            // of 0.8; the tiny starting peak avoids dividing by zero.
            float mean = sum / D;
            float peak = 0.000001f;
            for (int i = 0; i < D; i++)
            {
                d[i] -= mean;
                if (Math.Abs(d[i]) > peak) peak = Math.Abs(d[i]);
            }
            for (int i = 0; i < D; i++) d[i] *= 0.8f / peak;

            // Loss per trip round the loop; after Decay seconds the level has fallen 60 dB. For
            // example, Decay 1 s at 440 Hz gives 10^(−3/440) ≈ 0.9844.
            float loss = (float)Math.Pow(10.0, -3.0 / (Math.Max(0.05f, p.Decay) * freq));
            float prevIn = 0f, aState = 0f, lpOut = 0f;
            int head = 0;

            int attackSamp = 34;
            int releaseSamp = Math.Max(1, total - gate);

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                // The sample read from the line is the output; the line gets back its average with
                // the previous sample, passed through the all-pass and scaled by the loss.
                float cur = d[head];
                float y = 0.5f * (cur + prevIn);
                prevIn = cur;
                float yA = ap * y + aState - ap * lpOut;
                aState = y;
                lpOut = yA;
                d[head] = yA * loss;
                if (++head >= D) head = 0;

                float e = 1f;
                if (i < attackSamp) e = (float)i / attackSamp;
                if (i >= gate) e *= ReleaseCurve((float)(i - gate) / releaseSamp);
                if (i == total - 1) e = 0f;

                buf[idx] += cur * e * vel;
            }
        }

        // ================ drum voices ================

        /// <summary>Fade the drum's last few ms so the hard stop cannot click.</summary>
        private static float Edge(int i, int total)
        {
            // For example, for i = total − 1 this returns 0, and from 88 samples before the end it
            // ramps up to 1.
            int fadeOut = 88; // ~4 ms
            int fromEnd = total - 1 - i;
            return fromEnd < fadeOut ? (float)fromEnd / fadeOut : 1f;
        }

        private static void Kick(float[] buf, int start, int total, float vel, BgmPatch p)
        {
            double phase = 0.0;
            float ampD   = (float)Math.Exp(-1.0 / (0.2 * Rate));
            float pitchD = (float)Math.Exp(-1.0 / (0.03 * Rate));
            float clickD = (float)Math.Exp(-1.0 / (0.0025 * Rate));
            float amp = 1f, pitch = 1f, click = 1f;
            // The pitch starts at base + 115 Hz and falls with a 30 ms time constant; a brightness
            // above 0.75 raises the base from 46 to 52 Hz.
            float baseHz = p.Brightness > 0.75f ? 52f : 46f;
            int attackSamp = 23;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                double f = baseHz + 115.0 * pitch;
                phase += f / Rate;
                float y = (float)Math.Sin(TwoPi * phase) * amp;
                // Small values gain 1.3×, and a full-scale value of 1 stays at 1.
                y = y * 1.3f / (1f + 0.3f * Math.Abs(y)); // soft saturation
                // A click at six times the phase rate, with a 2.5 ms decay, adds the attack
                // transient.
                y += 0.25f * click * (float)Math.Sin(TwoPi * phase * 6.0);
                float a = i < attackSamp ? (float)i / attackSamp : 1f;

                buf[idx] += y * a * Edge(i, total) * vel;

                amp   *= ampD;
                pitch *= pitchD;
                click *= clickD;
            }
        }

        private static void Snare(float[] buf, int start, int total, float vel, uint seed)
        {
            var nz = new NoiseGen(seed);
            float toneD  = (float)Math.Exp(-1.0 / (0.045 * Rate));
            float noiseD = (float)Math.Exp(-1.0 / (0.1 * Rate));
            float tone = 1f, noise = 1f;
            float hpLow = 0f, lp = 0f;
            // The noise is high-passed by subtracting a 1400 Hz one-pole low-pass, then low-passed
            // at 6500 Hz; a 185 Hz and 330 Hz body with a 45 ms decay sits under it.
            float hpC = OnePole(1400f);
            float lpC = OnePole(6500f);
            double pA = 0.0, pB = 0.0;
            int attackSamp = 23;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                float w = nz.Next();
                hpLow += hpC * (w - hpLow);
                float hp = w - hpLow;
                lp += lpC * (hp - lp);

                float body = 0.5f * ((float)Math.Sin(TwoPi * pA) + 0.5f * (float)Math.Sin(TwoPi * pB));
                pA += 185.0 / Rate;
                pB += 330.0 / Rate;

                float y = body * tone * 0.7f + lp * noise * 1.1f;
                float a = i < attackSamp ? (float)i / attackSamp : 1f;

                buf[idx] += y * a * Edge(i, total) * vel;

                tone  *= toneD;
                noise *= noiseD;
            }
        }

        /// <summary>
        /// The decay is 22 ms for the closed hat and 160 ms for the open one; two cascaded one-pole
        /// high-passes at 4 kHz keep only the top of the noise.
        /// </summary>
        private static void Hat(float[] buf, int start, int total, float vel, float decay, uint seed)
        {
            var nz = new NoiseGen(seed);
            float envD = (float)Math.Exp(-1.0 / (decay * Rate));
            float env = 1f;
            float lowA = 0f, lowB = 0f;
            float c = OnePole(4000f);
            int attackSamp = 18;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                float w = nz.Next();
                lowA += c * (w - lowA);
                float hp = w - lowA;
                lowB += c * (hp - lowB);
                float y = (hp - lowB) * 1.6f;
                float a = i < attackSamp ? (float)i / attackSamp : 1f;

                buf[idx] += y * env * a * Edge(i, total) * vel;

                env *= envD;
            }
        }

        /// <summary>
        /// Noise is band-limited between 3.8 and 8.5 kHz, with a 3 ms attack and a 0.75 s decay.
        /// </summary>
        private static void Crash(float[] buf, int start, int total, float vel, uint seed)
        {
            var nz = new NoiseGen(seed);
            float envD = (float)Math.Exp(-1.0 / (0.75 * Rate));
            float env = 1f;
            float hpLow = 0f, lp = 0f;
            float hpC = OnePole(3800f);
            float lpC = OnePole(8500f);
            int attackSamp = 67;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                float w = nz.Next();
                hpLow += hpC * (w - hpLow);
                float hp = w - hpLow;
                lp += lpC * (hp - lp);
                float a = i < attackSamp ? (float)i / attackSamp : 1f;

                buf[idx] += lp * env * a * Edge(i, total) * vel;

                env *= envD;
            }
        }

        private static void Tom(float[] buf, int start, int total, float freq, float vel, uint seed)
        {
            var nz = new NoiseGen(seed);
            float ampD   = (float)Math.Exp(-1.0 / (0.2 * Rate));
            float pitchD = (float)Math.Exp(-1.0 / (0.05 * Rate));
            float noiseD = (float)Math.Exp(-1.0 / (0.012 * Rate));
            float amp = 1f, pitch = 1f, noise = 0.25f;
            float lp = 0f;
            float lpC = OnePole(2500f);
            double phase = 0.0;
            int attackSamp = 23;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                // The pitch starts at 1.6 × the note frequency and settles to the note with a 50
                // ms time constant.
                phase += freq * (1.0 + 0.6 * pitch) / Rate;
                lp += lpC * (nz.Next() - lp);
                float y = (float)Math.Sin(TwoPi * phase) * amp + lp * noise;
                float a = i < attackSamp ? (float)i / attackSamp : 1f;

                buf[idx] += y * a * Edge(i, total) * vel;

                amp   *= ampD;
                pitch *= pitchD;
                noise *= noiseD;
            }
        }

        /// <summary>
        /// The level rises linearly over 265 samples (about 12 ms), then decays with a 35 ms time
        /// constant.
        /// </summary>
        private static void Shaker(float[] buf, int start, int total, float vel, uint seed)
        {
            var nz = new NoiseGen(seed);
            float low = 0f, band = 0f;
            float lowC = OnePole(2500f);
            float bandC = OnePole(7000f);
            int attackSamp = 265;
            float envD = (float)Math.Exp(-1.0 / (0.035 * Rate));
            float env = 1f;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                float w = nz.Next();
                low += lowC * (w - low);
                // band follows the high-passed noise (noise minus the 2.5 kHz low-pass) through a
                // 7 kHz one-pole, giving a band-pass.
                band += bandC * (w - low - band);
                float a = i < attackSamp ? (float)i / attackSamp : env;
                if (i >= attackSamp) env *= envD;

                buf[idx] += band * a * Edge(i, total) * vel;
            }
        }

        private static void Rim(float[] buf, int start, int total, float vel, uint seed)
        {
            // A 1650 Hz tone (12 ms) and high-passed noise (3 ms); sample 0 is silenced so the hit
            // starts from zero.
            var nz = new NoiseGen(seed);
            float toneD  = (float)Math.Exp(-1.0 / (0.012 * Rate));
            float noiseD = (float)Math.Exp(-1.0 / (0.003 * Rate));
            float tone = 1f, noise = 0.5f;
            float low = 0f;
            float lowC = OnePole(3000f);
            double phase = 0.0;

            for (int i = 0; i < total; i++)
            {
                int idx = start + i;
                if (idx >= buf.Length) break;

                float w = nz.Next();
                low += lowC * (w - low);
                float y = (float)Math.Sin(TwoPi * phase) * tone + (w - low) * noise;
                phase += 1650.0 / Rate;

                buf[idx] += y * Edge(i, total) * vel * (i == 0 ? 0f : 1f);

                tone  *= toneD;
                noise *= noiseD;
            }
        }

        // Sidechain duck driven by the kick track: each kick ramps the envelope up
        // over 132 samples, then lets it fall back exponentially (0.12 s time
        // constant) for half a second, scaled by the kick's velocity. Overlapping
        // kicks keep the larger value; the envelope wraps around the loop.
        private static float[] BuildDuckEnvelope(BgmSong song, int len)
        {
            bool any = false;
            for (int t = 0; t < song.Tracks.Count; t++)
                if (song.Tracks[t].Patch.Duck > 0f) { any = true; break; }
            if (!any) return null;

            float[] env = null;
            const int windowSamp = 132;
            // The envelope is written over half a second (11025 samples) per kick, with a release
            // time constant of 2646 samples.
            const int totalSamp = Rate / 2;
            const int rampSamp = 132;
            const double releaseTau = 0.12 * Rate;

            for (int t = 0; t < song.Tracks.Count; t++)
            {
                var track = song.Tracks[t];
                if (track.Patch.Osc != BgmOsc.Kick) continue;

                foreach (var n in track.Notes)
                {
                    if (env == null) env = new float[len];
                    int start = SampleAt(song, n.Beat);
                    float v = Math.Min(1f, n.Velocity);
                    for (int i = 0; i < totalSamp; i++)
                    {
                        // For example, at velocity 1 the level reaches 1 at sample 132 and is down
                        // to about 0.016 by sample 11024.
                        float x = i < windowSamp
                            ? (i < rampSamp ? (float)i / rampSamp : 1f)
                            : (float)Math.Exp(-(i - windowSamp) / releaseTau);
                        x *= v;
                        // Wrap around the loop; the double modulo also covers negative indices.
                        int wi = ((start + i) % len + len) % len;
                        if (x > env[wi]) env[wi] = x;
                    }
                }
            }
            return env;
        }

        // ---------------- send/return effects ----------------

        /// <summary>
        /// Feedback delay with a one-pole damped loop. The buffer is run twice so the
        /// second pass starts with the tail of the first, and the echo carries across
        /// the loop boundary.
        /// </summary>
        private static void EchoLoop(float[] x, int delay, float feedback)
        {
            // On return x holds only the wet echo. Pass 0 fills the delay line from the end of the
            // loop, so pass 1's output at the head includes echoes carried over from the tail.
            int n = x.Length;
            var buf = new float[delay];
            float loop = 0f;
            int head = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    float back = buf[head];
                    const float damp = 0.45f;
                    loop += damp * (back - loop);
                    // The delay line gets the input plus the damped feedback; the damping is a
                    // one-pole with coefficient 0.45 inside the loop.
                    buf[head] = x[i] + loop * feedback;
                    if (++head >= delay) head = 0;
                    if (pass == 1) x[i] = loop;
                }
            }
        }

        /// <summary>
        /// Schroeder reverb: a pre-delay, six damped parallel combs and four series
        /// all-passes. Run twice over the buffer so the tail wraps across the loop point.
        /// </summary>
        private static void ReverbLoop(float[] x, float room, float damp)
        {
            int n = x.Length;
            // Comb and all-pass delay lengths in samples.
            int[] comb = new[] { 557, 593, 641, 677, 709, 743 };
            int[] allp = new[] { 277, 223, 167, 113 };

            var cb = new float[comb.Length][];
            var cp = new int[comb.Length];
            for (int k = 0; k < cb.Length; k++) cb[k] = new float[comb[k]];
            var ab = new float[allp.Length][];
            var ap = new int[allp.Length];
            for (int k = 0; k < ab.Length; k++) ab[k] = new float[allp[k]];

            // 485 samples is about 22 ms of pre-delay.
            int preDelay = 485; // pre-delay in samples
            var preline = new float[preDelay];
            int ph = 0;

            var state = new float[comb.Length];
            float idmp = 1f - damp;

            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    float dry = preline[ph];
                    preline[ph] = x[i];
                    if (++ph >= preDelay) ph = 0;

                    // The reverb input is scaled down to 5% before the combs.
                    float inp = dry * 0.05f;

                    float wet = 0f;
                    for (int k = 0; k < comb.Length; k++)
                    {
                        var c = cb[k];
                        int h = cp[k];
                        float delayed = c[h];
                        // Each comb low-passes its delayed signal (damp 0 means no damping) and
                        // feeds it back scaled by room.
                        state[k] = delayed * idmp + state[k] * damp;
                        c[h] = inp + state[k] * room;
                        cp[k] = h + 1 >= c.Length ? 0 : h + 1;
                        wet += delayed;
                    }
                    for (int k = 0; k < ab.Length; k++)
                    {
                        var a = ab[k];
                        int h = ap[k];
                        float bd = a[h];
                        const float g = 0.5f;
                        // An all-pass with gain 0.5: the output is −in + delayed, and the line
                        // stores in + 0.5 × delayed.
                        float result = -wet + bd;
                        a[h] = wet + bd * g;
                        ap[k] = h + 1 >= a.Length ? 0 : h + 1;
                        wet = result;
                    }
                    if (pass == 1) x[i] = wet;
                }
            }
        }

        /// <summary>
        /// One-pole high-pass that removes sub rumble. Run twice so the filter state
        /// wraps across the loop point.
        /// </summary>
        private static void HighPassLoop(float[] x, float cutoff)
        {
            int n = x.Length;
            // For example, 28 Hz gives g ≈ 0.99205. lastIn starts at the final sample, so the
            // first difference already follows the loop wrap.
            float g = (float)Math.Exp(-TwoPi * cutoff / Rate);
            float lpOut = 0f;
            float lastIn = x[n - 1];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    float cur = x[i];
                    lpOut = g * (lpOut + cur - lastIn);
                    lastIn = cur;
                    if (pass == 1) x[i] = lpOut;
                }
            }
        }

        /// <summary>
        /// Peak limiter for a looping buffer. A backward pass lets the gain reach each
        /// over-ceiling target ahead of the peak; a forward pass lets it drop at once
        /// and recover with a slow (about 1 Hz) one-pole. Both passes run over two
        /// loops so their state wraps across the loop point. Returns the lowest gain
        /// applied.
        /// </summary>
        private static float LimitLoop(float[] x, float ceiling)
        {
            // A buffer that never exceeds the ceiling is left untouched, and the function returns
            // 1.
            int n = x.Length;
            bool over = false;
            for (int i = 0; i < n && !over; i++) if (Math.Abs(x[i]) > ceiling) over = true;
            if (!over) return 1f;

            var target = new float[n];
            for (int i = 0; i < n; i++)
            {
                float a = Math.Abs(x[i]);
                // For example, a peak of 1.2 gets a target gain of 0.89 / 1.2 ≈ 0.742.
                target[i] = a > ceiling ? ceiling / a : 1f;
            }

            // Because the backward pass lets the gain rise by at most this much per sample, in
            // forward time the gain ramps down over up to about 66 samples before each peak.
            float step = 0.015117157f; // per-sample step: full recovery in about 3 ms
            float gain = 1f;
            // Walking back from 2n − 1 primes the state with one loop, and only the final n steps
            // write back.
            for (int i = 2 * n - 1; i >= 0; i--)
            {
                int k = i % n;
                float v = Math.Min(target[k], gain + step);
                gain = v;
                if (i < n) target[k] = v;
            }
            // About 1.06 Hz, giving a coefficient of roughly 0.0003 per sample.
            float gcoef = OnePole(1.0610329f);
            gain = 1f;
            float floor = 1f;
            for (int i = 0; i < 2 * n; i++)
            {
                int k = i % n;
                // The gain drops at once to any lower target, then eases back toward 1.
                gain = Math.Min(target[k], gain + (1f - gain) * gcoef);
                if (i >= n)
                {
                    x[k] *= gain;
                    if (gain < floor) floor = gain;
                }
            }
            return floor;
        }
    }
}
