using System.Globalization;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Printing;

/// <summary>
/// A generated template for measuring printer scale and offset.
/// </summary>
public static class CalibrationCard
{
    /// <summary>Millimetres from the card edge to the outer test box line.</summary>
    public const double BoxInsetMm = 1;

    /// <summary>Length of the reference bar.</summary>
    public const double ReferenceBarMm = 50;

    public const string PrinterKey = "Printer";
    public const string DpiKey = "Dpi";
    public const string OffsetKey = "Offset";
    public const string DateKey = "Date";
    public const string DefaultTitle = "GarnoTra printer test";

    /// <param name="title">Text of the title line.</param>
    public static TemplateDocument Create(string title = DefaultTitle)
    {
        // The CR80 size fixes width and height; every position below is derived from them.
        var document = TemplateDocument.Create("Printer test card", CardSize.Cr80);
        document.Front.Background.Color = "#FFFFFF";

        var width = document.WidthMm;
        var height = document.HeightMm;

        var front = document.Front.Elements;

        // Outer box, inset so a full-bleed print still shows all four edges.
        front.Add(new ShapeElement
        {
            Name = "Inset box",
            X = BoxInsetMm, Y = BoxInsetMm,
            Width = width - 2 * BoxInsetMm, Height = height - 2 * BoxInsetMm,
            Fill = null, Stroke = "#000000", StrokeWidthMm = 0.25,
        });

        // Alignment ticks every 5 mm along the top and left edges.
        for (var x = 5; x < width - 2 * BoxInsetMm; x += 5)
            front.Add(Bar($"Tick top {x}", x - 0.1, 0, 0.2, x % 10 == 0 ? 4 : 2));
        // Ticks stop short of the far inset line; with a 54 mm high card the left ticks run 5 to
        // 50, longer at each 10 mm.
        for (var y = 5; y < height - 2 * BoxInsetMm; y += 5)
            front.Add(Bar($"Tick left {y}", 0, y - 0.1, y % 10 == 0 ? 4 : 2, 0.2));

        // Centre cross: reads which axis is off and by how much.
        front.Add(Bar("Centre H", width / 2 - 3, height / 2 - 0.1, 6, 0.2));
        // Bars are offset by half their thickness so each line is centred on the exact coordinate
        // it marks.
        front.Add(Bar("Centre V", width / 2 - 0.1, height / 2 - 3, 0.2, 6));

        // Printer identification, taken from the calibration record so a photographed or
        // scanned test card shows what was actually measured.
        front.Add(new TextElement
        {
            Name = "Title",
            X = 6, Y = 5, Width = 56, Height = 5,
            Text = title,
            FontSizePt = 9, Bold = true,
            Overflow = TextOverflow.Shrink,
        });
        // Token values come from Values; the date and DPI use the invariant culture so the card
        // reads the same on any locale.
        front.Add(new TextElement
        {
            Name = "Details",
            X = 6, Y = 10.5, Width = 56, Height = 12,
            Text = $"{Placeholders.Token(PrinterKey)}\n{Placeholders.Token(DpiKey)} DPI · offset {Placeholders.Token(OffsetKey)}\n{Placeholders.Token(DateKey)}",
            FontSizePt = 6.5, Color = "#333333",
            Overflow = TextOverflow.Shrink, MinFontSizePt = 4,
        });

        // QR code carrying the DPI placeholder.
        front.Add(new CodeElement
        {
            Name = "QR",
            X = width - 20, Y = 5, Width = 15, Height = 15,
            Value = "GARNOTRA TEST " + Placeholders.Token(DpiKey),
            ErrorCorrection = QrErrorCorrection.Medium,
        });

        // Colour patches, one per basic channel, to catch a head that is not printing in full.
        var colours = new[] { "#00FFFF", "#FF00FF", "#FFFF00", "#000000", "#FF0000", "#00C000", "#0000FF" };
        // Patches sit 7 mm apart with 5 mm width, so seven span from 6 to 53 mm, inside the box.
        for (var i = 0; i < colours.Length; i++)
            front.Add(new ShapeElement
            {
                Name = $"Colour {i + 1}",
                X = 6 + i * 7, Y = 33, Width = 5, Height = 5,
                Fill = colours[i],
            });

        // A centred 50 mm reference bar with end caps, for measuring print scale.
        var barX = (width - ReferenceBarMm) / 2;
        // The bar is centred horizontally; for a card width w it starts at (w − 50) / 2.
        front.Add(Bar("50 mm bar", barX, 44, ReferenceBarMm, 0.3));
        // End caps are 2.3 mm tall from 43 mm, enclosing the 0.3 mm bar at 44 mm, and the right
        // cap sits inside the 50 mm length.
        front.Add(Bar("50 mm cap L", barX, 43, 0.2, 2.3));
        front.Add(Bar("50 mm cap R", barX + ReferenceBarMm - 0.2, 43, 0.2, 2.3));
        front.Add(new TextElement
        {
            Name = "50 mm label",
            X = barX, Y = 45.2, Width = ReferenceBarMm, Height = 3.5,
            Text = $"{ReferenceBarMm:0} mm · box {width - 2 * BoxInsetMm:0.0#} × {height - 2 * BoxInsetMm:0.0#} mm",
            FontSizePt = 6,
            Align = TextAlign.Center,
            Color = "#333333",
        });

        return document;
    }

    /// <summary>The placeholder values for a calibration record.</summary>
    public static PlaceholderContext Values(string printer, int dpi, string offset, DateTime when) => new(
        new Dictionary<string, string>
        {
            [PrinterKey] = printer,
            [DpiKey] = dpi.ToString(CultureInfo.InvariantCulture),
            [OffsetKey] = offset,
            [DateKey] = when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        });

    /// <summary>
    /// Filled with no stroke, so the drawn size equals the given size and measurements stay exact.
    /// </summary>
    private static ShapeElement Bar(string name, double x, double y, double width, double height) => new()
    {
        Name = name, X = x, Y = y, Width = width, Height = height,
        Fill = "#000000", Stroke = null,
    };
}
