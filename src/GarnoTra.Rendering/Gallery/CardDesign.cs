using SkiaSharp;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Gallery;

/// <summary>
/// One Gallery card design: a readymade template and optional background artwork per
/// face. Each call to <see cref="CreateDocument"/> produces a new document, so a caller
/// can edit it without affecting other renders.
/// </summary>
public sealed class CardDesign
{
    private readonly Action<TemplateDocument> _build;
    /// <summary>
    /// Delegates take the canvas followed by two floats.
    /// </summary>
    private readonly Action<SKCanvas, float, float>? _frontArt;
    private readonly Action<SKCanvas, float, float>? _backArt;

    /// <summary>Token prefix the renderer recognises for an in-memory artwork picture.</summary>
    public const string ArtTokenPrefix = "design-art:";

    internal CardDesign(string id, string name, string description,
        CardOrientation orientation, bool hasBack, Action<TemplateDocument> build,
        Action<SKCanvas, float, float>? frontArt, Action<SKCanvas, float, float>? backArt)
    {
        Id = id;
        Name = name;
        Description = description;
        Orientation = orientation;
        HasBack = hasBack;
        _build = build;
        _frontArt = frontArt;
        _backArt = backArt;
    }

    /// <summary>Stable identifier of the design.</summary>
    public string Id { get; }

    public string Name { get; }

    public string Description { get; }

    public CardOrientation Orientation { get; }

    public bool HasBack { get; }

    /// <summary>Builds a fresh, independent document for this design.</summary>
    public TemplateDocument CreateDocument(string? name = null)
    {
        var document = TemplateDocument.Create(name ?? Name, CardSize.Cr80, Orientation);
        document.HasBack = HasBack;
        // The build callback runs before the art tokens are assigned, so any background image path
        // it sets on a face with artwork is overwritten.
        _build(document);

        if (_frontArt != null)
            document.Front.Background.ImagePath = ArtToken(CardFace.Front);
        // Back artwork is linked only when the design has a back, so a design with back art but
        // HasBack false leaves the back without a background image.
        if (_backArt != null && HasBack)
            document.Back.Background.ImagePath = ArtToken(CardFace.Back);

        // Artwork is authored full-bleed; cover the safe area so no edge is exposed.
        foreach (var side in new[] { document.Front, document.Back })
        {
            // This also catches image paths set by the build callback, which get Cover fit even
            // when the design has no artwork for that face.
            if (side.Background.ImagePath != null)
                side.Background.ImageFit = ImageFit.Cover;
        }

        return document;
    }

    /// <summary>True when the given face draws code-built background artwork.</summary>
    public bool HasArt(CardFace face)
        => (face == CardFace.Front ? _frontArt : _backArt) != null;

    /// <summary>
    /// Renders the design's artwork for one face as a standalone PNG, or returns null
    /// when that face has no artwork.
    /// </summary>
    public byte[]? RenderArt(CardFace face, double dpi = 300)
    {
        var drawer = face == CardFace.Front ? _frontArt : _backArt;
        if (drawer == null) return null;

        // The PNG uses the CR80 size turned to the design's orientation, the same card the
        // document is created with.
        var card = CardSize.Cr80.WithOrientation(Orientation);
        return DesignArt.Png(card.WidthMm, card.HeightMm, dpi, drawer);
    }

    /// <summary>
    /// For example, Id "blue" gives "design-art:blue/front"; any face other than Front maps to
    /// "back".
    /// </summary>
    internal string ArtToken(CardFace face)
        => ArtTokenPrefix + Id + "/" + (face == CardFace.Front ? "front" : "back");
}
