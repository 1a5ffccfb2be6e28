/*
 * Holds one record's IDs together with the single photo file it matched.
 */
namespace GarnoTra.Core.Photos;

public sealed record PhotoMatch(Guid RecordId, string ExternalId, string FilePath);
