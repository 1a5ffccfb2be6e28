namespace GarnoTra.Core.Domain;

/// <summary>
/// A fixed-size plastic card in millimetres. Value semantics: dimensions are millimetres
/// everywhere in the codebase, never pixels.
/// </summary>
public readonly record struct CardSize(double WidthMm, double HeightMm)
{
    /// <summary>
    /// 85.6 × 53.98 mm; Landscape by default because width exceeds height.
    /// </summary>
    public static CardSize Cr80 { get; } = new(85.6, 53.98); // ISO/IEC 7810 ID-1

    /// <summary>
    /// A square card counts as Landscape.
    /// </summary>
    public CardOrientation Orientation => HeightMm > WidthMm ? CardOrientation.Portrait : CardOrientation.Landscape;

    /// <summary>The same physical card, rotated so its <paramref name="orientation"/> matches.</summary>
    public CardSize WithOrientation(CardOrientation orientation) =>
        orientation == CardOrientation.Portrait
            ? new CardSize(Math.Min(WidthMm, HeightMm), Math.Max(WidthMm, HeightMm))
            : new CardSize(Math.Max(WidthMm, HeightMm), Math.Min(WidthMm, HeightMm));

    public void Validate()
    {
        // The positive check is negated so NaN fails; infinity is checked separately because +∞ >
        // 0.
        if (!(WidthMm > 0 && HeightMm > 0) || double.IsInfinity(WidthMm) || double.IsInfinity(HeightMm))
            throw new ArgumentOutOfRangeException(nameof(WidthMm), "Card dimensions must be positive, finite values.");
        if (WidthMm > 500 || HeightMm > 500)
            throw new ArgumentOutOfRangeException(nameof(WidthMm), "Card dimensions above 500 mm are not supported.");
    }
}

/// <summary>A credential project: fields, records and design templates.</summary>
public class Project
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public ProjectType Type { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }

    public List<CardRecord> Records { get; set; } = [];
    public List<CardTemplate> Templates { get; set; } = [];
    public List<CustomFieldDefinition> Fields { get; set; } = [];
}

/// <summary>One field, declared once per project, shared by import, designer and preview.</summary>
public class CustomFieldDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Fields belong to exactly one project.
    /// </summary>
    public Guid ProjectId { get; set; }

    /// <summary>Stable identifier used by templates and import mappings.</summary>
    public required string Key { get; set; }

    public required string DisplayName { get; set; }
    public CustomFieldType DataType { get; set; }
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
}
