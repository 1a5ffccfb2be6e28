/*
 * Keeps named printer profiles in the database, opening a fresh context from the factory for each
 * call. Reads attach to each profile the time of the newest test print that was completed or
 * submitted on its system printer name. Saving validates the input, rejects a name already used by
 * another profile regardless of case, and adjusts the default flag on every profile. Deleting the
 * default profile hands the flag to the remaining profile that sorts first by name.
 */
using Microsoft.EntityFrameworkCore;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>CRUD over the named printers.</summary>
public sealed class PrinterProfileService : IPrinterProfileService
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    /// <summary>Creates the service.</summary>
    public PrinterProfileService(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrinterProfileDto>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var profiles = await db.PrinterProfiles.AsNoTracking().ToListAsync(ct);
        var tests = await LastTestsAsync(db, ct);

        // Ordering descending on a bool puts the default profile (true) ahead of the rest, which
        // then sort by name.
        return profiles
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => ToDto(p, tests))
            .ToList();
    }

    /// <inheritdoc />
    public async Task<PrinterProfileDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var profile = await db.PrinterProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (profile is null) return null;
        var tests = await LastTestsAsync(db, ct);
        return ToDto(profile, tests);
    }

    /// <inheritdoc />
    public async Task<PrinterProfileDto> SaveAsync(Guid? id, PrinterProfileInput input, CancellationToken ct = default)
    {
        var problem = PrinterProfileRules.Validate(input);
        if (problem != null)
        {
            throw new ValidationException(problem);
        }

        var name = input.Name.Trim();

        await using var db = await _factory.CreateDbContextAsync(ct);

        // Name uniqueness is part of the contract, so report it before SQLite does.
        var all = await db.PrinterProfiles.ToListAsync(ct);
        // For a new profile id is null, so every row counts as another profile; on edit the row
        // itself is skipped, so changing only the case of its own name passes.
        if (all.Any(p => p.Id != id && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ValidationException($"A printer named \"{name}\" already exists.");
        }

        PrinterProfile entity;
        if (id is { } existing)
        {
            entity = all.FirstOrDefault(p => p.Id == existing)
                     ?? throw new NotFoundException("The printer no longer exists.");
        }
        else
        {
            entity = new PrinterProfile { Name = name, SystemPrinterName = input.SystemPrinterName };
            db.PrinterProfiles.Add(entity);
            // Adding the new entity to the list lets the count and default checks below include
            // it, so the very first profile sees all.Count == 1 and becomes the default.
            all.Add(entity);
        }

        entity.Name = name;
        // This trimmed value replaces the untrimmed one given at creation.
        entity.SystemPrinterName = input.SystemPrinterName.Trim();
        entity.AdapterKey = "windows-driver";
        entity.Dpi = input.Dpi;
        entity.DuplexVerified = input.DuplexVerified;
        // Math.Round uses banker's rounding here, so 0.125 becomes 0.12.
        entity.OffsetXMm = Math.Round(input.OffsetXMm, 2);
        entity.OffsetYMm = Math.Round(input.OffsetYMm, 2);

        // The first printer is the default, and "default" is never left empty.
        entity.IsDefault = input.IsDefault || all.Count == 1 || !all.Any(p => p.IsDefault && p.Id != entity.Id);
        if (entity.IsDefault)
        {
            foreach (var other in all.Where(p => p.Id != entity.Id))
            {
                other.IsDefault = false;
            }
        }

        await db.SaveChangesAsync(ct);

        var tests = await LastTestsAsync(db, ct);
        return ToDto(entity, tests);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var profile = await db.PrinterProfiles.FirstOrDefaultAsync(p => p.Id == id, ct);
        if (profile == null)
        {
            // An unknown id is ignored rather than reported.
            return;
        }

        db.PrinterProfiles.Remove(profile);

        if (profile.IsDefault)
        {
            // Removal only takes effect on save, so the query excludes the deleted row by id; the
            // database's collation decides which name comes first.
            var next = await db.PrinterProfiles.Where(p => p.Id != id).OrderBy(p => p.Name).FirstOrDefaultAsync(ct);
            if (next != null)
            {
                next.IsDefault = true;
            }
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The lookup matches case-insensitively because the dictionary uses OrdinalIgnoreCase, and a
    /// printer with no qualifying test job gets null.
    /// </summary>
    private static PrinterProfileDto ToDto(PrinterProfile p, IReadOnlyDictionary<string, DateTime> tests) => new(
        Id: p.Id,
        Name: p.Name,
        SystemPrinterName: p.SystemPrinterName,
        Dpi: p.Dpi,
        DuplexVerified: p.DuplexVerified,
        OffsetXMm: p.OffsetXMm,
        OffsetYMm: p.OffsetYMm,
        IsDefault: p.IsDefault,
        LastTestPrintUtc: tests.TryGetValue(p.SystemPrinterName, out var t) ? t : null);

    /// <summary>
    /// When each Windows printer last had a successful test print, keyed by the
    /// system name. A name need not be unique across two rows, so the newest wins.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, DateTime>> LastTestsAsync(AppDbContext db, CancellationToken ct)
    {
        // Submitted jobs count as successful test prints alongside completed ones.
        var rows = await db.PrintJobs.AsNoTracking()
            .Where(j => j.IsTestPrint && (j.Status == PrintJobStatus.Completed
                                          || j.Status == PrintJobStatus.Submitted))
            .Select(j => new { j.PrinterName, j.CreatedUtc })
            .ToListAsync(ct);

        // Names that differ only in case share one group, e.g. test jobs at 09:00 on "Card" and
        // 10:00 on "card" give one entry holding 10:00.
        return rows.GroupBy(r => r.PrinterName, StringComparer.OrdinalIgnoreCase)
                   .ToDictionary(g => g.Key, g => g.Max(r => r.CreatedUtc), StringComparer.OrdinalIgnoreCase);
    }
}
