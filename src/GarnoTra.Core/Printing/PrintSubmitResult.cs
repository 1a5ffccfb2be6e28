namespace GarnoTra.Core.Printing;

/// <summary>Outcome of a submission to the printer.</summary>
public sealed record PrintSubmitResult(
    bool Submitted,
    string? Error,
    int PagesSent,
    IReadOnlyList<string> Log);
