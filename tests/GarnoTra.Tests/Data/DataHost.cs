using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Services;
using GarnoTra.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.Data;

/// <summary>A stopped clock the tests move by hand.</summary>
public sealed class TestClock : IClock
{
    public DateTime UtcNow { get; set; } = new(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
}

/// <summary>The real data services on a fresh, migrated data folder under the temp folder.</summary>
public sealed class DataHost : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly ServiceProvider _services;

    private DataHost(Action<IServiceCollection>? configure)
    {
        Paths = new AppPaths(System.IO.Path.Combine(_dir.Path, "data"));
        var services = new ServiceCollection().AddGarnoTraData(Paths).AddLogging()
            .AddSingleton(Paths).AddSingleton<IClock>(Clock);
        configure?.Invoke(services);
        _services = services.BuildServiceProvider();
    }

    public TestClock Clock { get; } = new();
    public AppPaths Paths { get; }

    public static async Task<DataHost> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var host = new DataHost(configure);
        await host.Get<DatabaseInitializer>().InitializeAsync();
        return host;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public string File(string name) => _dir.File(name);

    /// <summary>A file with a PNG signature, which is all the image check reads.</summary>
    public string Png(string name)
    {
        var path = File(name);
        System.IO.File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0]);
        return path;
    }

    public async Task<Guid> ProjectAsync(string name = "Staff 2025") =>
        (await Get<IProjectService>().CreateAsync(new CreateProjectRequest(name, ProjectType.EmployeeId, null))).Id;

    /// <summary>Imports rows of (id, name, born) through the validator and the import service.</summary>
    public async Task<ImportResult> ImportAsync(Guid projectId, DuplicatePolicy duplicates, params string[][] rows)
    {
        var mapping = new ImportMapping
        {
            HeaderRowIndex = 0, IdColumn = 0, NameColumn = 1, Duplicates = duplicates, DateOrder = DateOrder.DayFirst,
            Columns = [new(0, "ID", "id", Required: true), new(1, "Name", "name"), new(2, "Born", "born", CustomFieldType.Date)],
        };
        var existing = await Get<IRecordService>().GetExternalIdsAsync(projectId);
        var plan = ImportValidator.Validate(rows, 2, mapping, existing);
        return await Get<IImportService>().CommitAsync(projectId, "staff.csv", null, plan);
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled connections keep the database file open.
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }
}
