namespace GarnoTra.Core.Printing;

/// <summary>CRUD on saved printer profiles.</summary>
public interface IPrinterProfileService
{
    /// <summary>
    /// Saved profiles only; live driver capabilities come from ICardPrinter.Describe.
    /// </summary>
    Task<IReadOnlyList<PrinterProfileDto>> ListAsync(CancellationToken ct = default);

    /// <summary>Null when the id is unknown.</summary>
    Task<PrinterProfileDto?> GetAsync(Guid id, CancellationToken ct = default);

    /// <summary>Creates when <paramref name="id"/> is null, otherwise updates.</summary>
    Task<PrinterProfileDto> SaveAsync(Guid? id, PrinterProfileInput input, CancellationToken ct = default);

    /// <summary>
    /// Removes only the stored profile, never the installed printer.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
