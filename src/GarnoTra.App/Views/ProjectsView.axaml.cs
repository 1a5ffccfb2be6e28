using Avalonia.Controls;

namespace GarnoTra.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();
}
