namespace GarnoTra.App.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Media;

    public partial class RecordsView : Avalonia.Controls.UserControl {
        private static Control BuildStatusTextCell() {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText") { Mode = BindingMode.OneWay });
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }

        private static Control BuildNameCell() {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name") { Mode = BindingMode.OneWay });
            return textBlock;
        }
    }
}
