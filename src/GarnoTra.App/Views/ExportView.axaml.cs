using Avalonia.Controls;

namespace GarnoTra.App.Views;

public partial class ExportView : UserControl
{
    public ExportView() => InitializeComponent();
}
