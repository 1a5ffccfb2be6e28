namespace GarnoTra.Core.Printing;

/// <summary>Where to put the card on the physical page, in millimetres from the page's top-left.</summary>
public readonly record struct CardPlacement(double X, double Y, double Width, double Height);

/// <summary>
/// Geometry for printing. Kept free of any driver or UI type so it can be unit tested.
///
/// The card is positioned by placing its box: the box lands at the calibrated offset minus the
/// driver's hard margin. The result may be negative, i.e. past the page edge.
/// </summary>
public static class PrintPlacement
{
    public const double MmPerHundredthInch = 25.4 / 100;

    /// <summary>
    /// Hundredths of an inch are the unit many print drivers report margins in; 100 of them are
    /// 25.4 mm, so 50 becomes 12.7 mm.
    /// </summary>
    public static double FromHundredthsOfInch(double value) => value * MmPerHundredthInch;

    /// <summary>
    /// With an offset of 2 mm and a hard margin of 4.5 mm, X is -2.5 mm, placing the box left of
    /// the printable origin; this is not clamped.
    /// </summary>
    public static CardPlacement Place(
        double cardWidthMm, double cardHeightMm,
        double hardMarginXmm, double hardMarginYmm,
        PrintCalibration calibration)
        => new(calibration.OffsetXmm - hardMarginXmm,
               calibration.OffsetYmm - hardMarginYmm,
               cardWidthMm, cardHeightMm);

    /// <summary>
    /// Finds the installed paper size that matches the card (in millimetres) in either orientation,
    /// preferring the closest match. Returns null when none is within the tolerance.
    /// </summary>
    public static DriverPaperSize? FindCardPaper(IEnumerable<DriverPaperSize> sizes, double cardWidthMm, double cardHeightMm, double toleranceMm = 1.5)
    {
        // Sides are compared long to long and short to short, so a card given as 54 x 85.6 still
        // matches paper stored as 85.6 x 54.
        var longSide = Math.Max(cardWidthMm, cardHeightMm);
        var shortSide = Math.Min(cardWidthMm, cardHeightMm);

        // Each side must fall within tolerance on its own; the summed error only ranks the
        // survivors, so one good side cannot hide a bad one.
        return sizes
            .Select(p => (Paper: p, Error: Math.Abs(Math.Max(p.WidthMm, p.HeightMm) - longSide)
                                           + Math.Abs(Math.Min(p.WidthMm, p.HeightMm) - shortSide)))
            .Where(x => Math.Abs(Math.Max(x.Paper.WidthMm, x.Paper.HeightMm) - longSide) <= toleranceMm
                     && Math.Abs(Math.Min(x.Paper.WidthMm, x.Paper.HeightMm) - shortSide) <= toleranceMm)
            .OrderBy(x => x.Error)
            .Select(x => x.Paper)
            .FirstOrDefault();
    }

    /// <summary>
    /// The resolution to render at: the printer's current resolution when it is square, otherwise
    /// the highest square resolution it offers, otherwise 300.
    /// </summary>
    public static int ChooseDpi(DriverResolution? current, IEnumerable<DriverResolution> all)
    {
        // A non-square current setting such as 600 x 300 is passed over, since rendering assumes
        // one value for both axes.
        if (current is { X: > 0 } && current.X == current.Y)
            return current.X;

        // DefaultIfEmpty(0) keeps Max from throwing when no square resolution is offered; 0 then
        // selects the 300 fallback.
        var candidate = all.Where(r => r.X > 0 && r.X == r.Y).Select(r => r.X).DefaultIfEmpty(0).Max();
        return candidate > 0 ? candidate : 300;
    }
}
