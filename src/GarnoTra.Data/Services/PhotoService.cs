using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>Stores, links and removes a participant's ID-card photo.</summary>
public sealed class PhotoService : IPhotoService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly AppPaths _paths;
    private readonly IClock _clock;
    private readonly ILogger<PhotoService> _logger;

    /// <summary>Folder that holds copied photos, inside the project folder.</summary>
    public const string PhotosFolder = "Photos";

    /// <summary>Creates the service.</summary>
    public PhotoService(
        IDbContextFactory<AppDbContext> factory,
        AppPaths paths,
        IClock clock,
        ILogger<PhotoService> logger)
    {
        _factory = factory;
        _paths = paths;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Resolves a stored photo path to something that exists on disk.</summary>
    public string? ResolvePath(Guid projectId, string? storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) return null;

        // Stored paths are project-relative, except for photos linked in place.
        var full = Path.IsPathRooted(storedPath)
            ? storedPath
            : Path.GetFullPath(Path.Combine(_paths.ProjectDir(projectId), storedPath));

        return File.Exists(full) ? full : null;
    }

    /// <summary>Applies a batch of matches in a single transaction.</summary>
    public async Task<PhotoApplyResult> ApplyMatchesAsync(
        Guid projectId,
        IReadOnlyList<PhotoMatch> matches,
        bool copyIntoProject,
        CancellationToken ct = default)
    {
        // One context spans the whole batch, so every record change lands in the single
        // SaveChangesAsync below or none does.
        await using var db = await _factory.CreateDbContextAsync(ct);

        var ids = matches.Select(m => m.RecordId).ToList();
        // Records outside this project are never loaded, so a match pointing at another project's
        // record counts as failed.
        var records = await db.Records
            .Where(r => r.ProjectId == projectId && ids.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, ct);

        int ok = 0, failed = 0;
        var errors = new List<string>();
        // Each pair holds the photo value before and after, so old copies can be deleted only
        // after the save succeeds.
        var replacedOld = new List<(string? Old, string? New)>();
        var now = _clock.UtcNow;

        foreach (var match in matches)
        {
            // Cancelling mid-batch throws before saving, so no record changes are written for that
            // batch.
            ct.ThrowIfCancellationRequested();

            if (!records.TryGetValue(match.RecordId, out var record))
            {
                failed++;
                errors.Add($"{match.ExternalId}: record no longer exists.");
                continue;
            }

            try
            {
                // Only IO, access and invalid-image errors are counted per match; any other
                // exception aborts the whole batch unsaved.
                var stored = Store(projectId, record.Id, record.ExternalId, match.FilePath, copyIntoProject);
                replacedOld.Add((record.PhotoPath, stored));
                record.PhotoPath = stored;
                record.UpdatedUtc = now;
                ok++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                failed++;
                errors.Add($"{match.ExternalId}: {ex.Message}");
                _logger.LogWarning(ex, "Photo assignment failed for record {RecordId}", record.Id);
            }
        }

        // Runs even when every match failed; with no tracked changes nothing is written.
        await db.SaveChangesAsync(ct);

        // Old copies are only removed once the new ones are safely saved.
        foreach (var (old, replacement) in replacedOld)
        {
            // A failed SaveChangesAsync throws before this loop, so the old files stay in place
            // while the records still point at them.
            RemoveOldCopy(projectId, old, replacement);
        }

        _logger.LogInformation(
            "Assigned {Ok} photo(s), {Failed} failed, copy={Copy}", ok, failed, copyIntoProject);
        return new PhotoApplyResult(ok, failed, errors);
    }

    /// <summary>Assigns one file to one participant.</summary>
    public async Task AssignAsync(Guid recordId, string sourceFile, bool copyIntoProject, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var record = await db.Records.FirstOrDefaultAsync(r => r.Id == recordId, ct)
                     ?? throw new NotFoundException("Record not found.");

        var old = record.PhotoPath;
        string stored;
        try
        {
            // Only InvalidDataException is turned into a validation error; IO and access errors
            // reach the caller unchanged.
            stored = Store(record.ProjectId, record.Id, record.ExternalId, sourceFile, copyIntoProject);
        }
        catch (InvalidDataException ex)
        {
            throw new ValidationException(ex.Message);
        }

        record.PhotoPath = stored;
        record.UpdatedUtc = _clock.UtcNow;
        await db.SaveChangesAsync(ct);

        // Deletion follows the save so a failed save never leaves the record pointing at a removed
        // file.
        RemoveOldCopy(record.ProjectId, old, stored);
    }

    /// <summary>Removes a participant's photo, from the record and the project copy.</summary>
    public async Task ClearAsync(Guid recordId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        var record = await db.Records.FirstOrDefaultAsync(r => r.Id == recordId, ct)
                     ?? throw new NotFoundException("Record not found.");

        var old = record.PhotoPath;
        record.PhotoPath = null;
        record.UpdatedUtc = _clock.UtcNow;
        await db.SaveChangesAsync(ct);

        // A photo linked in place is an absolute path, so only the record is cleared and the
        // source file is kept.
        RemoveOldCopy(record.ProjectId, old, newStored: null);
    }

    /// <summary>
    /// Copies the file into the project if asked, and returns the value to store.
    /// A copied photo is stored as a relative path so the Data folder can be moved with its project.
    /// </summary>
    private string Store(Guid projectId, Guid recordId, string externalId, string source, bool copy)
    {
        var check = ImageFileInspector.Check(source);
        if (!check.IsValid)
        {
            throw new InvalidDataException(check.Problem ?? "Not a valid image.");
        }

        if (!copy)
        {
            // Linked photos are stored as absolute paths, which is how ResolvePath and
            // RemoveOldCopy tell them apart from copies.
            return Path.GetFullPath(source);
        }

        var folder = Path.Combine(_paths.ProjectDir(projectId), PhotosFolder);
        Directory.CreateDirectory(folder);

        // Keep the original format so a .png is not mislabelled as a .jpg.
        var extension = check.Format == "png" ? ".png" : ".jpg";

        // Two participants can share an id, so the record id disambiguates.
        var name = $"{SafeName(externalId)}-{recordId.ToString("N")[..8]}{extension}";
        var destination = Path.Combine(folder, name);

        // Copying to a temporary name first means the destination never holds a half-written file
        // under its final name.
        var temp = destination + ".tmp";
        File.Copy(source, temp, overwrite: true);
        File.Move(temp, destination, overwrite: true);

        // A forward slash is used so the stored value reads the same on any platform; Path.Combine
        // in ResolvePath accepts it.
        return $"{PhotosFolder}/{name}";
    }

    /// <summary>Deletes the copy a replaced or cleared photo was stored in.</summary>
    private void RemoveOldCopy(Guid projectId, string? oldStored, string? newStored)
    {
        // Rooted paths are linked originals outside the project and are never deleted.
        if (string.IsNullOrWhiteSpace(oldStored) || Path.IsPathRooted(oldStored)) return;
        // Re-assigning a record to the same copy name must not delete the file just written.
        if (string.Equals(oldStored, newStored, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var root = Path.GetFullPath(_paths.ProjectDir(projectId));
            // GetFullPath collapses "..", so the prefix check below sees the real location.
            var candidate = Path.GetFullPath(Path.Combine(root, oldStored));

            // Only ever touch files inside the project folder.
            if (candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && File.Exists(candidate))
            {
                // The separator in the prefix keeps a sibling folder whose name starts with the
                // project folder name from matching.
                File.Delete(candidate);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not fatal: an orphaned copy wastes a little space but loses nothing.
            _logger.LogWarning(ex, "Could not delete replaced photo");
        }
    }

    /// <summary>
    /// An external id used as a file name must not carry a path. Every character that is
    /// invalid on Windows inside one ("/", "\\", ":", “*”, “?”, “"”, “&lt;”, “&gt;”, “|”), and any
    /// whitespace, is replaced, and dots and underscores are trimmed from both ends.
    /// </summary>
    internal static string SafeName(string externalId)
    {
        // The platform list is combined with the Windows characters below, so names stay valid
        // when the folder moves to Windows.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        var trimmed = externalId.Trim();

        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            sb.Append(Array.IndexOf(invalid, c) >= 0 || char.IsWhiteSpace(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|'
                ? '_'
                : c);
        }

        // Trimming dots avoids names like "..", and underscores left from replaced edge whitespace
        // are dropped too, so "  A1 " becomes "A1".
        var cleaned = sb.ToString().Trim('.', '_');
        if (cleaned.Length == 0)
        {
            // An id made only of invalid characters, dots or spaces would otherwise produce a name
            // starting with "-".
            cleaned = "photo";
        }

        // Long file names are a problem on some setups, and an external id can be anything.
        return cleaned.Length <= 60 ? cleaned : cleaned[..60];
    }
}
