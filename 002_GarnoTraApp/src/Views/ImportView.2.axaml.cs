using Avalonia.Controls;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App.Views;

public partial class ImportView : UserControl
{
    public ImportView(ImportViewModel viewModel)
    {
        // Set before InitializeComponent so bindings first resolve against the view model.
        DataContext = viewModel;
        InitializeComponent();
    }
}
