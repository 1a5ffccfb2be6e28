using System.Text.Json.Serialization;

namespace GarnoTra.Core.Templates;

/// <summary>
/// Something placed on a card side. Geometry is in millimetres from the card's top-left corner;
/// rotation is in degrees about the element's centre.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(TextElement), "text")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(CodeElement), "code")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
public abstract class CardElement
{
    [JsonInclude]
    public Guid Id { get; internal set; } = Guid.NewGuid();

    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }

    /// <summary>0 (invisible) to 1 (opaque).</summary>
    public double Opacity { get; set; } = 1;

    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }

    /// <summary>What the element is, for the layer list and labels ("Photo", "QR code", …).</summary>
    [JsonIgnore]
    public abstract string KindLabel { get; }

    /// <summary>An explicit null in the JSON overrides the initialisers; callers expect strings.</summary>
    internal virtual void Normalize() => Name ??= "";
}

/// <summary>Text with <c>{{Key}}</c> tokens filled from the record.</summary>
public sealed class TextElement : CardElement
{
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSizePt { get; set; } = 9;

    /// <summary>The smallest size shrink-to-fit may go down to.</summary>
    public double MinFontSizePt { get; set; } = 5;

    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string Color { get; set; } = "#000000";

    /// <summary>Line height as a multiple of the font size.</summary>
    public double LineSpacing { get; set; } = 1.15;

    public bool Wrap { get; set; } = true;

    /// <summary>Shown instead when every token of <see cref="Text"/> resolves to nothing.</summary>
    public string? EmptyText { get; set; }

    public TextAlign Align { get; set; } = TextAlign.Left;
    public VerticalAlign VerticalAlign { get; set; } = VerticalAlign.Top;
    public TextOverflow Overflow { get; set; } = TextOverflow.ShrinkToFit;

    [JsonIgnore]
    public override string KindLabel => "Text";

    internal override void Normalize()
    {
        base.Normalize();
        Text ??= "";
        FontFamily ??= "Arial";
        Color ??= "#000000";
    }
}

/// <summary>The record's photo, a fixed image from the project, or an image file named by a field.</summary>
public sealed class ImageElement : CardElement
{
    public ImageSource Source { get; set; } = ImageSource.RecordPhoto;

    /// <summary>Project-relative path, for <see cref="ImageSource.Static"/>.</summary>
    public string? ImagePath { get; set; }

    /// <summary>The field holding the file name, for <see cref="ImageSource.Field"/>.</summary>
    public string? FieldKey { get; set; }

    public ImageFit Fit { get; set; } = ImageFit.Fill;

    /// <summary>Which part of a cropped image stays visible: 0 left/top, 0.5 centre, 1 right/bottom.</summary>
    public double FocusX { get; set; } = 0.5;
    public double FocusY { get; set; } = 0.5;

    /// <summary>Extra magnification on top of the fit; 1 is none.</summary>
    public double Zoom { get; set; } = 1;

    public double CornerRadiusMm { get; set; }
    public string? BorderColor { get; set; }
    public double BorderWidthMm { get; set; }

    /// <summary>Resizing in the designer keeps the width-to-height ratio.</summary>
    public bool KeepAspect { get; set; }

    /// <summary>Fill shown where no image is available; null shows nothing.</summary>
    public string? PlaceholderColor { get; set; } = "#E5E7EB";

    [JsonIgnore]
    public override string KindLabel => Source switch
    {
        ImageSource.RecordPhoto => "Photo",
        ImageSource.Field => "Field image",
        _ => "Image",
    };
}

/// <summary>A QR code or barcode whose <see cref="Value"/> may hold <c>{{Key}}</c> tokens.</summary>
public sealed class CodeElement : CardElement
{
    public CodeSymbology Symbology { get; set; } = CodeSymbology.QrCode;
    public string Value { get; set; } = "";
    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.M;

    /// <summary>Blank margin around the code, in modules (bar widths for linear codes).</summary>
    public int QuietZoneModules { get; set; } = 4;

    /// <summary>Linear codes only: prints the value under the bars.</summary>
    public bool ShowText { get; set; }

    public string Foreground { get; set; } = "#000000";
    public string Background { get; set; } = "#FFFFFF";

    [JsonIgnore]
    public override string KindLabel => Symbology switch
    {
        CodeSymbology.Code128 => "Code 128",
        CodeSymbology.Code39 => "Code 39",
        _ => "QR code",
    };

    internal override void Normalize()
    {
        base.Normalize();
        Value ??= "";
        Foreground ??= "#000000";
        Background ??= "#FFFFFF";
    }
}

/// <summary>A rectangle, ellipse or line. A null <see cref="Fill"/> or <see cref="Stroke"/> draws none.</summary>
public sealed class ShapeElement : CardElement
{
    public ShapeKind Shape { get; set; } = ShapeKind.Rectangle;
    public string? Fill { get; set; } = "#2459D6";
    public string? Stroke { get; set; }
    public double StrokeWidthMm { get; set; } = 0.3;
    public double CornerRadiusMm { get; set; }

    [JsonIgnore]
    public override string KindLabel => Shape switch
    {
        ShapeKind.Ellipse => "Ellipse",
        ShapeKind.Line => "Line",
        _ => "Rectangle",
    };
}
