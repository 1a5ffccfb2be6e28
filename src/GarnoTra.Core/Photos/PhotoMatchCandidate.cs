namespace GarnoTra.Core.Photos;

/// <summary>
/// A record as the matcher sees it: an ID, the photo named in the data (where there is one),
/// and the whole record so a field — any field, not just the ID column — can be the link.
/// </summary>
public sealed record PhotoMatchCandidate(
    Guid RecordId,
    string ExternalId,
    string? PhotoColumnValue,
    IReadOnlyDictionary<string, string> Fields);
