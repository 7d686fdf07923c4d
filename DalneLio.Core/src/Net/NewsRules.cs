using System;
using System.Collections.Generic;

namespace DalneLio.Core.Net
{
    /// <summary>
    /// おしらせ を 受け取る側の 規則。
    /// 機械的な 形 だけ を 検査し，題名 や 本文 を 整える。リンクは 別の 欄 と 許可制 に する。
    /// </summary>
    public static class NewsRules
    {
        /// <summary>各 欄 の 上限。</summary>
        public const int MaxIdLength = 40;
        public const int MaxTitleLength = 40;
        public const int MaxBodyLength = 2000;
        public const int MaxUrlLabelLength = 20;
        public const int MaxUrlLength = 300;

        /// <summary>棚の 最大 件数。これを 超えた ぶん は 渡さない（並び の 後ろ から 落とす）。</summary>
        public const int MaxItems = 20;

        /// <summary>既読 印 に 残す 件数（保存は ここまで）。</summary>
        public const int MaxReadIds = 200;

        /// <summary>2020-01-01T00:00:00Z より 前の 時刻は 常識的でない（ミリ秒）。</summary>
        public const long MinTimeMs = 1577836800000L;

        /// <summary>
        /// 文字列 を 整える。制御文字 と 角括弧 を 落とし，端の 空白 を 落として maxLength 字 で 切る。
        /// allowNewlines でなければ 改行 は 空白 に する。
        /// </summary>
        public static string Clean(string raw, int maxLength, bool allowNewlines)
        {
            // null and empty both give "", so callers can always read Length on the result.
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            // 改行は \n の 1 種類 に そろえる。
            var flat = raw.Replace("\r\n", "\n").Replace('\r', '\n');
            var sb = new System.Text.StringBuilder(flat.Length);
            foreach (var ch in flat)
            {
                // プレーン表示 だけ の 経路 だが 念の ため 記号は 落とす。
                if (ch == '<' || ch == '>')
                {
                    continue;
                }

                if (ch == '\n')
                {
                    // Newlines are handled before the control-character check, since '\n' counts
                    // as a control character and would otherwise be dropped.
                    sb.Append(allowNewlines ? '\n' : ' ');
                }
                else if (!char.IsControl(ch))
                {
                    sb.Append(ch);
                }
            }

            var s = sb.ToString().Trim();
            if (s.Length > maxLength)
            {
                var cut = maxLength;
                // 絵文字は サロゲート ペア なので 切った 位置 を 直す。
                if (cut > 0 && char.IsHighSurrogate(s[cut - 1]))
                {
                    cut--;
                }

                s = s.Substring(0, cut).TrimEnd();
            }

            return s;
        }

        /// <summary>
        /// 識別名 として 使える 形か（英小文字 数字 と _ -，1〜40 字）。
        /// </summary>
        public static bool IsValidId(string id)
        {
            // Uppercase letters are rejected, so "News-1" fails while "news-1" passes.
            if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength)
            {
                return false;
            }

            foreach (var ch in id)
            {
                var ok = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                if (!ok)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// リンク先 を ブラウザに 渡して も よい もの の 接頭辞。
        /// https 以外・不正な URL・認証情報付き は 全部 拒否する。
        /// </summary>
        public static readonly string[] AllowedLinkPrefixes =
        {
            "https://news.example/dalnelio-releases/",
        };

        /// <summary>リンク として 受け取れる か（既定拒否）。</summary>
        public static bool IsAllowedLink(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength)
            {
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            {
                return false;
            }

            if (u.Scheme != "https")
            {
                return false;
            }

            // 認証情報付き・非標準 ポート は 拒否（境界 判定 の 曖昧さ を 残さない）。
            if (!string.IsNullOrEmpty(u.UserInfo) || !u.IsDefaultPort)
            {
                return false;
            }

            // 空白・制御文字 を 含む もの は 見た目 と 実体 が ずれる ので 拒否する。
            foreach (var ch in url)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                {
                    return false;
                }

                // バック スラッシュ も 拒否する。
                if (ch == '\\')
                {
                    return false;
                }
            }

            var baseUrl = u.GetLeftPart(UriPartial.Authority);
            foreach (var prefix in AllowedLinkPrefixes)
            {
                // ベース（scheme://host）が 接頭辞 の ホスト と 一致 し，URL が 接頭辞 の 配下 でなければ
                // 拒否（例: news.example.evil.example は host が 違うので 通らない）。
                if (prefix.StartsWith(baseUrl + "/", StringComparison.Ordinal)
                    && url.StartsWith(prefix, StringComparison.Ordinal)
                    && u.AbsoluteUri.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 1 件 を 検査・整形する。受け取れ ない とき は null，理由 は error に 入れる。
        /// 題名は Clean で 改行 も 角括弧 も 落とす。
        /// </summary>
        public static NewsItemDto Validate(NewsItemDto raw, out string error)
        {
            error = "";
            if (raw == null)
            {
                error = "中身がありません";
                return null;
            }

            if (!IsValidId(raw.id))
            {
                error = "id は英小文字・数字・_ と - の 1〜" + MaxIdLength + " 文字にしてください: " + raw.id;
                return null;
            }

            // The item is built from cleaned values first; the length checks below use uncut
            // copies so that too-long text is rejected, not quietly shortened.
            var item = new NewsItemDto
            {
                id = raw.id,
                kind = raw.kind ?? "",
                title = Clean(raw.title, MaxTitleLength, false),
                body = Clean(raw.body, MaxBodyLength, true),
                url = (raw.url ?? "").Trim(),
                urlLabel = Clean(raw.urlLabel, MaxUrlLabelLength, false),
                startsAtMs = raw.startsAtMs,
                endsAtMs = raw.endsAtMs,
                minAppVersion = (raw.minAppVersion ?? "").Trim(),
                priority = raw.priority,
            };

            // Cleaning again with int.MaxValue gives the full cleaned length; the cut copy in item
            // would always look within the limit.
            if (Clean(raw.title, int.MaxValue, false).Length > MaxTitleLength)
            {
                error = "題名は " + MaxTitleLength + " 文字までにしてください";
            }
            else if (Clean(raw.body, int.MaxValue, true).Length > MaxBodyLength)
            {
                error = "本文は " + MaxBodyLength + " 文字までにしてください";
            }
            else if (Clean(raw.urlLabel, int.MaxValue, false).Length > MaxUrlLabelLength)
            {
                error = "リンクの文字は " + MaxUrlLabelLength + " 文字までにしてください";
            }
            else if (!NewsKinds.IsValid(item.kind))
            {
                error = "種別は " + string.Join(" / ", NewsKinds.All) + " のどれかにしてください";
            }
            else if (item.title.Length == 0)
            {
                error = "題名が空です";
            }
            else if (item.startsAtMs < MinTimeMs)
            {
                error = "公開の始まり（startsAtMs）は Unix ミリ秒で書いてください";
            }
            else if (item.endsAtMs != 0 && item.endsAtMs < MinTimeMs)
            {
                error = "公開の終わり（endsAtMs）は Unix ミリ秒で書いてください（無期限は 0）";
            }
            else if (item.endsAtMs != 0 && item.endsAtMs <= item.startsAtMs)
            {
                error = "公開の終わりが始まりより前です";
            }
            else if (item.url.Length > 0 && !IsAllowedLink(item.url))
            {
                error = "リンクに使えない URL です: " + item.url;
            }
            else if (item.minAppVersion.Length > 0 && !Update.SemVer.TryParse(item.minAppVersion, out _))
            {
                error = "minAppVersion の形が違います";
            }

            // Only the first failing rule is reported, with the id added in front.
            if (error.Length > 0)
            {
                error = raw.id + ": " + error;
                return null;
            }

            // リンクが あって ラベルが 無いとき は 固定 文言（くわしく見る）を 入れておく。
            if (item.url.Length > 0 && item.urlLabel.Length == 0)
            {
                item.urlLabel = "くわしく見る";
            }

            return item;
        }

        /// <summary>公開 期間 の 内側か。末尾 は 排他（end は Unix ミリ秒，0=無期限）。時刻 は 呼び手 が 渡す。</summary>
        public static bool IsActive(NewsItemDto n, long nowMs)
        {
            // The start is inclusive and the end exclusive: at nowMs == endsAtMs the item is
            // already hidden.
            return n != null
                && n.startsAtMs <= nowMs
                && (n.endsAtMs == 0 || nowMs < n.endsAtMs);
        }

        /// <summary>一覧の 並び順 の 比較。priority 高い 順 → startsAtMs 新しい 順 → id 辞書順。</summary>
        public static int Compare(NewsItemDto a, NewsItemDto b)
        {
            // Operands are swapped (b before a) for descending order; the id tiebreak is ascending
            // so the order is total and stable between runs.
            var byPriority = b.priority.CompareTo(a.priority);
            if (byPriority != 0)
            {
                return byPriority;
            }

            var byStart = b.startsAtMs.CompareTo(a.startsAtMs);
            if (byStart != 0)
            {
                return byStart;
            }

            return string.CompareOrdinal(a.id, b.id);
        }

        /// <summary>
        /// 画面で 並べる ための 列。期間 外・id 不正・題名 が 空・同じ id の 重複 は 捨てる。
        /// アプリの 版が 下限（minAppVersion）より 古い ときは 見せない。
        /// アプリの 版 が 読めない ときは 版 による 絞り込み を しない。
        /// 許可 されない リンク は 外す。
        /// </summary>
        public static List<NewsItemDto> Visible(IEnumerable<NewsItemDto> items, long nowMs, string appVersion)
        {
            var list = new List<NewsItemDto>();
            if (items == null)
            {
                return list;
            }

            // If appVersion does not parse, localOk is false and no item is hidden for its
            // version; an item whose minAppVersion does not parse is also shown.
            var localOk = Update.SemVer.TryParse(appVersion, out var localV);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in items)
            {
                if (n == null || !IsValidId(n.id) || !IsActive(n, nowMs))
                {
                    continue;
                }

                if (localOk && !string.IsNullOrEmpty(n.minAppVersion) && Update.SemVer.TryParse(n.minAppVersion, out var need) && localV < need)
                {
                    continue;
                }

                // The id is marked as seen only after the validity, time and version checks, so a
                // duplicate of a filtered-out item can still be shown.
                if (!seen.Add(n.id))
                {
                    continue;
                }

                // 整えて 題名 が 空 に なる もの は 落とす。
                var name = Clean(n.title, MaxTitleLength, false);
                if (name.Length == 0)
                {
                    continue;
                }

                // A link that is not allowed is removed but the item is kept.
                var url = IsAllowedLink((n.url ?? "").Trim()) ? n.url.Trim() : "";
                var label = Clean(n.urlLabel, MaxUrlLabelLength, false);
                list.Add(new NewsItemDto
                {
                    id = n.id,
                    kind = n.kind ?? "",
                    title = name,
                    body = Clean(n.body, MaxBodyLength, true),
                    url = url,
                    urlLabel = url.Length > 0 ? (label.Length > 0 ? label : "くわしく見る") : "",
                    startsAtMs = n.startsAtMs,
                    endsAtMs = n.endsAtMs,
                    minAppVersion = n.minAppVersion ?? "",
                    priority = n.priority,
                });
            }

            // Sorting happens before the cap, so MaxItems keeps the 20 highest-ranked items, not
            // the first 20 received.
            list.Sort(Compare);
            if (list.Count > MaxItems)
            {
                list.RemoveRange(MaxItems, list.Count - MaxItems);
            }

            return list;
        }

        /// <summary>
        /// 次に 表示の 切り替わる 時刻（各おしらせ の 公開開始・終了）の うち 一番 早い もの。
        /// 何も なければ long.MaxValue（次を待つ 必要が ない）。
        /// </summary>
        public static long NextChangeMs(IEnumerable<NewsItemDto> items, long nowMs)
        {
            var next = long.MaxValue;
            if (items == null)
            {
                return next;
            }

            foreach (var n in items)
            {
                if (n == null)
                {
                    continue;
                }

                // Only times strictly after nowMs count; a start equal to now has already taken
                // effect.
                if (n.startsAtMs > nowMs && n.startsAtMs < next)
                {
                    next = n.startsAtMs;
                }

                if (n.endsAtMs > nowMs && n.endsAtMs < next)
                {
                    next = n.endsAtMs;
                }
            }

            return next;
        }

        /// <summary>
        /// 画面に 表示する おしらせ の うち 読み終わっていない 件数。
        /// </summary>
        public static int UnreadCount(IReadOnlyList<NewsItemDto> visible, ICollection<string> readIds)
        {
            if (visible == null)
            {
                return 0;
            }

            var n = 0;
            foreach (var item in visible)
            {
                // A null readIds counts every visible item as unread.
                if (readIds == null || !readIds.Contains(item.id))
                {
                    n++;
                }
            }

            return n;
        }

        /// <summary>一覧画面 で 「M/D」 を 出す ための 日づけ。日本 時間 で 数える。</summary>
        public static string DateLabel(long unixMs)
        {
            // A fixed +9 h offset gives Japan time (no daylight saving); 1700000000000 ms (UTC
            // 22:13 on 11/14) shows as "11/15".
            var local = DateTimeOffset.FromUnixTimeMilliseconds(unixMs + 9L * 3600 * 1000).UtcDateTime;
            return local.Month + "/" + local.Day;
        }

        /// <summary>
        /// 既読 の 記録。id を 末尾に 寄せて 重複なし・件数 上限 で 保つ。
        /// </summary>
        public static bool MarkRead(List<string> readIds, string id)
        {
            if (readIds == null || string.IsNullOrEmpty(id))
            {
                return false;
            }

            var at = readIds.IndexOf(id);
            // If the id is already last, nothing changes and false is returned, so the caller can
            // skip saving.
            if (at == readIds.Count - 1 && at >= 0)
            {
                return false;
            }

            if (at >= 0)
            {
                readIds.RemoveAt(at);
            }

            // Moving a repeated id to the end keeps the list in order of last read, so trimming
            // from the front drops the oldest.
            readIds.Add(id);
            if (readIds.Count > MaxReadIds)
            {
                readIds.RemoveRange(0, readIds.Count - MaxReadIds);
            }

            return true;
        }
    }
}
