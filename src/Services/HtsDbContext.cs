/*
 * An Entity Framework Core context over a SQLite database, exposing sets for projects, subscribers
 * and several kinds of call, message and internet records. ClearAllDataAsync lists the user tables
 * from sqlite_master and deletes every row in one transaction. It then resets the autoincrement
 * counters, commits, and finally runs VACUUM on its own.
 */
using System.Data;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace GartaTro.UI.Services;

public class HtsDbContext : DbContext
{
    public HtsDbContext(DbContextOptions<HtsDbContext> options) : base(options)
    {
    }

    public DbSet<Project> Projects { get; set; }
    public DbSet<Subscriber> Subscribers { get; set; }
    public DbSet<CdrRecord> GsmCalls { get; set; }
    public DbSet<MessageRecord> Messages { get; set; }
    public DbSet<LandlineCallRecord> LandlineCalls { get; set; }
    public DbSet<InternationalCallRecord> InternationalCalls { get; set; }
    public DbSet<SthCallRecord> SthCalls { get; set; }
    public DbSet<InternetGprsRecord> InternetGprs { get; set; }
    public DbSet<InternetWapRecord> InternetWap { get; set; }
    public DbSet<GlobalRegistry> GlobalRegistries { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
    }

    public async Task ClearAllDataAsync(CancellationToken cancellationToken = default)
    {
        // Keeps the deletes all-or-nothing: any failure rolls everything back and the exception is
        // rethrown to the caller.
        await using var transaction = await Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // 1. Mevcut tabloları listele
            var connection = Database.GetDbConnection();
            var tables = new List<string>();
            await using (var command = connection.CreateCommand())
            {
                // A command built on the raw connection is not joined to EF's transaction
                // automatically, so it is attached here.
                command.Transaction = transaction.GetDbTransaction();
                command.CommandText = @"SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";

                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    tables.Add(reader.GetString(0));
                }
            }

            // 2. Dinamik SQL üret
            var sb = new System.Text.StringBuilder();
            foreach (var table in tables)
            {
                // Doubling embedded quotes keeps each name a single quoted identifier, e.g. a"b
                // becomes "a""b".
                sb.AppendLine($"DELETE FROM \"{table.Replace("\"", "\"\"")}\";");
            }

            // Clearing sqlite_sequence makes AUTOINCREMENT keys start again at 1.
            sb.AppendLine("DELETE FROM sqlite_sequence;");

            // 3. Temizlik yap
            await Database.ExecuteSqlRawAsync(sb.ToString(), cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }

        // 4. Veritabanı boyutunu küçült (Transaction dışında)
        try
        {
            // Runs only after the commit, and its errors are ignored, so the data wipe still
            // counts as successful.
            await Database.ExecuteSqlRawAsync("VACUUM;", cancellationToken);
        }
        catch
        {
            // VACUUM bazen aktif transaction sırasında çalışmayabilir
        }
    }

}
