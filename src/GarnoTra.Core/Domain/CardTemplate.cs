namespace GarnoTra.Core.Domain;

/// <summary>
/// One card design: size, orientation and the element layout of its two sides. Templates carry
/// a schema version so the project opens on newer builds.
/// </summary>
public class CardTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// New templates start at version 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public double WidthMm { get; set; } = CardSize.Cr80.WidthMm;
    public double HeightMm { get; set; } = CardSize.Cr80.HeightMm;
    /// <summary>
    /// Held apart from WidthMm/HeightMm, which default to landscape CR80.
    /// </summary>
    public CardOrientation Orientation { get; set; }

    /// <summary>
    /// The two sides, front then back, as JSON. Text rather than a child table: templates are
    /// saved and restored as a unit.
    /// </summary>
    public string ContentJson { get; set; } = "{}";

    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
