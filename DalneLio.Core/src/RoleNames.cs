/*
 * Maps Role and Difficulty values to Japanese display labels, returning "?" for any value outside
 * the listed cases.
 */
namespace DalneLio.Core;

/// <summary>ロールの日本語名（表示用）</summary>
public static class RoleNames
{
    public static string JapaneseName(Role r) => r switch
    {
        Role.Attack => "攻撃",
        Role.Heal => "回復",
        Role.Support => "支援",
        _ => "?",
    };
}

/// <summary>難易度の日本語名（表示用）</summary>
public static class DifficultyNames
{
    /// <summary>
    /// Unlike the Element name lookup, these are plain static methods rather than extension
    /// methods.
    /// </summary>
    public static string JapaneseName(Difficulty d) => d switch
    {
        Difficulty.Easy => "やさしい",
        Difficulty.Normal => "ふつう",
        Difficulty.Hard => "つよい",
        _ => "?",
    };
}
