/*
 * Lays out repeated cards on a page. Compute checks its inputs, counts how many cards fit in each
 * paper orientation and keeps the better one. It then centres the card block and lists each card's
 * top-left corner. When crop marks are requested, CropMarks adds short lines outside the block at
 * every distinct card edge. The returned SheetGrid holds the oriented paper size, grid counts,
 * card positions and marks, all in millimetres.
 */
using GarnoTra.Core.Export;

namespace GarnoTra.Core.Export;

/// <summary>Places identical cards on a page, choosing the paper orientation that fits more cards.</summary>
public static class SheetLayout
{
    public const double MarkOffsetMm = 1.5;
    public const double MaxMarkLengthMm = 5;

    /// <summary>
    /// Picks the paper orientation that fits more cards. Card dimensions are the same in both
    /// sheets — an ISO-7810 card is never rotated on the sheet — so this is a pure fit count and
    /// the decision is visible and testable.
    /// </summary>
    public static SheetGrid Compute(double cardWidthMm, double cardHeightMm, SheetOptions options)
    {
        // The negated greater-than tests also reject NaN sizes.
        if (!(cardWidthMm > 0) || !(cardHeightMm > 0))
            throw new ArgumentOutOfRangeException(nameof(cardWidthMm), "Card size must be positive.");
        if (options.MarginMm < 0 || options.GapMm < 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Margin and gap cannot be negative.");

        var (paperW, paperH) = options.PaperSizeMm;
        (int Columns, int Rows) Fit(double paperWidth, double paperHeight)
        {
            var width = paperWidth - 2 * options.MarginMm;
            var height = paperHeight - 2 * options.MarginMm;
            if (width < cardWidthMm || height < cardHeightMm) return (0, 0);
            // Each card after the first needs its width plus one gap, so adding one gap to the
            // usable width counts n cards in n·w + (n−1)·gap. The 1e-9 stops an exact fit from
            // rounding down. E.g. 190 mm usable, 85.6 mm cards and a 5 mm gap give floor(195 /
            // 90.6) = 2 columns.
            var columns = (int)Math.Floor((width + options.GapMm + 1e-9) / (cardWidthMm + options.GapMm));
            var rows = (int)Math.Floor((height + options.GapMm + 1e-9) / (cardHeightMm + options.GapMm));
            return (columns, rows);
        }

        var portrait = Fit(paperW, paperH);
        var landscape = Fit(paperH, paperW);
        // Landscape wins only when it fits strictly more cards, so ties keep portrait.
        var inLandscape = landscape.Columns * landscape.Rows > portrait.Columns * portrait.Rows;
        var (orientedW, orientedH) = inLandscape ? (paperH, paperW) : (paperW, paperH);
        var (cols, rows) = inLandscape ? landscape : portrait;
        if (cols == 0 || rows == 0)
        {
            throw new ExportValidationException(
                $"A {cardWidthMm:0.##} × {cardHeightMm:0.##} mm card does not fit on {options.Paper} " +
                $"paper with {options.MarginMm:0.#} mm margins.");
        }

        var gap = options.GapMm;
        var blockW = cols * cardWidthMm + (cols - 1) * gap;
        var blockH = rows * cardHeightMm + (rows - 1) * gap;
        // Leftover space is split evenly on both sides, so left and top are also the page margins
        // the crop marks must fit in.
        var left = (orientedW - blockW) / 2;
        var top = (orientedH - blockH) / 2;

        var cards = new List<PointMm>(cols * rows);
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                cards.Add(new PointMm(left + c * (cardWidthMm + gap), top + r * (cardHeightMm + gap)));

        var marks = options.CropMarks ? CropMarks(left, top, blockW, blockH, cols, rows, cardWidthMm, cardHeightMm, gap)
                                      : [];

        return new SheetGrid(orientedW, orientedH, inLandscape,
                             cardWidthMm, cardHeightMm, cols, rows, cards, marks);
    }

    private static List<LineMm> CropMarks(double left, double top, double blockW, double blockH,
                                          int cols, int rows, double cw, double ch, double gap)
    {
        var lines = new List<LineMm>();
        // Marks sit 1.5 mm outside the block and stay a further 0.5 mm from the page edge. They
        // shrink to fit the narrower of the left and top margins, are capped at 5 mm, and are
        // skipped entirely when shorter than 1 mm.
        var innerMargin = Math.Min(left, top) - MarkOffsetMm - 0.5;
        var markLen = Math.Min(MaxMarkLengthMm, innerMargin);
        if (markLen < 1) return lines;

        // With a zero gap, one card's right edge equals the next card's left edge; the 0.01 mm
        // tolerance in AddDistinct keeps a single mark there.
        var xs = new List<double>(); // card boundaries, deduplicated
        for (var c = 0; c < cols; c++)
        {
            var x = left + c * (cw + gap);
            AddDistinct(xs, x);
            AddDistinct(xs, x + cw);
        }
        var ys = new List<double>();
        for (var r = 0; r < rows; r++)
        {
            var y = top + r * (ch + gap);
            AddDistinct(ys, y);
            AddDistinct(ys, y + ch);
        }

        var bottom = top + blockH;
        var right = left + blockW;
        foreach (var x in xs)
        {
            // Each vertical boundary gets one mark above and one below the block, and each
            // horizontal boundary gets one on the left and one on the right.
            lines.Add(new LineMm(x, top - MarkOffsetMm - markLen, x, top - MarkOffsetMm));
            lines.Add(new LineMm(x, bottom + MarkOffsetMm, x, bottom + MarkOffsetMm + markLen));
        }
        foreach (var y in ys)
        {
            lines.Add(new LineMm(left - MarkOffsetMm - markLen, y, left - MarkOffsetMm, y));
            lines.Add(new LineMm(right + MarkOffsetMm, y, right + MarkOffsetMm + markLen, y));
        }
        return lines;
    }

    private static void AddDistinct(List<double> values, double v)
    {
        if (!values.Any(x => Math.Abs(x - v) < 0.01)) values.Add(v);
    }
}
