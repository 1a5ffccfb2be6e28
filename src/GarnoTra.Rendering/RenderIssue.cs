using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering;

/// <param name="ElementId"><c>null</c> for card-level issues.</param>
public sealed record RenderIssue(
    RenderIssueKind Kind, CardFace Face, Guid? ElementId, string? ElementName, string Message);
