/*
 * Loads the data for a master–detail PDF preview: the first company info row and its logo, then
 * one master row by primary key along with its ordered detail rows. Both company loaders catch
 * every exception and return an empty dictionary or null, so a preview can still render without
 * header data. LoadMasterDetailAsync opens one connection and shares it with the private master
 * and detail loaders. Table and key column names from the schema pass through BracketIdentifier,
 * while the key value is sent as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Schema;
using Dapper;

namespace Sydara.Prints;

/// <summary>Loads master/detail rows for master–detail PDF preview (generic entity schema).</summary>
public static class MasterDetailPdfPreviewDataLoader
{
    /// <summary>
    /// Returns first <c>CompanyInfo</c> row as a case-insensitive dictionary.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, string>> LoadCompanyInfoValuesAsync(
        AppDatabase appDb,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var conn = appDb.CreateConnection("pdfPreviewCompanyInfo");
            await conn.OpenAsync(cancellationToken);

            const string sql = @"SELECT TOP 1
    CompanyName = Company,
    CompanyAddress = Address,
    Tel
FROM dbo.CompanyInfo";
            object? row = await conn.QueryFirstOrDefaultAsync(sql).ConfigureAwait(false);
            // Dapper's non-generic query returns each row as an object implementing
            // IDictionary<string, object>; when the table is empty the result is null and an empty
            // dictionary is returned.
            if (row is not IDictionary<string, object> d)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in d)
                dict[kv.Key] = kv.Value?.ToString() ?? "";
            return dict;
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary><c>CompanyInfo.Logo</c> bytes (dbo); <c>null</c> when empty or query fails.</summary>
    public static async Task<byte[]?> LoadCompanyLogoAsync(AppDatabase appDb, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var conn = appDb.CreateConnection("pdfPreviewCompanyLogo");
            await conn.OpenAsync(cancellationToken);
            const string sql = "SELECT TOP 1 Logo FROM dbo.CompanyInfo";
            // When the table has no row the scalar is null, which matches the documented result
            // for an empty logo.
            return await conn.ExecuteScalarAsync<byte[]>(
                    new CommandDefinition(sql, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    public static async Task<(EntityRow Master, IReadOnlyList<EntityRow> Details)> LoadMasterDetailAsync(
        AppDatabase appDb,
        EntitySchema schema,
        string primaryKey,
        CancellationToken cancellationToken = default)
    {
        var masterSchema = schema;
        var detailSchema = schema.Detail;
        var pkCol = masterSchema.GetPrimaryKeyColumn();
        // Returns before any connection is opened: an empty master row and no details.
        if (pkCol is null || string.IsNullOrWhiteSpace(primaryKey))
            return (new EntityRow(), Array.Empty<EntityRow>());

        // Trimming lets an input of " 42 " match a stored key of "42".
        var masterPk = primaryKey.Trim();

        await using var conn = appDb.CreateConnection("pdfPreviewLoadMasterDetail");
        await conn.OpenAsync(cancellationToken);

        // A missing master row becomes an empty EntityRow, and the detail query still runs.
        var master = await LoadMasterRowAsync(conn, masterSchema, pkCol.Name, masterPk).ConfigureAwait(false)
            ?? new EntityRow();

        if (detailSchema == null)
            return (master, Array.Empty<EntityRow>());

        var details = await LoadDetailRowsAsync(conn, schema, masterSchema, detailSchema, masterPk, cancellationToken)
            .ConfigureAwait(false);

        return (master, details);
    }

    private static async Task<EntityRow?> LoadMasterRowAsync(
        IDbConnection conn,
        EntitySchema masterSchema,
        string pkName,
        string masterPk)
    {
        var sql = $@"SELECT TOP 1 *
FROM {BracketIdentifier(masterSchema.TableName)}
WHERE {BracketIdentifier(pkName)} = @masterPk";

        object? row = await conn.QueryFirstOrDefaultAsync(sql, new { masterPk }).ConfigureAwait(false);
        // When no row matches, row is null and ToEntityRow returns null, because null fails the
        // dictionary pattern test.
        return ToEntityRow(row!);
    }

    private static async Task<IReadOnlyList<EntityRow>> LoadDetailRowsAsync(
        IDbConnection conn,
        EntitySchema schema,
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        string masterPk,
        CancellationToken cancellationToken)
    {
        var fk = schema.DetailForeignKeyColumn;

        // When the schema names no foreign key, the master key name is used if the detail table
        // has a column with that name (matched case-insensitively); otherwise the literal "ID1" is
        // used.
        if (string.IsNullOrWhiteSpace(fk))
        {
            var masterPkCol = masterSchema.GetPrimaryKeyColumn();
            if (masterPkCol == null)
                return Array.Empty<EntityRow>();

            fk = detailSchema.Columns.Any(c => string.Equals(c.Name, masterPkCol.Name, StringComparison.OrdinalIgnoreCase))
                ? masterPkCol.Name
                : "ID1";
        }

        // RowOrder values that cannot convert to int sort last as int.MaxValue, and ID breaks
        // ties; for RowOrder values "2", "x" and "1" the order is 1, 2, x.
        var sql = $@"SELECT *
FROM {BracketIdentifier(detailSchema.TableName)}
WHERE {BracketIdentifier(fk)} = @masterPk
ORDER BY CASE WHEN TRY_CONVERT(int, [RowOrder]) IS NULL THEN 2147483647 ELSE TRY_CONVERT(int, [RowOrder]) END, [ID]";

        IEnumerable<object> rows = await conn.QueryAsync(sql, new { masterPk }).ConfigureAwait(false);
        // Rows that are not dictionaries are dropped rather than kept as nulls.
        var list = rows.Select(ToEntityRow).Where(r => r != null).Select(r => r!).ToList();
        // The enricher receives the caller's connection while it is still open, so it must finish
        // before LoadMasterDetailAsync disposes that connection.
        await HangHoaPdfDetailImageEnricher.EnrichAsync(conn, list, cancellationToken).ConfigureAwait(false);
        return list;
    }

    private static EntityRow? ToEntityRow(object rowObj)
    {
        if (rowObj is not IDictionary<string, object?> d)
            return null;

        var er = new EntityRow();
        foreach (var kv in d)
            er[kv.Key] = kv.Value;
        return er;
    }

    private static string BracketIdentifier(string name)
    {
        // Foundation rule: dynamic SQL identifiers must be strict so report queries never ask for invalid columns.
        SqlIdentifierValidator.EnforceValid(name, nameof(name));
        // The name is checked by SqlIdentifierValidator first; any ']' is then doubled, so "a]b"
        // becomes "[a]]b]".
        return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }
}
