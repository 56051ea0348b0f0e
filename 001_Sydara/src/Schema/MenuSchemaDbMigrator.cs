/*
 * Runs the migration in one connection: MigrateAsync may first call EnsureDatabaseAsync on master,
 * then asks ReadScripts for each embedded script in order, cuts it with SplitBatches and runs the
 * batches one by one. Each failure is logged and turned into a false result. Cancellation is never
 * caught, so it reaches the caller as an exception. The batches of a script share no transaction,
 * so batches that ran before a failure keep their effects.
 */
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Schema;

/// <summary>
/// Applies the T-SQL scripts embedded in this assembly (resources <c>Database.*.sql</c>, in name
/// order) to a database. Every script is idempotent, so running it on each start is safe.
/// Scripts are split into batches on lines holding only <c>GO</c>.
/// </summary>
public static class MenuSchemaDbMigrator
{
    private const string ResourcePrefix = "Database.";
    /// <summary>
    /// Applies to each batch and to CREATE DATABASE alike.
    /// </summary>
    private const int CommandTimeoutSeconds = 120;

    /// <summary>
    /// Multiline makes ^ and $ match at each line, so only a line holding nothing but GO, in any
    /// case with an optional semicolon, is a separator; "GO 5" or "GOTO x" stay inside the batch.
    /// </summary>
    private static readonly Regex GoLine = new(@"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns true when every batch of every script ran. With <paramref name="ignoreErrors"/> a failing
    /// batch is logged and the rest still run; without it the first failure stops the migration.
    /// With <paramref name="createDatabaseIfMissing"/> the database named by the connection string is
    /// created on <c>master</c> first when it does not exist.
    /// </summary>
    public static async Task<bool> MigrateAsync(
        string connectionString,
        ILogger logger,
        CancellationToken cancellationToken = default,
        bool ignoreErrors = false,
        bool createDatabaseIfMissing = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentNullException.ThrowIfNull(logger);

        var builder = new SqlConnectionStringBuilder(connectionString);
        // Blank when the connection string names no database; creation is then skipped.
        var database = builder.InitialCatalog;

        if (createDatabaseIfMissing && !string.IsNullOrWhiteSpace(database))
        {
            try
            {
                await EnsureDatabaseAsync(builder, logger, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Could not create database {Database}.", database);
                return false;
            }
        }

        var ok = true;
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            // ReadScripts yields lazily, so each resource is read only when the loop reaches it.
            foreach (var (name, script) in ReadScripts())
            {
                var batchNo = 0;
                foreach (var batch in SplitBatches(script))
                {
                    batchNo++;
                    // Checked before each batch, so a cancel between batches stops before the next
                    // command is sent.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            batch, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        ok = false;
                        logger.LogError(ex, "Schema script {Script} batch {Batch} failed on {Database}.", name, batchNo, database);
                        // Without ignoreErrors the failing batch ends the run; later batches and
                        // scripts are not attempted.
                        if (!ignoreErrors)
                            return false;
                    }
                }

                // Logged even when a batch of this script failed under ignoreErrors.
                logger.LogDebug("Schema script {Script} applied to {Database}.", name, database);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached when the connection cannot open or a script cannot be read.
            logger.LogError(ex, "Schema migration could not run on {Database}.", database);
            return false;
        }

        return ok;
    }

    private static async Task EnsureDatabaseAsync(SqlConnectionStringBuilder builder, ILogger logger, CancellationToken cancellationToken)
    {
        // Copies every setting but the catalog, so the same server and credentials are used.
        var master = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "master" };
        await using var conn = new SqlConnection(master.ConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        var exists = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT CASE WHEN DB_ID(@db) IS NULL THEN 0 ELSE 1 END", new { db = builder.InitialCatalog },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Returns early when DB_ID found the database.
        if (exists == 1)
            return;

        // A database name cannot be a parameter; it is bracket-quoted instead.
        var quoted = "[" + builder.InitialCatalog.Replace("]", "]]", StringComparison.Ordinal) + "]";
        // Example: a database named a]b is created as [a]]b].
        await conn.ExecuteAsync(new CommandDefinition(
            "CREATE DATABASE " + quoted, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken)).ConfigureAwait(false);
        logger.LogInformation("Created database {Database}.", builder.InitialCatalog);
    }

    private static IEnumerable<(string Name, string Script)> ReadScripts()
    {
        var asm = typeof(MenuSchemaDbMigrator).Assembly;
        // Sorted by name with ordinal characters, so Database.002.sql runs before
        // Database.010.sql, but Database.10.sql runs before Database.9.sql.
        var names = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase)
                        && n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            yield return (name, reader.ReadToEnd());
        }
    }

    /// <summary>
    /// Drops blank batches and those made only of "--" comment lines, e.g. a trailing "-- end"
    /// after the last GO, so no empty command is sent.
    /// </summary>
    private static IEnumerable<string> SplitBatches(string script) =>
        GoLine.Split(script).Where(b => !string.IsNullOrWhiteSpace(b) && !IsOnlyComments(b));

    /// <summary>
    /// Only lines starting with "--" count as comments; a block comment keeps the batch.
    /// </summary>
    private static bool IsOnlyComments(string batch) =>
        batch.Split('\n').All(l => l.Trim().Length == 0 || l.TrimStart().StartsWith("--", StringComparison.Ordinal));
}
