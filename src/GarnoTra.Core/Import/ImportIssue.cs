namespace GarnoTra.Core.Import;

/// <summary>A problem with one cell or one row, in a form the operator can act on.</summary>
public sealed record ImportIssue(int SourceRow, string Column, IssueSeverity Severity, string Message);
