/*
 * Synthesizes each sound effect as a mono sample array by layering SfxSynth tones, noise bursts
 * and bells into a fixed-length buffer, optionally low-passing the mix, and normalizing it with
 * Finish to a per-sound peak. Build maps an SfxId to its recipe, while Flip is also called
 * directly with a level for the card-flip ring. Random detail comes from System.Random with fixed
 * seeds, so each call returns the same samples. That lets the background prebuild in Sfx and a
 * main-thread build produce interchangeable data. Times are in seconds from buffer start and
 * frequencies are in Hz.
 */
using UnityEngine;


namespace DalneLio.Game.Audio
{
    internal static class SfxLibrary
    {
        /// <summary>
        /// Pitch constants in Hz, named by note, used for the melodic sounds.
        /// </summary>
        const float C4 = 261.63f;
        const float Eb4 = 311.13f;
        const float G4 = 392.00f;
        const float C5 = 523.25f;
        const float E5 = 659.25f;
        const float G5 = 783.99f;
        const float Gs5 = 830.61f;
        const float B5 = 987.77f;
        const float C6 = 1046.50f;
        const float D6 = 1174.66f;
        const float E6 = 1318.51f;
        const float G6 = 1567.98f;
        const float B6 = 1975.53f;
        const float C7 = 2093.00f;

        public static float[] Build(SfxId id)
        {
            switch (id)
            {
                case SfxId.Button: return Button();
                case SfxId.Place: return Place();
                // SfxId.Flip gives the same samples as a level-1 flip ring, though Sfx caches it
                // under a different key.
                case SfxId.Flip: return Flip(1);
                case SfxId.Damage: return Damage();
                case SfxId.Heal: return Heal();
                case SfxId.Skill: return Skill();
                case SfxId.Poison: return Poison();
                case SfxId.Shield: return Shield();
                case SfxId.Buff: return Buff();
                case SfxId.TurnStart: return TurnStart();
                case SfxId.Victory: return Victory();
                case SfxId.Defeat: return Defeat();
                case SfxId.GachaN: return GachaN();
                case SfxId.GachaR: return GachaR();
                case SfxId.GachaSR: return GachaSR();
                case SfxId.GachaSSR: return GachaSSR();
                case SfxId.CardFlip: return CardFlip();
                // Any id without a recipe falls back to the button click.
                default: return Button();
            }
        }

        // --- Interaction ---

        static float[] Button()
        {
            float[] b = SfxSynth.Buffer(0.090f);
            // Tone arguments are start, duration, start and end frequency, amplitude, wave, attack
            // and decay; here they make a quick downward chirp from 1250 to 820 Hz.
            SfxSynth.Tone(b, 0, 0.07f, 1250, 820, 1.00f, Wave.Sine, 0.002f, 0.018f);
            // An octave-up triangle at a quarter of the level adds brightness.
            SfxSynth.Tone(b, 0, 0.05f, 2500, 1700, 0.25f, Wave.Triangle, 0.001f, 0.010f);
            // Finish scales the mix so its loudest sample is 0.30.
            return SfxSynth.Finish(b, 0.30f);
        }

        static float[] Place()
        {
            float[] b = SfxSynth.Buffer(0.220f);
            // A falling sine thud from 260 to 110 Hz, with a shorter triangle an octave above it.
            SfxSynth.Tone(b, 0, 0.20f, 260, 110, 1.00f, Wave.Sine, 0.002f, 0.050f);
            SfxSynth.Tone(b, 0, 0.12f, 520, 300, 0.35f, Wave.Triangle, 0.001f, 0.025f);
            // A noise click whose low-pass cutoff closes from 3500 to 900 Hz over 50 ms, with no
            // high-pass and seed 11.
            SfxSynth.Noise(b, 0, 0.05f, 0.60f, 0.001f, 0.012f, 3500, 900, 0, 11);
            return SfxSynth.Finish(b, 0.50f);
        }

        // --- Card flip ring (level 1-4, one strike per level, shimmer from level 3) ---

        public static float[] Flip(int level)
        {
            // Out-of-range levels are clamped, so 0 plays level 1 and 9 plays level 4.
            level = Mathf.Clamp(level, 1, 4);
            bool big = level >= 3;
            // Length is the last strike's offset plus a tail, longer when shimmer is added: level
            // 1 gives 0.12 s, 2 gives 0.165 s, 3 gives 0.43 s and 4 gives 0.475 s.
            float[] b = SfxSynth.Buffer(0.045f * (level - 1) + (big ? 0.340f : 0.120f));
            for (int i = 0; i < level; i++)
            {
                float t0 = i * 0.045f;
                // Each strike is 12% higher than the one before (880, ≈985.6, ≈1103.9 and ≈1236.3
                // Hz), and each glides from 0.9× to 1.25× its pitch.
                float f = 880f * Mathf.Pow(1.12f, i);
                SfxSynth.Tone(b, t0, 0.08f, f * 0.9f, f * 1.25f, 1.00f, Wave.Triangle, 0.002f, 0.020f);
                // Seed 20+i gives every strike a different noise tick.
                SfxSynth.Noise(b, t0, 0.025f, 0.30f, 0.001f, 0.006f, 6000, 3000, 1500, 20 + i);
            }
            if (big)
            {
                // The shimmer starts together with the last strike.
                float tb = 0.045f * (level - 1);
                SfxSynth.Tone(b, tb, 0.30f, 2600, 3400, level >= 4 ? 0.22f : 0.15f, Wave.Sine, 0.020f, 0.080f);
                SfxSynth.Tone(b, tb + 0.03f, 0.27f, 3900, 4600, 0.08f, Wave.Sine, 0.020f, 0.060f);
            }
            // Bigger rings get a louder ceiling: level 1 peaks at 0.38 and level 4 at 0.50.
            return SfxSynth.Finish(b, 0.340f + 0.040f * level);
        }

        // --- Battle ---

        static float[] Damage()
        {
            float[] b = SfxSynth.Buffer(0.400f);
            // Impact noise with its cutoff falling from 5000 to 400 Hz, under a long sine drop
            // from 180 to 55 Hz and a brief square crack.
            SfxSynth.Noise(b, 0, 0.25f, 1.00f, 0.001f, 0.050f, 5000, 400, 0, 2);
            SfxSynth.Tone(b, 0, 0.35f, 180, 55, 0.90f, Wave.Sine, 0.003f, 0.090f);
            SfxSynth.Tone(b, 0, 0.08f, 900, 300, 0.25f, Wave.Square, 0.001f, 0.015f);
            // Filtering runs over the whole mix before normalization, softening the square and
            // noise edges.
            SfxSynth.LowPass(b, 6000);
            return SfxSynth.Finish(b, 0.550f);
        }

        static float[] Heal()
        {
            float[] b = SfxSynth.Buffer(0.600f);
            float[] notes = { C5, E5, G5, C6 };
            for (int i = 0; i < notes.Length; i++)
            {
                // Notes start 60 ms apart; the last begins at 0.18 s and ends at 0.54 s, inside
                // the 0.6 s buffer.
                float t0 = i * 0.060f;
                // Adds 6 Hz vibrato at 0.4% depth, while the quieter second tone doubles the pitch
                // an octave up.
                SfxSynth.Tone(b, t0, 0.36f, notes[i], notes[i], 0.70f, Wave.Sine, 0.010f, 0.120f, 6f, 0.004f);
                SfxSynth.Tone(b, t0, 0.30f, notes[i] * 2, notes[i] * 2, 0.15f, Wave.Sine, 0.010f, 0.080f);
            }
            return SfxSynth.Finish(b, 0.380f);
        }

        static float[] Skill()
        {
            float[] b = SfxSynth.Buffer(0.620f);
            // A noise swell with a 180 ms attack and cutoff opening from 600 to 5000 Hz, plus a
            // triangle rising from 330 to 990 Hz; the bells land near its end.
            SfxSynth.Noise(b, 0, 0.45f, 0.50f, 0.180f, 0.120f, 600f, 5000, 200, 3);
            SfxSynth.Tone(b, 0, 0.40f, 330f, 990f, 0.45f, Wave.Triangle, 0.150f, 0.150f);
            SfxSynth.Bell(b, 0.2f, E6, 0.50f, 0.16f);
            SfxSynth.Bell(b, 0.25f, B6, 0.25f, 0.12f);
            return SfxSynth.Finish(b, 0.450f);
        }

        static float[] Poison()
        {
            float[] b = SfxSynth.Buffer(0.500f);
            // Fixed seed 4 makes the random bubble pitches and spacing repeatable.
            System.Random rng = new System.Random(4);
            float tc = 0f;
            for (int i = 0; i < 5; i++)
            {
                // Each bubble picks 260–420 Hz and glides from 0.8× to 1.6× it; gaps are 60–100
                // ms, so the fifth starts by 0.4 s and ends by 0.49 s, inside the buffer.
                float f = 260f + (float)rng.NextDouble() * 160f;
                SfxSynth.Tone(b, tc, 0.09f, f * 0.8f, f * 1.6f, 0.8f, Wave.Sine, 0.005f, 0.030f);
                tc += 0.06f + (float)rng.NextDouble() * 0.04f;
            }
            // A low triangle drone from 110 to 90 Hz with 7 Hz vibrato at 3% depth.
            SfxSynth.Tone(b, 0, 0.45f, 110f, 90f, 0.35f, Wave.Triangle, 0.05f, 0.200f, 7f, 0.030f);
            SfxSynth.LowPass(b, 3000);
            return SfxSynth.Finish(b, 0.400f);
        }

        static float[] Shield()
        {
            float[] b = SfxSynth.Buffer(0.700f);
            // Stacked sustained sines (880 Hz, 1320 Hz = 1.5×880, and a quieter high partial) ring
            // over a slow-attack triangle swell from 220 to 330 Hz.
            SfxSynth.Tone(b, 0, 0.65f, 880f, 880f, 0.60f, Wave.Sine, 0.003f, 0.180f);
            SfxSynth.Tone(b, 0, 0.50f, 2428.8f, 2428.8f, 0.18f, Wave.Sine, 0.002f, 0.070f);
            SfxSynth.Tone(b, 0, 0.60f, 1320f, 1320f, 0.25f, Wave.Sine, 0.003f, 0.120f);
            SfxSynth.Tone(b, 0, 0.60f, 220f, 330f, 0.35f, Wave.Triangle, 0.12f, 0.200f);
            return SfxSynth.Finish(b, 0.400f);
        }

        static float[] Buff()
        {
            float[] b = SfxSynth.Buffer(0.450f);
            SfxSynth.Tone(b, 0, 0.30f, 300f, 780f, 0.70f, Wave.Triangle, 0.010f, 0.120f);
            SfxSynth.Tone(b, 0, 0.30f, 300f, 780f, 0.12f, Wave.Square, 0.010f, 0.100f);
            // Filtering before the bell leaves the bell unfiltered; swapping these two lines would
            // dull it.
            SfxSynth.LowPass(b, 4000);
            SfxSynth.Bell(b, 0.20f, G6, 0.30f, 0.10f);
            return SfxSynth.Finish(b, 0.380f);
        }

        static float[] TurnStart()
        {
            float[] b = SfxSynth.Buffer(0.450f);
            // Two sine notes 90 ms apart, the second joined by a faint triangle layer.
            SfxSynth.Tone(b, 0, 0.30f, E5, E5, 0.6f, Wave.Sine, 0.005f, 0.100f);
            SfxSynth.Tone(b, 0.09f, 0.34f, B5, B5, 0.6f, Wave.Sine, 0.005f, 0.120f);
            SfxSynth.Tone(b, 0.09f, 0.30f, 1975.54f, 1975.54f, 0.08f, Wave.Triangle, 0.005f, 0.060f);
            return SfxSynth.Finish(b, 0.260f);
        }

        // --- Battle end ---

        static float[] Victory()
        {
            float[] b = SfxSynth.Buffer(1.450f);
            // A three-note arpeggio 100 ms apart, then at 0.32 s a four-note chord held 1.1 s,
            // ending at 1.42 s inside the 1.45 s buffer.
            float[] arp = { C5, E5, G5 };
            for (int i = 0; i < arp.Length; i++)
            {
                float t0 = i * 0.10f;
                SfxSynth.Tone(b, t0, 0.22f, arp[i], arp[i], 0.55f, Wave.Triangle, 0.005f, 0.100f);
                SfxSynth.Tone(b, t0, 0.20f, arp[i] * 2, arp[i] * 2, 0.15f, Wave.Sine, 0.005f, 0.080f);
            }
            float[] chord = { C5, E5, G5, C6 };
            for (int i = 0; i < chord.Length; i++)
            {
                SfxSynth.Tone(b, 0.32f, 1.10f, chord[i], chord[i], 0.32f, Wave.Triangle, 0.010f, 0.450f, 5f, 0.003f);
                SfxSynth.Tone(b, 0.32f, 1.10f, chord[i] * 2, chord[i] * 2, 0.06f, Wave.Sine, 0.010f, 0.300f);
            }
            SfxSynth.Bell(b, 0.32f, C7, 0.22f, 0.300f);
            // Eight seeded sparkle bells at random times from 0.37 to 0.97 s and pitches from 2500
            // to 4300 Hz.
            System.Random rng = new System.Random(7);
            for (int i = 0; i < 8; i++)
            {
                float ts = 0.37f + (float)rng.NextDouble() * 0.60f;
                SfxSynth.Bell(b, ts, 2500 + (float)rng.NextDouble() * 1800, 0.06f, 0.06f);
            }
            // The low-pass runs over the whole mix, sparkles included.
            SfxSynth.LowPass(b, 9000);
            return SfxSynth.Finish(b, 0.520f);
        }

        static float[] Defeat()
        {
            float[] b = SfxSynth.Buffer(1.30f);
            // Three falling notes 0.26 s apart (G4, Eb4 and C4), the last held and gliding down.
            SfxSynth.Tone(b, 0, 0.30f, G4, G4, 0.60f, Wave.Triangle, 0.010f, 0.200f);
            SfxSynth.Tone(b, 0.26f, 0.30f, Eb4, Eb4, 0.60f, Wave.Triangle, 0.010f, 0.200f);
            SfxSynth.Tone(b, 0.52f, 0.75f, C4, 248.54851f, 0.65f, Wave.Triangle, 0.010f, 0.350f, 4f, 0.004f);  // gliss to ~0.95×
            // A sine layer one octave below each note (196 = 392/2, 155.565 = 311.13/2, 130.815 =
            // 261.63/2), whose glide also ends at half of the upper glide's end.
            SfxSynth.Tone(b, 0, 0.30f, 196f, 196f, 0.25f, Wave.Sine, 0.010f, 0.200f);
            SfxSynth.Tone(b, 0.26f, 0.30f, 155.565f, 155.565f, 0.25f, Wave.Sine, 0.010f, 0.200f);
            SfxSynth.Tone(b, 0.52f, 0.75f, 130.815f, 124.274254f, 0.30f, Wave.Sine, 0.010f, 0.350f);
            SfxSynth.LowPass(b, 3500);
            return SfxSynth.Finish(b, 0.420f);
        }

        // --- Gacha reveal: pitch + sparkle scale by rarity ---

        static float[] GachaN()
        {
            float[] b = SfxSynth.Buffer(0.500f);
            // The bell tail is min(5×0.18, 0.5) = 0.5 s, so the ring is cut at the buffer end and
            // smoothed by Finish's fade.
            SfxSynth.Bell(b, 0, G5, 0.70f, 0.180f);
            return SfxSynth.Finish(b, 0.320f);
        }

        static float[] GachaR()
        {
            float[] b = SfxSynth.Buffer(0.650f);
            // Two bells 90 ms apart, then two faint high sparkles.
            SfxSynth.Bell(b, 0, G5, 0.60f, 0.18f);
            SfxSynth.Bell(b, 0.09f, D6, 0.60f, 0.20f);
            SfxSynth.Bell(b, 0.20f, 3200f, 0.08f, 0.06f);
            SfxSynth.Bell(b, 0.27f, 3800f, 0.06f, 0.05f);
            return SfxSynth.Finish(b, 0.400f);
        }

        static float[] GachaSR()
        {
            float[] b = SfxSynth.Buffer(0.950f);
            float[] notes = { E5, Gs5, B5, E6 };
            for (int i = 0; i < notes.Length; i++)
            {
                // Arpeggiated bells 70 ms apart, with decays growing from 0.16 to 0.28 s.
                SfxSynth.Bell(b, i * 0.07f, notes[i], 0.55f, 0.160f + 0.04f * i);
            }
            // Equal from and to cutoffs (9 kHz) mean no sweep, and the 4 kHz high-pass leaves an
            // airy hiss.
            SfxSynth.Noise(b, 0.2f, 0.50f, 0.18f, 0.05f, 0.150f, 9000, 9000, 4000, 5);
            System.Random rng = new System.Random(8);
            for (int i = 0; i < 5; i++)
            {
                SfxSynth.Bell(b, 0.25f + i * 0.08f, 2800 + (float)rng.NextDouble() * 1600, 0.08f, 0.06f);
            }
            return SfxSynth.Finish(b, 0.460f);
        }

        static float[] GachaSSR()
        {
            float[] b = SfxSynth.Buffer(2.00f);
            // The first 0.5 s is a build-up: noise with a 450 ms attack and cutoff opening from
            // 400 to 7000 Hz, plus a triangle riser from 220 to 880 Hz.
            SfxSynth.Noise(b, 0, 0.50f, 0.45f, 0.450f, 0.050f, 400f, 7000, 150, 6);
            SfxSynth.Tone(b, 0, 0.50f, 220f, 880f, 0.25f, Wave.Triangle, 0.450f, 0.050f);
            // The impact at 0.5 s: a sine drop from 130 to 60 Hz and a closing noise burst.
            SfxSynth.Tone(b, 0.50f, 0.45f, 130f, 60f, 0.6f, Wave.Sine, 0.002f, 0.120f);
            SfxSynth.Noise(b, 0.50f, 0.20f, 0.35f, 0.001f, 0.050f, 6000, 800, 0, 9);
            float[] fan = { C5, E5, G5, D6, G6 };
            for (int i = 0; i < fan.Length; i++)
            {
                // A five-note chord held from 0.5 s to 1.95 s, with the three lower notes on
                // triangle, the two upper on sine, and slow vibrato on all.
                SfxSynth.Tone(b, 0.50f, 1.45f, fan[i], fan[i], 0.28f, i < 3 ? Wave.Triangle : Wave.Sine, 0.010f, 0.600f, 5.5f, 0.004f);
            }
            SfxSynth.Bell(b, 0.50f, C7, 0.30f, 0.400f);
            float[] tw = { C6, E6, G6, C7 };
            for (int i = 0; i < tw.Length; i++)
            {
                SfxSynth.Bell(b, 0.6f + i * 0.07f, tw[i], 0.22f, 0.160f);
            }
            // Sixteen seeded sparkles start between 0.55 and 1.55 s, at 1800–4800 Hz, with random
            // levels from 0.06 to 0.12.
            System.Random rng = new System.Random(10);
            for (int i = 0; i < 16; i++)
            {
                float t0 = 0.55f + (float)rng.NextDouble() * 1.00f;
                SfxSynth.Bell(b, t0, 1800 + (float)rng.NextDouble() * 3000, 0.06f + (float)rng.NextDouble() * 0.06f, 0.08f);
            }
            // A thin noise bed at 10 kHz, high-passed at 5 kHz, runs under the whole tail.
            SfxSynth.Noise(b, 0.50f, 1.00f, 0.10f, 0.05f, 0.350f, 10000, 10000, 5000, 12);
            SfxSynth.LowPass(b, 11000);
            return SfxSynth.Finish(b, 0.580f);
        }

        static float[] CardFlip()
        {
            float[] b = SfxSynth.Buffer(0.200f);
            // A swish with its cutoff opening from 2500 to 7000 Hz and a 900 Hz high-pass,
            // followed by a short tick at 0.1 s.
            SfxSynth.Noise(b, 0, 0.14f, 0.80f, 0.04f, 0.04f, 2500, 7000, 900, 13);
            SfxSynth.Tone(b, 0.1f, 0.05f, 1600, 1100, 0.30f, Wave.Sine, 0.001f, 0.012f);
            return SfxSynth.Finish(b, 0.320f);
        }
    }
}
