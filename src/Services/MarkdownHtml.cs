/*
 * Wraps an HTML fragment in a complete page, taking colors, font family and font size from the
 * running WPF application's resources, with light fallbacks for any key that is missing.
 * forceLight skips the color lookups but not the font lookups. The @media print block replaces the
 * themed colors with fixed light ones when printing.
 */
using System;
using System.Windows.Media;

namespace MaintenanceWorker.Services;

/// <summary>
/// HTML omotač za prikaz i ispis — boje i font uzimaju se iz aktivne teme
/// aplikacije; forceLight daje svijetle boje neovisno o temi.
/// </summary>
public static class MarkdownHtml
{
    private static string ResHex(string key, string fallback)
    {
        try
        {
            // Only a SolidColorBrush is used. Alpha is dropped, so #80FF0000 becomes "#FF0000".
            // Any other brush type keeps the fallback.
            if (System.Windows.Application.Current.TryFindResource(key) is SolidColorBrush b)
                return $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}";
        }
        catch { }
        return fallback;
    }

    public static string Build(string bodyHtml, string? baseHref = null, bool forceLight = false)
    {
        var bg = forceLight ? "#FFFFFF" : ResHex("ListBackgroundBrush", "#FFFFFF");
        var fg = forceLight ? "#1F1F1F" : ResHex("ForegroundBrush", "#1F1F1F");
        var accent = forceLight ? "#2A6FD4" : ResHex("AccentBrush", "#2A6FD4");
        var border = forceLight ? "#CCCCCC" : ResHex("BorderBrush", "#CCCCCC");
        var dim = forceLight ? "#666666" : ResHex("DimmedForegroundBrush", "#666666");
        var header = forceLight ? "#F3F3F3" : ResHex("HeaderBackgroundBrush", "#F3F3F3");
        var ui = "Segoe UI";
        try
        {
            // FindResource throws for a missing key, which is caught, leaving Segoe UI as the
            // font.
            if (System.Windows.Application.Current.FindResource("GuiFontFamily") is FontFamily ff)
                ui = ff.Source;
        }
        catch { }
        // veličina fonta = GuiFontSize + 1, najmanje 10
        double baseSize = 14;
        try
        {
            // Only a double resource counts. A GuiFontSize of 12 gives 13 px, 8 gives 10 px, and a
            // missing or non-double value keeps 14.
            if (System.Windows.Application.Current.FindResource("GuiFontSize") is double s)
                baseSize = Math.Max(s + 1, 10);
        }
        catch { }
        // The invariant culture keeps the decimal point, so 13.5 stays "13.5" rather than "13,5"
        // in CSS.
        var size = baseSize.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Doubled braces are literal CSS braces. bodyHtml and baseHref are inserted as given. A
        // null baseHref emits no base element; otherwise, relative links and images in the body
        // resolve against it.
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
{(baseHref != null ? "<base href=\"" + baseHref + "\">" : "")}
<style>
html, body {{ margin: 0; padding: 0; }}
html {{ background: {bg}; }}
body {{
    font-family: '{ui}', 'Segoe UI', sans-serif;
    font-size: {size}px;
    line-height: 1.55;
    color: {fg};
    background: {bg};
    max-width: 980px;
    margin: 0 auto;
    padding: 10px 28px 48px 28px;
    overflow-wrap: break-word;
}}
h1, h2, h3, h4 {{ margin: 1.1em 0 .45em; font-weight: 600; line-height: 1.25; }}
h1 {{ font-size: 1.65em; padding-bottom: .2em; border-bottom: 1px solid {border}; }}
h2 {{ font-size: 1.35em; padding-bottom: .2em; border-bottom: 1px solid {border}; }}
h3 {{ font-size: 1.15em; }}
p, ul, ol, table, pre, blockquote {{ margin: .6em 0; }}
a {{ color: {accent}; text-decoration: none; }}
a:hover {{ text-decoration: underline; }}
code {{
    font-family: Consolas, 'Cascadia Mono', monospace;
    font-size: .92em;
    background: {header};
    border: 1px solid {border};
    border-radius: 4px;
    padding: 1px 5px;
}}
pre {{ background: {header}; border: 1px solid {border}; border-radius: 6px; padding: 10px 12px; overflow-x: auto; }}
pre code {{ background: transparent; border: none; padding: 0; }}
blockquote {{ margin-left: 0; padding: 2px 14px; border-left: 3px solid {accent}; color: {dim}; }}
table {{ border-collapse: collapse; }}
th, td {{ border: 1px solid {border}; padding: 4px 12px; }}
th {{ background: {header}; font-weight: 600; }}
tr:nth-child(even) td {{ background: {header}; }}
img {{ max-width: 100%; }}
hr {{ border: none; border-top: 1px solid {border}; margin: 1.2em 0; }}
@media print {{
    html, body {{ background: #fff; color: #1f1f1f; }}
    h1, h2 {{ border-bottom-color: #ccc; }}
    h1, h2, h3, h4 {{ break-after: avoid; page-break-after: avoid; }}
    code {{ background: #f3f3f3; border-color: #ccc; color: #1f1f1f; }}
    pre {{ background: #f3f3f3; border-color: #ccc; }}
    blockquote {{ border-left-color: #2a6fd4; color: #555; }}
    th, tr:nth-child(even) td {{ background: #f3f3f3; }}
    th, td {{ border-color: #ccc; }}
    a {{ color: #2a6fd4; }}
    hr {{ border-top-color: #ccc; }}
    p:has(+ ul), p:has(+ ol), p:has(+ pre), p:has(+ table), p:has(+ blockquote) {{
        break-after: avoid;
        page-break-after: avoid;
    }}
    ul, ol, table, blockquote {{ break-inside: avoid; page-break-inside: avoid; }}
    li, tr {{ break-inside: avoid; page-break-inside: avoid; }}
    p, li {{ orphans: 3; widows: 3; }}
    pre {{
        break-inside: avoid;
        page-break-inside: avoid;
        overflow-x: visible;
        white-space: pre-wrap;
        overflow-wrap: anywhere;
    }}
    pre code {{ white-space: pre-wrap; }}
    thead {{ display: table-header-group; }}
}}
</style>
</head>
<body>{bodyHtml}</body>
</html>";
    }
}
