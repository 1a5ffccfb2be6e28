using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace GarnoTra.App.Views;

public partial class RecordsView : UserControl
{
    private static class RecordTemplates
    {
        public static Control BuildStatusText()
        {
            var statusText = new TextBlock();
            // The path resolves against the data context the control inherits where it is placed.
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            return statusText;
        }

        public static Control BuildFieldEditor()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 10)
            };

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Classes.Add("label");
            label.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));

            var valueBox = new TextBox();
            panel.Children.Add(valueBox);
            valueBox.Bind(TextBox.TextProperty, new Binding("DisplayValue"));
            // The watermark reuses the field's label, so an empty box still shows which field it
            // holds.
            valueBox.Bind(TextBox.WatermarkProperty, new Binding("DisplayLabel"));
            // Caps what the user can type at 1000 characters.
            valueBox.MaxLength = 1000;

            return panel;
        }
    }
}
