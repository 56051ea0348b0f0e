/*
 * Reads the first company-info row and hands each column name and value to a caller callback,
 * passing null for database nulls; also builds SQL keeping a subquery's top row.
 */
namespace Sydara.Components.PdfDesigner;

using Microsoft.Data.SqlClient;

internal static class PdfTemplateRepository
{
    public const string SelectCompanyInfo = "SELECT TOP 1 CompanyName = Company, CompanyAddress = Address, Tel, Logo FROM dbo.CompanyInfo";

    /// <summary>Wraps the supplied SQL as a subquery and selects its first row, ordered by the first column descending.</summary>
    public static string WrapTopOneFromSubquery(string innerSql) => "SELECT TOP 1 * FROM (" + innerSql + ") AS q ORDER BY 1 DESC";

    public static async Task LoadCompanyInfoAsync(SqlConnection conn, Action<string, object?> assignField)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectCompanyInfo;
        await using var reader = await cmd.ExecuteReaderAsync();
        // When the table is empty, the callback never runs.
        if (await reader.ReadAsync())
        {
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Names follow the query's aliases, so callers receive CompanyName and
                // CompanyAddress.
                assignField(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
            }
        }
    }
}
