using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GarnoTra.App.ViewModels.Designer;
using GarnoTra.Core;
using GarnoTra.Rendering;

namespace GarnoTra.App.Views;

/// <summary>
/// The card editor - binds to the current <see cref="DesignerViewModel"/>.
/// </summary>
public partial class DesignerView : UserControl
{
    /// <summary>
    /// Row of the layer list: a selectable name with its kind, plus show/hide and lock/unlock buttons.
    /// </summary>
    internal static readonly IDataTemplate LayerRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLayerRow());

    public DesignerView()
    {
        InitializeComponent();
    }

    private static Control BuildLayerRow()
    {
        // The transparent background makes the whole row hit-testable, including gaps between
        // children; a null background would let clicks through empty areas.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Background = Brushes.Transparent
        };

        // Column 0 takes the remaining width, so stretching lets the whole name area act as the
        // select target.
        var selectButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 2, 4, 2)
        };
        selectButton.Classes.Add("link");
        selectButton.Bind(Button.CommandProperty, ViewModelBinding("SelectLayerCommand"));
        // An empty binding passes the row's own item as the command parameter, so the command
        // learns which layer was clicked.
        selectButton.Bind(Button.CommandParameterProperty, new Binding());

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var selectedDot = new Border
        {
            Width = 6,
            Height = 6,
            CornerRadius = new CornerRadius(3)
        };
        // Dynamic resources keep the colours in step with theme changes made after the row is
        // built.
        selectedDot.Bind(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Accent"));
        selectedDot.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        selectedDot.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(selectedDot);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.FontSize = 12;
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Text"));
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Long names end in an ellipsis past 150 pixels, keeping the two tool buttons in view.
        nameText.MaxWidth = 150;
        content.Children.Add(nameText);

        var kindText = new TextBlock();
        kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        kindText.FontSize = 10;
        kindText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.TextSubtle"));
        kindText.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(kindText);

        selectButton.Content = content;
        row.Children.Add(selectButton);

        // Visibility and lock use opposite opacity maps: a hidden layer dims its eye button, while
        // a locked layer shows its lock button at full strength.
        row.Children.Add(CreateToolButton(1, "Show / hide", "IsHidden", BoolMap.DimWhenTrue,
            "ToggleVisibilityCommand", "Icon.Eye"));
        row.Children.Add(CreateToolButton(2, "Lock / unlock", "IsLocked", BoolMap.FullWhenTrue,
            "ToggleLockCommand", "Icon.Lock"));

        return row;
    }

    private static Button CreateToolButton(int column, string tip, string stateProperty,
        IValueConverter opacityConverter, string command, string iconKey)
    {
        var button = new Button
        {
            Height = 24,
            MinWidth = 24,
            Padding = new Thickness(4)
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("tool");
        ToolTip.SetTip(button, tip);
        // The button's opacity follows the layer's boolean state through the converter, so state
        // is shown without swapping icons.
        button.Bind(Visual.OpacityProperty, new Binding(stateProperty) { Converter = opacityConverter });
        button.Bind(Button.CommandProperty, ViewModelBinding(command));
        button.Bind(Button.CommandParameterProperty, new Binding());

        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension(iconKey));
        icon.Width = 12;
        icon.Height = 12;
        button.Content = icon;

        return button;
    }

    /// <summary>
    /// Each row's DataContext is a layer item, so commands are reached through the nearest
    /// UserControl ancestor's DataContext. If the row is hosted inside a different UserControl,
    /// that one is found first and the command binding resolves against the wrong view model.
    /// </summary>
    private static Binding ViewModelBinding(string member) =>
        new("DataContext." + member)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
