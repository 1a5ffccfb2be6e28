/*
 * Builds a new CardElement for a palette tool. A switch picks the element type and its default
 * size in millimetres, then the size is clipped to the document and the element is centred unless
 * a position is given. UniqueName then gives it a layer name not yet used on the target side. A
 * supplied field key becomes the placeholder token or image field; without one, defaults such as
 * Name or ID are used.
 */
using System.Text.RegularExpressions;
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Designer;

/// <summary>Creates default elements for palette tools. Sizes follow the ID-1 card scale.</summary>
public static partial class ElementFactory
{
    public static CardElement Create(ToolKind kind, TemplateDocument doc, CardSide side,
                                     string? fieldKey = null, double? xMm = null, double? yMm = null)
    {
        CardElement el = kind switch
        {
            ToolKind.Text => new TextElement { Text = "Text", Width = 40, Height = 6 },
            ToolKind.FieldText => new TextElement
            {
                Text = Placeholders.Token(fieldKey ?? "Name"), Width = 40, Height = 6, FontSizePt = 10,
                Bold = fieldKey is null,
            },
            ToolKind.Photo => new ImageElement { Source = ImageSource.RecordPhoto, Width = 21, Height = 27, KeepAspect = true },
            ToolKind.Image => new ImageElement { Source = ImageSource.Static, Width = 20, Height = 10, Fit = ImageFit.Fit,
                                                 PlaceholderColor = "#F3F4F6" },
            ToolKind.Signature => new ImageElement { Source = fieldKey is null ? ImageSource.StaticSignature : ImageSource.FieldValue,
                FieldKey = fieldKey, Width = 25, Height = 8, Fit = ImageFit.Fit, PlaceholderColor = null },
            ToolKind.QrCode => new CodeElement { Symbology = CodeSymbology.QrCode, Width = 16, Height = 16, QuietZoneModules = 2,
                                                 Value = Placeholders.Token(fieldKey ?? "ID") },
            ToolKind.Barcode => new CodeElement { Symbology = CodeSymbology.Code128, Width = 40, Height = 10, QuietZoneModules = 10,
                                                  Value = Placeholders.Token(fieldKey ?? "ID") },
            ToolKind.Rectangle => new ShapeElement { Shape = ShapeKind.Rectangle, Width = 20, Height = 10 },
            ToolKind.Circle => new ShapeElement { Shape = ShapeKind.Ellipse, Width = 12, Height = 12 },
            ToolKind.Line => new ShapeElement { Shape = ShapeKind.Line, Width = 30, Height = 1, Fill = null, Stroke = "#111111", StrokeWidthMm = 0.3 },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        // Clipping happens before centring so the centred offsets below are never negative; e.g.
        // on an 85.6 × 53.98 mm document a 40×6 text lands at X 22.8 and Y 24.0 after rounding to
        // 0.1 mm.
        el.Width = Math.Min(el.Width, doc.WidthMm);
        el.Height = Math.Min(el.Height, doc.HeightMm);
        el.X = xMm ?? Math.Round((doc.WidthMm - el.Width) / 2d, 1);
        el.Y = yMm ?? Math.Round((doc.HeightMm - el.Height) / 2d, 1);

        var baseName = kind switch
        {
            ToolKind.FieldText => fieldKey ?? "Field text",
            ToolKind.Signature => "Signature",
            ToolKind.Barcode => "Barcode",
            _ => el.KindLabel,
        };
        el.Name = UniqueName(side, baseName);
        return el;
    }

    /// <summary>
    /// Group 1 lazily takes everything before an optional trailing space and digits, so "Photo 3"
    /// yields "Photo" while "Photo" stays whole.
    /// </summary>
    [GeneratedRegex("^(.*?)(?: (\\d+))?$")]
    private static partial Regex NameWithNumber();

    /// <summary>Returns a layer name not yet used on the side, dropping any trailing number first:
    /// "Name 2" reads better than two identical rows.</summary>
    public static string UniqueName(CardSide side, string baseName)
    {
        // Trimming first lets a name like "Text 2 " still lose its number; only a blank base name
        // leaves the root empty.
        var root = NameWithNumber().Match(baseName.Trim()).Groups[1].Value;
        if (root.Length == 0) root = "Element";
        // Names are compared ignoring case, so an existing "text" blocks "Text". Numbering then
        // counts up from 2 and returns the first free suffix; e.g. with Text and Text 2 taken, the
        // result is Text 3.
        var taken = side.Elements.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(root)) return root;
        for (var i = 2; ; i++)
        {
            var candidate = $"{root} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}
