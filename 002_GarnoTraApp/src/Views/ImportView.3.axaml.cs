using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App.Views;

/// <summary>Import mapping grid. Row columns:
/// ✓ | index | file column | preview | template field | type | required.</summary>
public partial class ImportView : UserControl
{
    public ImportView() => AvaloniaXamlLoader.Load(this);

    /// <summary>Builds one mapping row of the grid.</summary>
    internal static Control BuildMappingRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("60,40,200,*,200,160,90"),
        };

        // MinWidth 0 removes any wider minimum from the style, so the box fits its 60-wide column.
        var include = new CheckBox { MinWidth = 0 };
        include.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncluded"));
        grid.Children.Add(include);

        var index = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        index.Classes.Add("caption");
        index.Bind(TextBlock.TextProperty, new Binding("Index"));
        Grid.SetColumn(index, 1);
        grid.Children.Add(index);

        // Trimming stops long names from spilling into the preview column.
        var sourceColumn = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        sourceColumn.Classes.Add("body");
        sourceColumn.Bind(TextBlock.TextProperty, new Binding("SourceColumn"));
        Grid.SetColumn(sourceColumn, 2);
        grid.Children.Add(sourceColumn);

        var preview = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        preview.Classes.Add("caption");
        preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
        Grid.SetColumn(preview, 3);
        grid.Children.Add(preview);

        var fieldName = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            MaxLength = 64,
        };
        fieldName.Bind(TextBox.TextProperty, new Binding("FieldName"));
        // Excluding a row only disables editing. The typed name, type and required flag are kept.
        fieldName.Bind(InputElement.IsEnabledProperty, new Binding("IsIncluded"));
        Grid.SetColumn(fieldName, 4);
        grid.Children.Add(fieldName);

        var fieldType = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0),
            ItemTemplate = new FuncDataTemplate<FieldTypeOption>((_, _) => BuildFieldTypeItem()),
        };
        // The row's DataContext is one mapping, so the option list comes from the enclosing
        // UserControl's DataContext. Without that ancestor the list stays empty.
        fieldType.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.FieldTypes")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // FieldType should hold one of the FieldTypes items, or no entry shows as selected.
        fieldType.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FieldType"));
        fieldType.Bind(InputElement.IsEnabledProperty, new Binding("IsIncluded"));
        Grid.SetColumn(fieldType, 5);
        grid.Children.Add(fieldType);

        var required = new CheckBox { MinWidth = 0 };
        required.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRequired"));
        required.Bind(InputElement.IsEnabledProperty, new Binding("IsIncluded"));
        Grid.SetColumn(required, 6);
        grid.Children.Add(required);

        var row = new Border
        {
            Padding = new Thickness(16, 6, 16, 6),
            Child = grid,
        };
        row.Classes.Add("row");
        return row;
    }

    /// <summary>Builds the item shown for a field type option.</summary>
    internal static Control BuildFieldTypeItem()
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }
}
