namespace GarnoTra.Core.Designer;

/// <summary>
/// Which edge or centre line <see cref="LayoutOps.Align"/> lines elements up on. Left, Center and
/// Right move horizontally; Top, Middle and Bottom vertically.
/// </summary>
public enum AlignMode
{
    Left = 0,
    Center = 1,
    Right = 2,
    Top = 3,
    Middle = 4,
    Bottom = 5,
}
