namespace GarnoTra.Core.Designer;

/// <summary>What a palette tool creates (see <see cref="ElementFactory.Create"/>).</summary>
public enum ToolKind
{
    Text = 0,
    FieldText = 1,
    Photo = 2,
    Image = 3,
    Signature = 4,
    QrCode = 5,
    Barcode = 6,
    Rectangle = 7,
    Circle = 8,
    Line = 9,

    // Other names for the same values (same numbers).
    Field = FieldText,
    Ellipse = Circle,
}
