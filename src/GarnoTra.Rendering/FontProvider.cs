using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using SkiaSharp;

namespace GarnoTra.Rendering;

/// <summary>A stretch of text drawn with one typeface.</summary>
public sealed record TextRun(string Text, SKTypeface Typeface);

/// <summary>
/// Vertical font metrics in the units of the size asked for (millimetres on the card canvas).
/// Skia's signs: <see cref="Ascent"/> is negative (above the baseline), <see cref="Descent"/>
/// positive.
/// </summary>
public readonly record struct FontMetricsMm(float Ascent, float Descent, float CapHeight);

/// <summary>
/// Fonts through Skia's font manager (fontconfig on Linux). Text is split into runs so that a
/// character the chosen font lacks is drawn from a font that has it. Sizes are millimetres: the
/// card canvas is scaled so one unit is one millimetre. Safe to use from several threads.
/// </summary>
public sealed class FontProvider
{
    /// <summary>The provider render contexts use unless a pass brings its own.</summary>
    public static FontProvider Shared { get; } = new();

    private readonly SKFontManager _manager = SKFontManager.Default;
    private readonly ConcurrentDictionary<(string Family, bool Bold, bool Italic), SKTypeface> _faces = new();
    // Per (family, weight, slant, code point): the typeface that draws it, or null when none does.
    private readonly ConcurrentDictionary<(string, int, int, int), SKTypeface?> _fallbacks = new();
    // One instance per fallback font, so neighbouring characters from the same font share a run.
    private readonly ConcurrentDictionary<(string, int, int), SKTypeface> _fallbackFaces = new();

    /// <summary>
    /// The installed font closest to the request; the system's default font when the family is
    /// not installed.
    /// </summary>
    public SKTypeface Typeface(string? family, bool bold, bool italic)
    {
        var name = string.IsNullOrWhiteSpace(family) ? "" : family.Trim();
        return _faces.GetOrAdd((name, bold, italic), key =>
        {
            var style = (key.Bold, key.Italic) switch
            {
                (true, true) => SKFontStyle.BoldItalic,
                (true, false) => SKFontStyle.Bold,
                (false, true) => SKFontStyle.Italic,
                _ => SKFontStyle.Normal,
            };
            return (key.Family.Length > 0 ? SKTypeface.FromFamilyName(key.Family, style) : null)
                   ?? SKTypeface.FromFamilyName(null, style)
                   ?? SKTypeface.Default;
        });
    }

    /// <summary>
    /// Splits <paramref name="text"/> into runs: characters <paramref name="typeface"/> has stay
    /// with it, others go to a font that has them. <paramref name="missingGlyphs"/> is set when some
    /// character is in no installed font (it is then drawn as the font's empty box).
    /// </summary>
    public IReadOnlyList<TextRun> Runs(string text, SKTypeface typeface, out bool missingGlyphs)
    {
        missingGlyphs = false;
        var runs = new List<TextRun>();
        if (string.IsNullOrEmpty(text)) return runs;

        var current = new StringBuilder();
        SKTypeface currentFace = typeface;
        foreach (var rune in text.EnumerateRunes())
        {
            SKTypeface face;
            var category = Rune.GetUnicodeCategory(rune);
            // Marks, joiners and variation selectors stay with the character they modify.
            if (current.Length > 0 && category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
                    or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.Format)
                face = currentFace;
            else if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune) || typeface.ContainsGlyph(rune.Value))
                face = typeface;
            else if (Fallback(typeface, rune.Value) is { } other)
                face = other;
            else
            {
                missingGlyphs = true;
                face = typeface;
            }

            if (!ReferenceEquals(face, currentFace) && current.Length > 0)
            {
                runs.Add(new TextRun(current.ToString(), currentFace));
                current.Clear();
            }
            currentFace = face;
            current.Append(rune.ToString());
        }
        if (current.Length > 0) runs.Add(new TextRun(current.ToString(), currentFace));
        return runs;
    }

    /// <summary>Advance width of the runs at <paramref name="sizeMm"/>.</summary>
    public float Measure(IReadOnlyList<TextRun> runs, float sizeMm)
    {
        float width = 0;
        foreach (var run in runs)
        {
            using var font = Font(run.Typeface, sizeMm);
            width += Advance(font, run.Text);
        }
        return width;
    }

    /// <summary>Advance width of <paramref name="text"/>, with the same fallback as drawing.</summary>
    public float Measure(string text, SKTypeface typeface, float sizeMm) => Measure(Runs(text, typeface, out _), sizeMm);

    /// <summary>Draws the runs one after another from <paramref name="x"/> on the baseline.</summary>
    public void Draw(SKCanvas canvas, IReadOnlyList<TextRun> runs, float x, float baseline, float sizeMm, SKColor color)
    {
        using var paint = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Fill };
        foreach (var run in runs)
        {
            using var font = Font(run.Typeface, sizeMm);
            canvas.DrawText(run.Text, x, baseline, font, paint);
            x += Advance(font, run.Text);
        }
    }

    public static FontMetricsMm Metrics(SKTypeface typeface, float sizeMm)
    {
        using var font = Font(typeface, sizeMm);
        var m = font.Metrics;
        return new FontMetricsMm(m.Ascent, m.Descent, m.CapHeight);
    }

    /// <summary>Family names of the installed fonts, sorted, each once.</summary>
    public IReadOnlyList<string> InstalledFamilies() => _manager.GetFontFamilies()
        .Where(f => !string.IsNullOrWhiteSpace(f))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    private SKTypeface? Fallback(SKTypeface primary, int codePoint)
    {
        var style = primary.FontStyle;
        return _fallbacks.GetOrAdd((primary.FamilyName, style.Weight, (int)style.Slant, codePoint), key =>
        {
            var found = _manager.MatchCharacter(key.Item1, style, null, codePoint);
            if (found is null || !found.ContainsGlyph(codePoint)) { found?.Dispose(); return null; }
            var fs = found.FontStyle;
            var kept = _fallbackFaces.GetOrAdd((found.FamilyName, fs.Weight, (int)fs.Slant), _ => found);
            if (!ReferenceEquals(kept, found)) found.Dispose();
            return kept;
        });
    }

    private static float Advance(SKFont font, string text)
    {
        int count = font.CountGlyphs(text);
        Span<ushort> glyphs = count <= 256 ? stackalloc ushort[count] : new ushort[count];
        font.GetGlyphs(text, glyphs);
        return font.MeasureText(glyphs);
    }

    // Unhinted, with linear advances: widths scale exactly with size, so layout done at one zoom
    // holds at every other and in print.
    private static SKFont Font(SKTypeface typeface, float sizeMm) => new(typeface, sizeMm)
    {
        Subpixel = true,
        LinearMetrics = true,
        Hinting = SKFontHinting.None,
        Edging = SKFontEdging.Antialias,
    };
}
