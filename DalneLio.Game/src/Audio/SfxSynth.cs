/*
 * Provides low-level sample generators that mix into float buffers at 44.1 kHz mono. Buffer
 * allocates silence, and Tone, Noise and Bell add layers in place, each with its own envelope.
 * LowPass filters a buffer in place, and Finish normalizes and fades the result; the SfxLibrary
 * recipes end every sound with Finish. These routines write only within the buffer bounds, so
 * layers that run past the end are cut off.
 */
using System;
using UnityEngine;


namespace DalneLio.Game.Audio
{
    /// <summary>
    /// Offline, mono 44.1kHz float synthesis used by the SFX library.
    /// </summary>
    internal static class SfxSynth
    {
        public const int Rate = 44100;
        const float EdgeFade = 0.006f;   // short fade-out at the end of each voice — click-free ends

        public static float[] Buffer(float seconds)
        {
            // Rounds up and never returns an empty array: 0.09 s gives 3969 samples.
            return new float[Mathf.Max(1, Mathf.CeilToInt(seconds * Rate))];
        }

        static float Osc(Wave wave, float phase)
        {
            switch (wave)
            {
                // Phase is in [0,1), and the triangle runs from 1 at phase 0 down to -1 at 0.5 and
                // back.
                case Wave.Triangle: return 4f * Mathf.Abs(phase - 0.5f) - 1f;
                case Wave.Square: return phase < 0.5f ? 1f : -1f;
                case Wave.Saw: return 2f * phase - 1f;
                default: return Mathf.Sin(phase * Mathf.PI * 2f);
            }
        }

        static float Envelope(float t, float dur, float attack, float decay)
        {
            // A linear rise over the attack, then an exponential fall measured from the attack's
            // end, with decay 0 holding at 1; for example, decay 0.1 s gives about 0.37 at 0.1 s
            // after the attack.
            float env = attack > 0f && t < attack ? t / attack : decay > 0f ? Mathf.Exp(-(t - attack) / decay) : 1f;
            float remain = dur - t;
            // The last 6 ms of the voice ramp linearly to zero.
            if (remain < EdgeFade)
                env *= Mathf.Max(0f, remain / EdgeFade);
            return env;
        }

        /// <summary>
        /// Adds a (optionally exp-gliding) oscillator with optional vibrato. amp decays too.
        /// </summary>
        public static void Tone(float[] buf, float start, float dur, float f0, float f1, float amp,
            Wave wave, float attack, float decay, float vibratoHz = 0f, float vibratoDepth = 0f)
        {
            int start0 = Mathf.RoundToInt(start * Rate);
            int n = Mathf.RoundToInt(dur * Rate);
            // An exponential glide f0·(f1/f0)^u with u from 0 to 1, so 880→1760 Hz is ≈1244.5 Hz
            // halfway; f0 ≤ 0 keeps the frequency at f0.
            float ratio = f0 > 0f ? f1 / f0 : 1f;
            double phase = 0.0;
            for (int i = 0; i < n; i++)
            {
                int idx = start0 + i;
                if (idx < 0) continue;
                if (idx >= buf.Length) break;
                float t = i / (float)Rate;
                float u = n > 1 ? i / (float)(n - 1) : 0f;
                float f = f0 * Mathf.Pow(ratio, u);
                if (vibratoHz > 0f)
                    f *= 1f + vibratoDepth * Mathf.Sin(t * vibratoHz * Mathf.PI * 2f);
                // Accumulating phase per sample keeps the waveform continuous while the frequency
                // changes, and the floor keeps it in [0,1).
                phase += f / Rate;
                phase -= Math.Floor(phase);
                // Adds rather than overwrites, so successive calls mix.
                buf[idx] += Osc(wave, (float)phase) * amp * Envelope(t, dur, attack, decay);
            }
        }

        /// <summary>
        /// White noise with a one-pole low-pass whose cutoff sweeps from→to (Hz). Optional
        /// high-pass removes the DC/rumble so noise reads as airy, not woolly.
        /// </summary>
        public static void Noise(float[] buf, float start, float dur, float amp, float attack, float decay,
            float lpFrom, float lpTo, float hp = 0f, int seed = 1)
        {
            System.Random rng = new System.Random(seed);
            int start0 = Mathf.RoundToInt(start * Rate);
            int n = Mathf.RoundToInt(dur * Rate);
            float lp = 0f;
            float hpState = 0f;
            // The cutoff sweeps exponentially like Tone's glide; lpFrom ≤ 0 disables the sweep.
            float k = lpFrom > 0f ? lpTo / lpFrom : 1f;
            // The one-pole coefficient is 1 − e^(−2π·fc/Rate), about 0.133 at 1 kHz.
            float hpA = hp > 0f ? 1f - Mathf.Exp(-2f * Mathf.PI * hp / Rate) : 0f;
            for (int i = 0; i < n; i++)
            {
                int idx = start0 + i;
                if (idx >= buf.Length) break;
                float t = i / (float)Rate;
                float u = n > 1 ? i / (float)(n - 1) : 0f;
                float cutoff = lpFrom * Mathf.Pow(k, u);
                float a = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate);
                float x = (float)(rng.NextDouble() * 2.0 - 1.0);
                lp += a * (x - lp);
                float y = lp;
                if (hpA > 0f)
                {
                    // High-passes by subtracting a second one-pole low-pass of the signal from the
                    // signal itself.
                    hpState += hpA * (y - hpState);
                    y -= hpState;
                }
                // Filter state advances even for samples before the buffer start; only the write
                // is skipped.
                if (idx >= 0)
                    buf[idx] += y * amp * Envelope(t, dur, attack, decay);
            }
        }

        /// <summary>Sparkle: additive high partials with individual decays.</summary>
        public static void Bell(float[] buf, float start, float freq, float amp, float decay)
        {
            // The tail lasts five decay times, shortened to what fits before the buffer end, and
            // nothing is added if the start is past it.
            float tail = Mathf.Min(decay * 5f, (buf.Length / (float)Rate) - start);
            if (tail <= 0f) return;
            Tone(buf, start, tail, freq, freq, amp, Wave.Sine, 0.002f, decay);
            // Partials at 2×, 3.01× and 4.2× have falling levels and shorter decays, so the tone
            // grows purer as it rings.
            Tone(buf, start, tail, freq * 2f, freq * 2f, amp * 0.45f, Wave.Sine, 0.002f, decay * 0.6f);
            Tone(buf, start, tail, freq * 3.01f, freq * 3.01f, amp * 0.20f, Wave.Sine, 0.001f, decay * 0.4f);
            Tone(buf, start, tail, freq * 4.20f, freq * 4.20f, amp * 0.10f, Wave.Sine, 0.001f, decay * 0.25f);
        }

        /// <summary>Single-pole low-pass over the whole buffer (state loop; cheap at these lengths).</summary>
        public static void LowPass(float[] buf, float cutoff)
        {
            float a = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate);
            float state = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                // Filters in place, starting from zero state.
                state += a * (buf[i] - state);
                buf[i] = state;
            }
        }

        public static float[] Finish(float[] buf, float peak)
        {
            float max = 0f;
            for (int i = 0; i < buf.Length; i++)
                max = Mathf.Max(max, Mathf.Abs(buf[i]));
            // A silent buffer skips the gain; any other buffer is scaled so its largest absolute
            // sample equals peak.
            if (max > 0f)
            {
                float gain = peak / max;
                for (int i = 0; i < buf.Length; i++)
                    buf[i] *= gain;
            }
            // Applies a 1 ms fade-in (44 samples) and a 6 ms fade-out (265 samples), each capped
            // by the buffer length, so the last sample becomes 0.
            int attackSamples = Mathf.Min(buf.Length, Mathf.RoundToInt(0.001f * Rate));
            for (int i = 0; i < attackSamples; i++)
                buf[i] *= i / (float)attackSamples;
            int tailSamples = Mathf.Min(buf.Length, Mathf.RoundToInt(0.006f * Rate));
            for (int i = 0; i < tailSamples; i++)
                buf[buf.Length - 1 - i] *= i / (float)tailSamples;
            return buf;
        }
    }
}
