/*
 * Reads a markdown release-notes file from the application folder, turns it into a FlowDocument
 * and shows it in the dialog's rich text box. ParseMarkdown walks the lines and splits each "## "
 * section into bullet lists and bold text paragraphs. It buffers them and emits them under a
 * version heading only when the section has content. The constructor then styles the top-level
 * blocks by their Tag using theme resources. If the file is missing or cannot be read, a single
 * message paragraph is shown instead.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MaintenanceWorker.Services;

namespace MaintenanceWorker.Forms;

public partial class ChangelogDialog : ThemedWindow
{
    public ChangelogDialog()
    {
        InitializeComponent();

        var path = Path.Combine(AppContext.BaseDirectory, "ReleaseNotes.md");
        if (!File.Exists(path))
        {
            Rtb.Document = new FlowDocument(new Paragraph(new Run("ReleaseNotes.md nije pronađen.")));
            return;
        }

        FlowDocument document;
        try { document = ParseMarkdown(File.ReadAllText(path)); }
        catch (Exception ex) { document = new FlowDocument(new Paragraph(new Run("Greška pri čitanju: " + ex.Message))); }

        var font = new FontFamily("Segoe UI");
        document.FontFamily = font;
        document.PagePadding = new Thickness(0);
        document.TextAlignment = TextAlignment.Left;
        // A resource reference rather than a fixed brush, so the text colour follows the theme
        // resources.
        document.SetResourceReference(FlowDocument.ForegroundProperty, "ForegroundBrush");

        foreach (var block in document.Blocks)
        {
            if (block is Paragraph p)
            {
                // Only top-level blocks are visited, so bullet paragraphs are styled through their
                // List below, and untagged paragraphs such as the error message keep the defaults.
                switch (p.Tag as string)
                {
                    case "version":
                        p.FontSize = 16;
                        p.FontWeight = FontWeights.Bold;
                        p.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
                        p.Margin = new Thickness(0, 16, 0, 6);
                        break;
                    case "body":
                        p.FontSize = 13;
                        p.FontWeight = FontWeights.Bold;
                        p.SetResourceReference(TextElement.ForegroundProperty, "InfoBrush");
                        p.Margin = new Thickness(0, 4, 0, 4);
                        break;
                }
            }
            else if (block is List list)
            {
                list.FontSize = 13;
                list.FontFamily = font;
                list.MarkerStyle = TextMarkerStyle.Disc;
                list.Margin = new Thickness(20, 2, 0, 8);
            }
        }

        Rtb.Document = document;
        // Saved window placement is restored after the content is set.
        WindowStateStore.Restore(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnEscapePressed() => Close();

    private static FlowDocument ParseMarkdown(string md)
    {
        var doc = new FlowDocument();
        // Normalizing CRLF first lets a split on '\n' work for both line-ending styles.
        var lines = md.Replace("\r\n", "\n").Split('\n');

        string? currentVersion = null;
        bool inCode = false;
        // Tracks whether pendingBlocks gained anything since the last heading, so a version with
        // no bullets or text produces no heading at all.
        bool hasContent = false;
        var bulletItems = new System.Collections.Generic.List<string>();
        var bodyLines = new System.Collections.Generic.List<string>();
        var pendingBlocks = new System.Collections.Generic.List<Block>();

        void FlushBullets()
        {
            if (bulletItems.Count == 0) return;
            var list = new List();
            foreach (var t in bulletItems)
            {
                // For example, "  - Fixed crash" becomes "Fixed crash".
                var para = new Paragraph(new Run(t.Trim().TrimStart('-').Trim())) { Tag = "bullet" };
                list.ListItems.Add(new ListItem(para));
            }
            pendingBlocks.Add(list);
            hasContent = true;
            bulletItems.Clear();
        }

        void FlushBody()
        {
            if (bodyLines.Count == 0) return;
            // Consecutive non-bullet lines form one paragraph; a whitespace-only result is
            // dropped.
            var text = string.Join("\n", bodyLines).Trim();
            if (text.Length > 0)
            {
                pendingBlocks.Add(new Paragraph(new Run(text)) { Tag = "body" });
                hasContent = true;
            }
            bodyLines.Clear();
        }

        void FlushVersion()
        {
            FlushBullets();
            FlushBody();
            // Blocks gathered while no version is set, such as a fenced block before the first
            // heading, are discarded by the Clear below.
            if (hasContent && currentVersion != null)
            {
                var heading = new Paragraph(new Run(currentVersion) { FontWeight = FontWeights.Bold })
                {
                    Tag = "version"
                };
                doc.Blocks.Add(heading);
                foreach (var b in pendingBlocks) doc.Blocks.Add(b);
            }
            pendingBlocks.Clear();
            hasContent = false;
        }

        foreach (var line in lines)
        {
            var trimmedStart = line.TrimStart();

            // Prekini čitanje na ispodpoglavlju koje ne treba prikazivati (npr. Template).
            if (trimmedStart.StartsWith("## Template"))
                break;

            // A fence line toggles code mode, and a closing fence flushes pending text so it stays
            // a separate paragraph.
            if (trimmedStart.StartsWith("```")) { if (inCode) FlushBody(); inCode = !inCode; continue; }

            // Inside a fence, lines bypass the version and heading checks and are only sorted into
            // bullets or text; blank lines are skipped so they don't split paragraphs.
            if (inCode)
            {
                var t = line.Trim();
                if (t.Length == 0) continue;
                if (t.StartsWith("- ")) { FlushBody(); bulletItems.Add(t); }
                else { FlushBullets(); bodyLines.Add(t); }
                continue;
            }

            var l = line.Trim();

            // Outside fences, everything before the first version heading is ignored.
            if (currentVersion == null && !l.StartsWith("## "))
                continue;

            if (l.StartsWith("## "))
            {
                // The previous section is closed before the new one starts; "## 1.2.0" sets the
                // version to "1.2.0".
                FlushVersion();
                currentVersion = l.Substring(3).Trim();
                continue;
            }

            // Titles, subheadings, the changelog label and rules are skipped without flushing, so
            // text around them continues the same list or paragraph.
            if (l.StartsWith("# ") || l.StartsWith("### ")
                || l.Equals("**Changelog:**", StringComparison.OrdinalIgnoreCase)
                || l == "---")
                continue;

            // Switching between bullets and text flushes the other kind, which keeps their
            // original order.
            if (l.StartsWith("- ")) { FlushBody(); bulletItems.Add(l); continue; }
            if (l.Length > 0) { FlushBullets(); bodyLines.Add(l); continue; }
            // A blank line ends a text paragraph but not a bullet list, so bullets separated by
            // blank lines stay in one list.
            if (bodyLines.Count > 0) FlushBody();
        }

        // Closes the last section, which no later heading would flush.
        FlushVersion();
        return doc;
    }
}
