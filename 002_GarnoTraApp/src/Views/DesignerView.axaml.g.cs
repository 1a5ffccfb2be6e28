using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GarnoTra.App.Views
{
    public partial class DesignerView : UserControl
    {
        private partial class XamlClosure_5
        {
            public static object Build_1(IServiceProvider param)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    },
                    Margin = new Thickness(0, 3, 0, 3),
                };

                var pills = new Panel();
                grid.Children.Add(pills);

                var errorPill = new Border();
                pills.Children.Add(errorPill);
                errorPill.Classes.Add("pill");
                errorPill.Classes.Add("error");
                errorPill.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
                errorPill.Child = new TextBlock { Text = "Error" };

                var warningPill = new Border();
                pills.Children.Add(warningPill);
                warningPill.Classes.Add("pill");
                warningPill.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
                warningPill.Child = new TextBlock { Text = "Warning" };

                var notePill = new Border();
                pills.Children.Add(notePill);
                notePill.Classes.Add("pill");
                notePill.Classes.Add("info");
                notePill.Bind(Visual.IsVisibleProperty, new Binding("!HasWarning"));
                notePill.Child = new TextBlock { Text = "Note" };

                var text = new TextBlock();
                grid.Children.Add(text);
                Grid.SetColumn(text, 1);
                text.Classes.Add("body");
                text.FontSize = 12;
                text.TextWrapping = TextWrapping.Wrap;

                var typeRun = new Run();
                typeRun.Bind(Run.TextProperty, new Binding("ObjectTypeLabel"));
                typeRun.FontWeight = FontWeight.SemiBold;
                text.Inlines!.Add(typeRun);

                text.Inlines.Add(new Run { Text = " " });

                var nameRun = new Run();
                nameRun.Bind(Run.TextProperty, new Binding("ObjectName"));
                text.Inlines.Add(nameRun);

                return grid;
            }

            public static object Build_2(IServiceProvider param)
            {
                var panel = new UniformGrid();
                panel.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
                return panel;
            }

            public static object Build_3(IServiceProvider param)
            {
                var button = new Button();
                button.Classes.Add("palette");
                button.Margin = new Thickness(0, 0, 6, 6);
                button.Bind(ToolTip.TipProperty, new Binding("Label"));
                button.Bind(Button.CommandProperty, new Binding("DataContext.AddCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl),
                    },
                });
                button.Bind(Button.CommandParameterProperty, new Binding());

                var content = new StackPanel
                {
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                button.Content = content;

                var icon = new PathIcon();
                content.Children.Add(icon);
                icon.Bind(PathIcon.DataProperty, new Binding("Icon")
                {
                    Converter = new StaticResourceExtension("IconKey").ProvideValue(param) as IValueConverter,
                });
                icon.Width = 18;
                icon.Height = 18;
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Accent"));
                icon.HorizontalAlignment = HorizontalAlignment.Center;

                var label = new TextBlock();
                content.Children.Add(label);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontSize = 11;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.TextTrimming = TextTrimming.CharacterEllipsis;

                return button;
            }
        }
    }
}
