using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using GarnoTra.Core;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Core.Licensing;
using GarnoTra.Data.Services;

namespace GarnoTra.Data;

public static class DataServiceCollectionExtensions
{
    public static IServiceCollection AddGarnoTraData(this IServiceCollection services, AppPaths paths)
    {
        // BuildConnectionString is public so other code can open the same database with identical
        // settings.
        var connectionString = BuildConnectionString(paths.DatabaseFile);

        // Factory rather than a scoped DbContext so concurrent operations can each hold
        // their own context safely.
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite(connectionString),
            ServiceLifetime.Singleton);

        // Services are registered as singletons; they take the context factory, so each operation
        // can create and dispose a short-lived context of its own.
        services.AddSingleton<DatabaseInitializer>();

        services.AddSingleton<IProjectService, ProjectService>();
        services.AddSingleton<IDashboardService, DashboardService>();
        services.AddSingleton<IRecordService, RecordService>();
        services.AddSingleton<IImportService, ImportService>();
        services.AddSingleton<IPhotoService, PhotoService>();
        services.AddSingleton<IProjectArchiveService, ProjectArchiveService>();
        services.AddSingleton<ITemplateService, TemplateService>();
        services.AddSingleton<IPrinterProfileService, PrinterProfileService>();
        services.AddSingleton<IPrintJobService, PrintJobService>();
        services.AddSingleton(new LicenseVerifier("", "<license-verifier-key>"));

        // Hardware identity + the server-backed license service.
        services.AddSingleton<IMachineIdentity, SystemMachineIdentity>();
        // Options are built once when services are registered and shared by every consumer.
        services.AddSingleton(KeyServerOptions.FromBuild());
        services.AddSingleton<IKeyServerClient>(sp =>
            new KeyServerClient(
                sp.GetRequiredService<KeyServerOptions>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<KeyServerClient>>()));

        services.AddSingleton<ILicenseService, LicenseService>();

        return services;
    }

    /// <summary>
    /// ForeignKeys makes SQLite enforce the cascade and set-null rules from the model, and Private
    /// cache gives each connection its own page cache.
    /// </summary>
    public static string BuildConnectionString(string databaseFile) => new SqliteConnectionStringBuilder
    {
        DataSource = databaseFile,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Private,
        ForeignKeys = true,
        // Without this, a writer colliding with another connection's lock fails
        // instantly instead of waiting.
        DefaultTimeout = 15,
    }.ToString();
}

/// <summary>
/// Design-time only: lets `dotnet ef migrations add` build a context without
/// needing to bootstrap the host.
/// </summary>
internal sealed class DesignTimeDbContextFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<AppDbContext>
{
    /// <summary>
    /// Points at a design-time.db relative to the working directory, not the app's data folder, so
    /// it is only for the EF tools.
    /// </summary>
    public AppDbContext CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=design-time.db").Options);
}
