using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App.Views;

public partial class ImportView : UserControl
{
    /// <summary>
    /// The bindings have no source, so they resolve against the row's DataContext, which must
    /// expose the RowIssueViewModel property names.
    /// </summary>
    private static Control BuildIssueRow()
    {
        var errorPill = new Border
        {
            Child = new TextBlock { Text = "Error" }
        };
        errorPill.Classes.Add("pill");
        errorPill.Classes.Add("error");
        errorPill.Bind(Visual.IsVisibleProperty, new Binding(nameof(RowIssueViewModel.IsError)));

        var warningPill = new Border
        {
            Child = new TextBlock { Text = "Warning" }
        };
        warningPill.Classes.Add("pill");
        // The "!" prefix negates IsError in the binding path, so exactly one of the two pills is
        // visible for any row.
        warningPill.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(RowIssueViewModel.IsError)));

        // A Panel stacks both pills in the same cell; it relies on the opposite visibility
        // bindings to show only one.
        var pillPanel = new Panel();
        pillPanel.Children.Add(errorPill);
        pillPanel.Children.Add(warningPill);

        var severityText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(severityText, 1);
        severityText.Classes.Add("body");
        severityText.Bind(TextBlock.TextProperty, new Binding(nameof(RowIssueViewModel.Severity)));

        var fieldText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(fieldText, 2);
        fieldText.Classes.Add("muted");
        fieldText.Bind(TextBlock.TextProperty, new Binding(nameof(RowIssueViewModel.Field)));

        var detailText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(detailText, 3);
        detailText.Classes.Add("body");
        detailText.Bind(TextBlock.TextProperty, new Binding(nameof(RowIssueViewModel.Detail)));

        // The fixed columns take 80 + 90 + 160 = 330 px, and the detail column gets the rest and
        // wraps.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(80, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        grid.Children.Add(pillPanel);
        grid.Children.Add(severityText);
        grid.Children.Add(fieldText);
        grid.Children.Add(detailText);

        var row = new Border
        {
            Padding = new Thickness(16, 6, 16, 6),
            Child = grid
        };
        row.Classes.Add("row");
        return row;
    }
}
