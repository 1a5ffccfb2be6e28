using GarnoTra.Core.Export;

namespace GarnoTra.Core.Printing;

/// <summary>Outcome of one print job.</summary>
public sealed record PrintResult(
    Guid JobId, int Records, int CardsSent, int CardsFailed,
    bool Cancelled, string? Error, IReadOnlyList<ExportIssue> Issues,
    IReadOnlyList<Guid> SubmittedRecordIds, bool Watermarked)
{
    /// <summary>
    /// A job with zero cards sent and no error still counts as a success, because Records is never
    /// compared with CardsSent.
    /// </summary>
    public bool Success => Error == null && !Cancelled && CardsFailed == 0;
}

/// <summary>A paper size as the printer driver reports it.</summary>
public sealed record DriverPaperSize(string Name, int RawKind, double WidthMm, double HeightMm)
{
    /// <summary>
    /// The "0.##" format drops trailing zeros, so 85.60 prints "85.6". It follows the current
    /// culture.
    /// </summary>
    public override string ToString() => $"{Name} ({WidthMm:0.##} × {HeightMm:0.##} mm, kind {RawKind})";
}

/// <summary>One resolution the printer driver offers, in dots per inch.</summary>
public sealed record DriverResolution(string Kind, int X, int Y)
{
    /// <summary>
    /// When X is zero or negative, only Kind is shown.
    /// </summary>
    public override string ToString() => X > 0 ? $"{X} × {Y} DPI ({Kind})" : Kind;
}

/// <summary>
/// What a card printer can actually do, as the driver reports it: resolution, margins and orientation are
/// read from the driver rather than assumed. Immutable.
/// </summary>
public sealed record PrinterCapabilities(
    string Name, bool IsDefault, bool IsValid, bool CanDuplex, bool SupportsColor,
    IReadOnlyList<DriverPaperSize> PaperSizes, IReadOnlyList<DriverResolution> Resolutions,
    DriverPaperSize? DefaultPaper, DriverResolution? DefaultResolution,
    bool DefaultLandscape, double HardMarginXmm, double HardMarginYmm);

/// <summary>One-time per-printer correction for gross mechanical misalignment (paper fed crooked, off-centre).</summary>
public sealed record PrintCalibration(double OffsetXmm = 0, double OffsetYmm = 0)
{
    /// <summary>
    /// This is a shared zero-offset instance. Records compare by value, so new() equals it.
    /// </summary>
    public static PrintCalibration None { get; } = new();

    /// <summary>Offsets beyond this are almost certainly a paper-size mismatch, not real skew — flag it.</summary>
    public const double MaxOffsetMm = 10;

    /// <summary>
    /// Each axis is checked on its own and the bound is strict, so exactly 10 mm passes. Null means
    /// no warning.
    /// </summary>
    public string? Validate() => Math.Abs(OffsetXmm) > MaxOffsetMm || Math.Abs(OffsetYmm) > MaxOffsetMm
        ? $"Offsets above {MaxOffsetMm} mm usually mean a wrong paper size or driver scaling; check the driver settings first."
        : null;

    /// <summary>
    /// The three format sections give positive values a plus sign, negative ones a minus and zero a
    /// bare "0", so 1.5 prints "+1.5" and -0.25 prints "-0.25". Invariant culture keeps the decimal
    /// point a dot.
    /// </summary>
    public override string ToString() => FormattableString.Invariant($"X {OffsetXmm:+0.0#;-0.0#;0} mm, Y {OffsetYmm:+0.0#;-0.0#;0} mm");

    /// <summary>
    /// Derive one from measured device gaps: <paramref name="leftGapMm"/>/right are the blank bands a probe card showed
    /// on each side, <paramref name="topGapMm"/>/bottom on top/bottom. The card sits (left-right)/2 too far right
    /// and (bottom-top)/2 too high, so it's shifted back by that — on top of any existing correction.
    /// </summary>
    public PrintCalibration Adjust(double leftGapMm, double rightGapMm, double topGapMm, double bottomGapMm) =>
        new(Math.Round(OffsetXmm + (rightGapMm - leftGapMm) / 2, 2), Math.Round(OffsetYmm + (bottomGapMm - topGapMm) / 2, 2));
}
