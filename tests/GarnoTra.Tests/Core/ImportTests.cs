/*
 * Exercises the import path. TabularSource opens CSV or XLSX files as rows of strings.
 * ColumnDetection finds the header row and suggests ID, name and photo columns with field types.
 * ImportValidator turns rows, an ImportMapping and the set of existing IDs into a plan of accepted
 * rows, counts and issues, using ValueParsers for dates, numbers and text.
 */
using System.Text;
using ClosedXML.Excel;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Import;

namespace GarnoTra.Tests.Core;

public class ImportTests
{
    [Fact]
    public void Csv_detects_encoding_and_delimiter()
    {
        using var dir = new TempDir();
        var path = dir.File("staff.csv");
        // Windows-1252 bytes (no BOM, not valid UTF-8) with semicolons.
        System.IO.File.WriteAllBytes(path, [.. "ID;Name\n1;Ren"u8, 0xE9, .. "\n2;\"A;B\"\n"u8]);

        using var source = TabularSource.Open(path);
        var csv = Assert.IsType<CsvSource>(source);
        Assert.Equal(';', csv.Delimiter);
        var rows = source.ReadRows(source.Sheets[0].Name).ToList();
        Assert.Equal(["1", "René"], rows[1]);
        Assert.Equal(["2", "A;B"], rows[2]);
    }

    [Fact]
    public void Xlsx_lists_visible_sheets_and_keeps_text_values()
    {
        using var dir = new TempDir();
        var path = dir.File("people.xlsx");
        using (var wb = new XLWorkbook())
        {
            var first = wb.AddWorksheet("Staff");
            first.Cell(1, 1).Value = "Company report";
            first.Cell(3, 1).Value = "ID";
            first.Cell(3, 2).Value = "Name";
            // SetValue stores the ID as text, so its leading zeros must survive the read.
            first.Cell(4, 1).SetValue("00042");
            first.Cell(4, 2).Value = "Ana";
            wb.AddWorksheet("Other").Cell(1, 1).Value = "x";
            wb.AddWorksheet("Hidden").Visibility = XLWorksheetVisibility.Hidden;
            wb.SaveAs(path);
        }

        using var source = TabularSource.Open(path);
        // The hidden sheet is left out, and the rest keep workbook order.
        Assert.Equal(["Staff", "Other"], source.Sheets.Select(s => s.Name));
        var rows = TabularSource.Preview(source, "Staff");
        // The title row and the blank row above the header put it at zero-based index 2.
        Assert.Equal(2, ColumnDetection.SuggestHeaderRow(rows));
        Assert.Equal("00042", rows[3][0]);
    }

    [Fact]
    public void Unsupported_files_are_refused_with_a_message()
    {
        using var dir = new TempDir();
        System.IO.File.WriteAllText(dir.File("notes.doc"), "x");
        System.IO.File.WriteAllText(dir.File("fake.xlsx"), "not a zip");
        // All three failures reach the caller as ImportFileException: an unknown extension, a
        // .xlsx that is not a zip archive, and a missing file.
        Assert.Contains("Unsupported", Assert.Throws<ImportFileException>(() => TabularSource.Open(dir.File("notes.doc"))).Message);
        Assert.Contains("could not be opened", Assert.Throws<ImportFileException>(() => TabularSource.Open(dir.File("fake.xlsx"))).Message);
        Assert.Throws<ImportFileException>(() => TabularSource.Open(dir.File("missing.csv")));
    }

    [Fact]
    public void Columns_are_detected_and_roles_suggested()
    {
        List<IReadOnlyList<string>> rows = [["Emp No.", "Full Name", "Date of Birth", "Photo", ""], ["7", "Ana", "1/2/1990", "a.jpg", ""]];
        var columns = ColumnDetection.DetectColumns(rows, 0);
        // The blank fifth header yields no column.
        Assert.Equal(4, columns.Count);
        var (id, name, photo, mappings) = ColumnDetection.Suggest(columns);
        Assert.Equal((0, 1, 3), (id, name, photo));
        Assert.Equal(CustomFieldType.Date, mappings[2].Type);
        Assert.Equal(CustomFieldType.Photo, mappings[3].Type);
        Assert.True(mappings[0].Required);
    }

    private static ImportMapping Mapping(DuplicatePolicy duplicates = DuplicatePolicy.Skip, DateOrder order = DateOrder.DayFirst) => new()
    {
        HeaderRowIndex = 0,
        IdColumn = 0,
        NameColumn = 1,
        Columns = [new(0, "ID", "ID", Required: true), new(1, "Name", "Name"), new(2, "Born", "Born", CustomFieldType.Date), new(3, "Age", "Age", CustomFieldType.Number)],
        Duplicates = duplicates,
        DateOrder = order,
    };

    [Fact]
    public void Mapping_problems_are_reported()
    {
        var bad = new ImportMapping { HeaderRowIndex = 0, IdColumn = 5, Columns = [new(0, "A", "1bad"), new(0, "B", "b")] };
        var problems = ImportValidator.ValidateMapping(bad);
        // Three problems are found: IdColumn 5 is not among the columns, index 0 is mapped twice,
        // and the key "1bad" is refused. Validate throws on such a mapping.
        Assert.Equal(3, problems.Count);
        Assert.Throws<ArgumentException>(() => ImportValidator.Validate([], 2, bad, new HashSet<string>()));
    }

    [Fact]
    public void Rows_are_validated_for_required_duplicates_dates_and_numbers()
    {
        List<IReadOnlyList<string>> data =
        [
            ["1", "Ana", "03/04/1990", "30"],
            ["", "NoId", "", ""],
            ["1", "Again", "", ""],
            ["2", "Bad date", "31/31/1990", ""],
            ["3", "Bad number", "", "abc"],
            ["", "", "", ""],
            ["OLD", "Existing", "", ""],
        ];
        var existing = new HashSet<string>(["old"], StringComparer.OrdinalIgnoreCase);

        // The first data row is source row 2. Row 3 lacks an ID, row 4 repeats ID 1, row 5 has
        // month 31, and row 6 has a non-numeric age. Row 7 is blank. Row 8 matches "old" without
        // regard to case and is skipped under Skip.
        var plan = ImportValidator.Validate(data, 2, Mapping(), existing);
        Assert.Equal(["1"], plan.Rows.Select(r => r.ExternalId));
        Assert.Equal("1990-04-03", plan.Rows[0].Fields["Born"]);
        // RowsRead leaves out the blank row: 6 = 1 accepted + 4 rejected + 1 skipped.
        Assert.Equal((6, 1, 4, 1), (plan.RowsRead, plan.BlankRows, plan.RejectedRows, plan.SkippedExisting));
        Assert.Equal([3, 4, 5, 6], plan.Issues.Where(i => i.Severity == IssueSeverity.Error).Select(i => i.SourceRow));

        // Under MonthFirst the same "03/04/1990" gives 4 March instead of 3 April.
        var monthFirst = ImportValidator.Validate(data.Take(1), 2, Mapping(DuplicatePolicy.Update, DateOrder.MonthFirst), existing);
        Assert.Equal("1990-03-04", monthFirst.Rows[0].Fields["Born"]);
        // Skip(6) leaves only the "OLD" row, numbered 8. Update turns it into an update, and
        // Reject counts it as rejected.
        var update = ImportValidator.Validate(data.Skip(6), 8, Mapping(DuplicatePolicy.Update), existing);
        Assert.True(update.Rows.Single().IsUpdate);
        var reject = ImportValidator.Validate(data.Skip(6), 8, Mapping(DuplicatePolicy.Reject), existing);
        Assert.Equal(1, reject.RejectedRows);
    }

    /// <summary>
    /// ISO input passes under either order, and a midnight time part is dropped.
    /// </summary>
    [Theory]
    [InlineData("2001-02-03", DateOrder.MonthFirst, "2001-02-03")]
    [InlineData("8 Jan 1987", DateOrder.DayFirst, "1987-01-08")]
    [InlineData("1987-01-08 00:00:00", DateOrder.DayFirst, "1987-01-08")]
    [InlineData("12/25/2020", DateOrder.MonthFirst, "2020-12-25")]
    public void Dates_parse_to_iso(string input, DateOrder order, string iso)
    {
        Assert.True(ValueParsers.TryParseDate(input, order, out var result));
        Assert.Equal(iso, result);
    }

    [Fact]
    public void Value_parsers_reject_and_clean()
    {
        // Under DayFirst, 25 would be the month, so parsing fails.
        Assert.False(ValueParsers.TryParseDate("12/25/2020", DateOrder.DayFirst, out _));
        Assert.False(ValueParsers.TryParseNumber("12abc", out _));
        // A comma is not taken as a decimal mark. In " 1,200.50 " it is taken as a thousands
        // separator and removed, the value is trimmed, and the trailing zero is kept.
        Assert.False(ValueParsers.TryParseNumber("1,5", out _));
        Assert.True(ValueParsers.TryParseNumber(" 1,200.50 ", out var n));
        Assert.Equal("1200.50", n);
        // Non-breaking spaces and tabs count as whitespace: runs of whitespace collapse to one
        // space and both ends are trimmed.
        Assert.Equal("a b", ValueParsers.CleanText("  a \u00A0b\t"));
    }
}
