namespace GarnoTra.Core.Units;

/// <summary>Typographic points (1/72 inch) to and from millimetres.</summary>
public static class UnitConverter
{
    public const double MmPerPoint = 25.4 / 72.0;

    public static double PointsToMm(double points) => points * MmPerPoint;

    public static double MmToPoints(double mm) => mm / MmPerPoint;
}
