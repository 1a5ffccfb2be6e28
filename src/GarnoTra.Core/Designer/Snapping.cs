/*
 * Computes snapped millimetre positions for a rectangle being dragged or resized. Candidate lines
 * come from the card's edges and centre, plus the edges and centres of the other rectangles when
 * object snapping is on. The nearest line within tolerance wins; otherwise the coordinate is
 * rounded to the grid. SnapMove handles X and Y independently and returns guides for the canvas to
 * draw.
 */
namespace GarnoTra.Core.Designer;

using GarnoTra.Core.Domain;

/// <summary>Result of a snap evaluation.</summary>
/// <param name="X">Snapped X.</param>
/// <param name="Y">Snapped Y.</param>
/// <param name="Guides">Guide lines to draw on the canvas while dragging.</param>
public sealed record SnapResult(double X, double Y, IReadOnlyList<SnapGuide> Guides);

/// <summary>Magnetic snapping options.</summary>
public sealed record SnapOptions(bool SnapToGrid = true, double GridMm = 1.0, bool SnapToObjects = true, double ToleranceMm = 1.0);

/// <summary>Pure snapping math.</summary>
public static class Snapping
{
    /// <summary>Snap a moving rectangle to card/object edges and the grid.</summary>
    public static SnapResult SnapMove(RectMm moving, IEnumerable<RectMm> others, CardSize card, SnapOptions o)
    {
        var (vlines, hlines) = Lines(others, card, o.SnapToObjects);
        var guides = new List<SnapGuide>();
        var x = moving.X;
        // vertical lines align with x-like edges
        var xAdj = Best(new[] { moving.X, moving.CenterX, moving.Right }, vlines, o.ToleranceMm, out var lvx);
        // The offset moves the whole rectangle so the matching edge lands on the line. For
        // example, with Right at 49.6, a card line at 50 and tolerance 1, the offset is 0.4 and X
        // grows by 0.4. Grid rounding applies only to the left edge X.
        if (xAdj.HasValue) { x += xAdj.Value; guides.Add(new SnapGuide(true, lvx)); }
        else if (o.SnapToGrid && o.GridMm > 0) x = Math.Round(x / o.GridMm) * o.GridMm;

        var y = moving.Y;
        var yAdj = Best(new[] { moving.Y, moving.CenterY, moving.Bottom }, hlines, o.ToleranceMm, out var lvy);
        if (yAdj.HasValue) { y += yAdj.Value; guides.Add(new SnapGuide(false, lvy)); }
        else if (o.SnapToGrid && o.GridMm > 0) y = Math.Round(y / o.GridMm) * o.GridMm;

        return new SnapResult(x, y, guides);
    }

    /// <summary>Snap a single coordinate value (used when resizing).</summary>
    public static (double value, SnapGuide? guide) SnapEdge(double value, bool vertical,
        IEnumerable<RectMm> others, CardSize card, SnapOptions o)
    {
        var (vlines, hlines) = Lines(others, card, o.SnapToObjects);
        var lines = vertical ? vlines : hlines;
        var adj = Best(new[] { value }, lines, o.ToleranceMm, out var line);
        if (adj.HasValue) return (value + adj.Value, new SnapGuide(vertical, line));
        // Rounds to the nearest grid multiple, e.g. 3.4 with GridMm 0.5 gives 3.5; this happens
        // only when no line was within tolerance.
        if (o.SnapToGrid && o.GridMm > 0) return (Math.Round(value / o.GridMm) * o.GridMm, null);
        return (value, null);
    }

    private static (List<double> v, List<double> h) Lines(IEnumerable<RectMm> others, CardSize card, bool objects)
    {
        // Card edges and centre are always candidates, even when SnapToObjects is false.
        var v = new List<double> { 0, card.WidthMm / 2, card.WidthMm };
        var h = new List<double> { 0, card.HeightMm / 2, card.HeightMm };
        if (objects)
        {
            foreach (var r in others)
            {
                v.Add(r.X); v.Add(r.CenterX); v.Add(r.Right);
                h.Add(r.Y); h.Add(r.CenterY); h.Add(r.Bottom);
            }
        }
        return (v, h);
    }

    private static double? Best(double[] edges, List<double> lines, double tolerance, out double line)
    {
        double? best = null;
        // Left at 0 when nothing matches; callers read it only when a value is returned.
        line = 0;
        foreach (var e in edges)
            foreach (var l in lines)
            {
                var d = l - e;
                // The tolerance is inclusive, and the strict comparison keeps the earlier
                // edge/line pair on equal distances.
                if (Math.Abs(d) <= tolerance && (best is null || Math.Abs(d) < Math.Abs(best.Value)))
                {
                    best = d; line = l;
                }
            }
        return best;
    }
}
