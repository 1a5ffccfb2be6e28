/*
 * Holds per-column state for an import mapping page. Each MappingColumnViewModel is seeded from
 * one source column and a suggested mapping, and exposes the include flag, field key, type and
 * required flag as observable properties the page can bind to. The records carry dropdown choices,
 * preview rows and issue entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;

namespace GarnoTra.App.ViewModels;

public sealed record FieldTypeOption(CustomFieldType Value, string Label);

public sealed record DuplicateOption(DuplicatePolicy Value, string Label);
public sealed record DateOrderOption(DateOrder Value, string Label);

public sealed record ColumnOption(int Index, string Label);

public sealed record PreviewRow(int RowNumber, IReadOnlyList<string> Cells);

public sealed partial class MappingColumnViewModel : ObservableObject
{
    public MappingColumnViewModel(SourceColumn c, ColumnMapping suggestion, IReadOnlyList<FieldTypeOption> types)
    {
        Index = c.Index;
        Header = c.Header;
        Samples = c.Samples.Count == 0 ? "(empty)" : string.Join(", ", c.Samples);
        _fieldKey = suggestion.FieldKey;
        // The suggested type must appear in types, or First throws.
        _type = types.First(t => t.Value == suggestion.Type);
        _required = suggestion.Required;
        Types = types;
    }

    /// <summary>The type dropdown's options; the row's own, so they stay while the page is detached.</summary>
    public IReadOnlyList<FieldTypeOption> Types { get; }

    public int Index { get; }
    public string Header { get; }
    public string Samples { get; }
    public string ColumnLetter => ToLetters(Index);

    private static string ToLetters(int i)
    {
        string s = "";
        i++;
        // Converts the zero-based index into spreadsheet-style letters. For index 26: i becomes
        // 27, which yields "A", then i becomes 1, which yields "AA".
        while (i > 0) { char ch = (char)('A' + (i - 1) % 26); s = ch + s; i = (i - 1) / 26; }
        return s;
    }

    /// <summary>
    /// Every column starts out included until the user unchecks it.
    /// </summary>
    [ObservableProperty]
    private bool _include = true;

    [ObservableProperty]
    private string _fieldKey;

    [ObservableProperty]
    private FieldTypeOption _type;

    [ObservableProperty]
    private bool _required;
}

public sealed record IssueItem(string Row, string Column, bool IsError, string Message);
