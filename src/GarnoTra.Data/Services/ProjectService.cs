/*
 * Manages projects as database rows plus a per-project folder on disk. Each data method opens its
 * own short-lived context from the factory. Listing and lookup share the Project projection, which
 * computes record, template and pending counts inside the query. Create, rename and duplicate
 * normalize the name and then reject case-insensitive duplicates through NameTakenAsync. Duplicate
 * inserts all copied rows in one transaction and copies asset and photo files, removing the new
 * folder if any step fails. Delete exports an archive to the backups folder before removing the
 * row and the folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>
/// Project lifecycle. Duplicate copies the project's meaningful data (fields, templates and assets),
/// choosing whether records come along.
/// </summary>
public sealed class ProjectService : IProjectService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly AppPaths _paths;
    private readonly IClock _clock;
    private readonly IProjectArchiveService _archives;
    private readonly ILogger<ProjectService> _logger;

    public ProjectService(IDbContextFactory<AppDbContext> factory, AppPaths paths, IClock clock,
                          IProjectArchiveService archives, ILogger<ProjectService> logger)
    {
        _factory = factory;
        _paths = paths;
        _clock = clock;
        _archives = archives;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ProjectSummary>> ListAsync(bool includeArchived = false,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.Projects.AsNoTracking();
        if (!includeArchived)
            query = query.Where(p => !p.IsArchived);
        // Archived projects are filtered out unless requested, and the result is sorted by most
        // recently updated first.
        return await Project(query.OrderByDescending(p => p.UpdatedUtc)).ToListAsync(ct);
    }

    public async Task<ProjectSummary?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // FirstOrDefaultAsync yields null when no row matches, so callers must handle a missing
        // project.
        return await Project(db.Projects.AsNoTracking().Where(p => p.Id == id)).FirstOrDefaultAsync(ct);
    }

    public async Task<ProjectSummary> CreateAsync(CreateProjectRequest request, CancellationToken ct = default)
    {
        var name = ProjectRules.NormalizeName(request.Name);
        // Blank or whitespace-only descriptions become null, and the 1000-character limit applies
        // after trimming.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        if (description != null && description.Length > 1000)
            throw new ValidationException("Description must be 1000 characters or fewer.");

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Passing null for exceptId means any existing project with the same name, in any letter
        // case, blocks the create.
        if (await NameTakenAsync(db, name, null, ct))
            throw new ValidationException($"A project named \"{name}\" already exists.");

        // A single timestamp is used for both CreatedUtc and UpdatedUtc, so a new project starts
        // out unmodified.
        var now = _clock.UtcNow;
        var project = new Project
        {
            Name = name, Description = description, Type = request.Type,
            CreatedUtc = now, UpdatedUtc = now,
        };
        db.Projects.Add(project);
        await db.SaveChangesAsync(ct);
        // Create the project's folder once the database row is saved.
        Directory.CreateDirectory(Path.Combine(_paths.ProjectDir(project.Id), "Photos"));
        _logger.LogInformation("Created project {ProjectId} ({Type})", project.Id, project.Type);

        // A new project has no records or templates yet, so the counts are zero and the summary is
        // built without another query.
        return new ProjectSummary(project.Id, project.Name, project.Type, project.Description,
            0, 0, 0, false, now);
    }

    public async Task RenameAsync(Guid id, string newName, CancellationToken ct = default)
    {
        var name = ProjectRules.NormalizeName(newName);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The entity is tracked here, unlike the read-only queries, so the property changes below
        // are persisted by SaveChangesAsync.
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == id, ct)
                      ?? throw new NotFoundException("Project not found.");
        // The project's own id is excluded, so renaming "Alpha" to "ALPHA" lowers to "alpha",
        // matches only its own row, and is allowed.
        if (await NameTakenAsync(db, name, id, ct))
            throw new ValidationException($"A project named \"{name}\" already exists.");
        project.Name = name;
        project.UpdatedUtc = _clock.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    public async Task SetArchivedAsync(Guid id, bool archived, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == id, ct)
                      ?? throw new NotFoundException("Project not found.");
        project.IsArchived = archived;
        // Bumping UpdatedUtc moves the project to the top of ListAsync's ordering.
        project.UpdatedUtc = _clock.UtcNow;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Project {ProjectId} archived={Archived}", id, archived);
    }

    public async Task<ProjectSummary> DuplicateAsync(Guid id, string newName, bool includeRecords,
        CancellationToken ct = default)
    {
        var name = ProjectRules.NormalizeName(newName);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var source = await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct)
                     ?? throw new NotFoundException("Project not found.");
        if (await NameTakenAsync(db, name, null, ct))
            throw new ValidationException($"A project named \"{name}\" already exists.");

        var now = _clock.UtcNow;
        var copy = new Project
        {
            Name = name, Description = source.Description, Type = source.Type,
            CreatedUtc = now, UpdatedUtc = now,
        };
        // The folder is created before the transaction starts so that assets and photos can be
        // copied into it while the rows are added.
        var newDir = _paths.ProjectDir(copy.Id);
        Directory.CreateDirectory(Path.Combine(newDir, "Photos"));
        try
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            db.Projects.Add(copy);

            // Only the field values are copied, and each new definition is attached to the copy's
            // ProjectId.
            foreach (var f in await db.CustomFields.AsNoTracking().Where(f => f.ProjectId == id).ToListAsync(ct))
                db.CustomFields.Add(new CustomFieldDefinition
                {
                    ProjectId = copy.Id, Key = f.Key, DisplayName = f.DisplayName,
                    DataType = f.DataType, IsRequired = f.IsRequired, SortOrder = f.SortOrder,
                });

            // Templates are copied as-is.
            foreach (var t in await db.Templates.AsNoTracking().Where(t => t.ProjectId == id).ToListAsync(ct))
                db.Templates.Add(new CardTemplate
                {
                    ProjectId = copy.Id, Name = t.Name, SchemaVersion = t.SchemaVersion,
                    WidthMm = t.WidthMm, HeightMm = t.HeightMm, Orientation = t.Orientation,
                    ContentJson = t.ContentJson, CreatedUtc = now, UpdatedUtc = now,
                });

            // Copy the library assets byte-for-byte rather than re-import them.
            CopyDirectory(Path.Combine(_paths.ProjectDir(id), "Assets"),
                          Path.Combine(newDir, "Assets"));

            // Records are copied only on request; otherwise the copy keeps its fields, templates
            // and assets but no records.
            if (includeRecords)
            {
                var oldDir = _paths.ProjectDir(id);
                foreach (var r in await db.Records.AsNoTracking().Where(r => r.ProjectId == id).ToListAsync(ct))
                {
                    var photo = r.PhotoPath;
                    // Only relative photo paths are resolved against the source folder; rooted
                    // paths and empty values are carried over unchanged.
                    if (!string.IsNullOrEmpty(photo) && !Path.IsPathRooted(photo))
                    {
                        var oldFile = Path.Combine(oldDir, photo);
                        if (File.Exists(oldFile))
                        {
                            // The relative layout is preserved, so a photo at "Photos/a.jpg" lands
                            // at the same relative path under the new folder.
                            var newFile = Path.Combine(newDir, photo);
                            Directory.CreateDirectory(Path.GetDirectoryName(newFile)!);
                            File.Copy(oldFile, newFile, overwrite: true);
                        }
                        else
                        {
                            photo = null; // don't carry a dangling reference
                        }
                    }

                    // Every copied record starts as Pending, regardless of its print status in the
                    // source project.
                    db.Records.Add(new CardRecord
                    {
                        ProjectId = copy.Id, ExternalId = r.ExternalId, DisplayName = r.DisplayName,
                        PhotoPath = photo, FieldsJson = r.FieldsJson,
                        PrintStatus = RecordPrintStatus.Pending,
                        CreatedUtc = now, UpdatedUtc = now,
                    });
                }
            }

            // All added rows are written in one save and committed together, so a failure leaves
            // none of them in the database.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            try
            {
                // This removes every copied file. IO and access errors during cleanup are ignored
                // so that the original exception is rethrown by the bare throw below.
                Directory.Delete(newDir, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
        _logger.LogInformation("Duplicated project {Source} as {Copy} (records={Records})",
            id, copy.Id, includeRecords);
        // The summary is re-read through the projection to get real counts; the null-forgiving
        // operator relies on the row having just been committed.
        return (await GetAsync(copy.Id, ct))!;
    }

    public async Task<string> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The project is read only for its name, which becomes part of the backup file name
        // together with a yyyyMMdd-HHmmss timestamp.
        var project = await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct)
                      ?? throw new NotFoundException("Project not found.");

        // Backup-on-delete: export the project before it is removed.
        var backup = Path.Combine(_paths.BackupsDir,
            $"deleted-{PhotoService.SafeName(project.Name)}-{_clock.UtcNow:yyyyMMdd-HHmmss}.yidproj");
        // The export runs before any deletion, so if it throws, the project row and folder are
        // left intact.
        await _archives.ExportAsync(id, backup, ct);

        // ExecuteDeleteAsync issues the delete directly in the database, without loading or
        // tracking the entity.
        await db.Projects.Where(p => p.Id == id).ExecuteDeleteAsync(ct);
        // By this point the row is already gone, so a failure to remove the folder is logged as a
        // warning rather than thrown.
        try
        {
            var dir = _paths.ProjectDir(id);
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Project {ProjectId} deleted but its folder could not be removed", id);
        }
        _logger.LogInformation("Deleted project {ProjectId}; backup at {Backup}", id, backup);
        // The backup path is returned so the caller can report where the exported project was
        // written.
        return backup;
    }

    private static void CopyDirectory(string source, string destination)
    {
        // A missing source folder is treated as nothing to copy. Only top-level files are copied,
        // not subdirectories.
        if (!Directory.Exists(source))
            return;
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
    }

    private static Task<bool> NameTakenAsync(AppDbContext db, string name, Guid? exceptId, CancellationToken ct)
    {
        // Both sides are lowered, the stored name inside the query, which makes the comparison
        // case-insensitive; a non-null exceptId excludes that project from the check.
        var lowered = name.ToLowerInvariant();
        return db.Projects.AnyAsync(p => p.Name.ToLower() == lowered && (exceptId == null || p.Id != exceptId), ct);
    }

    // An explicit, provider-translatable projection (no ORDER BY here — callers own ordering).
    internal static IQueryable<ProjectSummary> Project(IQueryable<Project> query) =>
        from p in query
        select new ProjectSummary(p.Id, p.Name, p.Type, p.Description,
            p.Records.Count, p.Templates.Count,
            p.Records.Count(r => r.PrintStatus == RecordPrintStatus.Pending
                              || r.PrintStatus == RecordPrintStatus.ReprintRequired),
            p.IsArchived, p.UpdatedUtc);
}
