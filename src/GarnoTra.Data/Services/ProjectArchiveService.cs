/*
 * Backs a project up to a single zip file and restores such a file as a new project. Export reads
 * the project, its fields, templates and records through a no-tracking context. It writes each
 * resolvable record photo and each supported asset file into a temporary zip, then the JSON
 * manifest, and only then moves the zip over the destination. Import checks the manifest size, the
 * total declared size, the format name and the version, and picks a project name that is not yet
 * taken. It extracts photos and assets into the new project's folder and adds all rows in one
 * transaction; on any failure it deletes that folder and rethrows.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>
/// Single-file backups of a project. A <c>.yidproj</c> file is a zip holding a JSON
/// manifest plus every referenced photo (<c>photos/&lt;file&gt;</c>) and image
/// assets (<c>assets/&lt;file&gt;</c>), so a backup is self-contained.
/// </summary>
public sealed class ProjectArchiveService(
    IDbContextFactory<AppDbContext> factory,
    AppPaths paths,
    IClock clock,
    ILogger<ProjectArchiveService> logger) : IProjectArchiveService
{
    /// <summary>File extension for project backups.</summary>
    public const string Extension = ".yidproj";

    /// <summary>
    /// Written into every manifest. Import rejects any other format name.
    /// </summary>
    public const string FormatName = "GarnoTra.Project";
    /// <summary>
    /// Import accepts manifests with this version or lower and rejects higher ones, so an older
    /// backup still restores.
    /// </summary>
    public const int FormatVersion = 1;

    private const string ManifestEntry = "manifest.json";
    private const string PhotoPrefix = "photos/";
    private const string AssetPrefix = "assets/";

    // Sanity caps against decompression bombs in a hostile backup file.
    private const long MaxManifestBytes = 512 * 1024 * 1024; // 512 MiB
    /// <summary>
    /// Compared against the sum of every entry's declared uncompressed length, the manifest
    /// included, before anything is read.
    /// </summary>
    private const long MaxTotalBytes = 8L * 1024 * 1024 * 1024; // 8 GiB

    /// <summary>
    /// Shared by export and import, so enums written as names by the string converter are read back
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        // Project/field names are user data; do not HTML-escape them when re-reading.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <inheritdoc />
    public async Task<string> ExportAsync(
        Guid projectId, string destinationFile, CancellationToken ct = default)
    {
        // Each call creates and disposes its own context, so nothing tracked leaks between calls.
        await using var db = await factory.CreateDbContextAsync(ct);
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == projectId, ct)
            ?? throw new NotFoundException("Project not found.");
        var fields = await db.CustomFields.AsNoTracking().Where(f => f.ProjectId == projectId)
            .OrderBy(f => f.SortOrder).ToListAsync(ct);
        var templates = await db.Templates.AsNoTracking().Where(t => t.ProjectId == projectId).ToListAsync(ct);
        // Sorting by external id gives the manifest a stable record order from one export to the
        // next.
        var records = await db.Records.AsNoTracking().Where(r => r.ProjectId == projectId)
            .OrderBy(r => r.ExternalId).ToListAsync(ct);

        var dest = Path.GetFullPath(destinationFile);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Writing to a sibling temp file keeps an existing backup at the destination intact until
        // the new one is complete.
        var temp = dest + ".tmp";
        if (File.Exists(temp))
        {
            // A stale temp file from an interrupted export must go, because FileMode.CreateNew
            // throws if the file already exists.
            File.Delete(temp);
        }

        // Counts records whose stored photo path is set but does not resolve to an existing file
        // with a supported extension.
        var missingPhotos = 0;
        await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            var archivedRecords = new List<ArchiveRecord>(records.Count);
            foreach (var r in records)
            {
                ct.ThrowIfCancellationRequested();
                string? inner = null;
                var source = ResolvePhoto(projectId, r.PhotoPath);
                if (source is not null)
                {
                    var ext = Path.GetExtension(source).ToLowerInvariant();
                    // Stored file name: safe external id + record id prefix.
                    inner = $"{PhotoPrefix}{PhotoService.SafeName(r.ExternalId)}-{r.Id.ToString("N")[..8]}{ext}";
                    // The 8-hex-digit record id prefix keeps the entries of different records
                    // apart even when their safe names match.
                    zip.CreateEntryFromFile(source, inner, CompressionLevel.NoCompression); // already compressed
                }
                else if (!string.IsNullOrEmpty(r.PhotoPath))
                {
                    missingPhotos++;
                }

                // Photo stays null when no file resolved, and import then restores the record
                // without a photo.
                archivedRecords.Add(new ArchiveRecord(r.ExternalId, r.DisplayName, r.FieldsJson, r.PrintStatus, inner));
            }

            // Project assets travel with the project so a restore stays self-contained.
            var assetsDir = Path.Combine(paths.ProjectDir(projectId), "Assets");
            if (Directory.Exists(assetsDir))
            {
                foreach (var src in Directory.EnumerateFiles(assetsDir).Where(PhotoMatcher.HasSupportedExtension))
                {
                    // EnumerateFiles is not recursive, so only files directly in the Assets folder
                    // are stored, each under its bare file name.
                    zip.CreateEntryFromFile(src, AssetPrefix + Path.GetFileName(src), CompressionLevel.NoCompression);
                }
            }

            // AppVersion keeps three version components, or is "0.0.0" when the assembly has no
            // version.
            var manifest = new ArchiveManifest(
                FormatName,
                FormatVersion,
                clock.UtcNow,
                typeof(ProjectArchiveService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                new ArchiveProject(project.Name, project.Description, project.Type),
                fields.Select(f => new ArchiveField(f.Key, f.DisplayName, f.DataType, f.IsRequired, f.SortOrder)).ToList(),
                templates.Select(t => new ArchiveTemplate(t.Name, t.SchemaVersion, t.WidthMm, t.HeightMm, t.Orientation, t.ContentJson)).ToList(),
                archivedRecords);

            // Only the manifest is compressed; photo and asset entries are stored as they are.
            var entry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal);
            // The entry stream is disposed before the zip and file stream at the end of the block,
            // so the central directory is written and the file is closed before the move.
            await using var es = entry.Open();
            await JsonSerializer.SerializeAsync(es, manifest, Json, ct);
        }

        // overwrite is true: an existing backup at the destination is replaced only now that the
        // new one is complete.
        File.Move(temp, dest, overwrite: true);
        // The record count includes records that have no photo.
        logger.LogInformation("Exported project {ProjectId}: {Records} records, {Missing} missing photo file(s)",
            projectId, records.Count, missingPhotos);
        return dest;
    }

    /// <inheritdoc />
    public async Task<ProjectSummary> ImportAsync(
        string archiveFile, string? newName = null, CancellationToken ct = default)
    {
        // Open failures surface as a ValidationException, not as raw IO errors.
        using var zip = OpenArchive(archiveFile);

        var manifestEntry = zip.GetEntry(ManifestEntry)
            ?? throw new ValidationException("This file is not a GarnoTra project backup.");
        // Length is the uncompressed size declared in the zip header, so the check runs before any
        // bytes are inflated.
        if (manifestEntry.Length > MaxManifestBytes)
        {
            throw new ValidationException("The backup's data file is too large.");
        }

        var totalLength = zip.Entries.Sum(e => e.Length);
        if (totalLength > MaxTotalBytes)
        {
            throw new ValidationException("The backup is too large to restore.");
        }

        ArchiveManifest manifest;
        try
        {
            await using var ms = manifestEntry.Open();
            // A manifest that is the JSON literal null deserializes to null and is reported as
            // empty.
            manifest = await JsonSerializer.DeserializeAsync<ArchiveManifest>(ms, Json, ct)
                ?? throw new ValidationException("The backup's data file is empty.");
        }
        catch (JsonException ex)
        {
            // Only JsonException is rewrapped; the ValidationException thrown for a null manifest
            // passes through the catch unchanged.
            throw new ValidationException("The backup's data file is damaged (" + ex.Message + ").");
        }

        if (manifest.Format != FormatName)
        {
            throw new ValidationException("This file is not a GarnoTra project backup.");
        }

        if (manifest.FormatVersion > FormatVersion)
        {
            throw new ValidationException("This backup was made by a newer version of GarnoTra. Update the application to restore it.");
        }

        await using var db = await factory.CreateDbContextAsync(ct);
        // A blank or null newName falls back to the manifest's project name, and the name is
        // normalized before the uniqueness check.
        var baseName = ProjectRules.NormalizeName(string.IsNullOrWhiteSpace(newName) ? manifest.Project.Name : newName!);
        var finalName = await UniqueNameAsync(db, baseName, ct);

        var now = clock.UtcNow;
        // project.Id is read for the photo folder and the foreign keys before anything is saved,
        // so rows and folder share the id the entity holds at this point.
        var project = new Project
        {
            Name = finalName,
            Description = manifest.Project.Description,
            Type = manifest.Project.Type,
            CreatedUtc = now,
            UpdatedUtc = now,
        };

        // Photos are extracted to disk before the rows are saved, then everything is
        // committed in one transaction.
        var photoDir = Path.Combine(paths.ProjectDir(project.Id), "Photos");
        // The folder is created outside the try, so a failure here leaves nothing for the cleanup
        // below to remove.
        Directory.CreateDirectory(photoDir);
        try
        {
            // If an exception escapes before the commit, disposing the transaction rolls back
            // every row added below.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            db.Projects.Add(project);
            foreach (var f in manifest.Fields)
            {
                db.CustomFields.Add(new CustomFieldDefinition
                {
                    ProjectId = project.Id,
                    Key = f.Key,
                    DisplayName = f.DisplayName,
                    DataType = f.Type,
                    IsRequired = f.IsRequired,
                    SortOrder = f.SortOrder,
                });
            }

            foreach (var t in manifest.Templates)
            {
                db.Templates.Add(new CardTemplate
                {
                    ProjectId = project.Id,
                    Name = t.Name,
                    SchemaVersion = t.SchemaVersion,
                    WidthMm = t.WidthMm,
                    HeightMm = t.HeightMm,
                    Orientation = t.Orientation,
                    ContentJson = t.ContentJson,
                    CreatedUtc = now,
                    UpdatedUtc = now,
                });
            }

            // Case-insensitive, so for "ab1" and "AB1" only the first record in manifest order is
            // restored; blank ids are skipped outright.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in manifest.Records)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(r.ExternalId) || !seen.Add(r.ExternalId))
                {
                    continue;
                }

                var record = new CardRecord
                {
                    ProjectId = project.Id,
                    ExternalId = r.ExternalId,
                    DisplayName = r.DisplayName,
                    FieldsJson = string.IsNullOrWhiteSpace(r.FieldsJson) ? "{}" : r.FieldsJson!,
                    PrintStatus = r.PrintStatus,
                    CreatedUtc = now,
                    UpdatedUtc = now,
                };
                // The photo file is written before the row is saved; if the save fails, the catch
                // removes it with the project folder.
                record.PhotoPath = ExtractPhoto(zip, r.Photo, photoDir, record.Id, r.ExternalId);
                db.Records.Add(record);
            }

            // Restore assets into the new project.
            ExtractAssets(zip, Path.Combine(paths.ProjectDir(project.Id), "Assets"));

            // Saving all rows and committing come last, after every file is on disk.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // The folder is keyed by the new project id, so only files from this restore are
            // removed; an IO or access error while deleting is logged, not thrown, so the original
            // error still surfaces.
            TryDeleteDirectory(paths.ProjectDir(project.Id));
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }

        // Counts come from the records actually saved, so skipped duplicate or blank-id records
        // are not counted.
        var restored = db.Records.Local;
        // Local holds the CardRecord entities added above, so skipped records are left out of the
        // count.
        logger.LogInformation("Restored project backup as {ProjectId} ({Count} records)", project.Id, restored.Count);
        // The template count is taken from the manifest, since every template in it is added
        // without filtering.
        return new ProjectSummary(
            project.Id, project.Name, project.Type, project.Description,
            restored.Count, manifest.Templates.Count,
            restored.Count(r => r.PrintStatus is RecordPrintStatus.Pending or RecordPrintStatus.ReprintRequired),
            false, now);
    }

    private static ZipArchive OpenArchive(string file)
    {
        try
        {
            // FileNotFoundException derives from IOException, so a missing file also becomes a
            // ValidationException; access errors propagate unchanged.
            return ZipFile.OpenRead(file);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            throw new ValidationException("The backup file could not be opened. It may be damaged or not a project backup.");
        }
    }

    /// <summary>
    /// Pulls one embedded photo out to disk, named after the safe external id and the record id,
    /// under the destination project's photos folder. Returns its relative path, or null when the
    /// record has no embedded photo (or the entry is unsafe / absent).
    /// </summary>
    private static string? ExtractPhoto(ZipArchive zip, string? entryName, string photoDir, Guid recordId, string externalId)
    {
        // A record whose photo points outside photos/ gets no photo rather than an error.
        if (string.IsNullOrEmpty(entryName) || !entryName.StartsWith(PhotoPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var inner = entryName[PhotoPrefix.Length..];
        // For example "photos/../x.jpg" leaves "../x.jpg" after the prefix is cut, which is
        // rejected here.
        if (inner.Length == 0 || inner.Contains('/') || inner.Contains('\\') || inner.Contains("..", StringComparison.Ordinal))
        {
            return null; // never trust a path taken from the archive
        }

        if (!PhotoMatcher.HasSupportedExtension(inner))
        {
            return null;
        }

        var entry = zip.GetEntry(entryName);
        // The 25 MiB cap is checked against the declared length before extraction; an entry the
        // manifest names but the zip lacks also yields null.
        if (entry is null || entry.Length > 25L * 1024 * 1024)
        {
            return null;
        }

        // The disk name is rebuilt from the new record id, so the entry name from the archive is
        // never used as a path.
        var name = PhotoService.SafeName(externalId) + "-" + recordId.ToString("N")[..8] +
                   Path.GetExtension(inner).ToLowerInvariant();
        var dest = Path.Combine(photoDir, name);
        // Overwrite is true, so a file already at this name is replaced.
        entry.ExtractToFile(dest, overwrite: true);

        // The archive is untrusted input: never admit a disguised file.
        if (!ImageFileInspector.Check(dest).IsValid)
        {
            // A file that fails the image check is removed and the record is restored without a
            // photo.
            File.Delete(dest);
            return null;
        }

        // Returned relative to the project folder, which is how ResolvePhoto joins it back on a
        // later export.
        return "Photos/" + name;
    }

    /// <summary>Restores image assets into the project's <c>Assets</c> folder.</summary>
    private static void ExtractAssets(ZipArchive zip, string assetsDir)
    {
        // Entries outside assets/ are ignored here.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(AssetPrefix, StringComparison.Ordinal)))
        {
            var inner = entry.FullName[AssetPrefix.Length..];
            // A drive-qualified name such as "C:logo.png" counts as rooted on Windows, and
            // Path.Combine would then drop the assets folder.
            if (inner.Length == 0 || inner.Contains('/') || inner.Contains('\\') || inner.Contains("..", StringComparison.Ordinal)
                || Path.IsPathRooted(inner))
            {
                continue; // never trust a path taken from the archive
            }

            // The same 25 MiB declared-length cap as for photos applies to each asset.
            if (!PhotoMatcher.HasSupportedExtension(inner) || entry.Length > 25L * 1024 * 1024)
            {
                continue;
            }

            // The folder is created only once an asset has passed the name, extension and size
            // checks.
            Directory.CreateDirectory(assetsDir);
            var dest = Path.Combine(assetsDir, inner);
            // If two entries share a name, the later one replaces the earlier one.
            entry.ExtractToFile(dest, overwrite: true);

            if (!ImageFileInspector.Check(dest).IsValid)
            {
                // Rejected assets are dropped without any count or error.
                File.Delete(dest);
            }
        }
    }

    /// <summary>Absolute path of the file that will travel with the project, if it exists.</summary>
    private string? ResolvePhoto(Guid projectId, string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        // A rooted stored path is used as it is; a relative one such as "Photos/a-1234abcd.jpg" is
        // joined to the project folder.
        var full = Path.IsPathRooted(stored) ? stored! : Path.Combine(paths.ProjectDir(projectId), stored!);
        // An unsupported extension yields null just like a missing file, so export counts it as
        // missing.
        return File.Exists(full) && PhotoMatcher.HasSupportedExtension(full) ? full : null;
    }

    internal static async Task<string> UniqueNameAsync(AppDbContext db, string baseName, CancellationToken ct)
    {
        // Loads every project name into a case-insensitive set, so "Site" and "site" count as the
        // same name.
        var taken = (await db.Projects.Select(p => p.Name).ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName))
        {
            return baseName;
        }

        // Keep the result inside the name limit: trim the base before appending the suffix.
        for (var i = 2; ; i++)
        {
            var suffix = $" ({i})";
            var prefixLimit = ProjectRules.MaxNameLength - suffix.Length;
            // With "Site" and "Site (2)" already taken, i=2 is rejected and "Site (3)" is
            // returned. The loop always ends, since each i gives a distinct suffix and the set is
            // finite.
            var candidate = (baseName.Length > prefixLimit ? baseName[..prefixLimit] : baseName) + suffix;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Only IO and access errors are logged and swallowed; any other exception still propagates.
    /// </summary>
    private void TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not clean up {Dir}", dir);
        }
    }

    // --- manifest shape ---------------------------------------------------

    internal sealed record ArchiveManifest(
        string Format,
        int FormatVersion,
        DateTime ExportedUtc,
        string AppVersion,
        ArchiveProject Project,
        List<ArchiveField> Fields,
        List<ArchiveTemplate> Templates,
        List<ArchiveRecord> Records);

    /// <summary>
    /// Holds only the user-facing project fields; id and timestamps are assigned fresh on import.
    /// </summary>
    internal sealed record ArchiveProject(string Name, string? Description, ProjectType Type);

    /// <summary>
    /// Type is stored into CustomFieldDefinition.DataType on import.
    /// </summary>
    internal sealed record ArchiveField(string Key, string DisplayName, CustomFieldType Type, bool IsRequired, int SortOrder);

    internal sealed record ArchiveTemplate(string Name, int SchemaVersion, double WidthMm, double HeightMm, CardOrientation Orientation, string ContentJson);

    /// <summary>
    /// Photo is the zip entry name written by export, not a disk path.
    /// </summary>
    internal sealed record ArchiveRecord(string ExternalId, string? DisplayName, string FieldsJson, RecordPrintStatus PrintStatus, string? Photo);
}
