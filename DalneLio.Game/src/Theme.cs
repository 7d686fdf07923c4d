/*
 * Holds the game's palette as static readonly colours parsed once from hex strings, plus lookups
 * that turn an owner code or Element into a colour, mark or label. The disc, edge and side colour
 * lookups test only for Disc.White, so any other code gets the CPU look. The text colour, mark and
 * label helpers switch on Black and White and give a neutral fallback for anything else.
 */
using DalneLio.Core;
using UnityEngine;

namespace DalneLio.Game;

/// <summary>
/// 見た目の数字は実機に触ってから調整するので、ここに集約して差し替えやすくしている。
/// </summary>
public static class Theme
{
    public static readonly Color Background = Hex("#121827");
    public static readonly Color BackgroundAccent = Hex("#1B2440");
    public static readonly Color Panel = Hex("#1E2742");
    public static readonly Color PanelLight = Hex("#2A3558");
    public static readonly Color PanelBorder = Hex("#3B4A78");
    public static readonly Color Text = Hex("#F1F2F7");
    public static readonly Color SubText = Hex("#A9B2CC");
    public static readonly Color Accent = Hex("#F2C14E");
    public static readonly Color Danger = Hex("#EF5466");
    public static readonly Color HealGreen = Hex("#4ADE80");

    public static readonly Color Button = Hex("#3A4B82");
    public static readonly Color ButtonPrimary = Hex("#D9902B");
    public static readonly Color ButtonDisabled = Hex("#3A3F52");

    public static readonly Color BoardFrame = Hex("#3A2A1A");
    public static readonly Color BoardGrid = Hex("#103A27");
    public static readonly Color BoardCell = Hex("#2A8156");
    public static readonly Color BoardCellAlt = Hex("#287B52");
    /// <summary>
    /// These two board highlights are given as RGBA floats with partial alpha, so the cell colour
    /// shows through.
    /// </summary>
    public static readonly Color CellHint = new Color(1f, 0.96f, 0.72f, 0.75f);
    public static readonly Color CellPreview = new Color(1f, 0.85f, 0.3f, 0.45f);
    /// <summary>いま置いた石を縁取る色。</summary>
    public static readonly Color LastMove = Hex("#FF9A3C");

    public static readonly Color PlayerDisc = Hex("#F5F3EE");
    public static readonly Color CpuDisc = Hex("#16181D");
    public static readonly Color PlayerEdge = Hex("#FFFFFF");
    public static readonly Color CpuEdge = Hex("#7F9CE0");
    /// <summary>石の横腹（厚み）。「重なって見える」のではなく立体に見せるための色。</summary>
    public static readonly Color PlayerSide = Hex("#CDD0D8");
    public static readonly Color CpuSide = Hex("#2A2F3C");

    public static readonly Color PlayerText = Hex("#F4F1E8");
    public static readonly Color CpuText = Hex("#9DB4E8");      // 黒い石の上なので水色。これ以上は黒に埋もれる

    public static readonly Color Flame = Hex("#E8553A");
    public static readonly Color Aqua = Hex("#3A8FE8");
    public static readonly Color Gale = Hex("#36C27A");

    /// <summary>石の上の表記（白い側か黒い側か）。<see cref="OwnerTextColor"/> と対。</summary>
    public static Color DiscTextColor(int owner) => owner != Disc.White ? PlayerText : Hex("#202028");

    /// <summary>
    /// Any element not listed falls back to Unity's gray.
    /// </summary>
    public static Color ElementColor(Element e) => e switch
    {
        Element.Flame => Flame,
        Element.Aqua => Aqua,
        Element.Gale => Gale,
        _ => Color.gray
    };

    public static Color DiscColor(int owner) =>
        owner != Disc.White ? CpuDisc : PlayerDisc;

    public static Color EdgeColor(int owner) =>
        owner != Disc.White ? CpuEdge : PlayerEdge;

    public static Color SideColor(int owner) =>
        owner != Disc.White ? CpuSide : PlayerSide;

    /// <summary>
    /// Unlike DiscColor, an owner that is neither Black nor White gets SubText rather than the CPU
    /// colour.
    /// </summary>
    public static Color OwnerTextColor(int owner) =>
        owner switch
        {
            Disc.Black => CpuText,
            Disc.White => PlayerText,
            _ => SubText
        };

    /// <summary>色だけで区別させない。色覚差だけでなく単色モニタ・小画面でも手がかりが残る形。</summary>
    public static string OwnerMark(int owner) => owner switch
    {
        Disc.Black => "●",
        Disc.White => "○",
        _ => ""
    };

    /// <summary>
    /// Returns an empty string for an owner other than Black or White, as OwnerMark does.
    /// </summary>
    public static string OwnerLabel(int owner) => owner switch
    {
        Disc.Black => "CPU（黒）",
        Disc.White => "あなた（白）",
        _ => ""
    };

    /// <summary>
    /// Keeps the RGB channels and replaces alpha, as with PanelBorder at 0.6 for the reset divider.
    /// </summary>
    public static Color WithAlpha(Color c, float a) => new(c.r, c.g, c.b, a);

    public static Color Hex(string hex)
    {
        // The boolean result of TryParseHtmlString is not used; the colour returned is whatever
        // the out parameter holds.
        ColorUtility.TryParseHtmlString(hex, out Color c);
        return c;
    }
}
