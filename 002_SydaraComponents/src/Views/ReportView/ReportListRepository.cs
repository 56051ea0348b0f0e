/*
 * Loads report rows by adding an optional ORDER BY to SQL text, running it through Dapper on a
 * named connection, and wrapping each dynamic row as an EntityRow whose column names ignore case.
 */
using System.Data;
using System.Linq;
using Sydara.Initialize;
using Sydara.Schema;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Views.ReportView;

internal static class ReportListRepository
{
    public static string BuildSql(string sql, string orderBy)
    {
        var result = sql.Trim();
        // A blank orderBy leaves the trimmed SQL unchanged. For example, "SELECT * FROM T " with
        // "Name" becomes "SELECT * FROM T ORDER BY Name".
        if (!string.IsNullOrWhiteSpace(orderBy))
        {
            result += " ORDER BY " + orderBy;
        }
        return result;
    }

    public static async Task<IReadOnlyList<EntityRow>> LoadMasterRowsAsync(
        AppDatabase appDb,
        string connectionName,
        string sql,
        string orderBy)
    {
        var query = BuildSql(sql, orderBy);
        await using var conn = appDb.CreateConnection(connectionName);
        await conn.OpenAsync();
        var rows = await conn.QueryAsync(new CommandDefinition(query, commandType: CommandType.Text));
        var results = new List<EntityRow>();
        foreach (var row in rows)
        {
            // Dapper's dynamic rows expose the dictionary interface; any row that does not is
            // dropped without notice.
            if (row is IDictionary<string, object?> dict)
            {
                results.Add(new EntityRow(
                    dict.ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)));
            }
        }
        return results;
    }
}
