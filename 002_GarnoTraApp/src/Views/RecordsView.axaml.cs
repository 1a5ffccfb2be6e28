using Avalonia.Controls;
using GarnoTra.App.ViewModels;

namespace GarnoTra.App.Views;

public partial class RecordsView : UserControl
{
    /// <summary>
    /// Layout comes from the paired RecordsView.axaml, loaded when constructed.
    /// </summary>
    public RecordsView()
    {
        // Must run before any named control from the layout is used.
        InitializeComponent();
    }
}
