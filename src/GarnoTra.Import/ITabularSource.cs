using GarnoTra.Core.Import;

namespace GarnoTra.Import;

/// <summary>
/// Reads a spreadsheet or CSV as a stream of rows. <see cref="CsvSource"/> handles quoted fields,
/// encoding and delimiter detection; <see cref="XlsxSource"/> wraps ClosedXML for .xlsx. Rows are
/// handed out one at a time.
/// </summary>
public interface ITabularSource : IDisposable
{
    /// <summary>
    /// For CSV this is the file name with its extension, while the sheet name drops it.
    /// </summary>
    string FileName { get; }

    /// <summary>The sheets the file offers, in the order the file stores them.</summary>
    IReadOnlyList<SheetInfo> Sheets { get; }

    /// <summary>
    /// Row-major cell values as strings. Empty cells are <c>string.Empty</c>, not <c>null</c>.
    /// Values stored as text keep their leading zeros (e.g. "02134", not "2134"), so postcodes
    /// and barcode values kept as text survive.
    /// </summary>
    IEnumerable<IReadOnlyList<string>> ReadRows(string sheetName);
}
