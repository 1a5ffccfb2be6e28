using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Templates;

namespace GarnoTra.App.ViewModels.Designer;

/// <summary>One row in the hierarchical layers panel (a layer or the background).</summary>
public sealed partial class LayerItemViewModel : ObservableObject
{
    public LayerItemViewModel(CardElement e, bool selected)
    {
        Element = e;
        // Sets the field directly, so building the row raises no IsSelected change notice.
        _isSelected = selected;
    }

    public CardElement Element { get; }

    public System.Guid Id => Element.Id;

    /// <summary>Display name — falls back to the layer kind when unnamed.</summary>
    public string Name => string.IsNullOrWhiteSpace(Element.Name) ? Element.KindLabel : Element.Name!;

    public string Kind => Element.KindLabel;

    public bool IsLocked => Element.Locked;

    public bool IsHidden => !Element.Visible;

    /// <summary>
    /// Only IsSelected raises change notices. The other properties read from Element each time and
    /// raise no notice when it changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
