/*
 * Turns patch-note markdown into a flat list of blocks, each made of plain, bold or linked text
 * runs. Parse reads the input line by line and classifies each trimmed line by its prefix.
 * Ordinary lines collect in a buffer, which is joined with spaces and emitted when a blank line, a
 * heading, a bullet or the end of the input arrives. ParseInlines then scans each block's text
 * from left to right, turning matched ** pairs and [label](url) into runs and keeping any
 * unmatched marker as literal text.
 */
using System.Text;

namespace GallaVan.Services;

public enum MarkdownBlockKind { Paragraph, Heading1, Heading2, Heading3, ListItem }

/// <summary>A run of text: bold, or a link when Url is set (http/https only).</summary>
public sealed record MarkdownInline(string Text, bool Bold, string? Url);

public sealed record MarkdownBlock(MarkdownBlockKind Kind, IReadOnlyList<MarkdownInline> Inlines)
{
    /// <summary>The block's text without markup.</summary>
    public string Text => string.Concat(Inlines.Select(i => i.Text));

    public bool IsH1 => Kind == MarkdownBlockKind.Heading1;
    public bool IsH2 => Kind == MarkdownBlockKind.Heading2;
    public bool IsH3 => Kind == MarkdownBlockKind.Heading3;
    public bool IsBullet => Kind == MarkdownBlockKind.ListItem;
}

/// <summary>
/// The small markdown subset of patch notes: <c>#</c>/<c>##</c>/<c>###</c> headings, <c>-</c>/<c>*</c>
/// bullets, paragraphs (consecutive lines join, blank lines separate), <c>**bold**</c> and
/// <c>[label](url)</c>.
/// </summary>
public static class PatchNotesMarkdown
{
    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        var paragraph = new List<string>();

        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            blocks.Add(new MarkdownBlock(MarkdownBlockKind.Paragraph, ParseInlines(string.Join(" ", paragraph))));
            paragraph.Clear();
        }

        // Splitting on \n alone also handles CRLF input, because the Trim below removes the
        // trailing \r.
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            // Each marker needs its trailing space, so "#x" or "-x" stays paragraph text; prefix
            // is the marker's length, which line[prefix..] then cuts off.
            var (kind, prefix) = line switch
            {
                _ when line.StartsWith("### ") => (MarkdownBlockKind.Heading3, 4),
                _ when line.StartsWith("## ") => (MarkdownBlockKind.Heading2, 3),
                _ when line.StartsWith("# ") => (MarkdownBlockKind.Heading1, 2),
                _ when line.StartsWith("- ") || line.StartsWith("* ") => (MarkdownBlockKind.ListItem, 2),
                _ => (MarkdownBlockKind.Paragraph, 0),
            };

            if (kind == MarkdownBlockKind.Paragraph)
            {
                if (line.Length == 0) FlushParagraph();
                else paragraph.Add(line);
                continue;
            }

            // A heading or bullet first closes any open paragraph, so the paragraph stays ahead of
            // it in the output.
            FlushParagraph();
            // TrimStart also drops extra spaces after the marker, so "##   Two" gives the text
            // "Two".
            blocks.Add(new MarkdownBlock(kind, ParseInlines(line[prefix..].TrimStart())));
        }

        FlushParagraph();
        return blocks;
    }

    private static List<MarkdownInline> ParseInlines(string text)
    {
        var inlines = new List<MarkdownInline>();
        var plain = new StringBuilder();

        void FlushPlain()
        {
            if (plain.Length == 0) return;
            inlines.Add(new MarkdownInline(plain.ToString(), false, null));
            plain.Clear();
        }

        var i = 0;
        while (i < text.Length)
        {
            // An opening ** counts only if a closing ** follows with at least one character
            // between them. In "a **b**" the search from index 4 finds 5, giving bold "b" and
            // moving on to index 7. An unclosed ** or an empty "****" falls through and is kept as
            // literal asterisks.
            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (end > i + 2)
                {
                    FlushPlain();
                    inlines.Add(new MarkdownInline(text[(i + 2)..end], true, null));
                    i = end + 2;
                    continue;
                }
            }
            else if (text[i] == '[')
            {
                // A link needs "](" after the bracket and a ")" after that. The label is not
                // checked for nested brackets, so "[a [b](u)" gives the label "a [b".
                var mid = text.IndexOf("](", i + 1, StringComparison.Ordinal);
                var end = mid < 0 ? -1 : text.IndexOf(')', mid + 2);
                if (end > 0)
                {
                    FlushPlain();
                    var label = text[(i + 1)..mid];
                    var url = text[(mid + 2)..end].Trim();
                    // Only web links stay clickable; any other target keeps just its label as text.
                    inlines.Add(new MarkdownInline(label, false, UrlOpener.IsWebUrl(url, out _) ? url : null));
                    i = end + 1;
                    continue;
                }
            }

            plain.Append(text[i]);
            i++;
        }

        FlushPlain();
        return inlines;
    }
}
