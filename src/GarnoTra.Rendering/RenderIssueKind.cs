namespace GarnoTra.Rendering;

/// <summary>
/// Categories of renderer-produced issue. The Core preflight owns user-facing messages;
/// the renderer reports what it can observe while drawing.
/// </summary>
public enum RenderIssueKind
{
    /// <summary>
    /// These kinds come only from what the renderer sees while drawing; wording is left to the
    /// preflight.
    /// </summary>
    MissingPhoto,
    MissingImage,
    InvalidImage,
    TextDoesNotFit,
    MissingCharacters,
    EmptyCodeValue,
    InvalidCodeValue,
    CodeTooSmall,
    MissingFields,
}
