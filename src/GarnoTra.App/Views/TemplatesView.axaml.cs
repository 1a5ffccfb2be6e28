/*
 * An Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia.Controls;

namespace GarnoTra.App.Views;

public partial class TemplatesView : UserControl
{
    public TemplatesView()
    {
        InitializeComponent();
    }
}
