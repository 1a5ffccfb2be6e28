namespace GarnoTra.Core.Photos;

/// <summary>A record whose ID matches more than one photo file.</summary>
public sealed record AmbiguousPhoto(Guid RecordId, string ExternalId, IReadOnlyList<string> FilePaths);
