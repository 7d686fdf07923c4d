/*
 * A xorshift32 generator whose output depends only on the seed and the order of calls. Clone and
 * State/FromState let a caller save and resume the exact stream. Shuffle draws through Next, and
 * Next and NextDouble take one NextUInt step for each value they return.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// 決定論的な疑似乱数（xorshift32）。
    /// 同じシード＋同じ呼び出し順 ⇒ 同じ値。
    /// </summary>
    public sealed class Rng
    {
        private uint state;

        public Rng(int seed)
        {
            // The seed is mixed by XOR. A zero state would make xorshift return 0 forever, so it
            // is replaced with a nonzero constant.
            state = (uint)seed ^ 0x9E3779B9u;
            if (state == 0) state = 0x6C078965u;
            // 初期値の偏りをならす。
            for (int i = 0; i < 4; i++) NextUInt();
        }

        /// <summary>
        /// Skips the mixing and warm-up, so Clone and FromState continue from exactly the same
        /// point in the stream.
        /// </summary>
        private Rng(uint rawState)
        {
            state = rawState;
        }

        public Rng Clone()
        {
            return new Rng(state);
        }

        public uint State => state;

        public static Rng FromState(uint rawState)
        {
            // Zero is rejected for the same reason the public constructor replaces it: the stream
            // would stay at 0.
            if (rawState == 0u) throw new ArgumentOutOfRangeException(nameof(rawState), "乱数の状態に 0 は使えません");
            return new Rng(rawState);
        }

        public uint NextUInt()
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }

        /// <summary>[0, maxExclusive) の一様整数。</summary>
        public int Next(int maxExclusive)
        {
            if (maxExclusive <= 1) return 0;
            // When maxExclusive is 1 or less, this returns 0 without advancing the state.
            return (int)(NextUInt() % (uint)maxExclusive);
        }

        /// <summary>[0, 1) の実数。</summary>
        public double NextDouble()
        {
            // Takes the top 24 bits and divides by 2^24, so the result lies in [0, 1).
            return (NextUInt() >> 8) / 16777216.0;
        }

        /// <summary>Fisher-Yates。決定論を保つ。</summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j ranges over 0..i, so an element may stay in place.
                int j = Next(i + 1);
                T t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }
}
