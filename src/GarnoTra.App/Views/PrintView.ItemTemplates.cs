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
    /// The page is built in code (BuildLayout in PrintView.cs); printing logic lives in the view
    /// model.
    /// </summary>
    public PrintView()
    {
        BuildLayout();
    }

    // Each builder makes a fresh control tree, so every list item gets its own controls and none
    // are shared between rows.

    private static Control BuildProjectItem() => NameText();

    private static Control BuildTemplateItem() => NameText();

    private static Control BuildWindowsPrinterItem()
    {
        var text = new TextBlock();
        // An empty Binding binds to the item itself, so the item must be the text to show.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    private static Control BuildIssueItem()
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

    private static Control NameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    /// <summary>One print job: printer, then when · cards · status, then its error if any.</summary>
    private static Control BuildJobItem()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Spacing = 1
        };

        var name = new TextBlock { FontWeight = FontWeight.Medium };
        name.Classes.Add("body");
        name.Bind(TextBlock.TextProperty, new Binding("Printer"));
        panel.Children.Add(name);

        var details = new TextBlock();
        details.Classes.Add("caption");
        // Separate Runs let the time, card count and status each bind on their own within one
        // line.
        var when = new Run();
        when.Bind(Run.TextProperty, new Binding("When"));
        details.Inlines!.Add(when);
        details.Inlines.Add(new Run { Text = " · " });
        var cards = new Run();
        cards.Bind(Run.TextProperty, new Binding("Cards"));
        details.Inlines.Add(cards);
        details.Inlines.Add(new Run { Text = " · " });
        var status = new Run();
        status.Bind(Run.TextProperty, new Binding("Status"));
        details.Inlines.Add(status);
        panel.Children.Add(details);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("caption");
        // A dynamic resource lets the error brush follow theme changes while the item is shown.
        error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Error"));
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        panel.Children.Add(error);

        return panel;
    }
}
