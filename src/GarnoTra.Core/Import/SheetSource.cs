/*
 * Sheet sizes and, per source column, its header, suggested key and sample values.
 */
namespace GarnoTra.Core.Import;

public sealed record SheetInfo(string Name, int RowCount, int ColumnCount);

public sealed record SourceColumn(
    int Index,
    string Header,
    string SuggestedKey,
    IReadOnlyList<string> Samples);
