using System.Text.Json.Serialization;
using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Templates;

/// <summary>
/// The layout of one card template: its size and the elements of both sides. The name lives on the
/// template record, not in the JSON (see <see cref="TemplateSerializer"/>).
/// </summary>
public sealed class TemplateDocument
{
    [JsonConstructor]
    private TemplateDocument()
    {
    }

    [JsonIgnore]
    public string Name { get; set; } = "";

    [JsonInclude]
    public double WidthMm { get; private set; }

    [JsonInclude]
    public double HeightMm { get; private set; }

    [JsonIgnore]
    public CardSize Size => new(WidthMm, HeightMm);

    public bool HasBack { get; set; }

    [JsonInclude]
    public CardSide Front { get; private set; } = new();

    /// <summary>Always present; only printed and exported when <see cref="HasBack"/> is set.</summary>
    [JsonInclude]
    public CardSide Back { get; private set; } = new();

    /// <summary>A blank document; <paramref name="orientation"/>, when given, turns the size to match.</summary>
    public static TemplateDocument Create(string name, CardSize size, CardOrientation? orientation = null)
    {
        if (orientation is { } o) size = size.WithOrientation(o);
        size.Validate();
        return new TemplateDocument { Name = name, WidthMm = size.WidthMm, HeightMm = size.HeightMm };
    }

    public CardSide Side(CardFace face) => face == CardFace.Back ? Back : Front;

    /// <summary>Fills what a hand-edited or older JSON left out, so the non-null promises hold.</summary>
    internal void Normalize()
    {
        Front ??= new CardSide();
        Back ??= new CardSide();
        Front.Normalize();
        Back.Normalize();
    }
}

/// <summary>One face of the card. Element order is z-order: the last element is drawn on top.</summary>
public sealed class CardSide
{
    [JsonInclude]
    public SideBackground Background { get; private set; } = new();

    [JsonInclude]
    public List<CardElement> Elements { get; private set; } = [];

    internal void Normalize()
    {
        Background ??= new SideBackground();
        Background.Color ??= "#FFFFFF";
        Elements ??= [];
        Elements.RemoveAll(e => e is null);
        foreach (var e in Elements) e.Normalize();
    }
}

public sealed class SideBackground
{
    public string Color { get; set; } = "#FFFFFF";
    public string? ImagePath { get; set; }
    public ImageFit ImageFit { get; set; } = ImageFit.Fill;
}

/// <summary>
/// Blocks are placed per face; Back is only printed when a run includes backs.
/// </summary>
public enum CardFace
{
    Front = 0,
    Back = 1,
}

/// <summary>
/// Template check results; Error is the most severe level.
/// </summary>
public enum CheckSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// Barcode formats available to code blocks.
/// </summary>
public enum CodeSymbology
{
    QrCode = 0,
    Code128 = 1,
    Code39 = 2,

    // Other names for the same values (same numbers, stored as numbers).
    Qr = QrCode,
}

public enum ImageFit
{
    Fill = 0,
    Fit = 1,
    Stretch = 2,

    // Other names for the same values (same numbers, stored as numbers).
    Cover = Fill,
    CoverCrop = Fill,
    FillCrop = Fill,
    Contain = Fit,
    Uniform = Fit,
}

public enum ImageSource
{
    RecordPhoto = 0,
    Static = 1,
    Field = 2,

    // Other names for the same values (same numbers, stored as numbers).
    FromRecord = RecordPhoto,
    Photo = RecordPhoto,
    StaticImage = Static,
    TemplateImage = Static,
    StaticSignature = Static,
    Logo = Static,
    FromField = Field,
    FieldFile = Field,
    FieldValue = Field,
}

/// <summary>
/// QR error-correction levels, from lowest (L) to highest (H).
/// </summary>
public enum QrErrorCorrection
{
    L = 0,
    M = 1,
    Q = 2,
    H = 3,

    // Other names for the same values (same numbers, stored as numbers).
    Low = L,
    Medium = M,
    Quartile = Q,
    High = H,
}

public enum ShapeKind
{
    Rectangle = 0,
    Ellipse = 1,
    Line = 2,
}

public enum TextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,

    // Other names for the same values (same numbers, stored as numbers).
    Centre = Center,
}

/// <summary>
/// What text does when it is wider than its block.
/// </summary>
public enum TextOverflow
{
    Clip = 0,
    ShrinkToFit = 1,
    Ellipsis = 2,

    // Other names for the same values (same numbers, stored as numbers).
    Shrink = ShrinkToFit,
    Truncate = Ellipsis,
}

public enum VerticalAlign
{
    Top = 0,
    Middle = 1,
    Bottom = 2,
}
