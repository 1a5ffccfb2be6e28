using System.Globalization;
using ClosedXML.Excel;
using GarnoTra.Core.Import;

namespace GarnoTra.Import;

/// <summary>
/// Reads an <c>.xlsx</c> workbook via ClosedXML. ClosedXML ships tested, maintained XLSX parsing
/// (shared string tables, number/date formats, boolean / error cells) so we don't have to roll our
/// own OpenXML reader. Only visible worksheets are offered.
/// </summary>
public sealed class XlsxSource : ITabularSource
{
    private readonly string _path;
    private readonly XLWorkbook _workbook;

    public XlsxSource(string path)
    {
        _path = path;

        // Refuse files that are too large to parse safely, and surface a tidy message for anything
        // that isn't really an .xlsx a director would produce (password-protected, corrupt, etc.).
        var length = new FileInfo(path).Length;
        // The size check runs before ClosedXML loads anything, so an oversized file is refused
        // without being parsed.
        if (length > TabularSource.MaxXlsxBytes)
        {
            throw new ImportFileException(
                $"This Excel file is {length / 1024 / 1024} MB, which is too large to open safely. Save it as CSV and import that instead.");
        }

        try
        {
            // Open read-only while letting other programs keep the file open for reading and writing,
            // so an import never locks or changes the registration export.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _workbook = new XLWorkbook(stream);
        }
        catch (Exception ex) when (ex is not ImportFileException)
        {
            throw new ImportFileException(
                "The Excel file could not be opened. It may be damaged, password-protected, or not a real .xlsx file.", ex);
        }

        // Hidden and very hidden sheets are left out, yet ReadRows still accepts their names if
        // asked directly.
        Sheets = _workbook.Worksheets
            .Where(ws => ws.Visibility == XLWorksheetVisibility.Visible)
            .Select(ws => new SheetInfo(
                Name: ws.Name,
                RowCount: ws.LastRowUsed()?.RowNumber() ?? 0,
                ColumnCount: ws.LastColumnUsed()?.ColumnNumber() ?? 0))
            .ToList();
    }

    public string FileName => Path.GetFileName(_path);

    public IReadOnlyList<SheetInfo> Sheets { get; }

    public IEnumerable<IReadOnlyList<string>> ReadRows(string sheetName)
    {
        if (!_workbook.TryGetWorksheet(sheetName, out var ws))
        {
            throw new ImportFileException($"Worksheet \"{sheetName}\" was not found.");
        }

        var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;

        // Rows start at 1 even when the first used row is lower down, so leading blank rows come
        // back as rows of empty strings.
        for (var r = 1; r <= lastRow; r++)
        {
            var row = ws.Row(r);
            // Every row has the same width, lastCol, padded with empty strings, so column
            // positions line up across rows.
            var values = new string[lastCol];
            for (var c = 1; c <= lastCol; c++)
            {
                values[c - 1] = CellText(row.Cell(c));
            }

            yield return values;
        }
    }

    /// <summary>
    /// Converts a cell to a string the same way for every format. Text cells come back as stored, so a
    /// postcode kept as text ("02134") keeps its leading zero. A postcode stored as a number comes back
    /// without that zero; that edge is visible in the mapping preview.
    /// </summary>
    internal static string CellText(IXLCell cell)
    {
        // A defensive step: some workbooks are saved before the formulas are calculated, or with a
        // broken formula file. A cell whose value can't be read is treated as empty.
        XLCellValue value;
        try
        {
            // A formula cell's cached value is the last result the saving program stored; formulas
            // are never recalculated here.
            value = cell.HasFormula ? cell.CachedValue : cell.Value;
        }
        catch
        {
            return string.Empty;
        }

        return value.Type switch
        {
            XLDataType.Blank => string.Empty,
            XLDataType.Text => value.GetText(),
            XLDataType.Boolean => value.GetBoolean() ? "TRUE" : "FALSE",
            XLDataType.Number => FormatNumber(value.GetNumber()),
            XLDataType.DateTime => value.GetDateTime().ToString(
                value.GetDateTime().TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture),
            XLDataType.TimeSpan => value.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture),
            XLDataType.Error => string.Empty,
            _ => cell.GetFormattedString(),
        };
    }

    /// <summary>Whole numbers render without a decimal point; cents survive. No thousands separators.</summary>
    private static string FormatNumber(double d)
    {
        if (Math.Abs(d % 1) < 1e-9 && Math.Abs(d) < 1e15)
        {
            // Whole numbers print as integers, e.g. 42.0 gives "42"; the 1e15 bound keeps the long
            // cast away from overflow and doubles past their exact integer range.
            return ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture);
        }

        // Up to 15 decimals and no exponent, e.g. 12.5 gives "12.5" rather than a locale-dependent
        // "12,5".
        return d.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    public void Dispose() => _workbook.Dispose();
}
