/*
 * Defines the EF Core model for the SQLite store: table names, column lengths, required columns,
 * indexes and how deletes spread between projects and their dependent rows. OnModelCreating
 * configures each entity in turn, then walks every property of every entity type in the model and
 * attaches a UTC converter to each DateTime and DateTime? column. The converters in UtcConverters
 * normalise values to UTC on write and mark them as UTC on read.
 */
using Microsoft.EntityFrameworkCore;
using GarnoTra.Core.Domain;

namespace GarnoTra.Data;

public sealed class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access, so these sets hold no state of their own.
    /// </summary>
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<CardRecord> Records => Set<CardRecord>();
    public DbSet<CardTemplate> Templates => Set<CardTemplate>();
    public DbSet<CustomFieldDefinition> CustomFields => Set<CustomFieldDefinition>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrinterProfile> PrinterProfiles => Set<PrinterProfile>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Project>(e =>
        {
            e.ToTable("Projects");
            e.Property(p => p.Name).HasMaxLength(120).IsRequired();
            e.Property(p => p.Description).HasMaxLength(1000);
            e.HasIndex(p => p.IsArchived);
            e.HasIndex(p => p.UpdatedUtc);
            // Deleting a project removes its records, templates and custom field definitions in
            // the same operation.
            e.HasMany(p => p.Records).WithOne().HasForeignKey(r => r.ProjectId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(p => p.Templates).WithOne().HasForeignKey(t => t.ProjectId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(p => p.Fields).WithOne().HasForeignKey(f => f.ProjectId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<CustomFieldDefinition>(e =>
        {
            e.ToTable("CustomFields");
            e.Property(f => f.Key).HasMaxLength(64).IsRequired();
            e.Property(f => f.DisplayName).HasMaxLength(120).IsRequired();
            // The composite unique index lets two projects share a field key but rejects a
            // duplicate key within one project.
            e.HasIndex(f => new { f.ProjectId, f.Key }).IsUnique();
        });

        b.Entity<CardRecord>(e =>
        {
            e.ToTable("Records");
            e.Property(r => r.ExternalId).HasMaxLength(128).IsRequired();
            e.Property(r => r.DisplayName).HasMaxLength(256);
            e.Property(r => r.PhotoPath).HasMaxLength(1024);
            e.Property(r => r.FieldsJson).IsRequired();   // explicit, independent of nullable config
            // An ExternalId may repeat across projects but not within one, so re-importing the
            // same ID into a project hits this index.
            e.HasIndex(r => new { r.ProjectId, r.ExternalId }).IsUnique();
            // Leading with ProjectId lets per-project queries filtered by print status use this
            // index.
            e.HasIndex(r => new { r.ProjectId, r.PrintStatus });
            // Deleting an import batch keeps its records and only clears their ImportBatchId.
            e.HasOne<ImportBatch>().WithMany().HasForeignKey(r => r.ImportBatchId)
             .OnDelete(DeleteBehavior.SetNull);
        });

        b.Entity<CardTemplate>(e =>
        {
            e.ToTable("Templates");
            e.Property(t => t.Name).HasMaxLength(120).IsRequired();
            e.Property(t => t.ContentJson).IsRequired();   // see note above
            e.HasIndex(t => t.ProjectId);
        });

        b.Entity<ImportBatch>(e =>
        {
            e.ToTable("ImportBatches");
            e.Property(i => i.SourceFileName).HasMaxLength(260).IsRequired();
            e.Property(i => i.WorksheetName).HasMaxLength(64);
            // Project has no navigation to batches here, so the relationship is declared from this
            // side.
            e.HasOne<Project>().WithMany().HasForeignKey(i => i.ProjectId)
             .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<PrintJob>(e =>
        {
            e.ToTable("PrintJobs");
            e.Property(j => j.PrinterName).HasMaxLength(256).IsRequired();
            e.Property(j => j.ErrorMessage).HasMaxLength(2000);
            e.HasIndex(j => j.CreatedUtc);
            e.HasOne(j => j.Project).WithMany().HasForeignKey(j => j.ProjectId)
             .OnDelete(DeleteBehavior.Cascade);
            // Deleting a template leaves its print jobs in place with TemplateId cleared, while
            // deleting the project removes them.
            e.HasOne<CardTemplate>().WithMany().HasForeignKey(j => j.TemplateId)
             .OnDelete(DeleteBehavior.SetNull);
        });

        b.Entity<PrinterProfile>(e =>
        {
            e.ToTable("PrinterProfiles");
            e.Property(p => p.Name).HasMaxLength(120).IsRequired();
            e.Property(p => p.SystemPrinterName).HasMaxLength(256).IsRequired();
            e.Property(p => p.AdapterKey).HasMaxLength(64).IsRequired();
            // Profile names are unique across the whole table, not per project.
            e.HasIndex(p => p.Name).IsUnique();
        });

        b.Entity<AppSetting>(e =>
        {
            e.ToTable("Settings");
            // Settings use the string Key as the primary key instead of a generated ID.
            e.HasKey(s => s.Key);
            e.Property(s => s.Key).HasMaxLength(128);
        });

        // All timestamps are stored and round-tripped as UTC, regardless of how they
        // were produced or what Kind SqliteDateTime handed back on read.
        foreach (var entityType in b.Model.GetEntityTypes())
        {
            // This runs after every entity above is configured, so each of their date columns is
            // reached.
            foreach (var prop in entityType.GetProperties())
            {
                if (prop.ClrType == typeof(DateTime))
                    prop.SetValueConverter(UtcConverters.DateTime);
                else if (prop.ClrType == typeof(DateTime?))
                    prop.SetValueConverter(UtcConverters.NullableDateTime);
            }
        }
    }
}

/// <summary>
/// Sqlite DateTime round-trips as Unspecified by default, which silently breaks any
/// code that calls ToUniversalTime() on a value read back from the database.
/// </summary>
internal static class UtcConverters
{
    /// <summary>
    /// On write, a Utc value is kept as is and any other Kind is shifted by ToUniversalTime, which
    /// treats Unspecified as local; in a UTC+2 zone a local 09:00 is stored as 07:00. On read,
    /// SpecifyKind only relabels the stored value as Utc without shifting it.
    /// </summary>
    public static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime> DateTime =
        new(v => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime(),
            v => System.DateTime.SpecifyKind(v, DateTimeKind.Utc));

    /// <summary>
    /// Same rules as the non-nullable converter, with null passed through unchanged in both
    /// directions.
    /// </summary>
    public static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime?, DateTime?> NullableDateTime =
        new(v => v.HasValue ? (v.Value.Kind == DateTimeKind.Utc ? v.Value : v.Value.ToUniversalTime()) : v,
            v => v.HasValue ? System.DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v);
}
