using SkiaSharp;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering;

/// <summary>
/// Everything a render pass needs: placeholder values, photo, scale, and the shared caches.
/// </summary>
public sealed class RenderContext
{
    /// <summary>Placeholder values for the card being rendered. <c>null</c> while designing.</summary>
    public PlaceholderContext? Record { get; init; }

    /// <summary>Path of the record's photo.</summary>
    public string? PhotoPath { get; init; }

    /// <summary>
    /// Canvas pixels per millimetre; every millimetre position and size in the template is
    /// multiplied by this, so 300 DPI gives about 11.81.
    /// </summary>
    public required double PixelsPerMm { get; init; }

    /// <summary>
    /// In design mode variable elements still draw, and the photo shows the dashed placeholder.
    /// </summary>
    public bool DesignMode { get; init; }

    /// <summary>Draws the card with rounded corners.</summary>
    public bool RoundCorners { get; init; }

    /// <summary>Optional text drawn over the whole face.</summary>
    public string? Watermark { get; init; }

    /// <summary>Converts a printer's dots per inch to canvas pixels per millimetre.</summary>
    public static double PixelsPerMmFromDpi(double dpi) => dpi / 25.4;

    /// <summary>Resolves a file reference to a local path; <c>null</c> when it cannot.</summary>
    public Func<string, string?> ResolveFile { get; init; } = _ => null;

    /// <summary>
    /// Defaults to the shared caches, so separate contexts reuse the same loaded images and fonts
    /// unless a pass supplies its own.
    /// </summary>
    public ImageCache Images { get; init; } = ImageCache.Shared;

    /// <summary>
    /// Text measurement in layout goes through this provider, so drawing and fitting must use the
    /// same one for lines to match.
    /// </summary>
    public FontProvider Fonts { get; init; } = FontProvider.Shared;

    /// <summary>Problems found while rendering.</summary>
    public List<RenderIssue> Issues { get; } = [];
}
