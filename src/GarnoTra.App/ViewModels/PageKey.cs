namespace GarnoTra.App.ViewModels;

/// <summary>The top-level sections of the app; the content host switches on this.</summary>
public enum PageKey
{
    /// <summary>
    /// The content host switches on these values, so a new key needs a matching page.
    /// </summary>
    Dashboard,
    Projects,
    Records,
    Designer,
    Printing,
    Settings,
    Import,
    Photos,

    /// <summary>Canvas-first design-edit page (ID + Back inside): fields on the left, designing middle,
    /// appearance on the right, card dimensions + printer on the bottom. Its dock parent is Designer.</summary>
    DesignerEdit,

    /// <summary>Export cards to PNG or PDF files.</summary>
    Export,
}
