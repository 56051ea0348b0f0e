/*
 * Loads the options shown by a dropdown editor column from the SQL source configured on the
 * column. The source can be a plain query, a query that starts with WITH, or a stored procedure.
 * SearchAsync returns up to 50 options that match a search term, and FindAsync turns one stored
 * value back into its option. For plain queries, a SchemaOnly pass first reads the column names so
 * that the value, label and display columns can be matched against what the source returns; the
 * query is then wrapped in an outer SELECT that does the filtering. WITH queries and procedures
 * are not wrapped: their rows are read with caps, then deduplicated, filtered and sorted in
 * memory. Every path opens its own connection and adds the configured parameters through
 * AddDropdownParameters.
 */
using System.Data;
using Sydara.Initialize;
using Sydara.Schema;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Components.Shared;

public sealed class DropdownDataRepository : IDropdownDataRepository
{
    /// <summary>
    /// Source of SqlConnection objects. Each query path asks it for a new connection and passes a
    /// short context name for that operation.
    /// </summary>
    private Sydara.Initialize.AppDatabase _appDb;
    private ILogger<DropdownDataRepository> _logger;

    public DropdownDataRepository(AppDatabase appDb, ILogger<DropdownDataRepository> logger)
    {
        _appDb = appDb;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list when the column has no source or no value column can be resolved.
    /// Otherwise it delegates to the procedure or WITH path, or runs the wrapped query with TOP 50
    /// and an optional LIKE filter.
    /// </summary>
    public async Task<IReadOnlyList<DropdownEditorOption>> SearchAsync(EntityColumn column, string? search, CancellationToken cancellationToken)
    {
        var dropdown = column.Dropdown;
        var sql = dropdown?.Source;
        // Only a null or empty source short-cuts here. A source such as "  ;" passes this check
        // and makes NormalizeSingleSelect throw.
        if (string.IsNullOrEmpty(sql))
        {
            return Array.Empty<DropdownEditorOption>();
        }

        // The trimmed text is used either as the query body or, for procedures, as the procedure
        // name.
        string normalizedSql = NormalizeSingleSelect(sql);
        if (IsStoredProcedure(dropdown!))
        {
            return await SearchFromStoredProcedureAsync(column, dropdown!, normalizedSql, search, cancellationToken);
        }
        _logger.LogDebug("opening connection for dropdown options search.", Array.Empty<object>());
        using var conn = _appDb.CreateConnection("searchDropdownOptions");
        await conn.OpenAsync(cancellationToken);

        // Column names must be known before the outer query is built, because the resolved column
        // names are written into its WHERE clause.
        IReadOnlyList<string> availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, dropdown!, cancellationToken);

        // The value column falls back to a "Code" column and the label column falls back to a
        // "Label" column, then to the value column. Either lookup uses whatever spelling the
        // source returns.
        string valueCol = ResolveValueColumn(dropdown!, availableColumns);
        string labelCol = ResolveLabelColumn(dropdown!, availableColumns, valueCol);

        var displayCols = ResolveDisplayColumns(dropdown!, availableColumns, labelCol, valueCol);
        // Without a value column no row can be keyed, so nothing is returned.
        if (string.IsNullOrWhiteSpace(valueCol))
        {
            return Array.Empty<DropdownEditorOption>();
        }

        // A statement that begins with WITH cannot be placed inside FROM ( ... ), so it runs on
        // its own and is filtered in memory.
        if (IsCteSql(normalizedSql))
        {
            return await SearchFromCteAsync(dropdown!, normalizedSql, valueCol, labelCol, search, cancellationToken);
        }

        // Top 50 records per search.
        string select = "SELECT TOP (@top) * FROM (" + normalizedSql + ") AS _src";

        // The label column comes first, then the value column; case-insensitive Distinct collapses
        // them to a single entry when the label fell back to the value column.
        var displayCandidates = new[] { labelCol, valueCol }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var searchableColumns = displayCols.Count > 0 ? displayCols : displayCandidates;

        // Each column is converted to NVARCHAR(MAX) so that numeric or date columns can be
        // LIKE-matched too, and the clauses are OR'ed. For example, columns Label and Code with
        // search " ab " give WHERE (CONVERT(NVARCHAR(MAX), _src.[Label]) LIKE @search OR
        // CONVERT(NVARCHAR(MAX), _src.[Code]) LIKE @search), with @search = '%ab%'.
        if (!string.IsNullOrWhiteSpace(search) && searchableColumns.Count > 0)
        {
            var clauses = searchableColumns.Select(c => $"CONVERT(NVARCHAR(MAX), _src.{Bracket(c)}) LIKE @search");
            select += " WHERE (" + string.Join(" OR ", clauses) + ")";
        }

        await using var cmd = new SqlCommand(select, conn);
        // The source's own parameters are added first, because the inner query may reference them.
        // @top and @search serve only the outer query.
        AddDropdownParameters(cmd, dropdown!);
        cmd.Parameters.AddWithValue("@top", 50);
        if (!string.IsNullOrWhiteSpace(search))
        {
            cmd.Parameters.AddWithValue("@search", "%" + search.Trim() + "%");
        }

        LogDropdownCommand("SearchDropdownOptions", cmd);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var result = new List<DropdownEditorOption>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // A NULL cell reads as DBNull, whose ToString is empty, so rows with a missing or
            // blank key are dropped.
            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            result.Add(CreateOption(reader, dropdown!, availableColumns, valueCol, labelCol, key));
        }

        return result;
    }

    /// <summary>
    /// Both the input and the stored cell are trimmed before comparing. Returns null for a blank
    /// input, a missing source, an unresolvable value column or no matching row.
    /// </summary>
    public async Task<DropdownEditorOption?> FindAsync(EntityColumn column, string value, CancellationToken cancellationToken)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var dropdown = column.Dropdown;
        var sql = dropdown?.Source;
        if (string.IsNullOrEmpty(sql))
        {
            return null;
        }

        string normalizedSql = NormalizeSingleSelect(sql);
        if (IsStoredProcedure(dropdown!))
        {
            return await FindFromStoredProcedureAsync(dropdown!, normalizedSql, value, cancellationToken);
        }

        // Only the first 50 characters of the query go to the debug log.
        var sqlPreview = normalizedSql.Length <= 50 ? normalizedSql : normalizedSql.Substring(0, 50);
        _logger.LogDebug("resolving {SqlPreview}", sqlPreview);
        using var conn = _appDb.CreateConnection("findDropdownOption");
        await conn.OpenAsync(cancellationToken);

        IReadOnlyList<string> availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, dropdown!, cancellationToken);

        string valueCol = ResolveValueColumn(dropdown!, availableColumns);
        if (string.IsNullOrWhiteSpace(valueCol))
        {
            return null;
        }

        string labelCol = ResolveLabelColumn(dropdown!, availableColumns, valueCol);

        if (IsCteSql(normalizedSql))
        {
            return await FindFromCteAsync(dropdown!, normalizedSql, valueCol, labelCol, value, cancellationToken);
        }

        // LTRIM/RTRIM on both sides lets a stored " A1 " match the input "A1". Whether case
        // matters here depends on the database collation.
        var finder = $"SELECT TOP 1 * FROM ({normalizedSql}) AS _src WHERE LTRIM(RTRIM(CONVERT(NVARCHAR(MAX), _src.{Bracket(valueCol)}))) = LTRIM(RTRIM(@value))";
        await using var cmd = new SqlCommand(finder, conn);
        AddDropdownParameters(cmd, dropdown!);
        cmd.Parameters.AddWithValue("@value", value);
        LogDropdownCommand("FindDropdownOption", cmd);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The key is the raw cell text, so spaces stored around the value are kept in the option
        // even though the match ignored them.
        var key = reader[valueCol]?.ToString() ?? value;
        return CreateOption(reader, dropdown!, availableColumns, valueCol, labelCol, key);
    }

    /// <summary>
    /// Runs the WITH statement as is on a separate connection and reads at most 500 rows. Keys are
    /// then deduplicated case-insensitively, keeping the first row for each key. The search term is
    /// matched as a case-insensitive substring of key, display or description. The rest are sorted
    /// by display and the first 50 are returned. Only rows inside the 500-row window can ever
    /// match.
    /// </summary>
    private async Task<IReadOnlyList<DropdownEditorOption>> SearchFromCteAsync(
        EntityDropdownDefinition dropdown,
        string normalizedSql,
        string valueCol,
        string labelCol,
        string? search,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("opening connection for dropdown options search (CTE).", Array.Empty<object>());
        using var conn = _appDb.CreateConnection("searchDropdownOptionsFromCte");
        await conn.OpenAsync(cancellationToken);
        // Column names are read again on this connection, because CreateOption copies every listed
        // column into the option's value map.
        IReadOnlyList<string> availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, dropdown, cancellationToken);

        await using var cmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(cmd, dropdown);
        LogDropdownCommand("SearchDropdownOptionsFromCte", cmd);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var result = new List<DropdownEditorOption>();
        int readCount = 0;
        while (await reader.ReadAsync(cancellationToken))
        {
            readCount++;
            // The counter rises before the check, so the 501st row ends the loop and exactly 500
            // rows are considered.
            if (readCount > 500)
            {
                break;
            }

            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            result.Add(CreateOption(reader, dropdown, availableColumns, valueCol, labelCol, key));
        }

        // For example, rows keyed "a1" and "A1" collapse to the first one read. Filtering happens
        // after dedupe and before the cap of 50.
        return result
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(o => string.IsNullOrWhiteSpace(search)
                        || o.Key.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || o.Display.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(o.Description) && o.Description.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToList();
    }

    /// <summary>
    /// The procedure name is the trimmed source text. The search term is not sent to the procedure;
    /// only the configured parameters are. Rows from every result set are gathered up to 500 raw
    /// reads, then deduplicated, filtered, sorted and capped at 50, as in the WITH path.
    /// </summary>
    private async Task<IReadOnlyList<DropdownEditorOption>> SearchFromStoredProcedureAsync(
        EntityColumn column,
        EntityDropdownDefinition dropdown,
        string storedProcedure,
        string? search,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "dropdownStore: start column={ColumnName} procedure={Procedure} search={Search}",
            column.Name, storedProcedure, search ?? "");
        using var conn = _appDb.CreateConnection("dropdownStore");

        await conn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(storedProcedure, conn) { CommandType = CommandType.StoredProcedure };
        AddDropdownParameters(cmd, dropdown);
        LogDropdownStoredProcedure("dropdownStore", cmd);

        try
        {
            var result = new List<DropdownEditorOption>();
            var diagnostics = new List<StoredProcedureResultSetDiagnostic>();
            int rawReadCount = await MaterializeStoredProcedureReaderForSearchAsync(
                cmd, dropdown, result, diagnostics, maxRawReads: 500, cancellationToken);

            // Per-result-set diagnostics are logged only when nothing could be turned into an
            // option. They show which columns each set had and which value column was resolved.
            if (result.Count == 0)
            {
                LogStoredProcedureReaderDiagnostics(storedProcedure, diagnostics);
            }

            var filtered = result
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Where(o => string.IsNullOrWhiteSpace(search)
                            || o.Key.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                            || o.Display.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrWhiteSpace(o.Description) && o.Description.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToList();

            // cappedAt500 is true once the raw read count reached the limit, so later rows or sets
            // may be missing from the result.
            _logger.LogInformation(
                "dropdownStore: done procedure={Procedure} rawRowsRead={RawRowsRead} materializedOptions={Materialized} afterSearchFilter={FilteredCount} cappedAt500={Capped}",
                storedProcedure, rawReadCount, result.Count, filtered.Count, rawReadCount >= 500);
            return filtered;
        }
        catch (SqlException ex)
        {
            // The error number, state and line are logged, then the original exception is rethrown
            // unchanged to the caller.
            _logger.LogError(
                ex,
                "dropdownStore: SQL error procedure={Procedure} Number={Number} State={State} Line={Line} Message={Message}",
                storedProcedure, ex.Number, ex.State, ex.LineNumber, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Reads all result sets while opening one row at a time; materializes at most <paramref name="maxRawReads"/> raw rows total.
    /// </summary>
    private async Task<int> MaterializeStoredProcedureReaderForSearchAsync(
        SqlCommand cmd,
        EntityDropdownDefinition dropdown,
        List<DropdownEditorOption> result,
        List<StoredProcedureResultSetDiagnostic> diagnostics,
        int maxRawReads,
        CancellationToken cancellationToken)
    {
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        int rawRead = 0;
        int resultSetIndex = 0;

        do
        {
            // A set with no columns is recorded with zero counts. In a do/while, continue jumps to
            // the NextResultAsync condition, so the loop moves on to the next set.
            if (reader.FieldCount <= 0)
            {
                diagnostics.Add(new StoredProcedureResultSetDiagnostic(resultSetIndex++, 0, Array.Empty<string>(), null, 0));
                continue;
            }

            int setIndex = resultSetIndex++;
            // Columns are resolved per result set, because each set of a procedure can return a
            // different shape.
            var availableColumns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            string valueCol = ResolveValueColumn(dropdown, availableColumns);
            // labelCol is null only when valueCol is blank. That case leaves the loop body before
            // any row is read, so the labelCol! used below is never null.
            string? labelCol = string.IsNullOrWhiteSpace(valueCol)
                ? null
                : ResolveLabelColumn(dropdown, availableColumns, valueCol);

            int setRead = 0, materialized = 0;
            // A set with no resolvable value column is recorded but its rows are never read;
            // NextResultAsync skips past them.
            if (string.IsNullOrWhiteSpace(valueCol))
            {
                diagnostics.Add(new StoredProcedureResultSetDiagnostic(setIndex, setRead, availableColumns, null, materialized));
                continue;
            }

            // The cap is tested before ReadAsync, so no row is consumed beyond it. Blank-key rows
            // count toward the cap too. For example, sets of 300 and 400 rows yield 300 reads from
            // the first set and 200 from the second.
            while (rawRead < maxRawReads && await reader.ReadAsync(cancellationToken))
            {
                setRead++;
                rawRead++;

                var key = reader[valueCol]?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // One row that fails to materialize is logged and skipped instead of failing the
                // whole search. It still counts in setRead but not in materialized.
                try
                {
                    result.Add(CreateOption(reader, dropdown, availableColumns, valueCol, labelCol!, key));
                    materialized++;
                }
                catch (Exception exMat)
                {
                    _logger.LogWarning(exMat, "dropdownStore: skipped row materialize procedure={Procedure} valueCol={ValueCol}", dropdown.Source?.Trim() ?? "", valueCol);
                }
            }

            diagnostics.Add(new StoredProcedureResultSetDiagnostic(setIndex, setRead, availableColumns, valueCol, materialized));

            // Once the cap is reached, no further sets are visited. The reader is disposed with
            // any remaining sets unread.
            if (rawRead >= maxRawReads)
            {
                break;
            }
        }
        while (await reader.NextResultAsync(cancellationToken));

        return rawRead;
    }

    /// <summary>
    /// Scans the WITH statement's rows in order and returns the first row whose trimmed key equals
    /// the value under OrdinalIgnoreCase. Unlike the wrapped query, the comparison is done in .NET,
    /// so case is always ignored here.
    /// </summary>
    private async Task<DropdownEditorOption?> FindFromCteAsync(
        EntityDropdownDefinition dropdown,
        string normalizedSql,
        string valueCol,
        string labelCol,
        string value,
        CancellationToken cancellationToken)
    {
        // We keep this as non-paged scan (MVP-size), but keep a conservative cap.
        using var conn = _appDb.CreateConnection("findDropdownOptionFromCte");
        await conn.OpenAsync(cancellationToken);
        IReadOnlyList<string> availableColumns = await ReadSourceColumnsAsync(conn, normalizedSql, dropdown, cancellationToken);

        await using var cmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(cmd, dropdown);
        LogDropdownCommand("FindDropdownOptionFromCte", cmd);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);

        int scanned = 0;
        while (await reader.ReadAsync(cancellationToken))
        {
            scanned++;
            // The 20,001st row stops the scan, and the method then returns null even if a match
            // would have come later.
            if (scanned > 20000)
            {
                break;
            }

            var key = reader[valueCol]?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!string.Equals(key.Trim(), value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return CreateOption(reader, dropdown, availableColumns, valueCol, labelCol, key);
        }

        return null;
    }

    /// <summary>
    /// Loads every result set of the procedure into a DataSet with no row cap, then searches the
    /// tables in memory.
    /// </summary>
    private async Task<DropdownEditorOption?> FindFromStoredProcedureAsync(
        EntityDropdownDefinition dropdown,
        string storedProcedure,
        string value,
        CancellationToken cancellationToken)
    {
        using var conn = _appDb.CreateConnection("dropdownStore");
        await conn.OpenAsync(cancellationToken);

        await using var cmd = new SqlCommand(storedProcedure, conn) { CommandType = CommandType.StoredProcedure };
        AddDropdownParameters(cmd, dropdown);

        LogDropdownStoredProcedure("dropdownStore", cmd);
        DataSet dsList = await FillStoredProcedureDataSetAsync(cmd, cancellationToken);
        return FindInStoredProcedureDataSet(dsList, dropdown, value);
    }

    /// <summary>
    /// Builds an option from the reader's current row. The description starts as the trimmed
    /// value-column text. The label comes from the label column (or that description) and falls
    /// back to the key when blank. A configured DescriptionColumn that exists in the source
    /// replaces the description. A configured BadgeColumn is passed through FormatBadge when set,
    /// and a blank badge becomes null. Every available column's trimmed text goes into a
    /// case-insensitive value map.
    /// </summary>
    private DropdownEditorOption CreateOption(
        SqlDataReader reader,
        EntityDropdownDefinition dropdown,
        IReadOnlyList<string> availableColumns,
        string valueCol,
        string labelCol,
        string key)
    {
        string? description = reader[valueCol]?.ToString()?.Trim();

        string? label = !string.IsNullOrWhiteSpace(labelCol)
            ? reader[labelCol]?.ToString()?.Trim()
            : description;

        // Example: Code " A1 " with an empty Label cell gives label "A1" when the caller's key is
        // "A1".
        label = string.IsNullOrWhiteSpace(label) ? key : label;

        if (!string.IsNullOrWhiteSpace(dropdown.DescriptionColumn))
        {
            string? descriptionCol = FindExistingColumn(availableColumns, dropdown.DescriptionColumn);
            if (descriptionCol is not null)
            {
                description = reader[descriptionCol]?.ToString()?.Trim() ?? description;
            }
        }

        string? badge = null;
        if (!string.IsNullOrWhiteSpace(dropdown.BadgeColumn))
        {
            string? badgeCol = FindExistingColumn(availableColumns, dropdown.BadgeColumn);
            if (badgeCol is not null)
            {
                // FormatBadge receives an empty string rather than null when the cell is missing,
                // so the delegate never sees null.
                badge = dropdown.FormatBadge is not null
                    ? dropdown.FormatBadge(reader[badgeCol]?.ToString()?.Trim() ?? string.Empty)
                    : reader[badgeCol]?.ToString()?.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(badge))
        {
            badge = null;
        }

        // Keys use the spelling of availableColumns; lookups ignore case, so consumers can ask for
        // "name" or "NAME".
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in availableColumns)
        {
            values[col] = reader[col]?.ToString()?.Trim();
        }

        return new DropdownEditorOption(key, label!, description, badge, values);
    }

    /// <summary>
    /// Same rules as CreateOption, applied to a row already loaded into a DataTable. The
    /// differences: a blank DescriptionColumn cell keeps the earlier description instead of
    /// overwriting it, and blank cells are stored as null in the value map.
    /// </summary>
    private DropdownEditorOption CreateOptionFromDataRow(
        DataRow row,
        EntityDropdownDefinition dropdown,
        IReadOnlyList<string> availableColumns,
        string valueCol,
        string labelCol,
        string key)
    {
        string? description = GetDataRowCellString(row, valueCol);
        string? label = !string.IsNullOrWhiteSpace(labelCol)
            ? GetDataRowCellString(row, labelCol)
            : description;
        label = string.IsNullOrWhiteSpace(label) ? key : label;

        if (!string.IsNullOrWhiteSpace(dropdown.DescriptionColumn))
        {
            string? descriptionCol = FindExistingColumn(availableColumns, dropdown.DescriptionColumn);
            if (descriptionCol is not null)
            {
                var d = GetDataRowCellString(row, descriptionCol);
                if (!string.IsNullOrWhiteSpace(d))
                {
                    description = d;
                }
            }
        }

        string? badge = null;
        if (!string.IsNullOrWhiteSpace(dropdown.BadgeColumn))
        {
            string? badgeCol = FindExistingColumn(availableColumns, dropdown.BadgeColumn);
            if (badgeCol is not null)
            {
                string raw = GetDataRowCellString(row, badgeCol);
                badge = dropdown.FormatBadge is not null ? dropdown.FormatBadge(raw) : raw;
            }
        }
        if (string.IsNullOrWhiteSpace(badge))
        {
            badge = null;
        }

        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var col in availableColumns)
        {
            string cell = GetDataRowCellString(row, col);
            values[col] = string.IsNullOrWhiteSpace(cell) ? null : cell;
        }

        return new DropdownEditorOption(key, label!, description, badge, values);
    }

    /// <summary>
    /// Returns the source's own spelling of the configured ValueColumn, matched case-insensitively.
    /// Otherwise it returns a column named "Code", or null despite the string return type. For
    /// example, ValueColumn "code" with columns ["CODE","Name"] yields "CODE".
    /// </summary>
    private static string ResolveValueColumn(EntityDropdownDefinition dropdown, IReadOnlyList<string> availableColumns)
    {
        string valueCol = FindExistingColumn(availableColumns, dropdown.ValueColumn)
                          ?? availableColumns.FirstOrDefault(c => string.Equals(c, "Code", StringComparison.OrdinalIgnoreCase));
        return valueCol;
    }

    /// <summary>
    /// Falls back in order: the configured LabelColumn, then a column named "Label", then the value
    /// column itself.
    /// </summary>
    private static string ResolveLabelColumn(EntityDropdownDefinition dropdown, IReadOnlyList<string> availableColumns, string valueCol)
    {
        string labelCol = FindExistingColumn(availableColumns, dropdown.LabelColumn)
                          ?? availableColumns.FirstOrDefault(c => string.Equals(c, "Label", StringComparison.OrdinalIgnoreCase))
                          ?? valueCol;
        return labelCol;
    }

    /// <summary>
    /// Keeps only the configured display columns that exist in the source, in configured order and
    /// without case-insensitive duplicates. For example, ["Name","name","Missing"] against columns
    /// ["Name","Code"] gives ["Name"]. When none survive, the result is the label column plus the
    /// value column when it differs.
    /// </summary>
    private static List<string> ResolveDisplayColumns(
        EntityDropdownDefinition dropdown,
        IReadOnlyList<string> availableColumns,
        string labelCol,
        string valueCol)
    {
        var displayCols = dropdown.DisplayColumns
            .Select(c => FindExistingColumn(availableColumns, c))
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();

        if (displayCols.Count > 0)
        {
            return displayCols;
        }

        var fallback = new List<string>();
        if (!string.IsNullOrWhiteSpace(labelCol))
        {
            fallback.Add(labelCol);
        }
        if (!string.IsNullOrWhiteSpace(valueCol) && !fallback.Contains(valueCol, StringComparer.OrdinalIgnoreCase))
        {
            fallback.Add(valueCol);
        }

        return fallback;
    }

    /// <summary>
    /// Returns the matching name as the source spells it, or null for a blank request or no match.
    /// </summary>
    private static string? FindExistingColumn(IEnumerable<string> availableColumns, string? desired)
    {
        return string.IsNullOrWhiteSpace(desired)
            ? null
            : availableColumns.FirstOrDefault(c => string.Equals(c, desired!, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims whitespace and then every trailing semicolon, because the text is embedded inside FROM
    /// ( ... ). For example, "SELECT * FROM T;;" becomes "SELECT * FROM T". Text that is empty
    /// after trimming throws.
    /// </summary>
    private static string NormalizeSingleSelect(string sql)
    {
        var normalized = sql.Trim().TrimEnd(';');
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("dropdown.source cannot be empty.");
        }

        return normalized;
    }

    /// <summary>
    /// Only a literal space after WITH is recognised; WITH followed by a tab or newline is treated
    /// as a plain query.
    /// </summary>
    private static bool IsCteSql(string sql)
        => sql.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The configured command type is trimmed and compared case-insensitively against
    /// "StoredProcedure".
    /// </summary>
    private static bool IsStoredProcedure(EntityDropdownDefinition dropdown)
        => string.Equals(dropdown.CommandType?.Trim(), "StoredProcedure", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Doubles every closing bracket so the name stays one quoted identifier. For example, "a]b"
    /// becomes "[a]]b]".
    /// </summary>
    private static string Bracket(string name)
        => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    /// <summary>
    /// A leading @ is added to each configured name that lacks one. Parameters without a known type
    /// are added through AddWithValue, with null sent as DBNull. Typed parameters get a converted
    /// value and, for character types, a size: the string length, 1 for an empty string or DBNull,
    /// and -1 (MAX) above 4000 characters. For example, "abc" gets Size 3.
    /// </summary>
    private static void AddDropdownParameters(SqlCommand cmd, EntityDropdownDefinition dropdown)
    {
        if (dropdown.Parameters is null || dropdown.Parameters.Count == 0)
        {
            return;
        }

        foreach (var parameter in dropdown.Parameters)
        {
            string name = parameter.Key.StartsWith("@", StringComparison.Ordinal)
                ? parameter.Key
                : "@" + parameter.Key;

            var type = GetParameterType(dropdown, parameter.Key);
            if (type is null)
            {
                // Let SQL Server infer type (e.g. when a proc uses optional @Search NVARCHAR and we pass null).
                cmd.Parameters.AddWithValue(name, parameter.Value ?? (object)DBNull.Value).Direction = ParameterDirection.Input;
                continue;
            }

            var sqlParameter = cmd.Parameters.Add(name, type!.Value);
            sqlParameter.Direction = ParameterDirection.Input;
            sqlParameter.Value = ConvertParameterValue(parameter.Value, type.Value);
            if (type.Value is SqlDbType.NVarChar or SqlDbType.VarChar or SqlDbType.NChar or SqlDbType.Char)
            {
                if (sqlParameter.Value is string s)
                {
                    sqlParameter.Size = s.Length == 0 ? 1 : (s.Length > 4000 ? -1 : s.Length);
                }
                else if (sqlParameter.Value is DBNull)
                {
                    sqlParameter.Size = 1;
                }
            }
        }
    }

    private static SqlDbType? GetParameterType(EntityDropdownDefinition dropdown, string parameterName)
    {
        if (dropdown.ParameterTypes is null || dropdown.ParameterTypes.Count == 0)
        {
            return null;
        }

        string lookup = parameterName;
        var noAt = parameterName.TrimStart('@');
        if (!dropdown.ParameterTypes.TryGetValue(lookup, out var raw)
            && !dropdown.ParameterTypes.TryGetValue(noAt, out raw)
            && !dropdown.ParameterTypes.TryGetValue("@" + noAt, out raw))
        {
            return null;
        }

        if (!Enum.TryParse<SqlDbType>(raw, true, out var type))
        {
            return null;
        }

        return type;
    }

    /// <summary>
    /// A value that doesn't parse becomes DBNull rather than throwing. Parsing uses the current
    /// culture. Bit accepts "true"/"false" or any integer, where nonzero is true: "1" gives true
    /// and "yes" gives DBNull. Types not listed keep the raw string.
    /// </summary>
    private static object ConvertParameterValue(string? value, SqlDbType parameterType)
    {
        if (value is null)
        {
            return DBNull.Value;
        }

        return parameterType switch
        {
            SqlDbType.SmallInt => short.TryParse(value, out var short16) ? short16 : DBNull.Value,
            SqlDbType.TinyInt => byte.TryParse(value, out var byte8) ? byte8 : DBNull.Value,
            SqlDbType.Int => int.TryParse(value, out var int32) ? int32 : DBNull.Value,
            SqlDbType.BigInt => long.TryParse(value, out var int64) ? int64 : DBNull.Value,
            SqlDbType.Bit => bool.TryParse(value, out var b) ? b : (int.TryParse(value, out var bit) ? bit != 0 : DBNull.Value),
            SqlDbType.Decimal or SqlDbType.Money or SqlDbType.SmallMoney => decimal.TryParse(value, out var dec) ? dec : DBNull.Value,
            SqlDbType.Float => double.TryParse(value, out var dbl) ? dbl : DBNull.Value,
            SqlDbType.Real => float.TryParse(value, out var f) ? f : DBNull.Value,
            SqlDbType.DateTime or SqlDbType.SmallDateTime or SqlDbType.Date or SqlDbType.DateTime2 => DateTime.TryParse(value, out var d) ? d : DBNull.Value,
            _ => value!
        };
    }

    /// <summary>
    /// Writes the command text and the parameter list as two separate debug entries, with "(none)"
    /// when there are no parameters.
    /// </summary>
    private void LogDropdownCommand(string context, SqlCommand cmd)
    {
        string paramsText = string.Join(", ",
            cmd.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName + "=" + FormatParameterValue(p.Value)));
        _logger.LogDebug("{Context} SQL: {Sql}", context, cmd.CommandText);
        _logger.LogDebug("{Context} Params: {Params}", context, string.IsNullOrWhiteSpace(paramsText) ? "(none)" : paramsText);
    }

    /// <summary>
    /// Stored-procedure calls are logged at Information level, unlike query text, which goes to
    /// debug.
    /// </summary>
    private void LogDropdownStoredProcedure(string context, SqlCommand cmd)
    {
        string paramsText = string.Join(", ",
            cmd.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName + " = " + FormatParameterValue(p.Value)));

        _logger.LogInformation(
            "{Context}: procedure={Procedure} {Params}",
            context,
            cmd.CommandText,
            string.IsNullOrWhiteSpace(paramsText) ? "params: (none)" : "params: " + paramsText);
    }

    /// <summary>
    /// Null and DBNull both print as "null". DateTime uses the round-trip "O" format, so the logged
    /// value is unambiguous.
    /// </summary>
    private static string FormatParameterValue(object? value)
    {
        return value switch
        {
            null => "null",
            DBNull => "null",
            DateTime d => d.ToString("O"),
            _ => Convert.ToString(value) ?? "null",
        };
    }

    /// <summary>
    /// Uses <see cref="SqlDataReader"/> + <see cref="SqlDataReader.NextResultAsync(CancellationToken)"/> to load every
    /// result set that has columns into its own table.
    /// </summary>
    private async Task<DataSet> FillStoredProcedureDataSetAsync(SqlCommand cmd, CancellationToken cancellationToken)
    {
        // Tables are named Table0, Table1 and so on, counting only sets that have columns. The
        // finally block disposes the reader even when reading fails or is cancelled.
        var dataSet = new DataSet();
        SqlDataReader? reader = null;
        try
        {
            reader = await cmd.ExecuteReaderAsync(cancellationToken);
            int tableIndex = 0;
            do
            {
                if (reader.FieldCount <= 0)
                {
                    continue;
                }

                var table = new DataTable($"Table{tableIndex++}");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Column types come from the reader, so cells keep their database types and
                    // GetDataRowCellString converts them to text later.
                    table.Columns.Add(GetUniqueColumnName(table, reader.GetName(i)), reader.GetFieldType(i));
                }

                while (await reader.ReadAsync(cancellationToken))
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    table.Rows.Add(row);
                }

                dataSet.Tables.Add(table);
            }
            while (await reader.NextResultAsync(cancellationToken));

            return dataSet;
        }
        finally
        {
            if (reader is not null)
            {
                await reader.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// A DataTable rejects duplicate column names, compared without case, so repeats get numbered
    /// suffixes. For example, "Name", "name" becomes "Name", "name_1", and a blank name becomes
    /// "Column".
    /// </summary>
    private static string GetUniqueColumnName(DataTable table, string columnName)
    {
        string baseName = string.IsNullOrWhiteSpace(columnName) ? "Column" : columnName.Trim();
        string candidate = baseName;
        int suffix = 1;
        while (table.Columns.Contains(candidate))
        {
            candidate = $"{baseName}_{suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Searches the tables in order, resolving the value and label columns per table, and returns
    /// the first row whose trimmed key equals the value ignoring case. A row that fails to
    /// materialize is logged and the scan continues.
    /// </summary>
    private DropdownEditorOption? FindInStoredProcedureDataSet(DataSet ds, EntityDropdownDefinition dropdown, string value)
    {
        foreach (DataTable dt in ds.Tables)
        {
            if (dt.Columns.Count == 0)
            {
                continue;
            }

            var columnNames = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var valueCol = ResolveValueColumn(dropdown, columnNames);
            if (string.IsNullOrWhiteSpace(valueCol))
            {
                continue;
            }

            var labelCol = ResolveLabelColumn(dropdown, columnNames, valueCol);
            int scanned = 0;
            foreach (DataRow row in dt.Rows)
            {
                scanned++;
                // Passing 20,000 rows in one table ends the whole lookup with null; later tables
                // are not checked.
                if (scanned > 20000)
                {
                    return null;
                }

                var key = GetDataRowCellString(row, valueCol);
                if (string.IsNullOrWhiteSpace(key) || !string.Equals(key.Trim(), value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    return CreateOptionFromDataRow(row, dropdown, columnNames, valueCol, labelCol!, key);
                }
                catch (Exception exRow)
                {
                    _logger.LogWarning(exRow, "dropdownStore: find row materialize failed procedure={Procedure}", dropdown.Source?.Trim() ?? "");
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the column by a case-insensitive linear scan. It returns an empty string for a missing
    /// column or a NULL cell, and trimmed text otherwise.
    /// </summary>
    private static string GetDataRowCellString(DataRow row, string columnName)
    {
        var col = row.Table.Columns.Cast<DataColumn>()
            .FirstOrDefault(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
        if (col is null)
        {
            return string.Empty;
        }

        var raw = row[col];
        return raw is null or DBNull ? string.Empty : (Convert.ToString(raw)?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Per-result-set summary: position, rows read, column names, resolved value column (null when
    /// none) and options built.
    /// </summary>
    private sealed record StoredProcedureResultSetDiagnostic(
        int Index,
        int RowsRead,
        IReadOnlyList<string> Columns,
        string? ValueColumn,
        int MaterializedOptions);

    /// <summary>
    /// Writes one warning per result set, listing its index, rows read, resolved value column
    /// ("(none)" when missing), options built and column names, so an empty dropdown can be traced
    /// to its cause.
    /// </summary>
    private void LogStoredProcedureReaderDiagnostics(string procedure, IReadOnlyList<StoredProcedureResultSetDiagnostic> diagnostics)
    {
        if (diagnostics.Count == 0)
        {
            _logger.LogWarning(
                "dropdownStore: procedure={Procedure} returned no readable result sets. Check proc output and connection catalog.",
                procedure);
            return;
        }

        foreach (var d in diagnostics)
        {
            string colsJoined = string.Join(", ", d.Columns);
            _logger.LogWarning(
                "dropdownStore: procedure={Procedure} resultSetIndex={Index} rowsRead={RowsRead} valueColumn={ValueColumn} materializedOptions={Materialized} columns=[{Columns}]",
                procedure,
                d.Index,
                d.RowsRead,
                string.IsNullOrWhiteSpace(d.ValueColumn) ? "(none)" : d.ValueColumn,
                d.MaterializedOptions,
                colsJoined);
        }
    }

    /// <summary>
    /// Runs the source with CommandBehavior.SchemaOnly, which returns column metadata without rows.
    /// Parameters are added because the query may reference them. The reader is closed before
    /// returning, so the same connection is free for the data command that follows.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadSourceColumnsAsync(SqlConnection conn, string normalizedSql, EntityDropdownDefinition dropdown, CancellationToken cancellationToken)
    {
        await using var schemaCmd = new SqlCommand(normalizedSql, conn);
        AddDropdownParameters(schemaCmd, dropdown);
        await using var schemaReader = await schemaCmd.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken);
        var availableColumns = Enumerable.Range(0, schemaReader.FieldCount).Select(i => schemaReader.GetName(i)).ToList();
        await schemaReader.CloseAsync();
        return availableColumns;
    }
}
