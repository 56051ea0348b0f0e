/*
 * Reads and writes the column definitions of a grid stored in dbo.sys_ModuleGrid, together with
 * their captions in dbo.sys_I18n. A grid is a sys_ModuleGrid row whose ID is the grid id, and its
 * columns are the rows whose GridID equals that id. The grid row's ColName is the I18nForm key
 * under which column captions are stored, each keyed by the column's ColName. Every write method
 * opens one connection and transaction, resolves that form key first through ResolveI18nFormAsync,
 * runs its statements inside the transaction and commits last, so an exception before CommitAsync
 * leaves none of its changes committed.
 */
using Sydara.Initialize;
using Dapper;

namespace Sydara.Components.Pages.Admin;

internal static class SysGridRepository
{
    /// <summary>
    /// OUTER APPLY keeps the columns even when no grid row matches; the join then finds no caption
    /// and I18nCaption becomes ''. A NULL DisplayIndex is reported as 0 but sorts after every set
    /// index because it is replaced by int.MaxValue, and ColName breaks ties.
    /// </summary>
    public const string SelectColumns =
        """
        SELECT
            t.ID,
            t.GridID,
            t.ColName,
            ISNULL(t.DisplayIndex, 0) AS DisplayIndex,
            t.ColSize,
            t.Format,
            t.CellColor,
            ISNULL(t.Mask, 0) AS Mask,
            ISNULL(i.I18nCaption, '') AS I18nCaption
        FROM dbo.sys_ModuleGrid t
        OUTER APPLY (
            SELECT TOP (1) m.ColName AS I18nForm
            FROM dbo.sys_ModuleGrid m
            WHERE m.ID = @GridID
        ) masterGrid
        LEFT JOIN dbo.sys_I18n i
            ON i.I18nForm = masterGrid.I18nForm
           AND i.I18nCode = t.ColName
        WHERE t.GridID = @GridID
        ORDER BY ISNULL(t.DisplayIndex, 2147483647), t.ColName
        """;

    public static async Task<IReadOnlyList<SysGridRepository.SysGridColumnRow>> LoadColumnsAsync(AppDatabase appDb, long gridId)
    {
        await using var conn = appDb.CreateConnection("sysGridColumns:load");
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<SysGridColumnRow>(SelectColumns, new { GridID = gridId });
        // Materializes the results so the list is complete before the connection is disposed.
        return rows.ToList();
    }

    public static async Task SaveColumnsAsync(AppDatabase appDb, long gridId, IReadOnlyList<SysGridColumnRow> changedRows)
    {
        await using var conn = appDb.CreateConnection("sysGridColumns:save");
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var i18nForm = await ResolveI18nFormAsync(conn, tx, gridId);

        foreach (var row in changedRows)
        {
            // Only layout fields are written; ColName is not changed, and a blank Format or
            // CellColor is stored as NULL.
            await conn.ExecuteAsync(UpdateColumn, new
            {
                row.ID,
                row.GridID,
                row.DisplayIndex,
                row.ColSize,
                Format = NormalizeDbString(row.Format),
                CellColor = NormalizeDbString(row.CellColor),
                row.Mask
            }, tx);

            // Without a form key there is nowhere to store captions, so only the column update
            // happens.
            if (string.IsNullOrWhiteSpace(i18nForm))
                continue;

            // A blank caption removes any stored caption row for the column instead of saving an
            // empty one.
            if (string.IsNullOrWhiteSpace(row.I18nCaption))
            {
                await conn.ExecuteAsync(DeleteI18n, new
                {
                    I18nForm = i18nForm,
                    I18nCode = row.ColName
                }, tx);
            }
            else
            {
                var updated = await conn.ExecuteAsync(UpdateI18n, new
                {
                    I18nForm = i18nForm,
                    I18nCode = row.ColName,
                    I18nCaption = row.I18nCaption.Trim()
                }, tx);
                // Update-then-insert: zero affected rows means no caption existed yet. For
                // example, caption " Qty " on a new column updates nothing, so a row with "Qty" is
                // inserted.
                if (updated <= 0)
                {
                    await conn.ExecuteAsync(InsertI18n, new
                    {
                        I18nForm = i18nForm,
                        I18nCode = row.ColName,
                        I18nCaption = row.I18nCaption.Trim()
                    }, tx);
                }
            }
        }

        await tx.CommitAsync();
    }

    public static async Task DeleteColumnAsync(AppDatabase appDb, long gridId, SysGridColumnRow row, IReadOnlyList<SysGridColumnRow> remainingItems)
    {
        await using var conn = appDb.CreateConnection("sysGridColumns:delete");
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        var i18nForm = await ResolveI18nFormAsync(conn, tx, gridId);

        // The caption row is removed before the column row, and both deletes run in the same
        // transaction.
        if (!string.IsNullOrWhiteSpace(i18nForm))
        {
            await conn.ExecuteAsync(DeleteI18n, new { I18nForm = i18nForm, I18nCode = row.ColName }, tx);
        }

        await conn.ExecuteAsync(DeleteColumn, new { row.ID, GridID = gridId }, tx);

        // The caller supplies the remaining columns with their new DisplayIndex values, and each
        // value is written as given.
        foreach (var item in remainingItems)
        {
            await conn.ExecuteAsync(UpdateDisplayIndex, new
            {
                item.ID,
                GridID = gridId,
                item.DisplayIndex
            }, tx);
        }

        await tx.CommitAsync();
    }

    public static async Task DeleteGridAsync(AppDatabase appDb, long gridId)
    {
        await using var conn = appDb.CreateConnection("sysGrid:delete");
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        // Resolved before the deletes, because the form key is read from the grid row that
        // DeleteGridById removes.
        var i18nForm = await ResolveI18nFormAsync(conn, tx, gridId);
        if (!string.IsNullOrWhiteSpace(i18nForm))
        {
            await conn.ExecuteAsync(DeleteI18nByForm, new { I18nForm = i18nForm.Trim() }, tx);
        }

        // The child columns are deleted first, then the grid row itself.
        await conn.ExecuteAsync(DeleteGridByGridId, new { GridID = gridId }, tx);
        await conn.ExecuteAsync(DeleteGridById, new { ID = gridId }, tx);

        await tx.CommitAsync();
    }

    private static async Task<string?> ResolveI18nFormAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, long gridId)
    {
        var colName = await conn.ExecuteScalarAsync<string?>(SelectI18nForm, new { ID = gridId }, tx);
        // A missing or blank ColName yields null, which callers treat as having no caption form.
        return string.IsNullOrWhiteSpace(colName) ? null : colName.Trim();
    }

    /// <summary>
    /// Blank input becomes null so the column is stored as NULL; other text is trimmed.
    /// </summary>
    private static string? NormalizeDbString(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal sealed class SysGridColumnRow
    {
        public long ID { get; set; }
        public long GridID { get; set; }
        public string ColName { get; set; } = string.Empty;
        public int DisplayIndex { get; set; }
        public int? ColSize { get; set; }
        public string? Format { get; set; }
        public string? CellColor { get; set; }
        public int Mask { get; set; }

        /// <summary>
        /// Defaults to empty and is filled from the query's ISNULL, so it is never null after
        /// loading.
        /// </summary>
        public string I18nCaption { get; set; } = string.Empty;
    }

    public const string UpdateColumn =
        """
        UPDATE dbo.sys_ModuleGrid
        SET DisplayIndex = @DisplayIndex,
            ColSize = @ColSize,
            Format = @Format,
            CellColor = @CellColor,
            Mask = @Mask
        WHERE ID = @ID AND GridID = @GridID
        """;

    public const string DeleteI18n =
        """
        DELETE FROM dbo.sys_I18n
        WHERE I18nForm = @I18nForm
          AND I18nCode = @I18nCode
        """;

    public const string UpdateI18n =
        """
        UPDATE dbo.sys_I18n
        SET I18nCaption = @I18nCaption
        WHERE I18nForm = @I18nForm
          AND I18nCode = @I18nCode
        """;

    public const string InsertI18n =
        """
        INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption)
        VALUES (@I18nForm, @I18nCode, @I18nCaption)
        """;

    public const string DeleteColumn =
        """
        DELETE FROM dbo.sys_ModuleGrid
        WHERE ID = @ID AND GridID = @GridID
        """;

    public const string UpdateDisplayIndex =
        """
        UPDATE dbo.sys_ModuleGrid
        SET DisplayIndex = @DisplayIndex
        WHERE ID = @ID AND GridID = @GridID
        """;

    /// <summary>
    /// Returns the grid row's ColName, which serves as the I18nForm key.
    /// </summary>
    public const string SelectI18nForm =
        """
        SELECT TOP (1) ColName
        FROM dbo.sys_ModuleGrid
        WHERE ID = @ID
        """;

    public const string DeleteI18nByForm =
        """
        DELETE FROM dbo.sys_I18n
        WHERE I18nForm = @I18nForm
        """;

    public const string DeleteGridByGridId =
        """
        DELETE FROM dbo.sys_ModuleGrid
        WHERE GridID = @GridID
        """;

    public const string DeleteGridById =
        """
        DELETE FROM dbo.sys_ModuleGrid
        WHERE ID = @ID
        """;
}
