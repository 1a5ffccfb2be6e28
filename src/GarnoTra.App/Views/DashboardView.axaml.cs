using Avalonia.Controls;

namespace GarnoTra.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
