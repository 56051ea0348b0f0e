/*
 * Loads formula presets for an entity's dropdown from the sys_List table and turns them into
 * dropdown options. It falls back to the built-in catalog when the query yields nothing usable, or
 * when the table or a column is missing. A blank entity key returns an empty list without touching
 * the database.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
namespace Sydara.Components.Shared.Forms
{
    public static class CongThucFormulaStore
    {
        public const string SysListListType = "cboPosCongThuc";
        public static async Task<IReadOnlyList<DropdownEditorOption>> GetOptionsAsync(AppDatabase appDb, string entityKey, ILogger? logger = null, CancellationToken cancellationToken = default)
        {
            string ek = (entityKey ?? "").Trim();
            if (string.IsNullOrEmpty(ek))
                return System.Array.Empty<DropdownEditorOption>();
            try
            {
                await using SqlConnection conn = appDb.CreateConnection("congThucFormulas");
                await conn.OpenAsync(cancellationToken);
                // Rows with a blank Nhom apply to every entity; otherwise Nhom must match the key
                // case-insensitively after trimming. A blank Note falls back to ListCode as the
                // expression, and rows are ordered by SapXep then RowID.
                const string sql = """
                    SELECT
                        Title = CAST(ListName AS nvarchar(255)),
                        Expression = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max))
                        FROM dbo.sys_List WITH (NOLOCK)
                        WHERE ListType = @ListType
                          AND (
                                LTRIM(RTRIM(ISNULL(Nhom, ''))) = ''
                                OR LOWER(LTRIM(RTRIM(Nhom))) = LOWER(LTRIM(RTRIM(@entityKey)))
                              )
                        ORDER BY SapXep, RowID
                    """;
                IEnumerable<(string Title, string Formula)> db = await conn.QueryAsync<(string Title, string Formula)>(
                    new CommandDefinition(sql, new { ListType = SysListListType, entityKey = ek }, cancellationToken: cancellationToken));
                var list = new List<DropdownEditorOption>();
                foreach ((string Title, string Formula) row in db)
                {
                    string expr = (row.Formula ?? "").Trim();
                    // Rows whose expression ends up blank are dropped, and a blank title is
                    // replaced by the expression itself.
                    if (string.IsNullOrWhiteSpace(expr))
                        continue;
                    string title = string.IsNullOrWhiteSpace(row.Title) ? expr : row.Title.Trim();
                    var extra = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                    {
                        ["Expression"] = expr,
                        ["Title"] = title,
                    };
                    list.Add(new DropdownEditorOption(expr, title, expr, null, extra));
                }
                // An empty result, including one where every row was dropped above, gets the
                // built-in presets instead.
                if (list.Count == 0)
                    list = CongThucFormulaCatalog.GetBuiltInOptions(entityKey).ToList();
                return list;
            }
            catch (SqlException ex) when (ex.Number is 207 or 208)
            {
                logger?.LogWarning(ex, "sys_List công thức query failed; using built-in presets.");
                return CongThucFormulaCatalog.GetBuiltInOptions(entityKey).ToList();
            }
        }
    }
}
