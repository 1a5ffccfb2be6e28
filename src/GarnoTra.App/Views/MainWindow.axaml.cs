using Avalonia.Controls;

namespace GarnoTra.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
