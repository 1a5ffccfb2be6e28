using SkiaSharp;

namespace GarnoTra.Rendering;

/// <summary>
/// Reads the colour strings templates store: <c>#RGB</c>, <c>#ARGB</c>, <c>#RRGGBB</c> or
/// <c>#AARRGGBB</c> (the leading '#' may be left out), and <c>transparent</c>.
/// </summary>
public static class ColorParser
{
    /// <summary>The colour, or <paramref name="fallback"/> when the text is blank or unreadable.</summary>
    public static SKColor Parse(string? text, SKColor fallback) => ParseOptional(text) ?? fallback;

    /// <summary>The colour, or <c>null</c> when the text is blank or unreadable (meaning: draw nothing).</summary>
    public static SKColor? ParseOptional(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        if (t.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return SKColors.Transparent;
        return SKColor.TryParse(t, out var color) ? color : null;
    }
}
