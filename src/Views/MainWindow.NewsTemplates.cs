/*
 * Builds, in code rather than markup, the item controls for a news list and for rendered markdown
 * blocks. Each call returns a new control tree with no DataContext of its own, so its bindings
 * resolve against whichever item the hosting list assigns. Rows send their item to a command found
 * on the enclosing ItemsControl's DataContext. Theme, brush and font-size values are dynamic
 * resources, so they follow resource changes without rebuilding the controls.
 */
namespace GallaVan.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;

    public partial class MainWindow : Window
    {
        private partial class NewsTemplates
        {
            public static Control BuildNewsRow()
            {
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // The control theme is looked up by key through the resource tree, so replacing
                // the NewsRowButton resource restyles existing rows.
                button.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("NewsRowButton"));
                // IsReadable gates the button separately from the command, so a row can be disabled
                // even when the command can run.
                button.Bind(InputElement.IsEnabledProperty, new Binding("IsReadable"));
                // The row's own DataContext is the news item, so the command is taken from the
                // nearest ItemsControl ancestor's DataContext; without such an ancestor the
                // binding stays unresolved and no command is set.
                button.Bind(Button.CommandProperty, new Binding("DataContext.OpenNewsCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl),
                    },
                });
                // An empty Binding yields the current DataContext, so the clicked item itself is
                // the command parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var badgeText = new TextBlock();
                badgeText.Bind(TextBlock.TextProperty, new Binding("Category"));

                var badge = new Border
                {
                    Child = badgeText,
                };
                badge.Classes.Add("badge");
                // The update and event classes toggle as BadgeKind matches; if neither matches, only
                // the base badge class applies.
                badge.BindClass("update", new Binding("BadgeKind") { Converter = StringEquals.Update }, null);
                badge.BindClass("event", new Binding("BadgeKind") { Converter = StringEquals.Event }, null);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
                title.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("FontSizeSmall"));
                title.Bind(TextBlock.TextProperty, new Binding("Title"));

                var date = new TextBlock();
                date.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                date.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("FontSizeMicro"));
                date.Bind(TextBlock.TextProperty, new Binding("PublishedAt"));

                // Children stack top to bottom in the order added: badge, title, then date.
                var contentHost = new StackPanel
                {
                    Spacing = 6,
                };
                contentHost.Children.Add(badge);
                contentHost.Children.Add(title);
                contentHost.Children.Add(date);

                button.Content = contentHost;
                return button;
            }

            public static Control BuildMarkdownBlock()
            {
                var block = new TextBlock();
                block.Classes.Add("md");
                // Each class follows its own boolean independently; nothing here keeps IsH1, IsH2,
                // IsH3 and IsBullet mutually exclusive, so several classes can apply together.
                block.BindClass("h1", new Binding("IsH1"), null);
                block.BindClass("h2", new Binding("IsH2"), null);
                block.BindClass("h3", new Binding("IsH3"), null);
                block.BindClass("bullet", new Binding("IsBullet"), null);
                // An empty Binding passes the whole block item to the attached
                // MarkdownText.BlockProperty rather than a single field.
                block.Bind(MarkdownText.BlockProperty, new Binding());
                return block;
            }
        }
    }
}
