using System;
using System.Globalization;

namespace DalneLio.Core.Update
{
    /// <summary>「1.2.3」形式の版。数値で大小を比べる。</summary>
    public readonly struct SemVer : IEquatable<SemVer>, IComparable<SemVer>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;

        public SemVer(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        /// <summary>
        /// 数字だけの3つの部分（各9桁まで）をドットでつないだもの。先頭の v / V は許す。空白は許さない。
        /// </summary>
        public static bool TryParse(string text, out SemVer version)
        {
            version = default;
            if (string.IsNullOrEmpty(text)) return false;
            // Only one leading v is stripped, so "vv1.2.3" fails.
            if (text[0] == 'v' || text[0] == 'V') text = text.Substring(1);
            string[] parts = text.Split('.');
            if (parts.Length != 3) return false;
            var n = new int[3];
            for (int i = 0; i < 3; i++)
            {
                string p = parts[i];
                // Nine digits keep every part at most 999999999, below int.MaxValue, so the parse
                // cannot overflow.
                if (p.Length == 0 || p.Length > 9) return false;
                foreach (char c in p)
                {
                    // Only ASCII digits pass, so signs, spaces and other Unicode digits are
                    // refused before int.Parse.
                    if (c < '0' || c > '9') return false;
                }
                n[i] = int.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture);
            }
            version = new SemVer(n[0], n[1], n[2]);
            return true;
        }

        public int CompareTo(SemVer other)
        {
            if (Major != other.Major) return Major.CompareTo(other.Major);
            if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
            return Patch.CompareTo(other.Patch);
        }

        /// <summary>
        /// Equality is by value, so "01.2.3" and "1.2.3" are equal.
        /// </summary>
        public bool Equals(SemVer other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is SemVer v && Equals(v);
        public override int GetHashCode() => (Major * 397 ^ Minor) * 397 ^ Patch;

        /// <summary>
        /// The text is always canonical, with no v and no leading zeros, e.g. "v01.02.3" prints as
        /// "1.2.3".
        /// </summary>
        public override string ToString() =>
            Major.ToString(CultureInfo.InvariantCulture) + "." + Minor.ToString(CultureInfo.InvariantCulture)
            + "." + Patch.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(SemVer a, SemVer b) => a.Equals(b);
        public static bool operator !=(SemVer a, SemVer b) => !a.Equals(b);
        public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;
        public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
        public static bool operator <=(SemVer a, SemVer b) => a.CompareTo(b) <= 0;
        public static bool operator >=(SemVer a, SemVer b) => a.CompareTo(b) >= 0;
    }
}
