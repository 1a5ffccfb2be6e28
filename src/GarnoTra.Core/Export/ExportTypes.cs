using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Export;

public enum ExportFormat
{
    Png = 0,
    Pdf = 1,
}

public enum ExportSides
{
    Front = 0,
    Back = 1,
    Both = 2,
}

public enum PdfLayout
{
    /// <summary>Card-sized pages, one card face each.</summary>
    CardPerPage = 0,
    /// <summary>Several cards on paper sheets, with crop marks.</summary>
    Sheets = 1,
}

public enum PaperKind
{
    A4 = 0,
    Letter = 1,
}

public readonly record struct PointMm(double X, double Y);

public readonly record struct LineMm(double X1, double Y1, double X2, double Y2);

/// <summary>
/// Where cards sit on one sheet of paper (millimetres from the top-left corner). Backs are printed
/// on the reverse of the sheet, so their slots and marks are mirrored left to right.
/// </summary>
public sealed record SheetGrid(
    double PaperWidthMm,
    double PaperHeightMm,
    bool Landscape,
    double CardWidthMm,
    double CardHeightMm,
    int Columns,
    int Rows,
    List<PointMm> Slots,
    List<LineMm> CropMarks)
{
    public int PerSheet => Slots.Count;

    /// <summary>The position on the reverse side that lies behind front slot <paramref name="slot"/>.</summary>
    public PointMm BackSlot(int slot)
    {
        var front = Slots[slot];
        return new PointMm(PaperWidthMm - front.X - CardWidthMm, front.Y);
    }

    public IReadOnlyList<LineMm> BackCropMarks => CropMarks
        .Select(l => new LineMm(PaperWidthMm - l.X1, l.Y1, PaperWidthMm - l.X2, l.Y2))
        .ToList();
}

/// <summary>A request the export cannot carry out; the message is shown to the person.</summary>
public sealed class ExportValidationException(string message) : Exception(message);

public sealed record ExportResult(
    string OutputFolder,
    IReadOnlyList<string> Files,
    int CardCount,
    IReadOnlyList<ExportIssue> Issues,
    bool Cancelled,
    bool Watermarked);

public interface IExportService
{
    Task<ExportResult> ExportAsync(ExportRequest request, IProgress<ExportProgress>? progress = null, CancellationToken ct = default);
}

/// <summary>File names from a pattern of field tokens such as <c>{{ID}}_{{Name}}</c>.</summary>
public static class FileNaming
{
    /// <summary>Fills the pattern's tokens from the record; falls back when nothing usable is left.</summary>
    public static string Expand(string pattern, PlaceholderContext? record, string fallback)
    {
        var text = Placeholders.Resolve(pattern, record ?? PlaceholderContext.Empty).Text;
        return Sanitize(text, fallback);
    }

    /// <summary>Replaces characters no file system accepts; a blank result becomes <paramref name="fallback"/>.</summary>
    public static string Sanitize(string? name, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var clean = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.').Trim();
        if (clean.Length > 120) clean = clean[..120].Trim();
        return clean.Trim('_').Length == 0 ? fallback : clean;
    }

    /// <summary>Null when every token names a known field; otherwise the message to show.</summary>
    public static string? Validate(string pattern, IEnumerable<string> keys)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return "Enter a file name pattern.";
        var known = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase) { "ID", "Name" };
        var unknown = Placeholders.Keys(pattern).Where(k => !known.Contains(k)).ToList();
        if (unknown.Count > 0)
            return $"Unknown field {string.Join(", ", unknown.Select(Placeholders.Token))} in the file name pattern.";
        if (!Placeholders.Keys(pattern).Any())
            return "The pattern needs at least one field, such as " + Placeholders.Token("ID") + ", so each card gets its own file.";
        return null;
    }
}

/// <summary>Hands out file names in one folder that neither exist yet nor were handed out before.</summary>
public sealed class UniqueFileNames(string folder)
{
    private readonly HashSet<string> _used = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The full path for <paramref name="name"/> + <paramref name="extension"/>, numbered (2), (3)… when taken.</summary>
    public string Next(string name, string extension)
    {
        for (var n = 1; ; n++)
        {
            var file = n == 1 ? name + extension : $"{name} ({n}){extension}";
            var path = Path.Combine(folder, file);
            if (!File.Exists(path) && _used.Add(file))
                return path;
        }
    }
}
