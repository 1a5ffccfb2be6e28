/*
 * Draws one side of a card template onto a Skia canvas, working in millimetres. Render scales the
 * canvas by pixels per millimetre and clips it to the card outline. It then paints the background,
 * draws each visible element, adds an optional watermark and reports placeholder fields the record
 * lacks. DrawElement picks the drawing routine by element type: shape, text, image or barcode/QR.
 * Problems found along the way go into ctx.Issues as RenderIssue entries, and Render restores the
 * canvas state it saved at the start. ResolveText and ResolveCodeValue are public so callers can
 * obtain the same strings the renderer draws.
 */
using SkiaSharp;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering;

/// <summary>
/// Renders one card face (background, elements, watermark). All geometry is given in millimetres; the
/// transform is set here.
/// </summary>
public static class CardRenderer
{
    /// <summary>Corner radius of a card with rounded corners, in millimetres.</summary>
    public const float CornerRadiusMm = 3.18f;

    /// <summary>
    /// The canvas arrives in pixel units; after the Scale call every coordinate, including
    /// CornerRadiusMm and element geometry, is in millimetres. Results are the drawing itself plus
    /// entries appended to ctx.Issues.
    /// </summary>
    public static void Render(SKCanvas canvas, TemplateDocument doc, CardFace face, RenderContext ctx)
    {
        var side = doc.Side(face);
        float w = (float)doc.WidthMm, h = (float)doc.HeightMm;
        // For example, with PixelsPerMm 10 an element at X = 5 mm lands at pixel 50.
        float ppm = (float)ctx.PixelsPerMm;

        canvas.Save();
        canvas.Scale(ppm);

        var card = new SKRect(0, 0, w, h);
        // The clip stays active for everything drawn afterwards, so the background, elements and
        // watermark never spill past the card edge.
        if (ctx.RoundCorners) canvas.ClipRoundRect(new SKRoundRect(card, CornerRadiusMm, CornerRadiusMm), antialias: true);
        else canvas.ClipRect(card, antialias: false);

        DrawBackground(canvas, side.Background, card, face, ctx);

        foreach (var element in side.Elements)
        {
            // Hidden or fully transparent elements are skipped without any issue being recorded.
            if (!element.Visible || element.Opacity <= 0) continue;
            // A failure in one element is recorded as an issue and the other elements are still
            // drawn, from the canvas state the failed element started with.
            int depth = canvas.SaveCount;
            try { DrawElement(canvas, element, face, ctx); }
            catch (Exception ex)
            {
                // SaveCount was taken before DrawElement, so this unwinds any Save or SaveLayer it
                // left open when it threw. Any exception type is reported with the InvalidImage
                // kind.
                canvas.RestoreToCount(depth);
                ctx.Issues.Add(new RenderIssue(RenderIssueKind.InvalidImage, face, element.Id, element.Name,
                    $"could not be drawn ({ex.GetType().Name}: {ex.Message})"));
            }
        }

        // The watermark is drawn after the elements so it sits on top of them.
        if (!string.IsNullOrWhiteSpace(ctx.Watermark)) DrawWatermark(canvas, ctx.Watermark!, w, h, ctx);

        if (ctx.Record is not null)
        {
            // Placeholder keys come only from the Text of text elements and the Value of code
            // elements on visible elements; opacity is not checked here. Keys differing only in
            // case, such as Name and name, collapse into one entry.
            var keys = side.Elements.Where(e => e.Visible)
                .SelectMany(e => Placeholders.Keys(e switch { TextElement t => t.Text, CodeElement c => c.Value, _ => null }))
                .Where(k => !ctx.Record.TryGet(k, out _))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count > 0)
                ctx.Issues.Add(new RenderIssue(RenderIssueKind.MissingFields, face, null, null,
                    $"uses fields this record does not have: {string.Join(", ", keys)}"));
        }

        // Matches the Save before the scale, undoing both the scale and the card clip.
        canvas.Restore();
    }

    // ---- background -------------------------------------------------------------------------

    private static void DrawBackground(SKCanvas canvas, SideBackground bg, SKRect card, CardFace face, RenderContext ctx)
    {
        // White is the fallback passed to ColorParser.Parse; the fill is painted even when an
        // image will cover it.
        using (var paint = new SKPaint { Color = ColorParser.Parse(bg.Color, SKColors.White), Style = SKPaintStyle.Fill })
            canvas.DrawRect(card, paint);

        if (string.IsNullOrWhiteSpace(bg.ImagePath)) return;
        var resolved = ctx.ResolveFile(bg.ImagePath!);
        var image = ctx.Images.Get(resolved, out var error);
        if (image is null)
        {
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.MissingImage, face, null, "Background", $"background image is unavailable ({error})"));
            return;
        }
        // Background images use a centred focus (0.5, 0.5) and no zoom.
        DrawImageInto(canvas, image, card, bg.ImageFit, 0.5, 0.5, 1);
    }

    // ---- elements --------------------------------------------------------------------------

    private static void DrawElement(SKCanvas canvas, CardElement e, CardFace face, RenderContext ctx)
    {
        // Example: X 10, Y 5, Width 20, Height 8 give the rectangle (10, 5)–(30, 13).
        var rect = new SKRect((float)e.X, (float)e.Y, (float)(e.X + e.Width), (float)(e.Y + e.Height));
        canvas.Save();
        // Rotation is about the element centre and applies to everything the element draws,
        // including its clips.
        if (e.Rotation != 0) canvas.RotateDegrees((float)e.Rotation, rect.MidX, rect.MidY);

        // Opacity is applied through a layer, so the element's overlapping parts are composited
        // first and then faded as a whole. Opacity 0.5 gives alpha Math.Round(127.5) = 128.
        bool opacity = e.Opacity < 1;
        if (opacity)
        {
            using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(e.Opacity * 255)) };
            canvas.SaveLayer(paint);
        }

        // Element types not matched here draw nothing.
        switch (e)
        {
            case ShapeElement shape: DrawShape(canvas, shape, rect); break;
            case TextElement text: DrawText(canvas, text, rect, face, ctx); break;
            case ImageElement image: DrawImageElement(canvas, image, rect, face, ctx); break;
            case CodeElement code: DrawCode(canvas, code, rect, face, ctx); break;
        }

        // The layer is popped first, then the Save made at the start of this method.
        if (opacity) canvas.Restore();
        canvas.Restore();
    }

    private static void DrawShape(SKCanvas canvas, ShapeElement s, SKRect rect)
    {
        // A null result from ParseOptional means no fill or no stroke.
        var fill = ColorParser.ParseOptional(s.Fill);
        var stroke = ColorParser.ParseOptional(s.Stroke);
        // Negative stroke widths are treated as 0.
        float sw = (float)Math.Max(0, s.StrokeWidthMm);

        // A line runs horizontally through the vertical middle of its rectangle; element rotation
        // angles it. Its colour falls back from stroke to fill to black, and its width is at least
        // 0.05 mm so a zero width still shows.
        if (s.Shape == ShapeKind.Line)
        {
            using var paint = new SKPaint { Color = stroke ?? fill ?? SKColors.Black, StrokeWidth = Math.Max(sw, 0.05f), IsAntialias = true, Style = SKPaintStyle.Stroke };
            canvas.DrawLine(rect.Left, rect.MidY, rect.Right, rect.MidY, paint);
            return;
        }

        // The radius is kept between 0 and half the shorter side: a 30×10 mm shape asking for 8 mm
        // gets 5 mm.
        float radius = (float)Math.Max(0, Math.Min(s.CornerRadiusMm, Math.Min(rect.Width, rect.Height) / 2));
        if (fill is { } f)
        {
            using var paint = new SKPaint { Color = f, IsAntialias = true, Style = SKPaintStyle.Fill };
            if (s.Shape == ShapeKind.Ellipse) canvas.DrawOval(rect, paint);
            else canvas.DrawRoundRect(rect, radius, radius, paint);
        }
        if (stroke is { } c)
        {
            // By this point the fill is already drawn; only the outline is skipped.
            if (sw <= 0) return;
            using var paint = new SKPaint { Color = c, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = sw };
            var inset = rect;
            // Insetting by half the stroke keeps the outer edge of the stroke on the rectangle,
            // with the corner radius reduced to match. For example, sw 1 on a 20×10 rectangle
            // strokes a 19×9 path.
            inset.Inflate(-sw / 2, -sw / 2);
            if (s.Shape == ShapeKind.Ellipse) canvas.DrawOval(inset, paint);
            else canvas.DrawRoundRect(inset, Math.Max(0, radius - sw / 2), Math.Max(0, radius - sw / 2), paint);
        }
    }

    // ---- text ------------------------------------------------------------------------------

    /// <summary>Resolves a text element's display string for the record (empty-value fallback, no markup).</summary>
    public static string ResolveText(TextElement t, RenderContext ctx)
    {
        // Without a record, design mode shows DesignPreview output; otherwise placeholders resolve
        // against an empty context. With a record, EmptyText replaces the result only when every
        // placeholder resolved empty; EmptyText is sanitized but not itself resolved.
        if (ctx.Record is null)
            return ctx.DesignMode ? Placeholders.DesignPreview(t.Text) : Placeholders.Resolve(t.Text, PlaceholderContext.Empty).Text;
        var r = Placeholders.Resolve(t.Text, ctx.Record);
        return Placeholders.Sanitize(r.AllEmpty && !string.IsNullOrEmpty(t.EmptyText) ? t.EmptyText! : r.Text);
    }

    private static void DrawText(SKCanvas canvas, TextElement t, SKRect rect, CardFace face, RenderContext ctx)
    {
        var text = ResolveText(t, ctx);
        // Empty text draws nothing and records no issue.
        if (text.Length == 0) return;

        // Fit chooses the font size, line height and line breaks; the issue message depends on the
        // element's Overflow setting.
        TextLayoutResult layout = TextLayout.Fit(text, t, ctx.Fonts);
        if (!layout.Fits)
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.TextDoesNotFit, face, t.Id, t.Name,
                t.Overflow == TextOverflow.Truncate ? "text was shortened to fit." : "text does not fit and is cut off."));
        if (layout.MissingCharacters)
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.MissingCharacters, face, t.Id, t.Name, "contains characters no installed font can display."));

        var typeface = ctx.Fonts.Typeface(t.FontFamily, t.Bold, t.Italic);
        float sizeMm = (float)TextLayout.PtToMm(layout.FontSizePt);
        float lineMm = (float)layout.LineHeightMm;
        var metrics = FontProvider.Metrics(typeface, sizeMm);
        // Skia reports Ascent as negative, so this difference is the full glyph height.
        float glyphHeight = metrics.Descent - metrics.Ascent;

        float blockH = layout.Lines.Count * lineMm;
        // Example: rect top 10 and height 20 with two 4 mm lines gives blockH 8, so Middle starts
        // at 10 + 6 = 16.
        float top = t.VerticalAlign switch { VerticalAlign.Middle => rect.Top + (rect.Height - blockH) / 2, VerticalAlign.Bottom => rect.Bottom - blockH, _ => rect.Top };
        var ink = ColorParser.Parse(t.Color, SKColors.Black);

        canvas.Save();
        // Lines outside the rectangle are cut off by this clip.
        canvas.ClipRect(rect, antialias: false);
        for (int i = 0; i < layout.Lines.Count; i++)
        {
            var runs = ctx.Fonts.Runs(layout.Lines[i], typeface, out _);
            float measured = ctx.Fonts.Measure(runs, sizeMm);
            float x = t.Align switch { TextAlign.Center => rect.MidX - measured / 2, TextAlign.Right => rect.Right - measured, _ => rect.Left };
            // The glyph box is centred within its line slot, then shifted down by the ascent to
            // reach the baseline. Example: lineMm 5, Ascent -3, Descent 1 gives glyphHeight 4 and
            // a baseline at top + i·5 + 0.5 + 3.
            float baseline = top + i * lineMm + (lineMm - glyphHeight) / 2 - metrics.Ascent;
            ctx.Fonts.Draw(canvas, runs, x, baseline, sizeMm, ink);
        }
        canvas.Restore();
    }

    // ---- photo / image element ----------------------------------------------------------------

    private static void DrawImageElement(SKCanvas canvas, ImageElement i, SKRect rect, CardFace face, RenderContext ctx)
    {
        string? resolved = i.Source switch
        {
            ImageSource.RecordPhoto => ctx.PhotoPath,
            ImageSource.TemplateImage => string.IsNullOrWhiteSpace(i.ImagePath) ? null : ctx.ResolveFile(i.ImagePath!),
            ImageSource.FieldFile => FieldFile(i, ctx),
            _ => null,
        };
        // The load error text is discarded; the issue below uses a generic message.
        var image = resolved is null ? null : ctx.Images.Get(resolved, out _);
        float radius = (float)Math.Max(0, Math.Min(i.CornerRadiusMm, Math.Min(rect.Width, rect.Height) / 2));

        canvas.Save();
        if (radius > 0) canvas.ClipRoundRect(new SKRoundRect(rect, radius, radius), antialias: true);
        else canvas.ClipRect(rect, antialias: false);

        if (image is not null) DrawImageInto(canvas, image, rect, i.Fit, i.FocusX, i.FocusY, i.Zoom);
        else
        {
            // Record photos and field files without a record are expected to be missing, so they
            // raise no issue; everything else missing is reported.
            if ((i.Source != ImageSource.RecordPhoto && i.Source != ImageSource.FieldFile) || ctx.Record is not null)
                ctx.Issues.Add(new RenderIssue(i.Source == ImageSource.RecordPhoto ? RenderIssueKind.MissingPhoto : RenderIssueKind.MissingImage,
                    face, i.Id, i.Name, resolved is null ? "has no image." : "image file could not be read."));
            // The placeholder fill appears only in design mode, or for record photos in any mode.
            if (ColorParser.ParseOptional(i.PlaceholderColor) is { } placeholder && (ctx.DesignMode || i.Source == ImageSource.RecordPhoto))
                using (var paint = new SKPaint { Color = placeholder, Style = SKPaintStyle.Fill })
                    canvas.DrawRect(rect, paint);
            if (ctx.DesignMode) DrawDesignLabel(canvas, rect, i.KindLabel, ctx);
        }
        // The clip is released before the border so the border stroke is not cut by it.
        canvas.Restore();

        // The border is drawn whether or not an image loaded, inset by half its width like shape
        // strokes.
        if (ColorParser.ParseOptional(i.BorderColor) is { } border && i.BorderWidthMm > 0)
        {
            float sw = (float)i.BorderWidthMm;
            using var paint = new SKPaint { Color = border, Style = SKPaintStyle.Stroke, StrokeWidth = sw, IsAntialias = true };
            var inset = rect;
            inset.Inflate(-sw / 2, -sw / 2);
            canvas.DrawRoundRect(inset, Math.Max(0, radius - sw / 2), Math.Max(0, radius - sw / 2), paint);
        }
    }

    private static string? FieldFile(ImageElement i, RenderContext ctx)
    {
        // Returns null when there is no record, no key, the key is absent or its value is blank;
        // otherwise the value is treated as a file path.
        if (ctx.Record is null || string.IsNullOrWhiteSpace(i.FieldKey)) return null;
        return ctx.Record.TryGet(i.FieldKey!, out var v) && !string.IsNullOrWhiteSpace(v) ? ctx.ResolveFile(v) : null;
    }

    /// <summary>Draws an image into a rectangle with the given fit, focus point and zoom.</summary>
    internal static void DrawImageInto(SKCanvas canvas, SKImage image, SKRect dst, ImageFit fit, double focusX, double focusY, double zoom)
    {
        // Image size in source pixels; dst is in canvas millimetres.
        float iw = image.Width, ih = image.Height;
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        // Zoom below 1 is raised to 1, so an image can never be shrunk below its fitted size.
        zoom = Math.Max(1, zoom);
        switch (fit)
        {
            // Stretch ignores focus and zoom and may distort the aspect ratio.
            case ImageFit.Stretch:
                canvas.DrawImage(image, dst, paint);
                break;
            case ImageFit.Contain:
            {
                // Example: dst 40×30 and image 400×200 give min(0.1, 0.15) = 0.1, so 40×20; focusY
                // 0.5 places it 5 mm down. Focus is used unclamped here, so with zoom the image
                // can extend past dst.
                float scale = (float)(Math.Min(dst.Width / iw, dst.Height / ih) * zoom);
                float w = iw * scale, h = ih * scale;
                float x = dst.Left + (dst.Width - w) * (float)focusX, y = dst.Top + (dst.Height - h) * (float)focusY;
                canvas.DrawImage(image, new SKRect(x, y, x + w, y + h), paint);
                break;
            }
            default: // Cover
            {
                // Same example with Cover: max(0.1, 0.15) = 0.15 gives a source window of about
                // 266.7×200 px. focusX 0.5 starts it at about 66.7 px.
                float scale = (float)(Math.Max(dst.Width / iw, dst.Height / ih) * zoom);
                float srcW = dst.Width / scale, srcH = dst.Height / scale;
                float sx = (iw - srcW) * (float)Math.Clamp(focusX, 0, 1), sy = (ih - srcH) * (float)Math.Clamp(focusY, 0, 1);
                canvas.DrawImage(image, new SKRect(sx, sy, sx + srcW, sy + srcH), dst, paint);
                break;
            }
        }
    }

    // ---- barcode / QR ------------------------------------------------------------------------

    /// <summary>The string a code element encodes for this card (trimmed, placeholders substituted).</summary>
    public static string ResolveCodeValue(CodeElement c, RenderContext ctx)
    {
        // With a record, the resolved value is sanitized, its line breaks become spaces and it is
        // trimmed; without a record, only DesignPreview or the raw value applies.
        if (ctx.Record is not null)
            return Placeholders.Sanitize(Placeholders.Resolve(c.Value, ctx.Record).Text).Replace("\n", " ").Trim();
        return ctx.DesignMode ? Placeholders.DesignPreview(c.Value) : c.Value;
    }

    private static void DrawCode(SKCanvas canvas, CodeElement c, SKRect rect, CardFace face, RenderContext ctx)
    {
        var background = ColorParser.Parse(c.Background, SKColors.White);
        var foreground = ColorParser.Parse(c.Foreground, SKColors.Black);
        // The background covers the whole rectangle, and the space left around the symbol serves
        // as its quiet zone.
        using (var paint = new SKPaint { Color = background, Style = SKPaintStyle.Fill }) canvas.DrawRect(rect, paint);

        // Without a record, a fixed sample per symbology is encoded instead of ResolveCodeValue.
        string value = ctx.Record is not null ? ResolveCodeValue(c, ctx) : SampleValue(c);
        if (string.IsNullOrWhiteSpace(value))
        {
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.EmptyCodeValue, face, c.Id, c.Name, "has no value to encode for this record."));
            if (ctx.DesignMode) DrawDesignLabel(canvas, rect, "No value", ctx);
            return;
        }
        var validationError = CodeEncoder.Validate(c.Symbology, value);
        if (validationError is not null)
        {
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.InvalidCodeValue, face, c.Id, c.Name, validationError));
            // DrawDesignLabel draws only in design mode, so outside it the area stays
            // background-coloured.
            DrawDesignLabel(canvas, rect, "Invalid value", ctx);
            return;
        }

        // IsLinear picks one-dimensional bar drawing; other symbologies are drawn as a square
        // module grid.
        var matrix = CodeEncoder.Encode(c.Symbology, value, c.ErrorCorrection);
        if (matrix.IsLinear) DrawLinear(canvas, c, rect, matrix, value, foreground, face, ctx);
        else DrawQr(canvas, c, rect, matrix, foreground, face, ctx);
    }

    private static string SampleValue(CodeElement c) => c.Symbology switch
    {
        CodeSymbology.Code128 => "SAMPLE-123",
        CodeSymbology.Code39 => "SAMPLE123",
        _ => "https://example.com/id/SAMPLE-123",
    };

    private static void DrawQr(SKCanvas canvas, CodeElement c, SKRect rect, CodeMatrix m, SKColor fg, CardFace face, RenderContext ctx)
    {
        float ppm = (float)ctx.PixelsPerMm;
        // Cells include the quiet zone on both sides.
        int cells = m.Width + 2 * c.QuietZoneModules;
        float avail = Math.Min(rect.Width, rect.Height) * ppm;
        // Modules are whole device pixels so edges stay crisp. Example: 20 mm at 11.81 px/mm is
        // 236.2 px; 25 modules plus 2×4 quiet gives 33 cells, so floor(7.16) = 7 px.
        float device = (float)Math.Floor(avail / cells);
        if (device < 2f)
        {
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.CodeTooSmall, face, c.Id, c.Name,
                $"is too small for its content ({m.Width}×{m.Height} modules); make it larger or encode less."));
            // Below one pixel per module, a fractional size is used so the code still fits the
            // rectangle.
            if (device < 1f) device = avail / cells;
        }
        float module = device / ppm;
        float side = m.Width * module;
        // The symbol is centred and snapped to the pixel grid so module edges align with device
        // pixels.
        float left = Snap(rect.MidX - side / 2, ppm), top = Snap(rect.MidY - side / 2, ppm);
        using var paint = new SKPaint { Color = fg, Style = SKPaintStyle.Fill, IsAntialias = false };
        for (int y = 0; y < m.Height; y++)
        {
            int x = 0;
            while (x < m.Width)
            {
                // Consecutive dark modules in a row are drawn as one rectangle, which avoids seams
                // between neighbours.
                if (!m[x, y]) { x++; continue; }
                int start = x;
                while (x < m.Width && m[x, y]) x++;
                canvas.DrawRect(new SKRect(left + start * module, top + y * module, left + x * module, top + (y + 1) * module), paint);
            }
        }
    }

    private static void DrawLinear(SKCanvas canvas, CodeElement c, SKRect rect, CodeMatrix m, string value, SKColor fg, CardFace face, RenderContext ctx)
    {
        float ppm = (float)ctx.PixelsPerMm;
        int cells = m.Width + 2 * c.QuietZoneModules;
        // Only the width limits a linear code; bars stretch to whatever height is left.
        float device = (float)Math.Floor(rect.Width * ppm / cells);
        if (device < 2f)
        {
            ctx.Issues.Add(new RenderIssue(RenderIssueKind.CodeTooSmall, face, c.Id, c.Name,
                "is too narrow for its value; make it wider or shorten the value."));
            if (device < 1f) device = rect.Width * ppm / cells;
        }
        float module = device / ppm;
        float side = m.Width * module;
        float left = Snap(rect.MidX - side / 2, ppm);
        // The caption takes the smaller of 7 pt and 28 % of the height; a 6 mm tall element gives
        // 1.68 mm. The gap below the bars is a quarter of that.
        float captionH = c.ShowText ? (float)Math.Min(TextLayout.PtToMm(7), rect.Height * 0.28) : 0;
        float captionGap = c.ShowText ? captionH * 0.25f : 0;
        float barBottom = rect.Bottom - captionH - captionGap;

        using (var paint = new SKPaint { Color = fg, Style = SKPaintStyle.Fill, IsAntialias = false })
            for (int x = 0; x < m.Width;)
            {
                // Linear codes are read from row 0 of the matrix only.
                if (!m[x, 0]) { x++; continue; }
                int start = x;
                while (x < m.Width && m[x, 0]) x++;
                canvas.DrawRect(new SKRect(left + start * module, rect.Top, left + x * module, barBottom), paint);
            }

        // Captions of 0.5 mm or less are not drawn; the text is centred, with its descent resting
        // on the rectangle bottom.
        if (c.ShowText && captionH > 0.5f)
        {
            var tf = ctx.Fonts.Typeface("Arial", false, false);
            var runs = ctx.Fonts.Runs(value, tf, out _);
            float measured = ctx.Fonts.Measure(runs, captionH);
            var fm = FontProvider.Metrics(tf, captionH);
            ctx.Fonts.Draw(canvas, runs, rect.MidX - measured / 2, rect.Bottom - fm.Descent, captionH, fg);
        }
    }

    /// <summary>
    /// Rounds a millimetre position to the nearest device pixel: 3.04 mm at 10 px/mm gives 30.4,
    /// rounded to 30, which is 3.0 mm.
    /// </summary>
    private static float Snap(float mm, float ppm) => (float)Math.Round(mm * ppm) / ppm;

    // ---- overlays ------------------------------------------------------------------------------

    private static void DrawWatermark(SKCanvas canvas, string text, float w, float h, RenderContext ctx)
    {
        var tf = ctx.Fonts.Typeface("Arial", bold: true, italic: false);
        var runs = ctx.Fonts.Runs(text, tf, out _);
        float diag = MathF.Sqrt(w * w + h * h);
        float size = 10f;
        float measured = ctx.Fonts.Measure(runs, size);
        // Scales the text to span 62 % of the diagonal, kept within 4–20 mm. Example: diagonal
        // 101.2 and width 50 at size 10 give about 12.55.
        if (measured > 0) size = Math.Clamp(size * diag * 0.62f / measured, 4f, 20f);
        measured = ctx.Fonts.Measure(runs, size);
        var fm = FontProvider.Metrics(tf, size);

        canvas.Save();
        // The negative diagonal angle runs the text from the bottom-left toward the top-right,
        // pivoting on the card centre.
        canvas.RotateDegrees(-MathF.Atan2(h, w) * 180f / MathF.PI, w / 2, h / 2);
        // Cap height centres the text vertically, with 0.7 × size used when the font reports none;
        // alpha 80 of 255 keeps it translucent.
        ctx.Fonts.Draw(canvas, runs, w / 2 - measured / 2, h / 2 + (fm.CapHeight > 0 ? fm.CapHeight : size * 0.7f) / 2, size, new SKColor(0xDC, 0x26, 0x26, 80));
        canvas.Restore();

        // Small unrotated caption near the bottom edge.
        float footerSize = Math.Min(2.2f, h / 20f);
        var footer = ctx.Fonts.Runs(text + " · not licensed · GarnoTra", tf, out _);
        float footerW = ctx.Fonts.Measure(footer, footerSize);
        ctx.Fonts.Draw(canvas, footer, w / 2 - footerW / 2, h - footerSize * 0.6f, footerSize, new SKColor(0xDC, 0x26, 0x26, 150));
    }

    private static void DrawDesignLabel(SKCanvas canvas, SKRect rect, string label, RenderContext ctx)
    {
        if (!ctx.DesignMode) return;
        // Size is a fifth of the height, clamped to 1.2–2.6 mm; the label is skipped if it is
        // wider than the rectangle.
        float size = Math.Min(2.6f, Math.Max(1.2f, rect.Height / 5));
        var tf = ctx.Fonts.Typeface("Arial", false, false);
        float w = ctx.Fonts.Measure(label, tf, size);
        if (w > rect.Width) return;
        var runs = ctx.Fonts.Runs(label, tf, out _);
        // Offsetting the baseline by a third of the size roughly centres the text vertically.
        ctx.Fonts.Draw(canvas, runs, rect.MidX - w / 2, rect.MidY + size / 3, size, new SKColor(0x80, 0x88, 0x96));
    }
}
