/*
 * Supplies rectangle arithmetic in card millimetres: plain and rotation-aware bounds of a
 * CardElement, unions of rectangles, and point and overlap tests. SnapGuide records one horizontal
 * or vertical line position.
 */
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Designer;

/// <summary>An axis-aligned rectangle in card millimetres.</summary>
public readonly record struct RectMm(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    public static RectMm Of(CardElement e) => new(e.X, e.Y, e.Width, e.Height);

    /// <summary>
    /// Axis-aligned bounding box of the element's rotated outline — what the selection handles
    /// and canvas clipping actually cover.
    /// </summary>
    public static RectMm RotatedBounds(CardElement e)
    {
        // Projects the rotated outline onto the axes, and the absolute cos and sin keep both
        // extents non-negative at any angle; e.g. a 40×6 element at 90° gives a 6×40 box centred
        // on the same point.
        var theta = e.Rotation * Math.PI / 180d;
        var cos = Math.Abs(Math.Cos(theta));
        var sin = Math.Abs(Math.Sin(theta));
        var w = e.Width * cos + e.Height * sin;
        var h = e.Width * sin + e.Height * cos;
        var cx = e.X + e.Width / 2;
        var cy = e.Y + e.Height / 2;
        return new RectMm(cx - w / 2, cy - h / 2, w, h);
    }

    public static RectMm Union(IEnumerable<RectMm> rects)
    {
        // The starting values are the opposite extremes, so the first rectangle sets every edge;
        // an empty sequence returns default, a zero-size rectangle at the origin.
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MinValue;
        var bottom = double.MinValue;
        var any = false;
        foreach (var r in rects)
        {
            any = true;
            left = Math.Min(left, r.X);
            top = Math.Min(top, r.Y);
            right = Math.Max(right, r.Right);
            bottom = Math.Max(bottom, r.Bottom);
        }
        return any ? new RectMm(left, top, right - left, bottom - top) : default;
    }

    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
    /// <summary>
    /// Uses strict comparisons, so rectangles that only share an edge do not intersect, while
    /// Contains counts points on the edge.
    /// </summary>
    public bool IntersectsWith(RectMm o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;
}

/// <summary>Snap target. <c>IsVertical</c> is a vertical line at <c>PositionMm</c> x.</summary>
public sealed record SnapGuide(bool IsVertical, double PositionMm);
