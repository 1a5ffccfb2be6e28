using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Domain;

namespace GarnoTra.App.ViewModels;

/// <summary>A named card size, in millimetres.</summary>
public sealed record SizePreset(string Label, double WidthMm, double HeightMm);

/// <summary>
/// A card style the designer can start from.
/// The blank card is represented by a null <see cref="Design"/>.
/// </summary>
public sealed partial class DesignOption : ObservableObject
{
    public DesignOption(GarnoTra.Rendering.Gallery.CardDesign? design) => Design = design;

    public GarnoTra.Rendering.Gallery.CardDesign? Design { get; }
    /// <summary>
    /// The blank option is the only one with no design, so Name and Description fall back to fixed
    /// text.
    /// </summary>
    public bool IsBlank => Design is null;
    public string Name => Design?.Name ?? "Blank card";
    public string Description => Design?.Description ?? "Start from an empty card of any size.";
    /// <summary>
    /// Empty for the blank card because it has no fixed orientation or sides; for example "Portrait
    /// · front and back".
    /// </summary>
    public string SidesLabel => Design is null ? "" :
        (Design.Orientation is CardOrientation.Portrait ? "Portrait" : "Landscape") + " · " +
        (Design.HasBack ? "front and back" : "front only");

    /// <summary>
    /// Starts null and is set later, so views must show a placeholder until a preview bitmap
    /// arrives.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _preview;
}
