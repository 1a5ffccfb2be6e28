using Avalonia.Controls;
using GarnoTra.App.ViewModels;
using GarnoTra.Printing.Windows;

namespace GarnoTra.App.Views;

public partial class PrintView : UserControl
{
    /// <summary>
    /// Loads only the XAML layout; printing logic lives outside this view.
    /// </summary>
    public PrintView()
    {
        InitializeComponent();
    }
}
