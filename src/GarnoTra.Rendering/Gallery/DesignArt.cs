using SkiaSharp;

namespace GarnoTra.Rendering.Gallery;

/// <summary>
/// Vector design-flourish helpers shared by the built-in templates: a linear
/// gradient fill, polygon/wave band primitives, dot grids, and one original
/// sample avatar.
/// </summary>
internal static class DesignArt
{
    /// <summary>Parses a '#RRGGBB' literal to an SKColor.</summary>
    public static SKColor C(string hex) => SKColor.Parse(hex);

    /// <summary>
    /// Renders <paramref name="draw"/> at the given millimetre size onto a white
    /// bitmap at <paramref name="dpi"/> and returns it as PNG bytes. Coordinates
    /// the callback uses are in millimetres (the canvas is scaled internally).
    /// </summary>
    public static byte[] Png(double widthMm, double heightMm, double dpi,
        Action<SKCanvas, float, float> draw)
    {
        // 25.4 mm per inch turns millimetres into pixels at the given dpi; a result of zero gives
        // an empty bitmap.
        int pw = (int)Math.Round(widthMm / 25.4 * dpi);
        int ph = (int)Math.Round(heightMm / 25.4 * dpi);
        using var bmp = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bmp))
        {
            // The white clear sets the background, so areas the callback leaves undrawn stay
            // white.
            canvas.Clear(SKColors.White);
            // Scaling by pixels per millimetre lets the callback draw in millimetres; using the
            // rounded pixel size keeps the art filling the bitmap exactly, e.g. 85.6 mm at 300 dpi
            // gives 1011 px, about 11.81 px per mm.
            canvas.Scale((float)(pw / widthMm), (float)(ph / heightMm));
            draw(canvas, (float)widthMm, (float)heightMm);
        }
        // The canvas block has closed before encoding, so every drawing call has reached the
        // bitmap.
        return CardImageExporter.EncodePng(bmp);
    }

    /// <summary>A solid fill paint.</summary>
    public static SKPaint Fill(SKColor c) => new() { Color = c, Style = SKPaintStyle.Fill, IsAntialias = true };

    /// <summary>A linear gradient fill paint from <paramref name="from"/> to
    /// <paramref name="to"/> through the supplied colour stops.</summary>
    public static SKPaint Gradient(SKPoint from, SKPoint to, params SKColor[] colours) =>
        new()
        {
            Style = SKPaintStyle.Fill, IsAntialias = true,
            Shader = SKShader.CreateLinearGradient(from, to, colours, null, SKShaderTileMode.Clamp)
        };

    /// <summary>Draws a closed polygon path through the given points.</summary>
    public static void Polygon(SKCanvas c, SKPaint p, params (float x, float y)[] pts)
    {
        using var path = new SKPath();
        // The first point starts the path, so an empty point list throws here.
        path.MoveTo(pts[0].x, pts[0].y);
        foreach (var (x, y) in pts.Skip(1)) path.LineTo(x, y);
        path.Close();
        c.DrawPath(path, p);
    }

    /// <summary>A top band whose lower edge is a sweeping S-wave sitting around
    /// <paramref name="baseY"/>.</summary>
    public static void TopWave(SKCanvas c, SKPaint p, float w, float baseY, float amplitude)
    {
        using var path = new SKPath();
        path.MoveTo(0, 0);
        path.LineTo(w, 0);
        path.LineTo(w, baseY - amplitude);
        // The control points sit on opposite sides of baseY, bending the edge down then up; the
        // right end sits at baseY - amplitude and the left end at baseY + 0.6 amplitude, so the
        // wave is uneven.
        path.CubicTo(w * 0.7f, baseY + amplitude * 1.6f, w * 0.35f, baseY - amplitude * 1.8f, 0, baseY + amplitude * 0.6f);
        path.Close();
        c.DrawPath(path, p);
    }

    /// <summary>A bottom band whose top edge is a sweeping wave sitting around
    /// <paramref name="topY"/>.</summary>
    public static void BottomWave(SKCanvas c, SKPaint p, float w, float h, float topY, float amplitude)
    {
        using var path = new SKPath();
        path.MoveTo(0, h);
        path.LineTo(0, topY + amplitude);
        // This mirrors TopWave from left to right, ending at topY - 0.4 amplitude on the right.
        path.CubicTo(w * 0.3f, topY - amplitude * 1.6f, w * 0.65f, topY + amplitude * 1.8f, w, topY - amplitude * 0.4f);
        path.LineTo(w, h);
        path.Close();
        c.DrawPath(path, p);
    }

    /// <summary>A <paramref name="cols"/> x <paramref name="rows"/> grid of small
    /// dots with the given step, in mm.</summary>
    public static void Dots(SKCanvas c, SKColor colour, float x0, float y0,
        int cols, int rows, float step, float r)
    {
        using var p = Fill(colour);
        for (int i = 0; i < cols; i++)
            for (int j = 0; j < rows; j++)
                c.DrawCircle(x0 + i * step, y0 + j * step, r, p);
    }

    /// <summary>A neutral original silhouette avatar (PNG bytes), 420x540 px.</summary>
    public static byte[] SampleAvatarPng()
    {
        const float W = 420, H = 540;
        using var bmp = new SKBitmap(new SKImageInfo((int)W, (int)H, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bmp))
        {
            using (var bg = Gradient(new SKPoint(0, 0), new SKPoint(0, H), C("#E2E8F0"), C("#CBD5E1")))
                canvas.DrawRect(0, 0, W, H, bg);
            using var fg = Fill(C("#94A3B8"));
            // The head centre at y = 200 with radius 95 leaves 25 px between the chin and the top
            // of the shoulders at y = 320.
            canvas.DrawCircle(W / 2f, 200, 95, fg);
            // The oval runs 220 px below the bitmap, so only its rounded top shows as shoulders.
            canvas.DrawOval(new SKRect(40, 320, W - 40, H + 220), fg);
        }
        return CardImageExporter.EncodePng(bmp);
    }
}
