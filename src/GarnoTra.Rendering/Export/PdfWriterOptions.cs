namespace GarnoTra.Rendering.Export;

/// <summary>Options for writing a PDF of rendered cards.</summary>
/// <param name="Title">The document title.</param>
/// <param name="AlignDpi">The resolution the card images are aligned to.</param>
/// <param name="JpegQuality">The JPEG quality of embedded images.</param>
public sealed record PdfWriterOptions(string Title, double AlignDpi = 300, int? JpegQuality = 92);
