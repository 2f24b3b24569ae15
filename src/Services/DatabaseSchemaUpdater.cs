/*
 * Brings an existing database in line with what the app expects, then runs follow-up data steps.
 * EnsureSchemaUpToDate compares each table in DesiredColumns against the columns the database
 * reports, adds any that are missing, and runs an extra per-table statement. It then calls the
 * project-name backfill, the data corrections, the text repair and the index creation, in that
 * order, all while one connection is held open. Every step catches and logs its own exceptions, so
 * startup continues even when part of the update fails.
 */
using System.Data;
using System.Data.Common;
using App.Strings;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services;

/// <summary>
/// Stateless; the only shared data is the read-only column map below.
/// </summary>
public static class DatabaseSchemaUpdater
{
    /// <summary>
    /// Maps each table name to the columns it must have, with keys matched case-insensitively. The
    /// indexer-style initializer means a repeated key would replace the earlier entry instead of
    /// throwing. Several tables share identical column lists, so they are patched the same way.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> DesiredColumns =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.CachedString486()] = new[]
            {
                StringTable.GetString362(),
                StringTable.GetString364(),
                StringTable.CachedString370()
            },
            [StringTable.CachedString403()] = new[]
            {
                StringTable.GetString368(),
                StringTable.GetString363()
            },
            [StringTable.CachedString398()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487(),
                StringTable.GetString368(),
                StringTable.GetString363(),
                StringTable.CachedString372(),
                StringTable.CachedString371()
            },
            [StringTable.CachedString401()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487()
            },
            [StringTable.CachedString488()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487(),
                StringTable.GetString365(),
                StringTable.GetString366(),
                StringTable.GetString367(),
                StringTable.CachedString369(),
                StringTable.GetString368(),
                StringTable.GetString363()
            },
            [StringTable.CachedString489()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487(),
                StringTable.GetString365(),
                StringTable.GetString366(),
                StringTable.GetString367(),
                StringTable.CachedString369(),
                StringTable.GetString368(),
                StringTable.GetString363()
            },
            [StringTable.CachedString410()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487()
            },
            [StringTable.CachedString411()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487()
            },
            [StringTable.CachedString412()] = new[]
            {
                StringTable.CachedString381(),
                StringTable.CachedString487()
            }
        };

    /// <summary>
    /// Entry point; it expects a context whose database may or may not already be open.
    /// </summary>
    public static void EnsureSchemaUpToDate(HtsDbContext dbContext)
    {
        var connection = dbContext.Database.GetDbConnection();
        // Records whether this method owns the open state, so the finally block closes only a
        // connection it opened itself and leaves a caller's open connection untouched.
        var openedHere = connection.State != ConnectionState.Open;

        try
        {
            if (openedHere)
            {
                // The connection must be open here because GetExistingColumns and
                // RepairMojibakeText build commands directly on it, not through EF.
                connection.Open();
            }

            // Any exception escaping this loop skips the remaining tables and all four follow-up
            // steps, since they share this one try block.
            foreach (var (table, columns) in DesiredColumns)
            {
                var existingColumns = GetExistingColumns(connection, table);
                // An empty set means the column query returned no rows. The table is logged and
                // skipped instead of being altered.
                if (existingColumns.Count == 0)
                {
                    Log.Warning(StringTable.GetString361(), table);
                    continue;
                }

                foreach (var column in columns)
                {
                    // The check is case-insensitive because GetExistingColumns builds its set with
                    // OrdinalIgnoreCase.
                    if (existingColumns.Contains(column))
                    {
                        continue;
                    }

                    // Picks the column-type suffix by group. For example, a column equal to
                    // GetString363 or GetString368 gets CachedString374 appended, and any name not
                    // listed falls through to CachedString376. Ordinal == is enough because the
                    // names come from the same StringTable calls as DesiredColumns.
                    var columnDefinition = column switch
                    {
                        _ when column == StringTable.GetString362()
                            || column == StringTable.GetString364()
                            || column == StringTable.GetString365()
                            || column == StringTable.GetString366()
                            || column == StringTable.GetString367()
                            || column == StringTable.CachedString369()
                            || column == StringTable.CachedString370()
                            || column == StringTable.CachedString372() => column + StringTable.CachedString373(),
                        _ when column == StringTable.GetString363()
                            || column == StringTable.GetString368() => column + StringTable.CachedString374(),
                        _ when column == StringTable.CachedString371() => column + StringTable.CachedString375(),
                        _ => column + StringTable.CachedString376()
                    };

                    Log.Information(StringTable.CachedString377(), table, columnDefinition);
                    // The table and definition are spliced into the SQL text, not passed as
                    // parameters, so only the fixed names from DesiredColumns reach this line.
                    dbContext.Database.ExecuteSqlRaw($"{StringTable.CachedString378()}{table}{StringTable.CachedString379()}{columnDefinition}{StringTable.CachedString380()}");
                }

                // Runs when the CachedString381 column either already existed or is in the desired
                // list. It comes after the column loop, so a column added just above is already
                // present when the statement runs.
                if (existingColumns.Contains(StringTable.CachedString381()) || columns.Contains(StringTable.CachedString381()))
                {
                    dbContext.Database.ExecuteSqlRaw($"{StringTable.CachedString382()}{table}{StringTable.CachedString383()}{table}{StringTable.CachedString384()}");
                }
            }

            // These four steps run only after every table has been processed without an exception.
            BackfillProjectNames(dbContext);
            RunDataCorrections(dbContext);
            // Receives the raw connection, which is still open at this point; the finally block
            // below closes it only afterwards.
            RepairMojibakeText(dbContext, connection);
            EnsurePerformanceIndexes(dbContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, StringTable.CachedString385());
        }
        finally
        {
            if (openedHere)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Runs a fixed statement only when the LINQ count finds projects with a null ProjectName and a
    /// non-null Title.
    /// </summary>
    private static void BackfillProjectNames(HtsDbContext dbContext)
    {
        try
        {
            var pending = dbContext.Projects.Where(p => p.ProjectName == null && p.Title != null).Count();
            // Returning early on zero avoids running the raw statement when nothing matches.
            if (pending == 0)
            {
                Log.Debug(StringTable.CachedString387());
                return;
            }

            Log.Information(StringTable.CachedString388(), pending);

            // The returned count is the number of rows the raw statement affected, which need not
            // equal the earlier pending count.
            var updated = dbContext.Database.ExecuteSqlRaw(StringTable.CachedString389());

            Log.Information(StringTable.CachedString390(), updated);
        }
        catch (Exception ex)
        {
            Log.Error(ex, StringTable.CachedString391());
        }
    }

    /// <summary>
    /// Runs four fixed statements in sequence, with no transaction shown.
    /// </summary>
    private static void RunDataCorrections(HtsDbContext dbContext)
    {
        try
        {
            var first = dbContext.Database.ExecuteSqlRaw(StringTable.CachedString392());
            var second = dbContext.Database.ExecuteSqlRaw(StringTable.CachedString393());
            var third = dbContext.Database.ExecuteSqlRaw(StringTable.CachedString394());
            var fourth = dbContext.Database.ExecuteSqlRaw(StringTable.CachedString395());
            // Each count is the rows affected by one statement. For example, 2 + 0 + 5 + 0 = 7
            // gets logged, while a total of 0 logs nothing.
            var updated = first + second + third + fourth;

            // If a later statement throws, the catch logs it, and the rows already changed by
            // earlier statements stay changed.
            if (updated > 0)
            {
                Log.Information(StringTable.CachedString396(), updated);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, StringTable.CachedString397());
        }
    }

    /// <summary>
    /// Scans each listed table and column for values that TurkishMojibakeHelper flags, then writes
    /// back the helper's repaired text.
    /// </summary>
    private static void RepairMojibakeText(HtsDbContext dbContext, DbConnection connection)
    {
        try
        {
            var targets = new (string Table, string Column)[]
            {
                (StringTable.CachedString398(), StringTable.CachedString399()),
                (StringTable.CachedString398(), StringTable.CachedString400()),
                (StringTable.CachedString398(), StringTable.CachedString369()),
                (StringTable.CachedString401(), StringTable.CachedString399()),
                (StringTable.CachedString401(), StringTable.CachedString402()),
                (StringTable.CachedString403(), StringTable.CachedString404()),
                (StringTable.CachedString403(), StringTable.CachedString405()),
                (StringTable.CachedString403(), StringTable.CachedString406()),
                (StringTable.CachedString403(), StringTable.CachedString407()),
                (StringTable.CachedString403(), StringTable.CachedString408()),
                (StringTable.CachedString403(), StringTable.CachedString409()),
                (StringTable.CachedString410(), StringTable.CachedString399()),
                (StringTable.CachedString411(), StringTable.CachedString399()),
                (StringTable.CachedString412(), StringTable.CachedString399())
            };

            // Counts rows affected across all pairs, not distinct values, so one value stored in
            // three rows adds 3.
            var repairedCount = 0;

            foreach (var (table, column) in targets)
            {
                var candidates = new List<string>();

                // Candidates are fully read and the reader disposed before any update, because
                // many providers refuse a second command on a connection with an open reader.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = $"{StringTable.CachedString413()}{column}{StringTable.CachedString414()}{table}{StringTable.CachedString415()}{column}{StringTable.CachedString416()}{StringTable.CachedString417()}{column}{StringTable.CachedString418()}{column}{StringTable.CachedString419()}{column}{StringTable.CachedString420()}{column}{StringTable.CachedString421()}";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Reads the first result column as a string.
                        var value = reader.GetString(0);
                        if (TurkishMojibakeHelper.MayContainMojibake(value))
                        {
                            candidates.Add(value);
                        }
                    }
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                // One transaction per table and column pair. If an update throws, disposal rolls
                // back that pair, the outer catch stops the remaining pairs, and pairs already
                // committed stay committed.
                using var tx = connection.BeginTransaction();
                using var update = connection.CreateCommand();
                update.Transaction = tx;
                update.CommandText = $"{StringTable.CachedString422()}{table}{StringTable.CachedString423()}{column}{StringTable.CachedString424()}{column}{StringTable.CachedString425()}";

                // One command and one pair of parameters are reused, with values reassigned for
                // each candidate.
                var newValue = update.CreateParameter();
                newValue.ParameterName = StringTable.CachedString426();
                update.Parameters.Add(newValue);

                var oldValue = update.CreateParameter();
                oldValue.ParameterName = StringTable.CachedString427();
                update.Parameters.Add(oldValue);

                // Duplicate candidate values are not removed, so the same original can be
                // processed more than once.
                foreach (var original in candidates)
                {
                    var repaired = TurkishMojibakeHelper.RepairMojibake(original);
                    // Skips values the helper returns empty or ordinally unchanged, so only a real
                    // change produces an update.
                    if (!string.IsNullOrEmpty(repaired) && !string.Equals(original, repaired, StringComparison.Ordinal))
                    {
                        newValue.Value = repaired;
                        oldValue.Value = original;
                        repairedCount += update.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }

            if (repairedCount > 0)
            {
                Log.Information(StringTable.CachedString428(), repairedCount);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, StringTable.CachedString429());
        }
    }

    /// <summary>
    /// Returns the table's column names as a case-insensitive set, empty if the query yields no
    /// rows.
    /// </summary>
    private static HashSet<string> GetExistingColumns(DbConnection connection, string table)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = StringTable.CachedString430() + table + StringTable.CachedString431();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Reads the column named by CachedString432 from each row and skips null or blank
            // names.
            var name = reader[StringTable.CachedString432()]?.ToString();
            if (!string.IsNullOrWhiteSpace(name))
            {
                columns.Add(name);
            }
        }

        return columns;
    }

    /// <summary>
    /// Public, so it can also run outside EnsureSchemaUpToDate; it goes only through EF's
    /// ExecuteSqlRaw and needs no open raw connection.
    /// </summary>
    public static void EnsurePerformanceIndexes(HtsDbContext dbContext)
    {
        try
        {
            var indexSql = new[]
            {
                StringTable.CachedString433(),
                StringTable.CachedString434(),
                StringTable.CachedString435(),
                StringTable.CachedString436(),
                StringTable.CachedString437(),
                StringTable.CachedString438(),
                StringTable.CachedString439(),
                StringTable.CachedString440(),
                StringTable.CachedString441(),
                StringTable.CachedString442(),
                StringTable.CachedString443(),
                StringTable.CachedString444(),
                StringTable.CachedString445(),
                StringTable.CachedString446(),
                StringTable.CachedString447(),
                StringTable.CachedString448(),
                StringTable.CachedString449(),
                StringTable.CachedString450(),
                StringTable.CachedString451(),
                StringTable.CachedString452(),
                StringTable.CachedString453(),
                StringTable.CachedString454(),
                StringTable.CachedString455(),
                StringTable.CachedString456(),
                StringTable.CachedString457(),
                StringTable.CachedString458(),
                StringTable.CachedString459(),
                StringTable.CachedString460(),
                StringTable.CachedString461(),
                StringTable.CachedString462(),
                StringTable.CachedString463(),
                StringTable.CachedString464(),
                StringTable.CachedString465(),
                StringTable.CachedString466(),
                StringTable.CachedString467(),
                StringTable.CachedString468(),
                StringTable.CachedString469(),
                StringTable.CachedString470(),
                StringTable.CachedString471(),
                StringTable.CachedString472(),
                StringTable.CachedString473(),
                StringTable.CachedString474(),
                StringTable.CachedString475(),
                StringTable.CachedString476(),
                StringTable.CachedString477(),
                StringTable.CachedString478(),
                StringTable.CachedString479(),
                StringTable.CachedString480(),
                StringTable.CachedString481(),
                StringTable.CachedString482()
            };

            // Each statement has its own try, so one failing statement is logged at Debug and the
            // loop moves on to the next.
            foreach (var sql in indexSql)
            {
                try
                {
                    dbContext.Database.ExecuteSqlRaw(sql);
                }
                catch (Exception ex)
                {
                    Log.Debug(StringTable.CachedString483(), sql, ex.Message);
                }
            }

            // This line is logged even when some statements failed in the loop above.
            Log.Information(StringTable.CachedString484());
        }
        catch (Exception ex)
        {
            // This outer catch handles only failures outside the per-statement tries.
            Log.Warning(ex, StringTable.CachedString485());
        }
    }
}
