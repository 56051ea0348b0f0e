/*
 * Reads and writes formula entries kept as rows of dbo.sys_List whose ListType is
 * "cboPosCongThuc", using Dapper. Each method opens its own connection from AppDatabase, runs its
 * statements and disposes the connection, so no state is shared between calls. Rows are grouped by
 * their trimmed Nhom value, used as an entity key, and ordered within a group by SapXep.
 * ImportBuiltInAsync replaces one group's rows with a supplied list.
 */
using System.Data;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Pages.Settings;

internal static class CongThucFormulasPageRepository
{
    /// <summary>
    /// Expression falls back to ListCode when Note is null, empty or only spaces. NOLOCK lets this
    /// read see uncommitted rows.
    /// </summary>
    public const string SelectFormulas = """
SELECT
    Id = RowID,
    EntityKey = LTRIM(RTRIM(ISNULL(Nhom, ''))),
    SortOrder = SapXep,
    Title = CAST(ISNULL(ListName, '') AS nvarchar(4000)),
    Expression = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max))
FROM dbo.sys_List WITH (NOLOCK)
WHERE ListType = @ListType
ORDER BY Nhom, SapXep, RowID
""";

    /// <summary>
    /// Each inserted row gets a fresh GUID string as its ListCode, and MultiSelect, GhiSo and
    /// MacDinh are always 0.
    /// </summary>
    public const string InsertFormula = """
INSERT INTO dbo.sys_List (ListType, ListCode, ListName, Note, SapXep, Nhom, MultiSelect, GhiSo, MacDinh)
VALUES (@ListType, CONVERT(nvarchar(36), NEWID()), @ListName, @Note, @SapXep, @Nhom, 0, 0, 0)
""";

    /// <summary>
    /// The ListType check means an Id belonging to another list type updates nothing.
    /// </summary>
    public const string UpdateFormula = """
UPDATE dbo.sys_List
SET ListName = @ListName,
    Note = @Note,
    SapXep = @SapXep,
    Nhom = @Nhom
WHERE RowID = @Id
  AND ListType = @ListType
""";

    /// <summary>
    /// The ListType check keeps deletes inside the formula list even if the Id belongs elsewhere.
    /// </summary>
    public const string DeleteFormula = """
DELETE FROM dbo.sys_List
WHERE RowID = @Id
  AND ListType = @ListType
""";

    public const string DeleteByEntityKey = """
DELETE FROM dbo.sys_List
WHERE ListType = @ListType
  AND LOWER(LTRIM(RTRIM(ISNULL(Nhom, '')))) = LOWER(LTRIM(RTRIM(@entityKey)))
""";

    public static async Task<IReadOnlyList<CongThucFormulaRow>> LoadAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("congThucSettingsLoad");
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<CongThucFormulaRow>(
            SelectFormulas,
            new { ListType = "cboPosCongThuc" }
        );
        return rows.ToList();
    }

    public static async Task InsertAsync(
        AppDatabase appDb,
        string listName,
        string note,
        int sapXep,
        string nhom
    )
    {
        await using var conn = appDb.CreateConnection("congThucSettingsSave");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            InsertFormula,
            new
            {
                ListType = "cboPosCongThuc",
                ListName = listName,
                Note = note,
                SapXep = sapXep,
                Nhom = nhom,
            }
        );
    }

    public static async Task UpdateAsync(
        AppDatabase appDb,
        long id,
        string listName,
        string note,
        int sapXep,
        string nhom
    )
    {
        await using var conn = appDb.CreateConnection("congThucSettingsSave");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            UpdateFormula,
            new
            {
                Id = id,
                ListType = "cboPosCongThuc",
                ListName = listName,
                Note = note,
                SapXep = sapXep,
                Nhom = nhom,
            }
        );
    }

    public static async Task DeleteAsync(AppDatabase appDb, long id)
    {
        await using var conn = appDb.CreateConnection("congThucSettingsDelete");
        await conn.OpenAsync();
        await conn.ExecuteAsync(
            DeleteFormula,
            new { Id = id, ListType = "cboPosCongThuc" }
        );
    }

    public static async Task ImportBuiltInAsync(
        AppDatabase appDb,
        string entityKey,
        IReadOnlyList<(string ListName, string Note)> builtIns
    )
    {
        await using var conn = appDb.CreateConnection("congThucSettingsImport");
        await conn.OpenAsync();

        // The delete and the inserts run separately on one connection with no transaction. If an
        // insert fails, the delete and any earlier inserts stay in place.
        await conn.ExecuteAsync(
            DeleteByEntityKey,
            new { ListType = "cboPosCongThuc", entityKey }
        );

        // SapXep is numbered 0, 1, 2 and so on in list order. An empty builtIns list leaves the
        // group with no rows.
        var order = 0;
        foreach (var builtIn in builtIns)
        {
            await conn.ExecuteAsync(
                InsertFormula,
                new
                {
                    ListType = "cboPosCongThuc",
                    ListName = builtIn.ListName,
                    Note = builtIn.Note,
                    SapXep = order++,
                    Nhom = entityKey,
                }
            );
        }
    }

    /// <summary>
    /// SQL Server error 208 is "invalid object name", which callers can read as the table not
    /// existing.
    /// </summary>
    public static bool IsMissingTableException(Exception ex) =>
        ex is SqlException { Number: 208 };

    /// <summary>
    /// Dapper maps the column aliases of SelectFormulas onto these properties by name.
    /// </summary>
    internal sealed class CongThucFormulaRow
    {
        public string EntityKey { get; set; } = "";
        public long Id { get; set; }
        public int SortOrder { get; set; }
        public string Title { get; set; } = "";
        public string Expression { get; set; } = "";
    }
}
