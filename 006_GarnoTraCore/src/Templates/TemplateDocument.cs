namespace GarnoTra.Core.Templates;

/// <summary>
/// Blocks are placed per face; Back is only printed when a run includes backs.
/// </summary>
public enum CardFace
{
    Front = 0,
    Back = 1,
}

/// <summary>
/// Template check results; Error is the most severe level.
/// </summary>
public enum CheckSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// Barcode formats available to code blocks.
/// </summary>
public enum CodeSymbology
{
    QrCode = 0,
    Code128 = 1,
    Code39 = 2,
}

public enum ImageFit
{
    Fill = 0,
    Fit = 1,
    Stretch = 2,
}

public enum ImageSource
{
    RecordPhoto = 0,
    Static = 1,
    Field = 2,
}

/// <summary>
/// QR error-correction levels, from lowest (L) to highest (H).
/// </summary>
public enum QrErrorCorrection
{
    L = 0,
    M = 1,
    Q = 2,
    H = 3,
}

public enum ShapeKind
{
    Rectangle = 0,
    Ellipse = 1,
    Line = 2,
}

public enum TextAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}

/// <summary>
/// What text does when it is wider than its block.
/// </summary>
public enum TextOverflow
{
    Clip = 0,
    ShrinkToFit = 1,
    Ellipsis = 2,
}

public enum VerticalAlign
{
    Top = 0,
    Middle = 1,
    Bottom = 2,
}
