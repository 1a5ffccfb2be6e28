/*
 * Renders card faces to bitmaps at 300 dpi with CardImageExporter and checks pixels at millimetre
 * positions. Pixels supplies the sample CR80 document and a render context whose placeholders
 * resolve from a given id and name. It also maps millimetres to pixels from the bitmap width over
 * 85.6 mm, reads colours, counts dark or reddish pixels and decodes codes with ZXing. The tests
 * cover each element kind on both faces, code values a symbology cannot hold, an element whose
 * file lookup throws, and the evaluation watermark. Render problems are collected in the context's
 * Issues list instead of being thrown.
 */
using SkiaSharp;
using ZXing;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Templates;
using GarnoTra.Rendering;

namespace GarnoTra.Tests.Rendering;

public class CardRenderingTests
{
    /// <summary>
    /// At 300 dpi, 85.6 mm is 85.6 / 25.4 × 300 ≈ 1011 px and 53.98 mm ≈ 638 px, the bitmap size
    /// asserted below.
    /// </summary>
    private const double Dpi = 300;

    [Fact]
    public void Every_element_kind_is_drawn_where_it_stands_on_front_and_back()
    {
        using var dir = new TempDir();
        File.WriteAllBytes(dir.File("logo.png"), Pixels.TwoColourPng(SKColors.Lime, SKColors.Blue));
        var doc = Pixels.SampleDocument();
        var ctx = Pixels.Context(dir);

        using var front = CardImageExporter.RenderBitmap(doc, CardFace.Front, Dpi, ctx);
        Assert.Equal((1011, 638), (front.Width, front.Height));
        // Each sample point sits inside a box of the sample document: (12, 6) lies in the bar
        // spanning 2–22 × 2–10 mm, and the logo spans 2–18 mm across, so 5 mm hits its left half
        // and 15 mm its right.
        Assert.Equal(SKColors.Red, Pixels.At(front, 12, 6));             // shape
        Assert.Equal(SKColors.Lime, Pixels.At(front, 5, 22));            // image, left half
        Assert.Equal(SKColors.Blue, Pixels.At(front, 15, 22));           // image, right half
        Assert.True(Pixels.CountDark(front, 25, 2, 58, 10) > 300);       // text
        // (60, 48) is below every front element, so only the white default background shows there.
        Assert.Equal(SKColors.White, Pixels.At(front, 60, 48));          // nothing there
        // The QR value "{{ID}}|{{Name}}" is filled from the context's default id and name.
        Assert.Equal("E-1001|Ann Lee", Pixels.Decode(front, 22, 14, 24, 24, BarcodeFormat.QR_CODE));
        Assert.Equal("E-1001", Pixels.Decode(front, 48, 14, 36, 14, BarcodeFormat.CODE_128));

        using var back = CardImageExporter.RenderBitmap(doc, CardFace.Back, Dpi, ctx);
        Assert.Equal(SKColors.Navy, Pixels.At(back, 2, 2));              // background
        // (42.8, 27) is the centre of the ellipse spanning 32.8–52.8 × 17–37 mm.
        Assert.Equal(SKColors.Yellow, Pixels.At(back, 42.8, 27));        // ellipse
        Assert.Empty(ctx.Issues);
    }

    [Fact]
    public void Bad_code_values_are_refused_and_reported_as_render_issues()
    {
        // Validate returns null for an acceptable value and a message otherwise; Code 39 has no
        // lower-case letters, so the message names the offending 'a'.
        Assert.Null(CodeEncoder.Validate(CodeSymbology.Code39, "AB-12 $/+%."));
        Assert.Contains("'a'", CodeEncoder.Validate(CodeSymbology.Code39, "ab#1"));
        // Code 128 cannot carry "ë", and 3000 characters exceed QR capacity.
        Assert.NotNull(CodeEncoder.Validate(CodeSymbology.Code128, "Zoë"));
        Assert.NotNull(CodeEncoder.Validate(CodeSymbology.QrCode, new string('x', 3000)));
        var qr = CodeEncoder.Encode(CodeSymbology.QrCode, "HELLO", QrErrorCorrection.M);
        // "HELLO" fits the smallest QR version at level M, a 21 × 21 matrix.
        Assert.Equal((21, 21, false), (qr.Width, qr.Height, qr.IsLinear));
        // Finder pattern corner: dark, no quiet zone in the matrix.
        Assert.True(qr[0, 0] && qr[6, 6] && !qr[7, 7]);
        var bars = CodeEncoder.Encode(CodeSymbology.Code39, "A1", QrErrorCorrection.M);
        // A linear code is a matrix one row high, and a Code 39 symbol starts with a bar, so its
        // first module is dark.
        Assert.True(bars.IsLinear && bars.Height == 1 && bars[0, 0]);

        var doc = TemplateDocument.Create("Codes", CardSize.Cr80);
        doc.Front.Elements.Add(new CodeElement { Name = "Badge code", Symbology = CodeSymbology.Code39, Value = "{{ID}}", X = 5, Y = 5, Width = 60, Height = 15 });
        // The id "ab#1" fails Code 39 validation, so the element is reported instead of drawn.
        var ctx = Pixels.Context(null, id: "ab#1");
        using var bitmap = CardImageExporter.RenderBitmap(doc, CardFace.Front, Dpi, ctx);

        var issue = Assert.Single(ctx.Issues);
        Assert.Equal((RenderIssueKind.InvalidCodeValue, "Badge code", CardFace.Front), (issue.Kind, issue.ElementName, issue.Face));
        // No dark pixels inside the code's box shows that nothing was drawn.
        Assert.Equal(0, Pixels.CountDark(bitmap, 5, 5, 60, 15));
    }

    [Fact]
    public void An_element_that_fails_to_draw_leaves_the_next_one_unturned_and_opaque()
    {
        var doc = TemplateDocument.Create("Broken logo", CardSize.Cr80);
        // If this element's rotation and half opacity stayed on the canvas after its draw threw,
        // the red bar below would come out turned or faded instead of pure red.
        doc.Front.Elements.Add(new ImageElement { Name = "Logo", Source = ImageSource.Static, ImagePath = "logo.png", Rotation = 90, Opacity = 0.5, X = 2, Y = 2, Width = 10, Height = 10 });
        doc.Front.Elements.Add(new ShapeElement { Name = "Bar", X = 40, Y = 20, Width = 30, Height = 6, Fill = "#FF0000" });
        // ResolveFile throws for every path, so the logo can never load.
        var ctx = new RenderContext { PixelsPerMm = RenderContext.PixelsPerMmFromDpi(Dpi), ResolveFile = _ => throw new IOException("the share is offline") };

        using var bitmap = CardImageExporter.RenderBitmap(doc, CardFace.Front, Dpi, ctx);

        Assert.Equal("Logo", Assert.Single(ctx.Issues).ElementName);
        // (65, 23) lies inside the bar spanning 40–70 × 20–26 mm.
        Assert.Equal(SKColors.Red, Pixels.At(bitmap, 65, 23));
    }

    [Fact]
    public void The_evaluation_watermark_is_drawn_over_the_card()
    {
        var doc = TemplateDocument.Create("Plain", CardSize.Cr80);
        using var plain = CardImageExporter.RenderBitmap(doc, CardFace.Front, Dpi, Pixels.Context(null));
        using var marked = CardImageExporter.RenderBitmap(doc, CardFace.Front, Dpi,
            new RenderContext { PixelsPerMm = RenderContext.PixelsPerMmFromDpi(Dpi), Watermark = LicenseInfo.WatermarkText });

        // A blank white card has no reddish pixels, so those found in the marked render come from
        // the watermark.
        Assert.Equal(0, Pixels.CountReddish(plain));
        Assert.True(Pixels.CountReddish(marked) > 2000);
    }
}

/// <summary>Pixel helpers and the sample card shared by the rendering, export and print tests.</summary>
internal static class Pixels
{
    /// <summary>
    /// Builds the shared two-sided CR80 card: a front with a red bar, bold name text, a stretched
    /// static logo, a QR code and a Code 128 barcode, and a back with a navy background and a
    /// yellow circle. The pixel positions in the tests are read against these boxes.
    /// </summary>
    public static TemplateDocument SampleDocument()
    {
        var doc = TemplateDocument.Create("Staff card", CardSize.Cr80);
        doc.HasBack = true;
        doc.Front.Elements.AddRange(
        [
            new ShapeElement { Name = "Bar", X = 2, Y = 2, Width = 20, Height = 8, Fill = "#FF0000" },
            new TextElement { Name = "Name", Text = "{{Name}}", X = 25, Y = 2, Width = 58, Height = 10, FontSizePt = 20, Bold = true },
            new ImageElement { Name = "Logo", Source = ImageSource.Static, ImagePath = "logo.png", Fit = ImageFit.Stretch, X = 2, Y = 14, Width = 16, Height = 16 },
            new CodeElement { Name = "QR", Value = "{{ID}}|{{Name}}", X = 22, Y = 14, Width = 24, Height = 24 },
            new CodeElement { Name = "Barcode", Symbology = CodeSymbology.Code128, Value = "{{ID}}", X = 48, Y = 14, Width = 36, Height = 14 },
        ]);
        doc.Back.Background.Color = "#000080";
        doc.Back.Elements.Add(new ShapeElement { Name = "Dot", Shape = ShapeKind.Ellipse, X = 32.8, Y = 17, Width = 20, Height = 20, Fill = "#FFFF00" });
        return doc;
    }

    /// <summary>
    /// Placeholders read the given id and name; ResolveFile maps a relative path into the temp
    /// folder, or yields null when no folder is given.
    /// </summary>
    public static RenderContext Context(TempDir? dir, string id = "E-1001", string name = "Ann Lee") => new()
    {
        Record = new PlaceholderContext(new Dictionary<string, string?>(), id, name),
        PixelsPerMm = RenderContext.PixelsPerMmFromDpi(300),
        ResolveFile = p => dir?.File(p),
        Images = new ImageCache(8, 1024),
    };

    /// <summary>A 20 × 20 PNG, left half one colour, right half the other.</summary>
    public static byte[] TwoColourPng(SKColor left, SKColor right)
    {
        using var bitmap = new SKBitmap(20, 20);
        // Columns 0–9 take the left colour and columns 10–19 the right.
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
                bitmap.SetPixel(x, y, x < 10 ? left : right);
        return CardImageExporter.EncodePng(bitmap);
    }

    /// <summary>
    /// Converts both millimetre coordinates with Px and reads that pixel.
    /// </summary>
    public static SKColor At(SKBitmap b, double xMm, double yMm) => b.GetPixel(Px(b, xMm), Px(b, yMm));

    /// <summary>
    /// A pixel counts as dark when its three channels sum to less than 200 out of 765.
    /// </summary>
    public static int CountDark(SKBitmap b, double xMm, double yMm, double wMm, double hMm) =>
        Count(b, xMm, yMm, wMm, hMm, c => c.Red + c.Green + c.Blue < 200);

    /// <summary>Pixels with a clear red cast, as the translucent red watermark leaves on white.</summary>
    public static int CountReddish(SKBitmap b) => Count(b, 0, 0, b.Width / Ppm(b), b.Height / Ppm(b), c => c.Red - c.Green > 25 && c.Red - c.Blue > 25);

    /// <summary>Reads the code inside a millimetre box of the card, or null when none is found.</summary>
    public static string? Decode(SKBitmap b, double xMm, double yMm, double wMm, double hMm, BarcodeFormat format)
    {
        // The millimetre box becomes a pixel rectangle, copied into a new RGBA bitmap so its bytes
        // match the RGBA32 layout ZXing is told to expect.
        var src = new SKRectI(Px(b, xMm), Px(b, yMm), Px(b, xMm + wMm), Px(b, yMm + hMm));
        using var part = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(part))
            canvas.DrawBitmap(b, src, new SKRect(0, 0, src.Width, src.Height));
        // Limiting ZXing to the one expected format keeps it from reporting a different symbology,
        // and TryHarder makes it search the small crop more thoroughly.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [format], TryHarder = true } };
        return reader.Decode(new RGBLuminanceSource(part.Bytes, part.Width, part.Height, RGBLuminanceSource.BitmapFormat.RGBA32))?.Text;
    }

    /// <summary>
    /// Pixels per millimetre come from the bitmap width over the 85.6 mm card width, so every
    /// helper assumes a landscape CR80 card; at 300 dpi that is 1011 / 85.6 ≈ 11.81.
    /// </summary>
    private static double Ppm(SKBitmap b) => b.Width / 85.6;

    /// <summary>
    /// Rounds to the nearest pixel: 12 mm × 11.81 ≈ 141.7 gives 142.
    /// </summary>
    private static int Px(SKBitmap b, double mm) => (int)Math.Round(mm * Ppm(b));

    private static int Count(SKBitmap b, double xMm, double yMm, double wMm, double hMm, Func<SKColor, bool> test)
    {
        int n = 0;
        // Only the far edges are clamped to the bitmap, so a box running past the right or bottom
        // edge is counted up to the edge.
        for (int y = Px(b, yMm); y < Math.Min(b.Height, Px(b, yMm + hMm)); y++)
            for (int x = Px(b, xMm); x < Math.Min(b.Width, Px(b, xMm + wMm)); x++)
                if (test(b.GetPixel(x, y))) n++;
        return n;
    }
}
