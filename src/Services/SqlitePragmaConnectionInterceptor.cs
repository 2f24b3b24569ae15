using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Serilog;

namespace GartaTro.UI.Services
{
    /// <summary>
    /// Aplicȃ automat PRAGMA-urile recomandate pentru performanță SQLite la fiecare conexiune deschisă.
    ///
    /// <para>
    /// Idempotent — PRAGMA-urile nu au efect negativ la reaplicare.
    /// </para>
    ///
    /// <para>
    /// <b>PRAGMA-uri aplicate:</b>
    /// • journal_mode=WAL — write-ahead logging, lookupri readers/writers concurent fără lock.
    /// • synchronous=NORMAL — safe pentru WAL, mult mai rapid decât FULL.
    /// • temp_store=MEMORY — temp tables / temp indexes în RAM (queries pe agregări rapide).
    /// • cache_size=-65536 — 64 MB cache de pages (negativ = KB).
    /// • mmap_size=268435456 — 256 MB memory-mapped I/O pentru read large reports.
    /// • busy_timeout=5000 — așteaptă automat 5 sec la lock SQLite (evită SQLITE_BUSY).
    /// </para>
    /// </summary>
    public sealed class SqlitePragmaConnectionInterceptor : DbConnectionInterceptor
    {
        /// <summary>
        /// All six statements run as one batch. cache_size is negative, so it counts KB: 65536 KB
        /// is 64 MB. mmap_size is in bytes: 268435456 is 256 MB. busy_timeout is in milliseconds,
        /// so 5000 is 5 seconds.
        /// </summary>
        private const string PragmaSql =
            "PRAGMA journal_mode=WAL; " +
            "PRAGMA synchronous=NORMAL; " +
            "PRAGMA temp_store=MEMORY; " +
            "PRAGMA cache_size=-65536; " +
            "PRAGMA mmap_size=268435456; " +
            "PRAGMA busy_timeout=5000;";

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            // Runs on every opened connection because synchronous, temp_store, cache_size,
            // mmap_size and busy_timeout are per-connection settings; WAL mode is stored in the
            // database file.
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = PragmaSql;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Nu blocăm un app online dacă PRAGMA eșuează — datele EF Core oricât funcționează fără PRAGMA-uri.
                Log.Debug(ex, "Eroare la aplicare PRAGMA-uri SQLite (non-fatal).");
            }

            base.ConnectionOpened(connection, eventData);
        }

        /// <summary>
        /// Async twin of ConnectionOpened; both must stay in step so sync and async opens get the
        /// same settings.
        /// </summary>
        public override async Task ConnectionOpenedAsync(
            DbConnection connection, ConnectionEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            try
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = PragmaSql;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // A cancelled token surfaces here as an exception and is only logged, so the open
                // still completes.
                Log.Debug(ex, "Eroare la aplicare PRAGMA-uri SQLite (non-fatal).");
            }

            await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
        }
    }
}
