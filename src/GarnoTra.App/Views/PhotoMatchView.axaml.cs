/*
 * Avalonia user control whose code-behind only builds its XAML-declared layout on construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App.Views;

public partial class PhotoMatchView : UserControl
{
    public PhotoMatchView()
    {
        InitializeComponent();
    }
}
