using ClosedXML.Excel;
using GarnoTra.Core.Import;

namespace GarnoTra.Import;

/// <summary>
/// Opens a spreadsheet or CSV and hands back the right <see cref="ITabularSource"/>. Centralising the
/// format switch keeps the CSV and Excel paths honest about their differences (e.g. legacy <c>.xls</c>).
/// </summary>
public static class TabularSource
{
    /// <summary>Files larger than this may exhaust memory when parsed. Above it, ask for a CSV export instead.</summary>
    public const long MaxXlsxBytes = 60L * 1024 * 1024;

    /// <summary>
    /// Opens <paramref name="path"/>, choosing the reader by file extension. Readers are
    /// <see cref="IDisposable"/>. Problems come back as a clear, plain-language message
    /// instead of a stack trace.
    /// </summary>
    public static ITabularSource Open(string path)
    {
        // Checking existence first gives a plain message instead of an I/O exception from a
        // reader.
        if (!File.Exists(path))
        {
            throw new ImportFileException($"File not found: {Path.GetFileName(path)}");
        }

        // Lower-casing makes ".CSV" and ".Csv" match; .txt files are read as CSV with the same
        // detection.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".csv" or ".txt" => new CsvSource(path),
            ".xlsx" or ".xlsm" => new XlsxSource(path),
            ".xls" => throw new ImportFileException(
                "Old Excel 97–2003 (.xls) files are not supported. Open the file in Excel and save it as .xlsx or .csv."),
            var other => throw new ImportFileException($"Unsupported file type \"{other}\". Use .xlsx or .csv."),
        };
    }

    /// <summary>Sample the first rows of a sheet so the mapping step can show a preview grid.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Preview(ITabularSource source, string sheet, int maxRows = 50)
        => source.ReadRows(sheet).Take(maxRows).ToList();
}
