using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace GarnoTra.App.Views;

public partial class RecordsView : UserControl
{
    private partial class XamlClosure_12
    {
        public static object Build_3(IServiceProvider serviceProvider)
        {
            // Columns are checkbox 36 px, name 140 px, details taking the rest, completeness 80 px
            // and status 140 px. Each child picks its cell with Grid.SetColumn; the checkbox stays
            // in the default column 0.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("36,140,*,80,140"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            // MinWidth 0 stops a theme minimum from pushing the box wider than its 36-pixel
            // column.
            var select = new CheckBox
            {
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            select.Bind(ToggleButton.IsCheckedProperty, new Binding("Select"));
            row.Children.Add(select);

            var fullName = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(fullName, 1);
            fullName.Classes.Add("body");
            fullName.Bind(TextBlock.TextProperty, new Binding("FullName"));
            row.Children.Add(fullName);

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(details, 2);

            var timestamp = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            timestamp.Classes.Add("body");
            timestamp.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
            details.Children.Add(timestamp);

            var importedFrom = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            importedFrom.Classes.Add("caption");
            importedFrom.Bind(TextBlock.TextProperty, new Binding("ImportedFromLabel"));
            details.Children.Add(importedFrom);

            row.Children.Add(details);

            // Both pills share this one cell and show only while their bound flag is true. If both
            // flags are true, the later pill draws over the earlier one.
            var completeness = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(completeness, 3);
            completeness.Children.Add(CreatePill("HasFull", new TextBlock { Text = "Yes" }, "pill", "success"));
            completeness.Children.Add(CreatePill("CanComplete", new TextBlock { Text = "Missing" }, "pill", "error"));
            row.Children.Add(completeness);

            var status = new Panel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(status, 4);
            // Each pill gets its own TextBlock from CreateStatusText because a control can have
            // only one parent. All four show the same StatusLabel text.
            status.Children.Add(CreatePill("HasStatusBadge", CreateStatusText(), "pill"));
            status.Children.Add(CreatePill("HasInfoBadge", CreateStatusText(), "pill", "info"));
            status.Children.Add(CreatePill("HasFullBadge", CreateStatusText(), "pill", "success"));
            status.Children.Add(CreatePill("HasPartialBadge", CreateStatusText(), "pill", "error"));
            row.Children.Add(status);

            return row;
        }

        private static Border CreatePill(string visibilityPath, TextBlock content, params string[] classes)
        {
            var pill = new Border();
            foreach (var cssClass in classes)
            {
                pill.Classes.Add(cssClass);
            }
            // The path resolves against the row's DataContext, so visibility follows that record's
            // flags.
            pill.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            pill.Child = content;
            return pill;
        }

        private static TextBlock CreateStatusText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            return text;
        }
    }
}
