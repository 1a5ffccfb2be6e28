using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GarnoTra.App.Views;

public partial class PrintView : UserControl
{
    /// <summary>
    /// Each call builds a fresh control tree, so every list item gets its own controls and none are
    /// shared between rows.
    /// </summary>
    private static class ItemTemplates
    {
        public static Control Text()
        {
            var text = new TextBlock();
            // An empty Binding binds to the item itself, so the item must be the text to show.
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        }

        public static Control NameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static Control DisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        public static Control Hint()
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            };
            text.Classes.Add("caption");
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        }

        public static Control PrinterItem()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Spacing = 1
            };

            var name = new TextBlock { FontWeight = FontWeight.Medium };
            name.Classes.Add("body");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(name);

            var details = new TextBlock();
            details.Classes.Add("caption");
            var driver = new Run();
            driver.Bind(Run.TextProperty, new Binding("DriverName"));
            // Separate Runs let the driver, port and status each bind on their own within one
            // line.
            details.Inlines!.Add(driver);
            details.Inlines.Add(new Run { Text = " · " });
            var port = new Run();
            port.Bind(Run.TextProperty, new Binding("PortName"));
            details.Inlines.Add(port);
            details.Inlines.Add(new Run { Text = " · " });
            var status = new Run();
            status.Bind(Run.TextProperty, new Binding("Status"));
            details.Inlines.Add(status);
            panel.Children.Add(details);

            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            error.Classes.Add("caption");
            // A dynamic resource lets the error brush follow theme changes while the item is
            // shown.
            error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Error"));
            error.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            // Visibility follows HasError alone, so an ErrorMessage stays hidden unless HasError
            // is true.
            error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            panel.Children.Add(error);

            return panel;
        }
    }
}
