using GartaTro.UI.Services;
using GartaTro.UI.Services.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GartaTro.UI.Tests;

/// <summary>
/// A fresh password-protected SQLite file per test, opened the way the app opens its database
/// (DatabaseSecurityService connection string, EF Core context factory, EnsureCreated).
/// </summary>
public sealed class TestDb : IDisposable
{
    private readonly ServiceProvider _provider;

    public TestDb()
    {
        FilePath = Path.Combine(Path.GetTempPath(), $"hts-test-{Guid.NewGuid():N}.db");
        var connectionString = DatabaseSecurityService.BuildConnectionString(FilePath, "test-key");
        _provider = new ServiceCollection()
            .AddDbContextFactory<HtsDbContext>(o => o.UseSqlite(connectionString))
            .BuildServiceProvider();
        Factory = _provider.GetRequiredService<IDbContextFactory<HtsDbContext>>();
        using var db = Factory.CreateDbContext();
        db.Database.EnsureCreated();
    }

    public string FilePath { get; }

    public IDbContextFactory<HtsDbContext> Factory { get; }

    public HtsDbContext Create() => Factory.CreateDbContext();

    public void Dispose()
    {
        _provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { File.Delete(FilePath); } catch (IOException) { }
    }
}
