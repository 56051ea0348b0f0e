/*
 * Reads and writes per-grid column display settings in SQL Server through Dapper. sys_ModuleGrid
 * rows under a numeric grid id hold each column's mask, display index, size and format, and
 * sys_I18n rows keyed by form and code hold captions. A string key becomes a grid id in one of two
 * ways: it is parsed as a positive number, or it is matched to a seed row (GridID 0, ColName =
 * key) whose ID is then the grid id; the write paths create that seed row if it is missing.
 * LoadEntityColumnsAsync picks a base column list, gets merged metadata from GetAsync, and
 * reorders or filters columns only when stored module-grid values exist. Each public call opens
 * its own connection; errors raised after it opens are logged and turned into partial, empty,
 * false or no-op results.
 */
using System.Globalization;
using System.Data;
using Sydara.Initialize;
using Sydara.Schema;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Settings;

/// <summary>
/// Column display settings for list grids:
/// - Data comes from Schema columns; if schema is missing, fallback columns.
/// - GridID is resolved from sys_ModuleGrid before joining metadata. Input keeps the
///   compatibility key name <c>LangKey</c>, but its value may be a form/entity id.
/// - Overlay row-specific settings from sys_ModuleGrid;
/// - Overlay captions from sys_I18n.
/// </summary>
public sealed class GridColumnProvider : IGridColumnProvider
{
    /// <summary>
    /// Source of connections; every public method creates one with a label made of the operation
    /// name and the trimmed key, and disposes it before returning.
    /// </summary>
    private readonly AppDatabase _db;
    private readonly ILogger<GridColumnProvider> _log;
    /// <summary>
    /// Bit 0 of sys_ModuleGrid.Mask; ResolveVisible treats the column as shown when it is set.
    /// </summary>
    private const int VisibleMaskBit = 1;
    /// <summary>
    /// Mask value 6, which keeps bits 1 and 2 (values 2 and 4) when visibility is toggled;
    /// BuildUpdatedMask clears every other bit.
    /// </summary>
    private const int PreserveMaskBits = 6;

    public GridColumnProvider(AppDatabase appDb, ILogger<GridColumnProvider> log)
    {
        _db = appDb;
        _log = log;
    }

    /// <summary>
    /// Chooses the columns and metadata for a grid. Schema list columns win when present; otherwise
    /// fallbackColumns is the base. Stored settings are read under gridKey. Stored rows reorder and
    /// filter the base only if at least one returned entry carries a mask, index, size or format.
    /// </summary>
    public async Task<GridColumnMetadataResolution> LoadEntityColumnsAsync(
        EntitySchema schema,
        string gridKey,
        IReadOnlyList<EntityColumn>? fallbackColumns = null,
        IReadOnlyDictionary<string, ColumnDisplayMetadata>? fallbackMetadata = null,
        CancellationToken cancellationToken = default)
    {
        // Normalized so later code can count and enumerate without null checks; the empty fallback
        // dictionary ignores case like the provider's own result.
        fallbackColumns ??= Array.Empty<EntityColumn>();
        fallbackMetadata ??= new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

        var schemaColumns = TryGetSchemaColumns(schema);
        var hasSchemaColumns = schemaColumns.Count > 0;
        var baseColumns = hasSchemaColumns ? schemaColumns : fallbackColumns;
        // The request covers every name the schema or fallback knows, not just the base columns,
        // so stored settings for columns outside the base list are still loaded.
        var metadataColumnNames = ResolveMetadataNames(schema, baseColumns, fallbackColumns);

        // No key or no names means no database access: the base columns come back with the
        // caller's fallback metadata untouched.
        if (string.IsNullOrWhiteSpace(gridKey) || metadataColumnNames.Count == 0)
        {
            return new GridColumnMetadataResolution(baseColumns, fallbackMetadata);
        }

        var providerMetadata = await GetAsync(gridKey, metadataColumnNames, cancellationToken)
            .ConfigureAwait(false);
        // GetAsync returns one default entry per normalized requested name, so the provider
        // result is used only when at least one entry carries stored values or a caption.
        var resolvedMetadata = providerMetadata.Values.Any(m =>
                HasPersistedModuleGridMetadata(m) || !string.IsNullOrWhiteSpace(m.HeaderCaption))
            ? providerMetadata
            : fallbackMetadata;
        // Captions alone do not count here; a grid with only sys_I18n captions keeps the base
        // column order.
        var hasPersistedModuleGridMetadata = providerMetadata.Values.Any(HasPersistedModuleGridMetadata);

        if (baseColumns.Count == 0)
        {
            // Keep nullable-header behavior for display captions.
            return new GridColumnMetadataResolution(baseColumns, resolvedMetadata);
        }

        if (!hasPersistedModuleGridMetadata)
        {
            return new GridColumnMetadataResolution(baseColumns, resolvedMetadata);
        }

        // Example: base A,B,C; stored rows B(index 0, mask 1), A(index 1, mask 0), D(mask 1, no
        // index). A is hidden and dropped, B comes first, D sorts last via int.MaxValue, and D
        // becomes a bare EntityColumn if no known column has that name.
        var availableColumns = ResolveAvailableColumns(schema, baseColumns, fallbackColumns);
        var orderedColumns = providerMetadata
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
            .Where(kv => kv.Value.IsVisible && HasPersistedModuleGridMetadata(kv.Value))
            .Select(kv => new
            {
                Name = kv.Key,
                DisplayIndex = kv.Value.DisplayIndex
            })
            .OrderBy(x => x.DisplayIndex ?? int.MaxValue)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => ResolveEntityColumn(x.Name, availableColumns))
            .ToList();

        if (orderedColumns.Count == 0)
        {
            // No visible persisted column: keep the declared columns.
            orderedColumns = baseColumns.ToList();
        }

        return new GridColumnMetadataResolution(orderedColumns, resolvedMetadata);
    }

    /// <summary>
    /// Builds case-insensitive metadata for the requested names. Module-grid values are merged in
    /// first if the key resolves to a grid id. sys_I18n captions are then merged for the same key
    /// used as the form. Entries for names that are never matched stay default.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ColumnDisplayMetadata>> GetAsync(string langKey,
        IReadOnlyList<string> columnNames,
        CancellationToken cancellationToken = default)
    {
        var requestedColumns = NormalizeColumnNames(columnNames);

        // Every requested name gets an entry before any query runs, so callers always see the full
        // key set even when nothing is stored.
        var dict = requestedColumns.ToDictionary(
            static name => name,
            static _ => new ColumnDisplayMetadata(),
            StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(langKey) || requestedColumns.Count == 0)
            return dict;

        var key = langKey.Trim();

        // The connection opens outside the try, so a failure to open propagates to the caller;
        // only later query failures are caught below.
        await using var conn = _db.CreateConnection("grid:load:" + key);
        await conn.OpenAsync(cancellationToken);

        try
        {
            // An unresolved grid id skips the module-grid step only; captions are still loaded
            // below.
            var gridId = await TryResolveGridIdAsync(conn, key, cancellationToken);
            if (gridId is > 0)
            {
                var moduleRows = await LoadModuleGridRowsAsync(conn, gridId.Value, cancellationToken);
                _log.LogDebug(
                    "Loading sys_ModuleGrid metadata for langKey={LangKey}, gridId={GridId}, rowCount={RowCount}",
                    key,
                    gridId,
                    moduleRows.Count);
                // Rows for columns that were not requested are still added under their stored
                // names, which is how LoadEntityColumnsAsync can see extra persisted columns.
                ApplyModuleGridRows(dict, requestedColumns, moduleRows);
            }

            // Captions run after module rows so that a caption merge keeps the mask, index, size
            // and format already set on the same entry.
            var rows = await LoadI18nCaptionRowsAsync(conn, key, requestedColumns, cancellationToken);
            _log.LogDebug(
                "Loading sys_I18n captions for langKey={LangKey}, requestedColumns={ColumnCount}, rowCount={RowCount}",
                key,
                requestedColumns.Count,
                rows.Count);
            ApplyI18nCaptionRows(dict, requestedColumns, rows);
        }
        catch (Exception ex)
        {
            // Whatever was merged before the failure is still returned, so the result can hold
            // module-grid values without captions.
            _log.LogWarning(ex, "Failed to load column metadata for langKey={langKey}", key);
        }

        return dict;
    }

    /// <summary>
    /// Sets or clears the visible bit for one column, creating the grid seed row and the column row
    /// when needed. Returns false on blank input, on an unresolved grid id, or on any database
    /// error.
    /// </summary>
    public async Task<bool> SaveColumnVisibilityAsync(
        string langKey,
        string columnName,
        bool isVisible,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(langKey) || string.IsNullOrWhiteSpace(columnName))
        {
            return false;
        }

        var key = langKey.Trim();
        var col = columnName.Trim();
        if (col.Length == 0)
        {
            return false;
        }

        await using var conn = _db.CreateConnection("grid:visibility:" + key);
        await conn.OpenAsync(cancellationToken);

        try
        {
            // The write path creates the seed row when the key is unknown, unlike the read path,
            // which only looks it up.
            var gridId = await EnsureGridIdForWriteAsync(conn, key, cancellationToken);
            if (!gridId.HasValue || gridId.Value <= 0)
            {
                _log.LogWarning(
                    "SaveColumnsVisibilityAsync: cannot resolve/create GridID for langKey={LangKey}",
                    key);
                return false;
            }

            const string selectSql = """
                SELECT TOP (1) Mask
                FROM dbo.sys_ModuleGrid
                WHERE GridID = @GridID AND ColName = @ColName
                """;

            // Only used to tell update from insert and to carry the existing bits forward; TOP (1)
            // picks one row if duplicates exist, while the UPDATE below changes all of them.
            var existingMask = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(selectSql, new
            {
                GridID = gridId.Value,
                ColName = col
            }, cancellationToken: cancellationToken));

            const string updateSql = """
                UPDATE dbo.sys_ModuleGrid
                SET Mask = @Mask
                WHERE GridID = @GridID AND ColName = @ColName
                """;

            const string insertSql = """
                INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, Mask)
                VALUES (@GridID, @ColName, @Mask)
                """;

            // Example: existing 7 hidden gives 6; no row shown gives 1 and hidden gives 0, so a
            // new row always gets only the visible bit or nothing.
            var updatedMask = BuildUpdatedMask(existingMask, isVisible);
            if (existingMask.HasValue)
            {
                await conn.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    GridID = gridId.Value,
                    ColName = col,
                    Mask = updatedMask
                }, cancellationToken: cancellationToken));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(insertSql, new
                {
                    GridID = gridId.Value,
                    ColName = col,
                    Mask = updatedMask
                }, cancellationToken: cancellationToken));
            }

            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "Failed to save column visibility for langKey={langKey}, column={ColumnName}",
                key,
                col);
            return false;
        }
    }

    /// <summary>
    /// Bulk version of SaveColumnVisibilityAsync that uses one connection and one grid id for all
    /// entries. Each column is still read and written separately, with no transaction, so entries
    /// written before an error stay saved even though false is returned.
    /// </summary>
    public async Task<bool> SaveColumnsVisibilityAsync(
        string langKey,
        IReadOnlyDictionary<string, bool> visibilityByColumn,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(langKey) || visibilityByColumn.Count == 0)
            return false;

        var key = langKey.Trim();
        // Names are trimmed and grouped case-insensitively, and the last entry of a group in
        // enumeration order wins; e.g. "Qty"=true and " qty "=false collapse to one write of false
        // for "Qty".
        var items = visibilityByColumn
            .Where(static kv => !string.IsNullOrWhiteSpace(kv.Key))
            .Select(static kv => new
            {
                ColName = kv.Key.Trim(),
                IsVisible = kv.Value
            })
            .Where(static x => x.ColName.Length > 0)
            .GroupBy(static x => x.ColName, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.Last())
            .ToList();

        // Returns false without touching the database if every key was blank.
        if (items.Count == 0)
            return false;

        await using var conn = _db.CreateConnection("grid:visibility:bulk:" + key);
        await conn.OpenAsync(cancellationToken);

        try
        {
            var gridId = await EnsureGridIdForWriteAsync(conn, key, cancellationToken);
            if (!gridId.HasValue || gridId.Value <= 0)
                return false;

            const string selectSql = """
                SELECT TOP (1) Mask
                FROM dbo.sys_ModuleGrid
                WHERE GridID = @GridID AND ColName = @ColName
                """;

            const string updateSql = """
                UPDATE dbo.sys_ModuleGrid
                SET Mask = @Mask
                WHERE GridID = @GridID AND ColName = @ColName
                """;

            const string insertSql = """
                INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, Mask)
                VALUES (@GridID, @ColName, @Mask)
                """;

            // Reading the mask inside the loop keeps bits 2 and 4 of each column's own row.
            foreach (var item in items)
            {
                var existingMask = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(selectSql, new
                {
                    GridID = gridId.Value,
                    ColName = item.ColName
                }, cancellationToken: cancellationToken));

                var updatedMask = BuildUpdatedMask(existingMask, item.IsVisible);
                if (existingMask.HasValue)
                {
                    await conn.ExecuteAsync(new CommandDefinition(updateSql, new
                    {
                        GridID = gridId.Value,
                        ColName = item.ColName,
                        Mask = updatedMask
                    }, cancellationToken: cancellationToken));
                }
                else
                {
                    await conn.ExecuteAsync(new CommandDefinition(insertSql, new
                    {
                        GridID = gridId.Value,
                        ColName = item.ColName,
                        Mask = updatedMask
                    }, cancellationToken: cancellationToken));
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "Failed to save bulk column visibility for langKey={langKey}",
                key);
            return false;
        }
    }

    /// <summary>
    /// Writes zero-based DisplayIndex values in the order given, creating rows for columns that
    /// have none. Columns left out of the list keep whatever index they had. Errors after opening
    /// are logged and swallowed, so the caller gets no success signal.
    /// </summary>
    public async Task SaveColumnDisplayOrderAsync(
        string langKey,
        IReadOnlyList<string> orderedColumnNames,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(langKey) || orderedColumnNames.Count == 0)
            return;

        var key = langKey.Trim();
        // Example: ["B"," a ","A","C"] becomes ["B","a","C"], stored with indexes 0, 1, 2; the
        // second spelling of A is dropped, not re-indexed.
        var ordered = orderedColumnNames
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (ordered.Count == 0)
            return;

        await using var conn = _db.CreateConnection("grid:saveOrder:" + key);
        await conn.OpenAsync(cancellationToken);

        try
        {
            var gridId = await EnsureGridIdForWriteAsync(conn, key, cancellationToken);
            if (gridId is not > 0) return;

            const string updateSql = """
                UPDATE dbo.sys_ModuleGrid
                SET DisplayIndex = @DisplayIndex
                WHERE GridID = @GridID AND ColName = @ColName
                """;

            // New rows get Mask 1, so only the visible bit is set and none of the preserved bits.
            const string insertSql = """
                INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, DisplayIndex, Mask)
                VALUES (@GridID, @ColName, @DisplayIndex, 1)
                """;

            // Update first and insert only if no row changed; this avoids a separate select and
            // leaves an existing row's mask alone.
            for (var i = 0; i < ordered.Count; i++)
            {
                var colName = ordered[i];
                var updated = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    GridID = gridId.Value,
                    ColName = colName,
                    DisplayIndex = i
                }, cancellationToken: cancellationToken));

                if (updated <= 0)
                {
                    // No existing row: default all candidate columns visible.
                    await conn.ExecuteAsync(new CommandDefinition(insertSql, new
                    {
                        GridID = gridId.Value,
                        ColName = colName,
                        DisplayIndex = i
                    }, cancellationToken: cancellationToken));
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to save column display order for langKey={langKey}", key);
        }
    }

    /// <summary>
    /// Upserts one caption in sys_I18n under the trimmed key as form and the trimmed column name as
    /// code. It uses no grid id, so a numeric key is stored as-is as the form. A null caption is
    /// written as null rather than skipped.
    /// </summary>
    public async Task SaveColumnCaptionAsync(
        string langKey,
        string columnName,
        string? caption,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(langKey) || string.IsNullOrWhiteSpace(columnName))
            return;

        var form = langKey.Trim();
        var code = columnName.Trim();
        if (code.Length == 0)
            return;

        await using var conn = _db.CreateConnection("grid:saveCaption:" + form);
        await conn.OpenAsync(cancellationToken);

        try
        {
            const string updateSql = """
                UPDATE dbo.sys_I18n
                SET I18nCaption = @Caption
                WHERE I18nForm = @Form
                  AND I18nCode = @Code
                """;

            const string insertSql = """
                INSERT INTO dbo.sys_I18n (I18nForm, I18nCode, I18nCaption)
                VALUES (@Form, @Code, @Caption)
                """;

            // An update that changes zero rows means no row exists for this form and code, so the
            // insert below runs; every row that matches is updated.
            var updated = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
            {
                Form = form,
                Code = code,
                Caption = caption
            }, cancellationToken: cancellationToken));

            if (updated <= 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(insertSql, new
                {
                    Form = form,
                    Code = code,
                    Caption = caption
                }, cancellationToken: cancellationToken));
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "Failed to save column caption for langKey={langKey}, column={ColumnName}",
                form,
                code);
        }
    }

    /// <summary>
    /// Finds one caption per column across every sys_I18n form, not just the given one. Rows for
    /// the given form come first, and a caption that differs from the column name beats one that
    /// just repeats it. Columns with no non-blank caption are left out of the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetPreferredTranslatedCaptionsAsync(
        string langKey,
        IReadOnlyList<string> columnNames,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(langKey) || columnNames.Count == 0)
            return result;

        // Trimmed, non-blank and distinct case-insensitively; these names are both the SQL IN list
        // and the result keys.
        var requestedColumns = columnNames
            .Where(static n => !string.IsNullOrWhiteSpace(n))
            .Select(static n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (requestedColumns.Count == 0)
            return result;

        var formKey = langKey.Trim();
        await using var conn = _db.CreateConnection("grid:i18n-preferred:" + formKey);
        await conn.OpenAsync(cancellationToken);

        try
        {
            // There is no form filter here on purpose; preference by form is applied in memory by
            // PickPreferredI18nCaption.
            const string sql = """
                SELECT I18nForm, I18nCode, I18nCaption
                FROM dbo.sys_I18n
                WHERE I18nCode IN @Codes
                """;

            var rows = await conn.QueryAsync<I18nRow>(
                new CommandDefinition(sql, new { Codes = requestedColumns }, cancellationToken: cancellationToken));

            // Codes are trimmed and grouped case-insensitively, so a stored code differing only in
            // case or padding still matches its requested name.
            var byCode = rows
                .Where(static r => !string.IsNullOrWhiteSpace(r.I18nCode))
                .GroupBy(static r => r.I18nCode.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, static g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (var name in requestedColumns)
            {
                if (!byCode.TryGetValue(name, out var candidates) || candidates.Count == 0)
                    continue;

                // Example: code "Qty", form X has "Qty" and form Y has "Quantity"; with key X the
                // result is "Quantity", because the first pass skips a caption equal to the code.
                var caption = PickPreferredI18nCaption(candidates, formKey, name);
                if (!string.IsNullOrWhiteSpace(caption))
                    result[name] = caption;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to load preferred translated captions for langKey={LangKey}.", formKey);
        }

        return result;
    }

    /// <summary>
    /// Deletes stored settings for columns no longer in the grid: sys_ModuleGrid rows under the
    /// resolved grid id and sys_I18n rows under the key as form. It returns the deleted row counts
    /// and the number of distinct stale module-grid names. An empty current list deletes nothing.
    /// </summary>
    public async Task<GridColumnMetadataCleanupResult> DeleteMissingColumnsAsync(
        string langKey,
        IReadOnlyList<string> currentGridColumnNames,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(langKey))
            return new GridColumnMetadataCleanupResult(0, 0, 0);

        var key = langKey.Trim();
        var currentNames = currentGridColumnNames
            .Where(static n => !string.IsNullOrWhiteSpace(n))
            .Select(static n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (currentNames.Count == 0)
            return new GridColumnMetadataCleanupResult(0, 0, 0);

        // Membership test for trimmed, case-insensitive names; any stored name absent from it is
        // deleted.
        var currentSet = new HashSet<string>(currentNames, StringComparer.OrdinalIgnoreCase);

        var deletedModuleGridRows = 0;
        var deletedI18nRows = 0;
        var missingModuleGridColumns = 0;

        await using var conn = _db.CreateConnection("grid:cleanup:" + key);
        await conn.OpenAsync(cancellationToken);

        try
        {
            // Read-only resolution: no seed row is created here, and an unknown key skips only the
            // module-grid part.
            var gridId = await TryResolveGridIdAsync(conn, key, cancellationToken);
            if (gridId is > 0)
            {
                const string moduleSql = """
                    SELECT DISTINCT ColName
                    FROM dbo.sys_ModuleGrid
                    WHERE GridID = @GridID
                      AND ColName IS NOT NULL
                      AND ColName <> ''
                    """;

                var moduleCodes = await conn.QueryAsync<string>(
                    new CommandDefinition(moduleSql, new { GridID = gridId.Value }, cancellationToken: cancellationToken));

                // The seed row sits under GridID 0, not under this grid id, so this cleanup never
                // removes it.
                var missingModuleCodes = moduleCodes
                    .Where(static c => !string.IsNullOrWhiteSpace(c))
                    .Select(static c => c.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(c => !currentSet.Contains(c))
                    .ToList();
                // This counts distinct names, so it can be lower than the deleted row count when a
                // column has several rows.
                missingModuleGridColumns = missingModuleCodes.Count;

                if (missingModuleCodes.Count > 0)
                {
                    const string deleteModuleSql = """
                        DELETE FROM dbo.sys_ModuleGrid
                        WHERE GridID = @GridID
                          AND ColName IN @MissingCodes
                        """;

                    deletedModuleGridRows = await conn.ExecuteAsync(
                        new CommandDefinition(
                            deleteModuleSql,
                            new { GridID = gridId.Value, MissingCodes = missingModuleCodes },
                            cancellationToken: cancellationToken));
                }
            }

            // sys_I18n cleanup runs even when no grid id was found, since captions are keyed by
            // form text alone.
            const string i18nSql = """
                SELECT DISTINCT I18nCode AS I18nCode
                FROM dbo.sys_I18n
                WHERE I18nForm = @Form
                  AND I18nCode IS NOT NULL
                  AND I18nCode <> ''
                """;

            var i18nCodes = await conn.QueryAsync<string>(
                new CommandDefinition(i18nSql, new { Form = key }, cancellationToken: cancellationToken));

            var missingI18nCodes = i18nCodes
                .Where(static c => !string.IsNullOrWhiteSpace(c))
                .Select(static c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !currentSet.Contains(c))
                .ToList();

            if (missingI18nCodes.Count > 0)
            {
                const string deleteI18nSql = """
                    DELETE FROM dbo.sys_I18n
                    WHERE I18nForm = @Form
                      AND I18nCode IN @MissingCodes
                    """;

                deletedI18nRows = await conn.ExecuteAsync(
                    new CommandDefinition(
                        deleteI18nSql,
                        new { Form = key, MissingCodes = missingI18nCodes },
                        cancellationToken: cancellationToken));
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to cleanup missing grid columns for langKey={langKey}", key);
        }

        // After an error, whatever counts were reached before it are returned, so a module-grid
        // deletion can be reported with a zero caption count.
        return new GridColumnMetadataCleanupResult(
            deletedModuleGridRows,
            deletedI18nRows,
            missingModuleGridColumns);
    }

    /// <summary>
    /// Turns a key into a grid id without writing. A positive integer such as "42" is used
    /// directly, with no lookup. Any other key, including "0" or "-5", is matched against the seed
    /// row's ColName, and that row's ID becomes the grid id.
    /// </summary>
    private async Task<long?> TryResolveGridIdAsync(SqlConnection conn,
        string langKey,
        CancellationToken cancellationToken)
    {
        if (long.TryParse(langKey.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var numericGridId) &&
            numericGridId > 0)
        {
            return numericGridId;
        }

        try
        {
            const string sql = """
                SELECT TOP (1) ID
                FROM dbo.sys_ModuleGrid
                WHERE GridID = 0
                  AND ColName = @LangKey
                """;

            var gridId = await conn.ExecuteScalarAsync<long?>(
                new CommandDefinition(sql, new { LangKey = langKey.Trim() }, cancellationToken: cancellationToken));

            // A missing row or a non-positive ID both give null, which callers read as "no grid".
            return gridId is > 0 ? gridId : null;
        }
        catch (Exception ex)
        {
            // Lookup errors are logged only at debug level and reported as null, so callers cannot
            // tell them apart from an unknown key.
            _log.LogDebug(
                ex,
                "GridID not resolved via sys_ModuleGrid for LangKey={LangKey}",
                langKey);

            return null;
        }
    }

    /// <summary>
    /// Used by the write paths. It returns the resolved id, or else inserts a seed row (GridID 0,
    /// ColName = key, Mask 1) and returns that row's identity as the new grid id.
    /// </summary>
    private async Task<long?> EnsureGridIdForWriteAsync(
        SqlConnection conn,
        string langKey,
        CancellationToken cancellationToken)
    {
        var key = langKey.Trim();
        var existing = await TryResolveGridIdAsync(conn, key, cancellationToken);
        if (existing is > 0)
            return existing;

        try
        {
            // Insert and SCOPE_IDENTITY run in one batch, so the id read back is the one produced
            // by this insert.
            const string insertSql = """
                INSERT INTO dbo.sys_ModuleGrid (GridID, ColName, Mask)
                VALUES (0, @LangKey, 1);
                SELECT CAST(SCOPE_IDENTITY() AS bigint);
                """;

            var newGridId = await conn.ExecuteScalarAsync<long?>(
                new CommandDefinition(insertSql, new { LangKey = key }, cancellationToken: cancellationToken));

            if (newGridId is > 0)
                return newGridId;
        }
        catch (Exception ex)
        {
            _log.LogDebug(
                ex,
                "Create seed GridID failed for LangKey={LangKey}; retry resolve",
                key);
        }

        // Reached when the insert threw or returned no id; if the seed row exists by then, this
        // lookup returns its id, otherwise null.
        return await TryResolveGridIdAsync(conn, key, cancellationToken);
    }

    /// <summary>
    /// Picks one caption in two passes over the same ordering: rows of the preferred form first,
    /// then rows of any other or blank form. The first pass takes the first caption that differs
    /// from the code; the second takes the first non-blank caption. Returns null if every caption
    /// is blank.
    /// </summary>
    private static string? PickPreferredI18nCaption(
        IReadOnlyList<I18nRow> candidates,
        string preferredI18nForm,
        string columnCode)
    {
        if (candidates.Count == 0)
            return null;

        var formKey = preferredI18nForm.Trim();

        // A local iterator, so each pass re-filters the candidates instead of sharing a consumed
        // enumeration.
        IEnumerable<I18nRow> Ordered()
        {
            var sameForm = candidates.Where(r => !string.IsNullOrWhiteSpace(r.I18nForm) &&
                                                 string.Equals(r.I18nForm!.Trim(), formKey,
                                                     StringComparison.OrdinalIgnoreCase));
            var globalOrOther = candidates.Where(r =>
                string.IsNullOrWhiteSpace(r.I18nForm) ||
                !string.Equals(r.I18nForm!.Trim(), formKey, StringComparison.OrdinalIgnoreCase));

            foreach (var r in sameForm)
                yield return r;

            foreach (var r in globalOrOther)
                yield return r;
        }

        var trimmedColumn = columnCode.Trim();

        // Prefer a caption that is already translated (differs from the logical column name).
        foreach (var row in Ordered())
        {
            if (!IsTranslatedI18nCaption(trimmedColumn, row.I18nCaption))
                continue;

            return TrimI18nCaption(row.I18nCaption);
        }

        // Reached only when every non-blank caption equals the code, so the result here is the
        // code's own text as stored in the first matching row.
        foreach (var row in Ordered())
        {
            var trimmed = TrimI18nCaption(row.I18nCaption);
            if (trimmed is not null)
                return trimmed;
        }

        return null;
    }

    /// <summary>
    /// True when the trimmed caption differs from the code, ignoring case; e.g. code "Qty" with
    /// caption " qty " is false, with "Quantity" true.
    /// </summary>
    internal static bool IsTranslatedI18nCaption(string code, string? caption) =>
        !string.IsNullOrWhiteSpace(caption) &&
        !string.Equals(caption.Trim(), code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or null becomes null so callers can test a single value for "no caption".
    /// </summary>
    internal static string? TrimI18nCaption(string? caption) =>
        string.IsNullOrWhiteSpace(caption) ? null : caption.Trim();

    /// <summary>
    /// Returns b whenever a is null or whitespace; with b null this works as a blank-to-null filter
    /// on a.
    /// </summary>
    private static string? CoalesceString(string? a, string? b)
        => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Maps a stored name to the requested spelling, so a stored "QTY" lands on the entry created
    /// for "Qty" instead of adding a second key.
    /// </summary>
    private static string? FindColumnKey(IReadOnlyList<string> columnNames, string? dbName)
    {
        if (string.IsNullOrWhiteSpace(dbName))
            return null;

        dbName = dbName.Trim();
        return columnNames.FirstOrDefault(n => n.Equals(dbName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null mask means the row does not set visibility, so the earlier value is kept; e.g. mask 6
    /// gives hidden and mask 7 gives visible.
    /// </summary>
    private static bool ResolveVisible(int? mask, bool fallbackVisible)
    {
        if (mask is null)
            return fallbackVisible;

        // Visible bit set means the column is shown.
        return ((mask.Value & VisibleMaskBit) == VisibleMaskBit);
    }

    /// <summary>
    /// Starts from mask 1 when no row exists, keeps bits 2 and 4, and sets or clears bit 0.
    /// Example: existing 13 shown becomes 5, because bit 8 is cleared.
    /// </summary>
    private static int BuildUpdatedMask(int? existingMask, bool isVisible)
    {
        var currentMask = existingMask ?? VisibleMaskBit;
        var preservedBits = currentMask & PreserveMaskBits;
        if (!isVisible)
            return preservedBits;

        return (preservedBits | VisibleMaskBit);
    }

    /// <summary>
    /// Only sys_ModuleGrid values count; captions and IsVisible alone do not make an entry
    /// persisted.
    /// </summary>
    private static bool HasPersistedModuleGridMetadata(ColumnDisplayMetadata metadata)
    {
        return metadata.Mask is not null ||
               metadata.DisplayIndex is not null ||
               metadata.ColSize is not null ||
               !string.IsNullOrWhiteSpace(metadata.Format);
    }

    /// <summary>
    /// Any exception from the schema is treated as "no columns", which sends LoadEntityColumnsAsync
    /// to the fallback list.
    /// </summary>
    private static IReadOnlyList<EntityColumn> TryGetSchemaColumns(EntitySchema? schema)
    {
        if (schema is null)
            return Array.Empty<EntityColumn>();

        try
        {
            return schema.GetListColumns();
        }
        catch
        {
            return Array.Empty<EntityColumn>();
        }
    }

    /// <summary>
    /// Unions the names from the schema list, the base columns, all schema columns and the fallback
    /// columns, trimmed and deduplicated case-insensitively. The first spelling added is kept.
    /// </summary>
    private static IReadOnlyList<string> ResolveMetadataNames(
        EntitySchema? schema,
        IReadOnlyList<EntityColumn> baseColumns,
        IReadOnlyList<EntityColumn> fallbackColumns)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var listColumns = schema?.List?.Columns;
        if (listColumns is not null && listColumns.Count > 0)
        {
            foreach (var name in listColumns)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name.Trim());
            }
        }

        foreach (var column in baseColumns)
        {
            if (!string.IsNullOrWhiteSpace(column.Name))
                names.Add(column.Name.Trim());
        }

        var schemaColumns = schema?.Columns;
        if (schemaColumns is not null && schemaColumns.Count > 0)
        {
            foreach (var column in schemaColumns)
            {
                if (!string.IsNullOrWhiteSpace(column.Name))
                    names.Add(column.Name.Trim());
            }
        }

        foreach (var column in fallbackColumns)
        {
            if (!string.IsNullOrWhiteSpace(column.Name))
                names.Add(column.Name.Trim());
        }

        return names.ToList();
    }

    /// <summary>
    /// Names are trimmed, blanks removed and deduplicated case-insensitively, with the first
    /// spelling kept; the result is both the dictionary keys and the SQL IN list.
    /// </summary>
    private static List<string> NormalizeColumnNames(IReadOnlyList<string> columnNames)
    {
        return columnNames
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.Trim())
            // Selection-only UI column; it is not a persisted sys_ModuleGrid ColName.
            .Where(static name => name.Length > 0 &&
                                  !string.Equals(name, "STT", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds a case-insensitive lookup from column name to EntityColumn. Schema columns come
    /// first, then base columns, then fallback columns, so for a shared name the earlier source
    /// wins. Names are stored untrimmed.
    /// </summary>
    private static IReadOnlyDictionary<string, EntityColumn> ResolveAvailableColumns(
        EntitySchema? schema,
        IReadOnlyList<EntityColumn> baseColumns,
        IReadOnlyList<EntityColumn> fallbackColumns)
    {
        var columns = new Dictionary<string, EntityColumn>(StringComparer.OrdinalIgnoreCase);

        var schemaColumns = schema?.Columns;
        if (schemaColumns is not null && schemaColumns.Count > 0)
        {
            foreach (var column in schemaColumns)
            {
                if (string.IsNullOrWhiteSpace(column.Name) || columns.ContainsKey(column.Name))
                    continue;

                columns[column.Name] = column;
            }
        }

        foreach (var column in baseColumns)
        {
            if (string.IsNullOrWhiteSpace(column.Name) || columns.ContainsKey(column.Name))
                continue;

            columns[column.Name] = column;
        }

        foreach (var column in fallbackColumns)
        {
            if (string.IsNullOrWhiteSpace(column.Name) || columns.ContainsKey(column.Name))
                continue;

            columns[column.Name] = column;
        }

        return columns;
    }

    /// <summary>
    /// Unknown names become a column carrying only its name, so a stored setting can still add a
    /// column no known source declares.
    /// </summary>
    private static EntityColumn ResolveEntityColumn(
        string columnName,
        IReadOnlyDictionary<string, EntityColumn> availableColumns)
    {
        return availableColumns.TryGetValue(columnName, out var column)
            ? column
            : new EntityColumn { Name = columnName };
    }

    /// <summary>
    /// Merges sys_ModuleGrid rows into the entries, row by row in query order. A non-null field in
    /// a later row overrides the same field from an earlier row for the same column, while null
    /// fields keep the earlier value.
    /// </summary>
    private static void ApplyModuleGridRows(
        IDictionary<string, ColumnDisplayMetadata> target,
        IReadOnlyList<string> requestedColumns,
        IReadOnlyList<ModuleGridRow> rows)
    {
        foreach (var row in rows)
        {
            // Falls back to the stored name as-is, untrimmed, when it matches no requested name,
            // which adds a new entry for that name.
            var key = FindColumnKey(requestedColumns, row.ColName) ??
                      CoalesceString(row.ColName, null);

            if (string.IsNullOrWhiteSpace(key))
                continue;

            var existing = target.TryGetValue(key, out var m) ? m : new ColumnDisplayMetadata();

            // The record copy keeps HeaderCaption and any field the row leaves null.
            target[key] = existing with
            {
                Format = CoalesceString(row.Format, existing.Format),
                DisplayIndex = row.DisplayIndex ?? existing.DisplayIndex,
                ColSize = row.ColSize ?? existing.ColSize,
                Mask = row.Mask ?? existing.Mask,
                IsVisible = ResolveVisible(row.Mask, existing.IsVisible)
            };
        }
    }

    /// <summary>
    /// Sets HeaderCaption from sys_I18n rows, trimmed. Rows with blank captions are skipped, and
    /// for duplicate codes the last row wins.
    /// </summary>
    private static void ApplyI18nCaptionRows(
        IDictionary<string, ColumnDisplayMetadata> target,
        IReadOnlyList<string> requestedColumns,
        IReadOnlyList<I18nCaptionRow> rows)
    {
        foreach (var row in rows)
        {
            var caption = row.I18nCaption;
            if (string.IsNullOrWhiteSpace(caption))
                continue;

            // As with module rows, an unmatched code still adds an entry under its own stored
            // text.
            var key = FindColumnKey(requestedColumns, row.I18nCode) ??
                      CoalesceString(row.I18nCode, null);

            if (string.IsNullOrWhiteSpace(key))
                continue;

            var existing = target.TryGetValue(key, out var m) ? m : new ColumnDisplayMetadata();

            target[key] = existing with
            {
                HeaderCaption = caption.Trim()
            };
        }
    }

    /// <summary>
    /// Loads every sys_ModuleGrid row for one grid id as a list ready for ApplyModuleGridRows.
    /// </summary>
    private static async Task<List<ModuleGridRow>> LoadModuleGridRowsAsync(SqlConnection conn,
        long gridId,
        CancellationToken cancellationToken)
    {
        // Because later rows override earlier ones in ApplyModuleGridRows, duplicate rows for one
        // column with lower masks are applied after those with higher masks.
        const string sql = """
                           SELECT
                               ColName,
                               DisplayIndex,
                               ColSize,
                               Format,
                               Mask
                           FROM dbo.sys_ModuleGrid
                           WHERE GridID = @GridID
                           ORDER BY Mask DESC, DisplayIndex ASC
                           """;

        var rows = await conn.QueryAsync<ModuleGridRow>(
            new CommandDefinition(sql, new { GridID = gridId }, cancellationToken: cancellationToken));

        return rows.AsList();
    }

    private static async Task<List<I18nCaptionRow>> LoadI18nCaptionRowsAsync(SqlConnection conn,
        string i18nForm,
        IReadOnlyList<string> requestedColumns,
        CancellationToken cancellationToken)
    {
        // Callers ensure at least one code, since GetAsync returns before querying when the list
        // is empty.
        const string sql = """
                           SELECT I18nCode, I18nCaption
                           FROM dbo.sys_I18n
                           WHERE I18nForm = @I18nForm
                             AND I18nCode IN @Codes
                           """;

        var rows = await conn.QueryAsync<I18nCaptionRow>(
            new CommandDefinition(
                sql,
                new { I18nForm = i18nForm, Codes = requestedColumns },
                cancellationToken: cancellationToken));

        return rows.AsList();
    }

    /// <summary>
    /// Dapper maps the selected sys_ModuleGrid columns onto these properties by name; nullable
    /// fields let ApplyModuleGridRows tell "not stored" from a stored zero.
    /// </summary>
    private sealed class ModuleGridRow
    {
        public string ColName { get; set; } = "";
        public int? DisplayIndex { get; set; }
        public int? ColSize { get; set; }
        public string? Format { get; set; }
        public int? Mask { get; set; }
    }

    /// <summary>
    /// Caption row that includes its form, so PickPreferredI18nCaption can rank the preferred form
    /// ahead of others.
    /// </summary>
    private sealed class I18nRow
    {
        public string I18nCode { get; set; } = "";
        public string? I18nForm { get; set; }
        public string? I18nCaption { get; set; }
    }

    /// <summary>
    /// Caption row for a query already filtered to one form, so the form is not read.
    /// </summary>
    private sealed class I18nCaptionRow
    {
        public string I18nCode { get; set; } = "";
        public string? I18nCaption { get; set; }
    }
}
