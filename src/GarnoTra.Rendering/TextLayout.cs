using System.Globalization;
using System.Linq;
using System.Text;
using SkiaSharp;
using GarnoTra.Core.Templates;
using GarnoTra.Core.Units;

namespace GarnoTra.Rendering;

/// <summary>Outcome of fitting a text element into its box.</summary>
public sealed record TextLayoutResult(
    IReadOnlyList<string> Lines,
    /// <summary>The size that was used; may be below the template's when shrink-to-fit ran.</summary>
    double FontSizePt,
    double LineHeightMm,
    /// <summary>Fits after shrinking (or without needing to).</summary>
    bool Fits,
    /// <summary>Did not fit and is cut off; ellipsized under <see cref="TextOverflow.Truncate"/>.</summary>
    bool Truncated,
    /// <summary>At least one glyph came out as .notdef.</summary>
    bool MissingCharacters);

/// <summary>
/// Fits a <see cref="TextElement"/> into its box.
/// </summary>
public static class TextLayout
{
    public const double ShrinkStepPt = 0.25;
    public const string Ellipsis = "…";

    /// <summary>PostScript points to millimetres. Re-export of the typed conversion.</summary>
    public static double PtToMm(double pt) => UnitConverter.PointsToMm(pt);

    public static TextLayoutResult Fit(string text, TextElement e, FontProvider fonts)
    {
        var face = fonts.Typeface(e.FontFamily, e.Bold, e.Italic);
        var size = e.FontSizePt;
        // The floor never exceeds the template size, so a minimum set above the starting size
        // never makes the text grow.
        var floor = Math.Min(e.MinFontSizePt, e.FontSizePt);
        IReadOnlyList<string> lines;
        bool missing;
        double lineHeight;

        while (true)
        {
            (lines, missing) = Break(text, face, size, e.Width, e.Wrap, fonts);
            lineHeight = PtToMm(size) * e.LineSpacing;

            if (Fits(lines, lineHeight, e, face, size, fonts))
                return new(lines, size, lineHeight, Fits: true, Truncated: false, missing);

            // Stops when shrinking is off or the next step would go below the floor; the small
            // epsilon lets a size landing exactly on the floor still be tried.
            if (e.Overflow != TextOverflow.Shrink || size - ShrinkStepPt < floor - 1e-9) break;
            // 2 dp keeps the steps exact to reproduce
            size = Math.Round(size - ShrinkStepPt, 2);
        }

        // Only Truncate rewrites the lines with an ellipsis; any other overflow returns the last
        // broken lines as they are, still flagged as truncated.
        if (e.Overflow == TextOverflow.Truncate)
            return new(Ellipsize(lines, lineHeight, e, face, size, fonts), size, lineHeight,
                Fits: false, Truncated: true, missing);

        return new(lines, size, lineHeight, Fits: false, Truncated: true, missing);
    }

    private static bool Fits(IReadOnlyList<string> lines, double lineHeight, TextElement e,
        SKTypeface face, double size, FontProvider fonts)
    {
        // The 0.05 mm slack on height and width absorbs rounding in measurement, so text that fits
        // to the edge is not rejected.
        if (lines.Count * lineHeight > e.Height + 0.05) return false;
        var sizeMm = (float)PtToMm(size);
        return lines.All(l => fonts.Measure(l, face, sizeMm) <= e.Width + 0.05);
    }

    /// <summary>Greedy word wrap plus explicit newlines.</summary>
    public static (IReadOnlyList<string> Lines, bool MissingCharacters) Break(
        string text, SKTypeface face, double sizePt, double maxWidthMm, bool wrap, FontProvider fonts)
    {
        var sizeMm = (float)PtToMm(sizePt);
        var missing = false;
        var lines = new List<string>();

        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Called only for its missing-glyph flag; the runs themselves are discarded here.
            fonts.Runs(paragraph, face, out var missingGlyphs);
            missing |= missingGlyphs;

            if (!wrap)
            {
                // Without wrapping each paragraph stays one line however wide; width is then
                // judged only by Fits.
                lines.Add(paragraph);
                continue;
            }

            // Splitting on single spaces keeps empty words for repeated spaces, so runs of spaces
            // are preserved in the output.
            var words = paragraph.Split(' ');
            var current = new StringBuilder();
            foreach (var word in words)
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (fonts.Measure(candidate, face, sizeMm) <= maxWidthMm + 0.05)
                {
                    current.Clear().Append(candidate);
                    continue;
                }
                if (current.Length > 0)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                // The word alone is too wide: break it character by character rather than
                // letting it run off the card.
                if (fonts.Measure(word, face, sizeMm) > maxWidthMm + 0.05)
                {
                    // All pieces but the last become full lines; the last stays open so the next
                    // word can join it.
                    foreach (var piece in BreakWord(word, face, sizeMm, maxWidthMm, fonts).SkipLast(1))
                        lines.Add(piece);
                    current.Append(BreakWord(word, face, sizeMm, maxWidthMm, fonts).Last());
                }
                else
                {
                    current.Append(word);
                }
            }
            // Always adds the open line, so an empty paragraph still yields one empty line and
            // blank lines keep their height.
            lines.Add(current.ToString());
        }

        return (lines, missing);
    }

    /// <summary>Per-character breaking; names have no spaces to break at.</summary>
    private static List<string> BreakWord(string word, SKTypeface face, float sizeMm, double maxWidthMm, FontProvider fonts)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        // Text elements, not indices: a surrogate pair or e with combining accent measures as
        // one glyph and must never be split across the line.
        var elements = StringInfo.GetTextElementEnumerator(word);
        while (elements.MoveNext())
        {
            var part = (string)elements.Current;
            // A line never starts empty, so a single text element wider than the box still gets
            // its own line instead of looping.
            if (current.Length > 0 &&
                fonts.Measure(current + part, face, sizeMm) > maxWidthMm + 0.05)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            current.Append(part);
        }
        result.Add(current.ToString());
        return result;
    }

    private static IReadOnlyList<string> Ellipsize(IReadOnlyList<string> lines, double lineHeight,
        TextElement e, SKTypeface face, double size, FontProvider fonts)
    {
        var sizeMm = (float)PtToMm(size);
        // At least one line is kept even when the box is shorter than one line; e.g. 10 mm height
        // at 3.5 mm lines gives 2.
        var maxLines = Math.Max(1, (int)Math.Floor((e.Height + 0.05) / lineHeight));
        var trimmed = lines.Take(maxLines).ToList();
        var last = trimmed.Count - 1;

        // The last line gets the ellipsis when lines were dropped or it is itself too wide.
        var heightTruncated = lines.Count > maxLines ||
            fonts.Measure(trimmed[last], face, sizeMm) > e.Width + 0.05;

        for (var i = 0; i < trimmed.Count; i++)
        {
            if (i == last && heightTruncated)
                trimmed[i] = TrimToWidth(trimmed[i], Ellipsis, face, sizeMm, e.Width, fonts);
            else if (fonts.Measure(trimmed[i], face, sizeMm) > e.Width + 0.05)
                trimmed[i] = TrimToWidth(trimmed[i], Ellipsis, face, sizeMm, e.Width, fonts);
        }
        return trimmed;
    }

    private static string TrimToWidth(string line, string suffix, SKTypeface face,
        float sizeMm, double maxWidth, FontProvider fonts)
    {
        // Text elements, so a combining accent is never left dangling when a line is cut.
        var chars = new List<string>();
        var elements = StringInfo.GetTextElementEnumerator(line);
        while (elements.MoveNext()) chars.Add((string)elements.Current);
        for (var n = chars.Count; n >= 0; n--)
        {
            // Trailing spaces are removed before the suffix; at n of zero the bare suffix is
            // returned even if it is too wide.
            var candidate = string.Concat(chars.Take(n)).TrimEnd() + suffix;
            if (fonts.Measure(candidate, face, sizeMm) <= maxWidth + 0.05 || n == 0)
                return candidate;
        }
        return suffix;
    }
}
