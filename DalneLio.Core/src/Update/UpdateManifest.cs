/*
 * Plain serializable data for the updater: the published manifest with per-platform files, the
 * local update state, an install result, and a lock record. Fields are public and lowercase.
 * Strings and arrays start empty, so a freshly constructed object holds no null strings or arrays.
 */
namespace DalneLio.Core.Update;

using System;

/// <summary>
/// 更新マニフェストのデータ契約。
/// </summary>
[Serializable]
public sealed class UpdateManifest
{
    /// <summary>公開版の文字列</summary>
    public string version = "";

    /// <summary>リリース日（表示用の文字列）</summary>
    public string date = "";

    /// <summary>更新履歴の本文</summary>
    public string notes = "";

    /// <summary>ファイル一覧</summary>
    public UpdateFile[] files = Array.Empty<UpdateFile>();
}

/// <summary>マニフェストの 1 ファイル（プラットフォームごとの配布物と URL 候補）</summary>
[Serializable]
public sealed class UpdateFile
{
    /// <summary>
    /// Size and sha256 describe the single download, and urls lists candidate locations for it.
    /// </summary>
    public long size;
    public string platform = "";
    public string[] urls = Array.Empty<string>();
    public string sha256 = "";
}

/// <summary>
/// 手元の更新状態。
/// </summary>
[Serializable]
public sealed class UpdateState
{
    /// <summary>連続失敗回数</summary>
    public int failCount;

    /// <summary>取り込み済みのバージョン</summary>
    public string stagedVersion = "";

    /// <summary>取り込み済みの実体ディレクトリ</summary>
    public string stagedPath = "";

    /// <summary>失敗したバージョン</summary>
    public string failedVersion = "";

    /// <summary>最後のエラー（表示用）</summary>
    public string lastError = "";
}

/// <summary>
/// 更新結果。
/// </summary>
[Serializable]
public sealed class InstallResult
{
    /// <summary>
    /// ok reports success, and both error and finishedAt are kept as plain strings.
    /// </summary>
    public bool ok;
    public string version = "";
    public string error = "";
    public string finishedAt = "";
}

/// <summary>
/// 更新の二重起動防止のロック。
/// </summary>
[Serializable]
public sealed class InstallLock
{
    public int pid;

    /// <summary>開始時刻</summary>
    public string startedAt = "";

    /// <summary>対象のバージョン</summary>
    public string version = "";
}
