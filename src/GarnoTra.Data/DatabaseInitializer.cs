using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core;
using GarnoTra.Core.Services;

namespace GarnoTra.Data;

/// <summary>
/// Owns the schema lifecycle. Called once at startup, before any service runs.
/// Backs up an existing database before applying pending migrations so a bad upgrade
/// is always recoverable, then enables WAL mode.
/// </summary>
public sealed class DatabaseInitializer
{
    private readonly IDbContextFactory<AppDbContext> factory;
    private readonly AppPaths paths;
    private readonly IClock clock;
    private readonly ILogger<DatabaseInitializer> log;

    public DatabaseInitializer(IDbContextFactory<AppDbContext> factory, AppPaths paths, IClock clock, ILogger<DatabaseInitializer> logger)
        => (this.factory, this.paths, this.clock, this.log) = (factory, paths, clock, logger);

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        paths.EnsureCreated();

        // Checked before the context is created, because opening the connection with
        // ReadWriteCreate makes the file, and a brand-new database has nothing worth backing up.
        var existed = File.Exists(paths.DatabaseFile);

        await using var db = await factory.CreateDbContextAsync(ct);
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        if (pending.Count == 0)
        {
            log.LogInformation("Database schema is current.");
            return;
        }

        if (existed)
        {
            // The timestamp has second resolution, and BackupTo will not overwrite, so two backups
            // in the same second fail on the move.
            var backup = BackupTo(Path.Combine(paths.BackupsDir, $"pre-migration-{clock.UtcNow:yyyyMMdd-HHmmss}.db"));
            log.LogInformation("Backed up database before migration to {Backup}", backup);
        }

        log.LogInformation("Applying {Count} migration(s): {Migrations}", pending.Count, string.Join(", ", pending));
        await db.Database.MigrateAsync(ct);

        // WAL is set only after migrations and only on runs that migrated; journal mode is
        // persistent in the database file, so later runs keep it.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct);
    }

    /// <summary>
    /// Point-in-time copy of the database using SQLite's online backup API, so it is
    /// consistent even while other connections are issuing writes.
    /// </summary>
    public string BackupTo(string destinationFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
        // The copy is written to a .tmp file and moved into place only when finished, so an
        // interrupted backup never leaves a partial file under the final name.
        var temp = destinationFile + ".tmp";
        if (File.Exists(temp)) File.Delete(temp);

        // Pooling is off so the file handles are released when the connections are disposed,
        // before the move.
        var source = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabaseFile,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var target = new SqliteConnectionStringBuilder
        {
            DataSource = temp,
            Pooling = false,
        };

        using (var src = new SqliteConnection(source.ToString()))
        using (var dst = new SqliteConnection(target.ToString()))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }

        // Throws if the destination already exists rather than replacing an earlier backup.
        File.Move(temp, destinationFile, overwrite: false);
        return destinationFile;
    }
}
