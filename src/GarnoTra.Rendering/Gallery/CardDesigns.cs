/*
 * Defines the built-in gallery card designs and turns them into working documents or preview PNGs.
 * Each design pairs a layout callback with one or two SkiaSharp drawing callbacks. The layout
 * callback adds text, photo, logo, shape and code elements to each side, and the drawing callbacks
 * paint the background art. Single-sided designs pass hasBack: false and a null back callback.
 * MaterializeAsync replaces each side's design-art: background with an imported PNG rendered by
 * the design. RenderPreviewPng keeps the marker and resolves it through a temp cache that is
 * written via WriteAtomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Gallery;

/// <summary>
/// Card design templates for the welcome-screen gallery. Each design is a front/back layout with editable text and logo
/// labels, pixel-drawn backdrops (no image assets, so installs stay small) and a photo/QR/barcode area.
/// </summary>
public static class CardDesigns
{
    /// <summary>Sample record used for gallery previews.</summary>
    public static PlaceholderContext SampleRecord { get; } = new(
        new Dictionary<string, string?>
        {
            ["Name"] = "Meera Kapoor", ["Designation"] = "HR Manager", ["Department"] = "Human Resources",
            ["BloodGroup"] = "A+", ["Phone"] = "+91 90000 11111", ["ValidUntil"] = "31-03-2027", ["Address"] = "12, Sample Street, Sampletown 600000"
        },
        "EMP002", "Meera Kapoor");

    public const string CompanyText = "YOUR COMPANY NAME";
    /// <summary>
    /// The lines are separated by \n, and each design that uses this text places it in an element
    /// created with wrap: true, which also top-aligns it.
    /// </summary>
    private const string ReturnText = "If found, please return to:\nYOUR COMPANY NAME\nStreet address, City – PIN\nPhone: +91 00000 00000";

    /// <summary>
    /// The list is built once when the class initialises, calling each design factory a single
    /// time. Find returns the first entry whose Id matches exactly, or null for an unknown id.
    /// </summary>
    public static IReadOnlyList<CardDesign> All { get; } =
    [
        CorporateBlue(),
        ModernWave(),
        ExecutiveDark(),
        MinimalOrange(),
        CampusPortrait(),
        VisitorPass()
    ];

    /// <summary>Finds a design by id (used when restoring a saved Work so its art keeps rendering).</summary>
    public static CardDesign? Find(string id) => All.FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Materialises a design for use as a working document: the design draws its background side as a transient
    /// <c>design-art:</c> path, and this renders that art to files and rewrites the path through
    /// <paramref name="importFile"/>.
    /// </summary>
    public static async Task MaterializeAsync(CardDesign design, TemplateDocument doc, Func<string, Task<string>> importFile)
    {
        // Each call gets its own GUID-named folder under the shared GarnoTra-designs temp root, so
        // concurrent materialisations never write into the same folder.
        string temp = Path.Combine(Path.GetTempPath(), "GarnoTra-designs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // Both faces are visited even for single-sided designs. A face whose background is not
            // a design-art: marker is skipped and left as it is.
            foreach (var face in new[] { CardFace.Front, CardFace.Back })
            {
                var side = doc.Side(face);
                // The pattern both null-checks ImagePath and binds it to marker. The ordinal
                // StartsWith keeps the prefix test independent of culture.
                if (side.Background.ImagePath is not { } marker || !marker.StartsWith("design-art:", StringComparison.Ordinal))
                    continue;
                // Art is rendered with 300 here, twice the 150 that the preview cache passes.
                byte[]? png = design.RenderArt(face, 300);
                if (png == null)
                {
                    // When the design yields no art for this face, the marker is cleared rather
                    // than left as an unresolved design-art: path in the document.
                    side.Background.ImagePath = null;
                    continue;
                }
                // The file name is the design id plus front or back, for example
                // corporate-blue-front.png; the per-call folder keeps it unique.
                string file = Path.Combine(temp, design.Id + "-" + (face == CardFace.Front ? "front" : "back") + ".png");
                await File.WriteAllBytesAsync(file, png);
                // importFile must finish reading or copying the file before its task completes,
                // because the whole temp folder is deleted in the finally block. The path it
                // returns replaces the marker.
                side.Background.ImagePath = await importFile(file);
            }
        }
        finally
        {
            // Deletion runs even if rendering or importing throws. Only IOException is caught, so
            // any other exception from Delete still propagates.
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { /* temp dir can be swept by the OS */ }
        }
    }

    /// <summary>
    /// Renders a design side to PNG for previews. The design art is resolved from files (each side cached as a PNG
    /// under the temp dir) together with a sample photo and the sample record.
    /// </summary>
    public static byte[] RenderPreviewPng(CardDesign design, CardFace face, double dpi = 100)
    {
        // Versioned cache folder so design-art changes don't show stale thumbnails.
        string cache = Path.Combine(Path.GetTempPath(), "GarnoTra-designs", "preview-v1");
        // Every preview call and every design share this cache folder, and files in it are reused
        // across calls until something deletes them.
        Directory.CreateDirectory(cache);
        string samplePhoto = Path.Combine(cache, "sample-photo.png");
        // The sample avatar is written only when missing; later calls reuse it as the photo for
        // every design's preview.
        if (!File.Exists(samplePhoto))
            WriteAtomic(samplePhoto, DesignArt.SampleAvatarPng());

        // Each preview builds a fresh document from the design's layout, so previews never touch a
        // user's working document; its background paths go through ResolveFile below.
        var doc = design.CreateDocument();
        var ctx = new RenderContext
        {
            Record = SampleRecord,
            PhotoPath = samplePhoto,
            ResolveFile = path =>
            {
                // Any path without the design-art: prefix resolves to null here.
                if (!path.StartsWith("design-art:", StringComparison.Ordinal))
                    return null;
                // The cache file is picked from the design id and the face passed to this call,
                // not from the rest of the marker text. Its name has no dpi in it, so previews at
                // any dpi reuse art rendered at 150.
                string file = Path.Combine(cache, design.Id + "-" + (face == CardFace.Front ? "front" : "back") + ".png");
                // Art is rendered only on a cache miss. If RenderArt returns null nothing is
                // written, and the check below then yields null.
                if (!File.Exists(file) && design.RenderArt(face, 150) is { } png)
                    WriteAtomic(file, png);
                // Existence is tested again because the file can still be missing after a null
                // render.
                return File.Exists(file) ? file : null;
            },
            PixelsPerMm = RenderContext.PixelsPerMmFromDpi(dpi),
            RoundCorners = true
        };
        // The bitmap is disposed when the method returns, after EncodePng has copied it into the
        // returned byte array.
        using var bmp = CardImageExporter.RenderBitmap(doc, face, dpi, ctx);
        return CardImageExporter.EncodePng(bmp);
    }

    /// <summary>
    /// Writes the bytes to a uniquely named sibling file and then moves that over the target with
    /// overwrite. Readers of the target therefore see the previous file or the complete new one,
    /// and two callers racing on the same cache entry each move in a full PNG.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        // The temp name sits in the target's own directory, so the move stays within one folder,
        // and the GUID stops parallel writers from sharing a temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    // ------------------------------------------------------------------------------------------------
    // Element helpers
    // ------------------------------------------------------------------------------------------------

    private static TextElement Text(string name, double x, double y, double w, double h, string text, double pt, string colour,
        bool bold = false, TextAlign align = TextAlign.Left, bool wrap = false) => new()
    {
        Name = name, X = x, Y = y, Width = w, Height = h, Text = text,
        FontSizePt = pt, MinFontSizePt = Math.Min(5, pt), Color = colour, Bold = bold, Align = align,
        Wrap = wrap, VerticalAlign = wrap ? VerticalAlign.Top : VerticalAlign.Middle, Overflow = TextOverflow.ShrinkToFit
    };

    /// <summary>
    /// Photos fill and crop their box with a fixed FocusY of 0.3 and a fixed placeholder colour. A
    /// radius of half the side, as ModernWave and VisitorPass pass, gives a round photo.
    /// </summary>
    private static ImageElement Photo(double x, double y, double w, double h, double radius = 0, string? border = null, double borderWidth = 0) => new()
    {
        Name = "Photo", X = x, Y = y, Width = w, Height = h, Source = ImageSource.Photo, Fit = ImageFit.FillCrop, FocusY = 0.3,
        CornerRadiusMm = radius, BorderColor = border, BorderWidthMm = borderWidth, PlaceholderColor = "#E2E8F0"
    };

    /// <summary>
    /// Logos keep their aspect with Uniform fit and, unlike photos, get a null placeholder colour.
    /// </summary>
    private static ImageElement Logo(double x, double y, double w, double h) => new()
    {
        Name = "Logo", X = x, Y = y, Width = w, Height = h, Source = ImageSource.Logo, Fit = ImageFit.Uniform, PlaceholderColor = null
    };

    /// <summary>
    /// Shapes never have a stroke. The 0.25 to 0.5 high ones act as dividers and signature rules,
    /// and the larger ones are white panels behind codes.
    /// </summary>
    private static ShapeElement Rect(string name, double x, double y, double w, double h, string fill, double radius = 0) => new()
    {
        Name = name, X = x, Y = y, Width = w, Height = h, Fill = fill, Stroke = null, CornerRadiusMm = radius
    };

    /// <summary>
    /// Every QR code encodes the {{ID}} placeholder at error-correction level M with a two-module
    /// quiet zone. Each design passes the default colours explicitly.
    /// </summary>
    private static CodeElement Qr(double x, double y, double size, string fg = "#0F172A", string bg = "#FFFFFF") => new()
    {
        Name = "QR code", X = x, Y = y, Width = size, Height = size, Symbology = CodeSymbology.QrCode, Value = "{{ID}}",
        ErrorCorrection = QrErrorCorrection.M, Foreground = fg, Background = bg, QuietZoneModules = 2
    };

    /// <summary>
    /// Barcodes also encode {{ID}}, as Code 128 with the human-readable text shown.
    /// </summary>
    private static CodeElement Barcode(double x, double y, double w, double h) => new()
    {
        Name = "Barcode", X = x, Y = y, Width = w, Height = h, Symbology = CodeSymbology.Code128, Value = "{{ID}}", ShowText = true
    };

    // ------------------------------------------------------------------------------------------------
    // Corporate Blue - landscape CR80 employee card. Front: gradient header + photo + details + QR. Back: white.
    // ------------------------------------------------------------------------------------------------

    private static CardDesign CorporateBlue() => new("corporate-blue", "Corporate Blue",
        "Classic company ID: blue header, photo, details and QR code.",
        CardOrientation.Landscape, hasBack: true,
        e =>
        {
            // The layout callback fills the Front and Back element lists in millimetres; the art
            // callbacks below use matching numbers for the header and the photo area.
            var f = e.Front.Elements;
            // The logo spans 2.2 to 11.2 down, inside the 13-high header band that the front art
            // draws.
            f.Add(Logo(3.5, 2.2, 9, 9));
            // Text sets a minimum size of Math.Min(5, pt), so with ShrinkToFit this 10 pt name can
            // shrink to 5 pt in its 52 mm box. A label already under 5 pt keeps its own size as
            // the floor.
            f.Add(Text("Company", 14, 2.4, 52, 5, CompanyText, 10, "#FFFFFF", bold: true));
            f.Add(Text("Card title", 14, 7.2, 52, 3.8, "EMPLOYEE IDENTITY CARD", 6, "#DBEAFE"));

            // The photo covers 4 to 26 across and 16 to 44.5 down, inside the pale rounded area
            // (2.5 to 27.5, 14.5 to 46) of the front art, with a 1.5 margin on each side.
            f.Add(Photo(4, 16, 22, 28.5, radius: 1.5, border: "#FFFFFF", borderWidth: 0.8));

            f.Add(Text("Name", 29, 16, 37, 6, "{{Name}}", 11.5, "#0F172A", bold: true));
            f.Add(Text("Designation", 29, 22, 37, 4.5, "{{Designation}}", 7.5, "#1D4ED8", bold: true));
            // The two arrays are parallel. Each index yields a grey label element, named with "
            // label" appended, and a bold merged value element named by the label text.
            string[] fieldLabels = ["ID No", "Dept", "Blood", "Valid"];
            string[] fieldMerges = ["{{ID}}", "{{Department}}", "{{BloodGroup}}", "{{ValidUntil}}"];
            // Rows start at 28 and step by 4, giving 28, 32, 36 and 40, so the last 3.6-high row
            // ends at 43.6. The value column (39.5 to 65.5) stops short of the QR at 67.5.
            double fy = 28;
            for (int i = 0; i < 4; i++)
            {
                f.Add(Text(fieldLabels[i] + " label", 29, fy, 10, 3.6, fieldLabels[i], 5.8, "#64748B"));
                f.Add(Text(fieldLabels[i], 39.5, fy, 26, 3.6, fieldMerges[i], 6.5, "#0F172A", bold: true));
                fy += 4;
            }

            // The QR spans 67.5 to 82.5 across and 26.5 to 41.5 down, beside the field rows.
            f.Add(Qr(67.5, 26.5, 15, "#0F172A", "#FFFFFF"));

            var b = e.Back.Elements;
            // The white title at 1.8 to 7.3 down sits inside the 9-high blue header of the back
            // art.
            b.Add(Text("Back title", 4, 1.8, 77.6, 5.5, "TERMS OF USE", 7.5, "#FFFFFF", bold: true, align: TextAlign.Center));
            b.Add(Text("Terms", 6, 11, 73.6, 11.5, "This card is the property of the company and must be worn at all times on company premises. It is not transferable.", 6, "#334155", align: TextAlign.Center, wrap: true));
            b.Add(Text("Return to", 6, 23, 73.6, 11, ReturnText, 6, "#0F172A", align: TextAlign.Center, wrap: true));
            // The barcode spans 5 to 47, leaving the right side free for the signature rule and
            // caption at 55 to 80.
            b.Add(Barcode(5, 36.5, 42, 11.5));
            // A 0.25-high rectangle serves as the signature rule; it ends at 44.85, and the
            // caption starts 0.35 below it at 45.2.
            b.Add(Rect("Signature line", 55, 44.6, 25, 0.25, "#94A3B8"));
            b.Add(Text("Signature", 55, 45.2, 25, 3, "Authorised Signatory", 5.2, "#64748B", align: TextAlign.Center));
        },
        (cv, w, h) =>
        {
            // Header band with slanted light beams against the navy-to-blue gradient.
            using (var sweep = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 13),
                       DesignArt.C("#1E3A8A"), DesignArt.C("#2563EB")))
                cv.DrawRect(0, 0, w, 13, sweep);
            // Both beams are translucent white quadrilaterals with top and bottom edges at 0 and
            // 13, the header height, so they end on the band's lower edge. The corners are
            // fractions of w so the beams scale with the width, and the second beam is fainter
            // (alpha 18 against 28).
            using (var beam = DesignArt.Fill(DesignArt.C("#FFFFFF").WithAlpha(28)))
                DesignArt.Polygon(cv, beam, (w * 0.56f, 0), (w * 0.72f, 0), (w * 0.62f, 13), (w * 0.46f, 13));
            using (var beam = DesignArt.Fill(DesignArt.C("#FFFFFF").WithAlpha(18)))
                DesignArt.Polygon(cv, beam, (w * 0.76f, 0), (w * 0.82f, 0), (w * 0.72f, 13), (w * 0.66f, 13));
            // Accent band along the bottom edge.
            using (var accent = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0),
                       DesignArt.C("#1E3A8A"), DesignArt.C("#38BDF8")))
                cv.DrawRect(0, h - 2.2f, w, 2.2f, accent);
            // Pale photo area echoing the header colour.
            using (var area = DesignArt.Fill(DesignArt.C("#EFF6FF")))
                cv.DrawRoundRect(new SkiaSharp.SKRect(2.5f, 14.5f, 27.5f, 46f), 2f, 2f, area);
        },
        (cv, w, h) =>
        {
            // The back header is 9 high, shorter than the front's 13, but uses the same gradient
            // stops; the bottom accent band repeats the front's.
            using (var header = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 9),
                       DesignArt.C("#1E3A8A"), DesignArt.C("#2563EB")))
                cv.DrawRect(0, 0, w, 9, header);
            using (var accent = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0),
                       DesignArt.C("#1E3A8A"), DesignArt.C("#38BDF8")))
                cv.DrawRect(0, h - 2.2f, w, 2.2f, accent);
        });

    // ------------------------------------------------------------------------------------------------
    // Modern Wave - portrait CR80. Teal wave + round photo on white. Back: teal gradient.
    // ------------------------------------------------------------------------------------------------

    private static CardDesign ModernWave() => new("modern-wave", "Modern Wave",
        "Portrait card with a teal wave and a round photo.",
        CardOrientation.Portrait, hasBack: true,
        e =>
        {
            // cw is the card width in millimetres. Centred items start at (cw - size) / 2, for
            // example the 27-wide photo at (cw - 27) / 2.
            double cw = e.WidthMm;
            var f = e.Front.Elements;
            f.Add(Logo(3.5, 3, 8, 8));
            f.Add(Text("Company", 12.5, 3.8, cw - 15, 5, CompanyText, 8.5, "#FFFFFF", bold: true));

            // Radius 13.5 is half of the 27 side, making the photo a circle with a white ring.
            f.Add(Photo((cw - 27) / 2, 17, 27, 27, radius: 13.5, border: "#FFFFFF", borderWidth: 1.2));

            f.Add(Text("Name", 3, 46.5, cw - 6, 6, "{{Name}}", 11.5, "#0F172A", bold: true, align: TextAlign.Center));
            f.Add(Text("Designation", 3, 52.6, cw - 6, 4.5, "{{Designation}}", 7.5, "#0F766E", bold: true, align: TextAlign.Center));
            // The 12-wide divider starts at cw / 2 - 6, so it is centred. At 57.8 to 58.3 down it
            // lies between the designation (ends 57.1) and the ID line (starts 59.5).
            f.Add(Rect("Divider", cw / 2 - 6, 57.8, 12, 0.5, "#14B8A6", 0.25));
            f.Add(Text("ID", 3, 59.5, cw - 6, 4, "ID  {{ID}}", 7, "#0F172A", bold: true, align: TextAlign.Center));
            f.Add(Text("Department", 3, 63.4, cw - 6, 3.8, "{{Department}}", 6.3, "#475569", align: TextAlign.Center));

            f.Add(Qr((cw - 14) / 2, 68, 14, "#0F172A", "#FFFFFF"));

            var b = e.Back.Elements;
            b.Add(Text("Back title", 4, 6, cw - 8, 5, "CARD HOLDER DETAILS", 7.5, "#FFFFFF", bold: true, align: TextAlign.Center));
            b.Add(Text("Details", 5, 13, cw - 10, 20, "Blood group: {{BloodGroup}}\nEmergency: {{Phone}}\nValid until: {{ValidUntil}}", 7, "#F0FDFA", align: TextAlign.Center, wrap: true));
            b.Add(Text("Return to", 5, 33, cw - 10, 15, ReturnText, 6, "#CCFBF1", align: TextAlign.Center, wrap: true));
            // The white panel spans 4 to cw - 4 across and 52 to 72 down. It holds the barcode at
            // 7 to cw - 7 and 55 to 69, a margin of 3 on every side.
            b.Add(Rect("Barcode panel", 4, 52, cw - 8, 20, "#FFFFFF", 2));
            b.Add(Barcode(7, 55, cw - 14, 14));
        },
        (cv, w, h) =>
        {
            // Header wave: a translucent layer behind a solid layer whose bottom edge forms the wave, with a dot grid
            // in the top right corner.
            using (var behind = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0),
                       DesignArt.C("#5EEAD4").WithAlpha(150), DesignArt.C("#22D3EE").WithAlpha(150)))
                DesignArt.TopWave(cv, behind, w, 33, 3.2f);
            // The solid layer is drawn after the translucent one with smaller arguments (29, 2.6
            // against 33, 3.2), so the translucent wave shows only where it reaches past the solid
            // one.
            using (var solid = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 30),
                       DesignArt.C("#0F766E"), DesignArt.C("#06B6D4")))
                DesignArt.TopWave(cv, solid, w, 29, 2.6f);
            // The dot grid is drawn after both wave layers, so it lies on top of them.
            DesignArt.Dots(cv, DesignArt.C("#FFFFFF").WithAlpha(45), w - 13, 13, 4, 3, 2.6f, 0.45f);
            // Teal footer bar.
            using (var bar = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0), DesignArt.C("#0F766E"), DesignArt.C("#06B6D4")))
                cv.DrawRect(0, h - 1.6f, w, 1.6f, bar);
        },
        (cv, w, h) =>
        {
            // Full teal gradient, plus two faint ring accents.
            using (var wash = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, h),
                       DesignArt.C("#0F766E"), DesignArt.C("#0E7490")))
                cv.DrawRect(0, 0, w, h, wash);
            // The paint only strokes outlines. Each circle's centre is a fraction of w and h, so
            // the rings keep their relative place on any card size.
            using (var ring = new SkiaSharp.SKPaint { Color = DesignArt.C("#FFFFFF").WithAlpha(22), Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true })
            {
                cv.DrawCircle(w * 0.95f, h * 0.05f, 16, ring);
                cv.DrawCircle(w * 0.02f, h * 0.62f, 11, ring);
            }
        });

    // ------------------------------------------------------------------------------------------------
    // Executive Dark - navy card with gold/metallic accents, landscape CR80.
    // ------------------------------------------------------------------------------------------------

    private static CardDesign ExecutiveDark() => new("executive-dark", "Executive Dark",
        "Navy and gold, for management and premium badges.",
        CardOrientation.Landscape, hasBack: true,
        e =>
        {
            // The text column runs from 4 to 58 on the left, and the photo takes 61 to 81.5 on the
            // right.
            var f = e.Front.Elements;
            f.Add(Logo(4, 3.5, 8, 8));
            f.Add(Text("Company", 13.5, 4, 45, 4.5, CompanyText, 8.5, "#E5C46B", bold: true));
            f.Add(Text("Card title", 13.5, 8.3, 45, 3.2, "STAFF IDENTITY", 5.5, "#94A3B8"));

            f.Add(Photo(61, 4, 20.5, 26, radius: 1.2, border: "#E5C46B", borderWidth: 0.7));

            f.Add(Text("Name", 4, 17, 54, 7, "{{Name}}", 13, "#F8FAFC", bold: true));
            f.Add(Text("Designation", 4, 24.2, 54, 4.5, "{{Designation}}", 7.8, "#E5C46B", bold: true));
            f.Add(Text("Department", 4, 28.8, 54, 4, "{{Department}}", 6.5, "#94A3B8"));
            f.Add(Text("ID label", 4, 38, 14, 3.4, "EMPLOYEE ID", 5, "#94A3B8"));
            f.Add(Text("ID", 4, 41.4, 30, 4.6, "{{ID}}", 8, "#F8FAFC", bold: true));

            f.Add(Text("Valid label", 34, 38, 22, 3.4, "VALID UNTIL", 5, "#94A3B8"));
            f.Add(Text("Valid", 34, 41.4, 24, 4.6, "{{ValidUntil}}", 7, "#F8FAFC", bold: true));

            // The white panel spans 64.25 to 78.25 and 33 to 47. It frames the 12.5 QR at (65,
            // 33.75) with a 0.75 margin on every side.
            f.Add(Rect("QR panel", 64.25, 33, 14, 14, "#FFFFFF", 1));
            f.Add(Qr(65, 33.75, 12.5, "#0F172A", "#FFFFFF"));

            var b = e.Back.Elements;
            b.Add(Text("Back title", 6, 5, 73.6, 5, CompanyText, 8, "#E5C46B", bold: true, align: TextAlign.Center));
            b.Add(Text("Terms", 8, 12, 69.6, 13, "This card remains the property of the company. If found, please return it to the address below.", 6.2, "#F8FAFC", align: TextAlign.Center, wrap: true));
            b.Add(Text("Address", 8, 25, 69.6, 8, "Street address, City – PIN · +91 00000 00000", 6, "#94A3B8", align: TextAlign.Center, wrap: true));
            // The panel spans 18.8 to 66.8 and 35 to 48.5, framing the barcode with 2 on each side
            // and 1.5 above and below.
            b.Add(Rect("Barcode panel", 18.8, 35, 48, 13.5, "#FFFFFF", 1));
            b.Add(Barcode(20.8, 36.5, 44, 10.5));
        },
        (cv, w, h) =>
        {
            // Diagonal navy gradient + gold accents + a fading gold triangle in the bottom right corner.
            using (var bg = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, h), DesignArt.C("#0B1324"), DesignArt.C("#1E293B")))
                cv.DrawRect(0, 0, w, h, bg);
            // The gold rule spans 4 to 58, the same column as the front text. At 14.2 down it sits
            // between the card title (ends 11.5) and the name (starts 17).
            using (var line = DesignArt.Fill(DesignArt.C("#D4AF37")))
                cv.DrawRect(4, 14.2f, 54, 0.35f, line);
            // The gradient starts at the corner (w, h) and fades to full transparency toward (w -
            // 30, h - 30). It fills a triangle with legs of 34 along the bottom and 22 up the
            // right edge.
            using (var hatch = DesignArt.Gradient(new SkiaSharp.SKPoint(w, h), new SkiaSharp.SKPoint(w - 30, h - 30),
                       DesignArt.C("#D4AF37").WithAlpha(70), DesignArt.C("#D4AF37").WithAlpha(0)))
                DesignArt.Polygon(cv, hatch, (w, h), (w - 34, h), (w, h - 22));
            // This draws a 1.2-wide gold strip along the left edge; the back art draws the same
            // strip on the right at w - 1.2.
            using (var accent = DesignArt.Fill(DesignArt.C("#D4AF37")))
                cv.DrawRect(0, 0, 1.2f, h, accent);
        },
        (cv, w, h) =>
        {
            // Mirror of the front: diagonal navy-to-near-black gradient with a single gold hairline near the top.
            using (var bg = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, h), DesignArt.C("#1E293B"), DesignArt.C("#0B1324")))
                cv.DrawRect(0, 0, w, h, bg);
            // The 30-wide hairline is centred on w / 2 at 10.8 down, just under the back title
            // that spans 5 to 10.
            using (var line = DesignArt.Fill(DesignArt.C("#D4AF37")))
                cv.DrawRect(w / 2 - 15, 10.8f, 30, 0.3f, line);
            using (var accent = DesignArt.Fill(DesignArt.C("#D4AF37")))
                cv.DrawRect(w - 1.2f, 0, 1.2f, h, accent);
        });

    // ------------------------------------------------------------------------------------------------
    // Minimal - white card with a slim orange bar. Front only (single-sided).
    // ------------------------------------------------------------------------------------------------

    private static CardDesign MinimalOrange() => new("minimal-orange", "Minimal",
        "Clean white card with a slim accent bar. Front only.",
        CardOrientation.Landscape, hasBack: false,
        e =>
        {
            // Only Front elements are added, which matches hasBack: false and the null back-art
            // argument. The photo at x 9 clears the 0 to 5 strip that the art paints with its ink
            // bar and accent rule.
            var f = e.Front.Elements;
            f.Add(Photo(9, 9, 21, 27, radius: 0.8));
            f.Add(Text("Company", 34, 6, 38, 4, CompanyText, 6.5, "#6B7280", bold: true));
            f.Add(Logo(73, 4, 9, 7));
            f.Add(Text("Name", 34, 13, 48, 7.5, "{{Name}}", 13, "#111827", bold: true));
            f.Add(Text("Designation", 34, 20.5, 48, 4.5, "{{Designation}}", 8, "#EA580C", bold: true));
            f.Add(Text("ID", 34, 29, 30, 4, "ID  {{ID}}", 7, "#111827", bold: true));
            f.Add(Text("Department", 34, 33, 30, 4, "{{Department}}", 6.5, "#6B7280"));
            f.Add(Text("Valid", 34, 41.5, 30, 3.6, "Valid till {{ValidUntil}}", 5.8, "#6B7280"));

            f.Add(Qr(68.5, 35, 13.5, "#0F172A", "#FFFFFF"));

            // The caption reuses the photo's x and width, so it centres under the photo; it spans
            // 38.5 to 42.5, below the photo's end at 36.
            f.Add(Text("Blood", 9, 38.5, 21, 4, "Blood group {{BloodGroup}}", 5.8, "#6B7280", align: TextAlign.Center));
        },
        (cv, w, h) =>
        {
            // An ink bar on the left with a slim orange accent rule beside it, and a lone hairline across the text
            // column under the designation. Single-sided, so no back side.
            using (var ink = DesignArt.Fill(DesignArt.C("#111827")))
                cv.DrawRect(0, 0, 4, h, ink);
            using (var accent = DesignArt.Fill(DesignArt.C("#F97316")))
                cv.DrawRect(4, 0, 1, h, accent);
            // The hairline runs from 34 to 81 at 27 down, under the designation (ends 25) and
            // above the ID line (starts 29).
            using (var rule = DesignArt.Fill(DesignArt.C("#E5E7EB")))
                cv.DrawRect(34, 27, 47, 0.25f, rule);
        },
        null);

    // ------------------------------------------------------------------------------------------------
    // Campus - portrait student card. Orange top bar, white card, photo + roll details. Back: notice.
    // ------------------------------------------------------------------------------------------------

    private static CardDesign CampusPortrait() => new("campus", "Campus",
        "Portrait student card with a warm header. Uses Department as course/class.",
        CardOrientation.Portrait, hasBack: true,
        e =>
        {
            // The logo (2.5 to 12.5), institution name (13 to 18) and title (18 to 21.5) all lie
            // inside the 24-high slab of the front art.
            double cw = e.WidthMm;
            var f = e.Front.Elements;
            f.Add(Logo((cw - 10) / 2, 2.5, 10, 10));
            f.Add(Text("Institution", 3, 13, cw - 6, 5, "YOUR INSTITUTION NAME", 8, "#FFFFFF", bold: true, align: TextAlign.Center));
            f.Add(Text("Card title", 3, 18, cw - 6, 3.5, "STUDENT IDENTITY CARD", 5.5, "#FFEDD5", align: TextAlign.Center));

            f.Add(Photo((cw - 24) / 2, 25, 24, 30, radius: 1.5, border: "#FFFFFF", borderWidth: 1));
            f.Add(Text("Name", 3, 57, cw - 6, 6, "{{Name}}", 11, "#1C1917", bold: true, align: TextAlign.Center));
            // The course line is bound to {{Department}}; the record has no separate course field.
            f.Add(Text("Course", 3, 63, cw - 6, 4.2, "{{Department}}", 7, "#C2410C", bold: true, align: TextAlign.Center));
            // Three label/value rows sit 4 apart at 69, 73 and 77, with labels at x 5 and values
            // at x 20.
            f.Add(Text("Roll label", 5, 69, 16, 3.6, "Roll No", 5.8, "#57534E"));
            f.Add(Text("Roll", 20, 69, 30, 3.6, "{{ID}}", 6.8, "#1C1917", bold: true));
            f.Add(Text("Blood label", 5, 73, 16, 3.6, "Blood", 5.8, "#57534E"));
            f.Add(Text("Blood", 20, 73, 30, 3.6, "{{BloodGroup}}", 6.8, "#1C1917", bold: true));
            f.Add(Text("Valid label", 5, 77, 16, 3.6, "Valid till", 5.8, "#57534E"));
            f.Add(Text("Valid", 20, 77, 30, 3.6, "{{ValidUntil}}", 6.8, "#1C1917", bold: true));

            var b = e.Back.Elements;
            b.Add(Text("Back title", 3, 4, cw - 6, 5, "IMPORTANT", 8, "#C2410C", bold: true, align: TextAlign.Center));
            b.Add(Text("Rules", 5, 10, cw - 10, 22, "Carry this card at all times on campus.\nShow it on request.\nReport loss immediately.", 6.3, "#1C1917", align: TextAlign.Center, wrap: true));
            b.Add(Text("Contact", 5, 33, cw - 10, 10, "Parent / emergency contact:\n{{Phone}}", 6.3, "#57534E", align: TextAlign.Center, wrap: true));
            b.Add(Text("Address", 5, 44, cw - 10, 12, "{{Address}}", 6, "#57534E", align: TextAlign.Center, wrap: true));
            // The centred 16-wide QR spans 58 to 74 down, above the Principal caption at 78.
            b.Add(Qr((cw - 16) / 2, 58, 16, "#0F172A", "#FFFFFF"));
            b.Add(Text("Principal", 5, 78, cw - 10, 3.4, "Principal", 5.5, "#57534E", align: TextAlign.Center));
        },
        (cv, w, h) =>
        {
            // Orange/amber header slab with a pale orange shadow band, a white curved crest over it, and a footer bar.
            using (var slab = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 24),
                       DesignArt.C("#EA580C"), DesignArt.C("#F59E0B")))
                cv.DrawRect(0, 0, w, 24, slab);
            // The pale band runs 24 to 27, directly under the slab.
            using (var shade = DesignArt.Fill(DesignArt.C("#FED7AA")))
                cv.DrawRect(0, 24, w, 3, shade);
            using (var crest = DesignArt.Fill(DesignArt.C("#FFFFFF")))
            using (var path = new SkiaSharp.SKPath())
            {
                // The quadratic runs from (0, 24) to (w, 24) with its control at (w / 2, 31), so
                // at the centre it reaches (24 + 2·31 + 24) / 4 = 27.5. The path closes along y 32
                // and is filled white. That covers the pale band at the edges and leaves it
                // visible above the curve, widest in the middle.
                path.MoveTo(0, 24);
                path.QuadTo(w / 2, 31, w, 24);
                path.LineTo(w, 32);
                path.LineTo(0, 32);
                path.Close();
                cv.DrawPath(path, crest);
            }
            // A 2-high footer bar repeats the slab's gradient stops across the bottom edge.
            using (var bar = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0), DesignArt.C("#EA580C"), DesignArt.C("#F59E0B")))
                cv.DrawRect(0, h - 2f, w, 2f, bar);
        },
        (cv, w, h) =>
        {
            // Cream back with a warm orange bar along the top and a muted divider above the signature label.
            using (var field = DesignArt.Fill(DesignArt.C("#FFF7ED")))
                cv.DrawRect(0, 0, w, h, field);
            using (var bar = DesignArt.Gradient(new SkiaSharp.SKPoint(0, 0), new SkiaSharp.SKPoint(w, 0), DesignArt.C("#EA580C"), DesignArt.C("#F59E0B")))
                cv.DrawRect(0, 0, w, 2, bar);
            // The divider runs from 12 to w - 12 at 77.4, just above the Principal caption that
            // starts at 78.
            using (var line = DesignArt.Fill(DesignArt.C("#A8A29E")))
                cv.DrawRect(12, 77.4f, w - 24, 0.25f, line);
        });

    // ------------------------------------------------------------------------------------------------
    // Visitor Pass - portrait one-day pass. Purple wedge with the pass title. Front only.
    // ------------------------------------------------------------------------------------------------

    private static CardDesign VisitorPass() => new("visitor-pass", "Visitor Pass",
        "Bold portrait pass for visitors, contractors or events. Front only.",
        CardOrientation.Portrait, hasBack: false,
        e =>
        {
            // Only Front elements are added, which matches hasBack: false and the null back-art
            // argument.
            double cw = e.WidthMm;
            var f = e.Front.Elements;
            f.Add(Logo(4, 4, 9, 9));
            f.Add(Text("Company", 14.5, 5.5, cw - 18, 5, CompanyText, 7.5, "#1E1B4B", bold: true));

            // Radius 11 is half of the 22 side, making the photo a circle with a violet border.
            f.Add(Photo((cw - 22) / 2, 16, 22, 22, radius: 11, border: "#6D28D9", borderWidth: 0.8));

            f.Add(Text("Name", 3, 40, cw - 6, 6.5, "{{Name}}", 12, "#1E1B4B", bold: true, align: TextAlign.Center));
            // The element is named Host but shows {{Department}}.
            f.Add(Text("Host", 3, 46.5, cw - 6, 4, "{{Department}}", 6.8, "#4C1D95", align: TextAlign.Center));

            // The centred QR spans 51.5 to 63.5 down, above the wedge's slanted top, which crosses
            // the centre at 64.
            f.Add(Qr((cw - 12) / 2, 51.5, 12, "#0F172A", "#FFFFFF"));

            // The title spans 66.5 to 76.5. That is below the slanted top edge at every x (its
            // lowest point is 66 at the left), so the whole title sits on the wedge.
            f.Add(Text("Pass title", 2, 66.5, cw - 4, 10, "VISITOR", 20, "#FFFFFF", bold: true, align: TextAlign.Center));
            f.Add(Text("Valid", 3, 77, cw - 6, 4, "Valid until {{ValidUntil}} · ID {{ID}}", 6, "#EDE9FE", align: TextAlign.Center));
        },
        (cv, w, h) =>
        {
            // top is the wedge's mid-height. Its top edge runs from top + 2 (66) at the left to
            // top - 2 (62) at the right, rising 4 across the card.
            float top = 64;
            // Violet footer wedge with a slanted top edge, rising from left to right.
            using (var wedge = DesignArt.Gradient(new SkiaSharp.SKPoint(0, top), new SkiaSharp.SKPoint(w, h),
                       DesignArt.C("#7C3AED"), DesignArt.C("#4F46E5")))
            using (var path = new SkiaSharp.SKPath())
            {
                path.MoveTo(0, top + 2);
                path.LineTo(w, top - 2);
                path.LineTo(w, h);
                path.LineTo(0, h);
                path.Close();
                cv.DrawPath(path, wedge);
            }
            // Dot columns along both side edges, beside the photo.
            DesignArt.Dots(cv, DesignArt.C("#7C3AED").WithAlpha(40), 3, 15, 3, 6, 2.4f, 0.4f);
            // This column uses the same arguments as the one above, starting at w - 7.8 instead of
            // 3 to place it on the right edge.
            DesignArt.Dots(cv, DesignArt.C("#7C3AED").WithAlpha(40), w - 7.8f, 15, 3, 6, 2.4f, 0.4f);
        },
        null);
}
