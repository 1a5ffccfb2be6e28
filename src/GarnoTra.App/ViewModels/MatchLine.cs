namespace GarnoTra.App.ViewModels;

/// <summary>One line of a matching summary: one (left, right) pair per line.</summary>
public sealed record MatchLine(string Left, string Right);
