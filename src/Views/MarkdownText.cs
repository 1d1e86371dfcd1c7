/*
 * Renders a markdown block into a TextBlock whenever its attached Block property changes. The
 * static constructor hooks that change, and Render rebuilds the TextBlock's inline list from the
 * block's inlines. Links become buttons that hand their URL to UrlOpener when clicked. Flatten
 * gives a plain-text form with the same bullet prefix for list items.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using GallaVan.Services;

namespace GallaVan.Views;

/// <summary>Attached-property helper that renders a parsed <see cref="MarkdownBlock"/>
/// into a <see cref="TextBlock"/> using formatted inlines + clickable link buttons.</summary>
public sealed class MarkdownText : AvaloniaObject
{
    public static readonly AttachedProperty<MarkdownBlock?> BlockProperty =
        AvaloniaProperty.RegisterAttached<MarkdownText, TextBlock, MarkdownBlock?>(
            "Block", coerce: null, inherits: false);

    private MarkdownText()
    {
    }

    static MarkdownText()
    {
        // This handler runs for every change on any TextBlock, so each new Block value rebuilds
        // the text from scratch.
        BlockProperty.Changed.AddClassHandler<TextBlock>((target, args) =>
        {
            Render(target, args.NewValue as MarkdownBlock);
        });
    }

    public static MarkdownBlock? GetBlock(TextBlock element) => element.GetValue(BlockProperty);

    public static void SetBlock(TextBlock element, MarkdownBlock? value) => element.SetValue(BlockProperty, value);

    private static void Render(TextBlock target, MarkdownBlock? block)
    {
        // Creates the collection if the TextBlock has none, then clears it so no old runs remain;
        // a null block therefore leaves the text empty.
        var inlines = target.Inlines ??= new InlineCollection();
        inlines.Clear();
        if (block is null) return;

        if (block.Kind == MarkdownBlockKind.ListItem)
        {
            // The bullet prefix here matches the one Flatten adds to list items.
            inlines.Add(new Run("• "));
        }

        foreach (var inline in block.Inlines)
        {
            // An inline with a URL becomes a button; any other inline becomes a run, with bold
            // shown as SemiBold.
            if (inline.Url is { } url)
            {
                inlines.Add(BuildLink(inline.Text, url));
            }
            else
            {
                inlines.Add(new Run(inline.Text)
                {
                    FontWeight = inline.Bold ? FontWeight.SemiBold : FontWeight.Normal,
                });
            }
        }
    }

    private static InlineUIContainer BuildLink(string label, string url)
    {
        var button = new Button
        {
            Content = label,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(0),
        };
        // This style class lets styles single out link buttons.
        button.Classes.Add("mdLink");
        // The lambda captures this url, so each button opens its own link.
        button.Click += (_, _) => UrlOpener.TryOpen(url);
        return new InlineUIContainer(button);
    }

    /// <summary>Flatten blocks into plain text.</summary>
    public static string Flatten(IEnumerable<MarkdownBlock> blocks) =>
        string.Join("\n", blocks.Select(b => b.Kind == MarkdownBlockKind.ListItem ? "• " + b.Text : b.Text));
}
