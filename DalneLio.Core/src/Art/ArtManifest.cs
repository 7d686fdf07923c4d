/*
 * Holds the art-asset catalogue in memory as a list of entries (name, hash, size, url) and turns
 * it to and from JSON text. TryParse reads text through MiniJsonReader and keeps a slot for every
 * array item, with malformed ones stored as null, so positions match the source. Write emits a
 * fixed key order and layout and leaves null slots out. Find, Upsert and Remove all match names by
 * ordinal, case-sensitive comparison, and Clone gives a deep copy without null slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DalneLio.Core.Art
{
    /// <summary>
    /// 絵素材の目録（art/manifest.json 相当）。
    /// 素材ごとに 4 項目（name / hash / size / url）を持つ。
    /// version は 目録そのものの版。
    /// </summary>
    [Serializable]
    public sealed class ArtManifest
    {
        /// <summary>
        /// The codec writes 1 when handed a null manifest. TryParse starts from 0 and overwrites
        /// that only with a whole number that fits in int, so a missing or fractional version reads
        /// as 0.
        /// </summary>
        public int version = 1;
        public string generatedAt = "";
        /// <summary>
        /// May hold null slots after TryParse; the methods here skip or drop them rather than fail
        /// on them.
        /// </summary>
        public List<ArtFileEntry> files = new List<ArtFileEntry>();

        /// <summary>名前で引く（大文字小文字は区別する）。</summary>
        public ArtFileEntry Find(string name)
        {
            if (files == null || name == null)
            {
                return null;
            }

            // A linear scan that returns the first match, so if the list holds the same name
            // twice, the later entry is never found.
            foreach (var entry in files)
            {
                if (entry != null && string.Equals(entry.name, name, StringComparison.Ordinal))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>同じ名前を入れ替える。無ければ足す。</summary>
        public void Upsert(ArtFileEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (files == null)
            {
                files = new List<ArtFileEntry>();
            }

            // Replaces in place at the first matching index, so an existing entry keeps its
            // position in the list and in Write output; only new names go to the end.
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i] != null && string.Equals(files[i].name, entry.name, StringComparison.Ordinal))
                {
                    files[i] = entry;
                    return;
                }
            }

            files.Add(entry);
        }

        /// <summary>名前で外し（空の行も外す），外せたかを返す（並びは動かさない）。</summary>
        public bool Remove(string name)
        {
            if (files == null)
            {
                return false;
            }

            // RemoveAll also sweeps out null slots, so the result is true when only nulls were
            // removed, even if no entry had the name. The order of the remaining entries is kept.
            return files.RemoveAll(f => f == null || string.Equals(f.name, name, StringComparison.Ordinal)) > 0;
        }

        public ArtManifest Clone()
        {
            // Entries are cloned one by one, so edits to the copy never reach this manifest. Null
            // slots are dropped, so the copy's indices can differ from the original's.
            var copy = new ArtManifest
            {
                version = version,
                generatedAt = generatedAt ?? "",
                files = new List<ArtFileEntry>(),
            };
            if (files != null)
            {
                foreach (var e in files)
                {
                    if (e != null)
                    {
                        copy.files.Add(e.Clone());
                    }
                }
            }

            return copy;
        }
    }

    [Serializable]
    public sealed class ArtFileEntry
    {
        public string name = "";
        public string hash = "";
        public long size;
        public string url = "";

        public ArtFileEntry Clone()
        {
            // All fields are strings or a long, so this member-wise copy is a full copy.
            return new ArtFileEntry { name = name, hash = hash, size = size, url = url };
        }
    }

    /// <summary>目録を JSON にする最小のコーデック（スクリプトが読むにも人が見るにも，
    /// 決まった並びで出す）。</summary>
    public static class ArtManifestCodec
    {
        /// <summary>
        /// 文字列から目録を作る。壊れていたら false にして「空」を返しはしない
        /// （索引がない＝全部不足，と潰れた索引は別物なので，呼び手に区別させる）。
        /// </summary>
        public static bool TryParse(string json, out ArtManifest manifest, out string error)
        {
            manifest = null;
            error = "";

            object root;
            try
            {
                // Null text is fed in as an empty string. Only FormatException from the reader is
                // turned into a false result; any other exception passes to the caller.
                root = new MiniJsonReader(json ?? "").ReadDocument();
            }
            catch (FormatException e)
            {
                error = "目録の JSON を読めません（" + e.Message + "）";
                return false;
            }

            // A document whose top level is an array, string or number is rejected here rather
            // than read as an empty manifest.
            if (!(root is Dictionary<string, object> obj))
            {
                error = "目録の外側がオブジェクトではありません";
                return false;
            }

            // Starts from 0, not the field default of 1, so the parsed version shows whether the
            // text really carried one.
            var m = new ArtManifest { version = 0 };
            // Only a double is accepted: 3.0 becomes 3, while 3.5 or a value beyond int range
            // leaves version at 0.
            if (obj.TryGetValue("version", out var v) && v is double dv && dv == Math.Floor(dv)
                && dv >= int.MinValue && dv <= int.MaxValue)
            {
                m.version = (int)dv;
            }

            if (obj.TryGetValue("generatedAt", out var g) && g is string gs)
            {
                m.generatedAt = gs;
            }

            if (obj.TryGetValue("files", out var f) && f is List<object> list)
            {
                foreach (var item in list)
                {
                    if (!(item is Dictionary<string, object> d))
                    {
                        // 並びのズレを防ぐため，壊れた行は null にして残す。
                        m.files.Add(null);
                        continue;
                    }

                    // A missing or non-string name, hash or url stays an empty string rather than
                    // null.
                    var entry = new ArtFileEntry();
                    if (d.TryGetValue("name", out var n) && n is string ns)
                    {
                        entry.name = ns;
                    }

                    if (d.TryGetValue("hash", out var h) && h is string hs)
                    {
                        entry.hash = hs;
                    }

                    if (d.TryGetValue("url", out var u) && u is string us)
                    {
                        entry.url = us;
                    }

                    // size must be a whole, non-negative number no greater than the bound. For
                    // example, 1024.0 gives 1024, while a missing key, a string, 12.5 or -3 all
                    // give -1.
                    if (d.TryGetValue("size", out var s) && s is double ds && ds == Math.Floor(ds)
                        && ds >= 0 && ds <= 4.611686018427388E18)
                    {
                        entry.size = (long)ds;
                    }
                    else
                    {
                        entry.size = -1;
                    }

                    m.files.Add(entry);
                }
            }

            manifest = m;
            return true;
        }

        /// <summary>決まった並び・決まった書式で出力する（再生成の差分を抑える）。</summary>
        public static string Write(ArtManifest m)
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            // Version and sizes are formatted with the invariant culture, so the digits never pick
            // up locale-specific characters.
            sb.Append("  \"version\": ").Append((m != null ? m.version : 1).ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"generatedAt\": ").Append(Quote(m != null ? m.generatedAt : null)).Append(",\n");
            sb.Append("  \"files\": [");
            var first = true;
            if (m?.files != null)
            {
                foreach (var e in m.files)
                {
                    // Null slots are skipped, so a manifest parsed with broken rows is written
                    // back without them.
                    if (e == null)
                    {
                        continue;
                    }

                    // The first entry gets no leading comma. The same flag is used below to tell
                    // an empty list, which closes as [] on the same line, from a filled one.
                    sb.Append(first ? "\n" : ",\n");
                    first = false;
                    sb.Append("    {\"name\": ").Append(Quote(e.name));
                    sb.Append(", \"hash\": ").Append(Quote(e.hash));
                    sb.Append(", \"size\": ").Append(e.size.ToString(CultureInfo.InvariantCulture));
                    sb.Append(", \"url\": ").Append(Quote(e.url));
                    sb.Append('}');
                }
            }

            sb.Append(first ? "]\n" : "\n  ]\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var ch in s ?? "")
            {
                switch (ch)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (ch < 0x20)
                        {
                            sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(ch);
                        }

                        break;
                }
            }

            return sb.Append('"').ToString();
        }
    }
}
