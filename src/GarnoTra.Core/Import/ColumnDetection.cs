using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Import;

/// <summary>
/// Read the columns of a sheet the way the customer named them.
///
/// Real exports do not label what they mean &#8212; the employee number comes through as <c>Emp No</c>,
/// <c>Empno</c>, <c>Emp.No</c> or <c>Employee ID</c>. This finds the pieces by name and hands everything it does
/// not recognise back as <c>Text</c>. Nothing is dropped and nothing is renamed behind the operator&#8217;s back
/// &#8212; every column keeps the header he gave it, and the key it gets is a rendering of that header.
/// </summary>
public static class ColumnDetection
{
    /// <summary>
    /// List order is priority: when several headers match, the earliest name in the list wins, not
    /// the leftmost column.
    /// </summary>
    private static readonly string[] IdNames = ["id", "employeeid", "empid", "empno", "employeeno", "employeenumber", "staffid", "staffno", "studentid", "admissionno", "admissionnumber", "rollno", "rollnumber", "regno", "registrationno", "memberid", "membershipno", "visitorid", "badgeid", "cardno", "idno", "code"];
    private static readonly string[] NameNames = ["name", "fullname", "employeename", "empname", "studentname", "membername", "visitorname", "staffname", "participantname", "attendeename"];
    private static readonly string[] PhotoNames = ["photo", "photofile", "photofilename", "photoname", "image", "imagefile", "picture", "pic", "img"];
    private static readonly string[] DateHints = ["date", "dob", "birth", "doj", "joining", "expiry", "valid"];

    /// <summary>
    /// Normalise a header for matching: lower case, letters and digits only, so <c>Emp No.</c>, <c>emp-no</c> and
    /// <c>EMPNO</c> are the same name.
    /// </summary>
    internal static string Canon(string? s) => new([.. s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>
    /// Which row of a sheet is the header.
    ///
    /// The first row is not always it. Workbooks may carry lines of company name, report title and date before the
    /// column headers. The first row with at least two non-empty cells, all distinct, and at least 80% of them
    /// non-numeric, is taken; otherwise row 0.
    /// </summary>
    public static int SuggestHeaderRow(IReadOnlyList<IReadOnlyList<string>> previewRows, int maxRowsToCheck = 20)
    {
        for (int r = 0; r < Math.Min(previewRows.Count, maxRowsToCheck); r++)
        {
            List<string> cells = previewRows[r].Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
            if (cells.Count < 2)
            {
                continue;
            }
            // Invariant culture with NumberStyles.Number, so values such as "1,200" and "3.5"
            // count as numeric whatever the machine's locale.
            int textual = cells.Count(c => !decimal.TryParse(c, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _));
            int distinct = cells.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // The 80% rule allows one numeric header in five, for example a year column, while
            // pure data rows are rejected.
            if (textual >= cells.Count * 0.8 && distinct == cells.Count)
            {
                return r;
            }
        }
        return 0;
    }

    /// <summary>
    /// Build the column list from one row of exact header text and the sample rows beneath it.
    /// <paramref name="previewRows"/> includes the header row itself; <paramref name="headerRowIndex"/> says which
    /// row that is. The width is taken from the widest row from the header on. Trailing blank columns are dropped
    /// &#8212; Excel reports phantom width.
    /// </summary>
    public static IReadOnlyList<SourceColumn> DetectColumns(IReadOnlyList<IReadOnlyList<string>> previewRows, int headerRowIndex, int sampleCount = 3)
    {
        if (headerRowIndex < 0 || headerRowIndex >= previewRows.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(headerRowIndex));
        }
        IReadOnlyList<string> header = previewRows[headerRowIndex];
        // Data rows can be wider than the header, so headerless columns still get a slot and a
        // "Column n" name.
        int width = previewRows.Skip(headerRowIndex).Max(r => r.Count);
        List<string> headers = [.. Enumerable.Range(0, width).Select(i => i < header.Count ? ValueParsers.CleanText(header[i]) : "")];
        List<IReadOnlyList<string>> dataRows = [.. previewRows.Skip(headerRowIndex + 1)];
        // Only a column blank in the header and in every sample row is trimmed, and only from the
        // right, so a blank-headed column with data survives.
        while (width > 0 && headers[width - 1].Length == 0 && dataRows.All(r => r.Count < width || string.IsNullOrWhiteSpace(r[width - 1])))
        {
            width--;
        }
        // Keys are made unique after trimming, so suffixes are numbered across only the columns
        // that are kept.
        IReadOnlyList<string> keys = FieldKey.MakeUnique(Enumerable.Range(0, width).Select(i => FieldKey.FromHeader(headers[i], i)));
        return [.. Enumerable.Range(0, width).Select(i => new SourceColumn(
            i,
            headers[i].Length > 0 ? headers[i] : $"Column {i + 1}",
            keys[i],
            [.. dataRows.Select(r => i < r.Count ? ValueParsers.CleanText(r[i]) : "").Where(v => v.Length > 0).Take(sampleCount)]))];
    }

    /// <summary>
    /// Suggest the three roles, and a field key for every column.
    /// Returns the column indices for identifier, name and photo file (null where nothing fits) plus the
    /// suggested type and key per column.
    /// </summary>
    public static (int? Id, int? Name, int? Photo, IReadOnlyList<ColumnMapping> Columns) Suggest(
        IReadOnlyList<SourceColumn> columns,
        IReadOnlyDictionary<string, CustomFieldType>? existingFieldTypes = null)
    {
        // The fallback catches headers such as "Visitor Badge ID". Because it is a plain suffix
        // test, any header ending in "id" also matches.
        int? id = IdNames.Select(n => columns.FirstOrDefault(c => Canon(c.Header) == n)).FirstOrDefault(c => c is not null)?.Index
            ?? columns.FirstOrDefault(c => Canon(c.Header).EndsWith("id", StringComparison.Ordinal))?.Index;
        int? name = NameNames.Select(n => columns.FirstOrDefault(c => Canon(c.Header) == n)).FirstOrDefault(c => c is not null)?.Index
            ?? columns.Where(c => Canon(c.Header).EndsWith("name", StringComparison.Ordinal) && c.Index != id).FirstOrDefault()?.Index;
        int? photo = PhotoNames.Select(n => columns.FirstOrDefault(c => Canon(c.Header) == n)).FirstOrDefault(c => c is not null)?.Index;

        List<ColumnMapping> mappings = [.. columns.Select(c =>
        {
            CustomFieldType type;
            // A known key keeps its stored type even when it is the photo column or looks like a
            // date.
            if (existingFieldTypes is not null && existingFieldTypes.TryGetValue(c.SuggestedKey, out CustomFieldType existing))
            {
                type = existing;                       // never retype a field that templates already depend on
            }
            else if (c.Index == photo)
            {
                type = CustomFieldType.Photo;
            }
            else if (DateHints.Any(h => Canon(c.Header).Contains(h, StringComparison.Ordinal)))
            {
                type = CustomFieldType.Date;
            }
            else
            {
                type = CustomFieldType.Text;
            }
            return new ColumnMapping(c.Index, c.Header, c.SuggestedKey, type, Required: c.Index == id);
        })];
        return (id, name, photo, mappings);
    }
}
