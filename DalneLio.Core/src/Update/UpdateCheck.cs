/*
 * Carries the outcome of a manifest comparison: a kind plus the chosen file, version, URLs, hash
 * and error text, with strings and arrays starting empty rather than null.
 */
namespace DalneLio.Core.Update;

/// <summary>
/// マニフェストの比較判定の結果。
/// </summary>
public sealed class UpdateCheck
{
    public UpdateCheckKind Kind;
    public UpdateFile? File;
    public string Version = "";
    public string[] Urls = System.Array.Empty<string>();
    public string Sha256 = "";
    public string Error = "";
}

/// <summary>判定の種類</summary>
public enum UpdateCheckKind
{
    Available,
    Invalid,
    UpToDate,
    Blocked,
    SkipFailed,
    SkipRamp,
    Isolation,
}
