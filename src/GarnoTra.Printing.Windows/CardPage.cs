namespace GarnoTra.Printing.Windows;

/// <summary>
/// One finished page: PNG bytes plus the size, in millimetres, they are intended to occupy.
/// </summary>
/// <remarks>
/// The driver wants a GDI bitmap, so it is handed one built from these same bytes with
/// <c>SetResolution(Dpi, Dpi)</c>.
/// </remarks>
public sealed record CardPage(byte[] Png, double WidthMm, double HeightMm, double Dpi);
