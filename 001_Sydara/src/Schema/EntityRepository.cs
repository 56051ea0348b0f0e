/*
 * Reads and writes rows of configurable tables on SQL Server through Dapper, building each
 * statement from an EntitySchema: column names pass through Bracket or SqlIdentifierValidator, and
 * values travel as parameters. List reads flow from ListPagedAsync through the Apply* filter
 * helpers, which append to a shared list of WHERE fragments and one DynamicParameters bag, then
 * through BuildOrderByClause, before a COUNT query and an OFFSET/FETCH page query run on the same
 * connection. Inserts first fill keys from counter procedures (TryInitIdsAsync), then write the
 * row, then advance the counters (TryIncrementIdsAsync); when GhiSo allows it, inserts, updates
 * and deletes then call sys_GhiSo on a fresh connection. Methods without a connection argument
 * open and dispose their own, while the overloads that take one open it only if it is a closed
 * SqlConnection. Export, tree, soft-delete and settings reads reuse the same key, filter and
 * row-mapping helpers.
 */
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Sydara.Initialize;
using Sydara.Prints;
using Sydara.Settings;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Schema;

/// <summary>
/// Holds no per-call state in fields; each operation either uses the connection the caller hands in
/// or creates its own through AppDatabase.CreateConnection, passing a label built from the
/// operation name and the table name.
/// </summary>
public sealed class EntityRepository : IEntityRepository
{
    /// <summary>
    /// Finds the first standalone FROM keyword, case-insensitively, so ListSqlProjectsAllColumns
    /// can cut the projection out of a list SELECT; the one-second timeout makes a runaway match
    /// throw RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly Regex ListSubqueryFromClause = new(
        @"\bFROM\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Connection factory shared by every method that opens its own connection.
    /// </summary>
    private readonly AppDatabase _appDb;
    private readonly ILogger<EntityRepository> _logger;
    /// <summary>
    /// Used when a request asks for fewer than 1 row; MaxPageSize caps larger requests, so a
    /// request for 500 rows returns at most 200.
    /// </summary>
    public const int DefaultPageSize = 20;
    public const int MaxPageSize = 200;

    public EntityRepository(AppDatabase appDb, ILogger<EntityRepository> logger)
    {
        _appDb = appDb;
        _logger = logger;
    }

    /// <summary>
    /// Hands back a connection that is already open; the caller owns it and must dispose it, and it
    /// can be passed to the overloads that take an IDbConnection.
    /// </summary>
    public async Task<SqlConnection> AcquireConnectionAsync(string connectionName, CancellationToken cancellationToken = default)
    {
        var conn = _appDb.CreateConnection(connectionName);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return conn;
    }

    /// <summary>
    /// Convenience overload: opens a connection only for this page read and disposes it once the
    /// delegated call has finished.
    /// </summary>
    public async Task<EntityPage> ListPagedAsync(EntityListRequest request, CancellationToken cancellationToken = default)
    {
        using var conn = _appDb.CreateConnection($"list:{request.Schema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await ListPagedAsync(request, conn, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one WHERE clause and one ORDER BY clause, then runs a COUNT query and a page query
    /// with the same parameters on the given connection. There are two shapes: with List.Sql set,
    /// the configured SELECT is wrapped as a derived table named _list and all of its columns come
    /// back; otherwise only the schema's list columns are read from the table itself.
    /// </summary>
    public async Task<EntityPage> ListPagedAsync(
        EntityListRequest request,
        IDbConnection connection,
        CancellationToken cancellationToken = default)
    {
        var schema = request.Schema;
        var page = request.Page;
        var pageSize = request.PageSize;
        var search = request.Search;
        var sortColumn = request.SortColumn;
        var sortDescending = request.SortDescending;
        var includeSoftDeleted = request.IncludeSoftDeleted;

        // Out-of-range paging is corrected rather than rejected: page 0 or -3 becomes 1, pageSize
        // 0 becomes 20 and pageSize 500 becomes 200, and the corrected values are the ones echoed
        // back in EntityPage.
        if (page < 1)
        {
            page = 1;
        }

        if (pageSize < 1)
        {
            pageSize = DefaultPageSize;
        }

        if (pageSize > MaxPageSize)
        {
            pageSize = MaxPageSize;
        }

        var tableRef = Bracket(schema.TableName);
        var pk = schema.GetPrimaryKeyColumn();
        var displayCols = schema.GetListColumns().ToList();
        var list = schema.List;
        // A whitespace-only List.Sql counts as absent; otherwise a trailing semicolon is stripped,
        // because the text is embedded inside parentheses, where a statement terminator would be a
        // syntax error.
        var rawInner = list?.Sql;
        var useListSubquery = !string.IsNullOrWhiteSpace(rawInner);
        var listInnerSelect = useListSubquery ? rawInner!.Trim().TrimEnd(';') : null;

        // Example: page 3 with pageSize 20 gives offset 40, so rows 41 to 60 of the ordered result
        // are fetched.
        var offset = (page - 1) * pageSize;
        var param = new DynamicParameters();
        param.Add("offset", offset);
        param.Add("pageSize", pageSize);
        // Caller-supplied parameters go into the same bag as offset and pageSize, so the
        // configured list SQL can refer to them by @name; nothing here adds a WHERE condition for
        // them.
        if (request.SqlParameters is not null)
        {
            foreach (var kv in request.SqlParameters)
            {
                param.Add(kv.Key, kv.Value);
            }
        }

        // Each Apply* helper appends complete fragments to whereParts and registers the parameters
        // they need in param; all fragments are joined with AND, so their order changes only the
        // text of the clause, not which rows match.
        var whereParts = new List<string>();
        // Fixed filters are matched against the form columns while quick filters use the list
        // columns, so a fixed filter can target a column that is not displayed.
        var effectiveFixedFilters = MergeFixedListFilters(request.FixedListFilters, list?.FixedFilter);
        ApplyListSearchFilter(schema.GetListSearchColumns(), search, useListSubquery, whereParts, param);
        ApplyQuickFilters(schema, request.QuickFilters, useListSubquery, whereParts, param);
        ApplyFixedListFilters(schema.GetFormColumns(), effectiveFixedFilters, useListSubquery, whereParts, param);

        // With a soft-delete column configured, includeSoftDeleted does not widen the list: it
        // switches to showing only flagged rows (= 1), while the default hides them, and ISNULL
        // counts a NULL flag as not deleted.
        if (!string.IsNullOrWhiteSpace(schema.SoftDelete))
        {
            var sd = schema.SoftDelete.Trim();
            var sdRef = QualifyListColumn(useListSubquery, sd);
            if (includeSoftDeleted)
            {
                whereParts.Add("ISNULL(" + sdRef + ", 0) = 1");
            }
            else
            {
                whereParts.Add("ISNULL(" + sdRef + ", 0) = 0");
            }
        }

        // Example: a search plus one fixed filter yields WHERE (...) AND [Status] = @fx_Status; an
        // empty list leaves no WHERE clause at all.
        var where = whereParts.Count > 0 ? " WHERE " + string.Join(" AND ", whereParts) : "";
        var orderCol = BuildOrderByClause(
            displayCols,
            pk,
            sortColumn,
            sortDescending,
            list?.OrderBy,
            useListSubquery,
            listInnerSelect);

        _logger.LogDebug(
            "ListPagedAsync clauses. EntityKey={EntityKey}, Table={TableName}, WhereClause={WhereClause}, OrderByClause={OrderByClause}",
            schema.EntityKey,
            schema.TableName,
            where,
            orderCol);

        string countSql;
        string dataSql;
        // In subquery mode the filters refer to _list.[col], so they act on the columns of the
        // configured SELECT's result, and the count wraps the same derived table, so the total
        // covers exactly the rows that paging walks through.
        if (useListSubquery)
        {
            // T-SQL requires an alias for a derived table, hence _list, which is also the prefix
            // that QualifyListColumn adds.
            countSql =
                "SELECT COUNT(*) FROM (" + listInnerSelect + ") AS _list" + where;
            dataSql =
                $"""
                SELECT * FROM ({listInnerSelect}) AS _list
                {where}
                ORDER BY {orderCol}
                OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY
                """;
        }
        else
        {
            // Table mode selects only the list columns, and ToRowList maps just these names
            // afterwards, so a column outside GetListColumns never reaches the page.
            var selectCols = string.Join(", ", displayCols.Select(c => Bracket(c.Name)));
            countSql = "SELECT COUNT(*) FROM " + tableRef + where;
            dataSql =
                $"""
                SELECT {selectCols}
                FROM {tableRef}{where}
                ORDER BY {orderCol}
                OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY
                """;
        }

        // Only a closed SqlConnection is opened here; other IDbConnection types are used as handed
        // in.
        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // The COUNT ignores ORDER BY and OFFSET but receives the same parameter bag, so every
        // filter parameter is bound the same way for both queries.
        var total = await connection.ExecuteScalarAsync<int>(
            new CommandDefinition(countSql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        var raw = await connection.QueryAsync<dynamic>(
            new CommandDefinition(dataSql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        // Subquery rows keep every returned column, converted to invariant strings; table rows are
        // projected onto the list column names in the schema's spelling.
        var items = useListSubquery
            ? ToRowListAllColumns(raw)
            : ToRowList(raw, displayCols.Select(c => c.Name).ToList());

        return new EntityPage(items, total, page, pageSize);
    }

    /// <summary>
    /// Reads a parent/child table as flat rows of Code, Name and ParentCode, filtered by soft
    /// delete and by optional fixed filters; nothing here links the rows into a hierarchy. Null
    /// arguments throw ArgumentNullException, and a blank TableName returns an empty list without
    /// querying.
    /// </summary>
    public async Task<IReadOnlyList<EntityTreeRow>> LoadTreeRowsAsync(
        EntitySchema treeSchema,
        EntityListTreeDefinition treeDefinition,
        IReadOnlyDictionary<string, object>? fixedFilters = null,
        CancellationToken cancellationToken = default)
    {
        if (treeSchema is null)
        {
            throw new ArgumentNullException(nameof(treeSchema));
        }

        if (treeDefinition is null)
        {
            throw new ArgumentNullException(nameof(treeDefinition));
        }

        if (string.IsNullOrWhiteSpace(treeSchema.TableName))
        {
            return Array.Empty<EntityTreeRow>();
        }

        // Identifiers here are validated but not bracketed, and the table is always read from the
        // dbo schema; the validator's rules decide which names are accepted.
        var tableName = SqlIdentifierValidator.EnforceValid(treeSchema.TableName.Trim(), "TableName");
        var valueCol = SqlIdentifierValidator.EnforceValid(treeDefinition.ValueColumn.Trim(), "ValueColumn");
        var labelCol = SqlIdentifierValidator.EnforceValid(treeDefinition.LabelColumn.Trim(), "LabelColumn");
        var parentCol = SqlIdentifierValidator.EnforceValid(treeDefinition.ParentColumn.Trim(), "ParentColumn");
        var treeOrderBy = BuildTreeOrderBy(treeDefinition.OrderBy, treeSchema.Columns);
        // A value-column tiebreak keeps the order of siblings stable. Example: OrderBy "SortNo
        // DESC" with ValueColumn Code gives "SortNo DESC, Code"; OrderBy "Code DESC" is used
        // unchanged; an OrderBy that is missing or fully rejected falls back to Code alone.
        var orderBy = string.IsNullOrWhiteSpace(treeOrderBy)
            ? valueCol
            : TreeOrderByContainsColumn(treeDefinition.OrderBy, treeDefinition.ValueColumn)
                ? treeOrderBy
                : treeOrderBy + ", " + valueCol;

        string? softDeleteCol = null;
        if (!string.IsNullOrWhiteSpace(treeSchema.SoftDelete))
        {
            softDeleteCol = SqlIdentifierValidator.EnforceValid(treeSchema.SoftDelete.Trim(), "SoftDelete");
        }

        // Tree reads always leave out soft-deleted rows; there is no include flag as there is in
        // ListPagedAsync.
        var whereParts = new List<string>();
        var param = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(softDeleteCol))
        {
            whereParts.Add("ISNULL(" + softDeleteCol + ", 0) = 0");
        }

        // Fixed filters are matched against all schema columns and produce bracketed table-level
        // names (useListSubquery false), through the same helper the list path uses.
        ApplyFixedListFilters(treeSchema.Columns, fixedFilters, false, whereParts, param);
        var where = whereParts.Count > 0 ? "WHERE " + string.Join(" AND ", whereParts) : "";
        // Dapper binds result columns to EntityTreeRow by name, so these aliases decide which
        // members get filled.
        var sql =
            $"""
            SELECT {valueCol} AS Code,
                   {labelCol} AS Name,
                   {parentCol} AS ParentCode
            FROM dbo.{tableName}
            {where}
            ORDER BY {orderBy}
            """;

        using var conn = _appDb.CreateConnection($"tree:{treeSchema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await conn.QueryAsync<EntityTreeRow>(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<List<EntityRow>> LoadDetailRowsBySqlParamAsync(
        EntitySchema detailSchema,
        string sqlParameterNameWithoutAt,
        object? parameterValue,
        int pageSize,
        IReadOnlyDictionary<string, object>? additionalSqlParameters = null,
        CancellationToken cancellationToken = default)
    {
        // A null or blank value returns an empty list without opening a connection; non-string
        // values such as 0 are passed through.
        if (parameterValue is null)
        {
            return new List<EntityRow>();
        }

        if (parameterValue is string text && string.IsNullOrWhiteSpace(text))
        {
            return new List<EntityRow>();
        }

        // Name normalisation: "@Key " becomes "Key", and a blank name falls back to GroupParam.
        // The dictionary is case-insensitive, so an additional parameter whose trimmed name
        // matches, such as "@groupparam", overwrites the main value.
        var paramName = string.IsNullOrWhiteSpace(sqlParameterNameWithoutAt)
            ? "GroupParam"
            : sqlParameterNameWithoutAt.Trim().TrimStart('@');
        var sqlParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [paramName] = parameterValue
        };

        if (additionalSqlParameters is not null)
        {
            foreach (var kv in additionalSqlParameters)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                {
                    continue;
                }

                sqlParameters[kv.Key.Trim().TrimStart('@')] = kv.Value;
            }
        }

        // Only page 1 is read, so at most pageSize rows come back after ListPagedAsync clamps the
        // size (below 1 becomes 20, above 200 becomes 200).
        var request = new EntityListRequest(detailSchema, 1, pageSize)
        {
            SqlParameters = sqlParameters
        };
        var page = await ListPagedAsync(request, cancellationToken).ConfigureAwait(false);
        return page.Items.ToList();
    }

    /// <summary>
    /// Makes LIKE treat [, % and _ as literals by wrapping each of them in brackets. '[' has to be
    /// replaced first, or the brackets added for % and _ would be escaped again. Example: 50%_a[b
    /// becomes 50[%][_]a[[]b.
    /// </summary>
    private static string EscapeLikePattern(string search)
    {
        return search
            .Replace("[", "[[]", StringComparison.Ordinal)
            .Replace("%", "[%]", StringComparison.Ordinal)
            .Replace("_", "[_]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Columns of a wrapped list SQL are addressed through the _list alias and table columns by
    /// their bare bracketed name; both pass through the identifier check in Bracket.
    /// </summary>
    private static string QualifyListColumn(bool useListSubquery, string name)
    {
        if (!useListSubquery)
        {
            return Bracket(name);
        }

        return "_list." + Bracket(name);
    }

    /// <summary>
    /// Uses the requested sort only when it names a Sortable list column (case-insensitive,
    /// trimmed); any other name quietly falls back to the configured default order. Example in
    /// table mode: sorting by Name descending with key ID gives "[Name] DESC, [ID] ASC", while
    /// sorting by the key itself gives just "[ID] DESC".
    /// </summary>
    private static string BuildOrderByClause(
        IReadOnlyList<EntityColumn> displayCols,
        EntityColumn pk,
        string? sortColumn,
        bool sortDescending,
        string? defaultOrderBy,
        bool useListSubquery,
        string? innerSelect)
    {
        var pkRef = QualifyListColumn(useListSubquery, pk.Name);
        var listProjectsAllColumns = !useListSubquery || ListSqlProjectsAllColumns(innerSelect);
        EntityColumn? sortField = null;
        if (!string.IsNullOrWhiteSpace(sortColumn))
        {
            sortField = displayCols.FirstOrDefault(c =>
                c.Sortable && c.Name.Equals(sortColumn!.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        if (sortField is null)
        {
            return BuildDefaultOrderByClause(displayCols, pk, defaultOrderBy, useListSubquery, innerSelect);
        }

        var sortRef = QualifyListColumn(useListSubquery, sortField.Name);
        var direction = sortDescending ? "DESC" : "ASC";
        if (string.Equals(sortField.Name, pk.Name, StringComparison.OrdinalIgnoreCase))
        {
            return sortRef + " " + direction;
        }

        // The key is appended as a tiebreak in table mode, and in subquery mode only when
        // ListSqlProjectsAllColumns reports a * or alias.* projection, where the key column can be
        // expected among the result columns.
        if (listProjectsAllColumns)
        {
            return $"{sortRef} {direction}, {pkRef} ASC";
        }

        return sortRef + " " + direction;
    }

    /// <summary>
    /// Turns the List.OrderBy text into a checked ORDER BY. Each comma-separated segment is read as
    /// a column name plus an optional direction; unknown or non-sortable columns are dropped, words
    /// after the second are ignored, and any second word other than DESC means ASC. Example:
    /// "NgayLap DESC, Hidden, Code" with Hidden not sortable gives "[NgayLap] DESC, [Code] ASC,
    /// [ID] ASC" in table mode.
    /// </summary>
    private static string BuildDefaultOrderByClause(
        IReadOnlyList<EntityColumn> displayCols,
        EntityColumn pk,
        string? defaultOrderBy,
        bool useListSubquery,
        string? innerSelect)
    {
        var pkRef = QualifyListColumn(useListSubquery, pk.Name);
        var listProjectsAllColumns = !useListSubquery || ListSqlProjectsAllColumns(innerSelect);
        // Without a configured order, table mode sorts by the key; a list SQL whose projection is
        // not * sorts by its first Sortable list column, or by the key when there is none.
        if (string.IsNullOrWhiteSpace(defaultOrderBy))
        {
            if (listProjectsAllColumns)
            {
                return pkRef + " ASC";
            }

            return FirstSortableColumnOrderBy(displayCols, useListSubquery) ?? (pkRef + " ASC");
        }

        var sortableByName = displayCols
            .Where(c => c.Sortable)
            .ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var orderParts = new List<(string Name, bool IsDesc)>();
        foreach (var segment in defaultOrderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            var tokens = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0)
            {
                continue;
            }

            var columnName = tokens[0];
            if (!sortableByName.ContainsKey(columnName))
            {
                continue;
            }

            var isDesc = tokens.Length > 1
                         && tokens[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
            orderParts.Add((columnName, isDesc));
        }

        // Reached when every configured segment was dropped; the fallback is the same as for an
        // empty OrderBy.
        if (orderParts.Count == 0)
        {
            if (listProjectsAllColumns)
            {
                return pkRef + " ASC";
            }

            return FirstSortableColumnOrderBy(displayCols, useListSubquery) ?? (pkRef + " ASC");
        }

        var parts = orderParts
            .Select(tuple => QualifyListColumn(useListSubquery, tuple.Name) + (tuple.IsDesc ? " DESC" : " ASC"))
            .ToList();
        // The key is added last unless the configured order already names it, so it never appears
        // twice.
        if (!orderParts.Any(tuple => string.Equals(tuple.Name, pk.Name, StringComparison.OrdinalIgnoreCase))
            && listProjectsAllColumns)
        {
            parts.Add(pkRef + " ASC");
        }

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Còn "thêm cột" sau <see cref="EntityListDefinition.OrderBy"/> (secondary sort của app). Nếu không, thứ tự giữa các dòng có thể lặp lại ngẫu nhiên dẫn tới OFFSET/FETCH lặp dòng giữa các trang.
    /// </summary>
    private static bool ListSqlProjectsAllColumns(string? innerSelect)
    {
        // Heuristic: takes the text between the leading SELECT and the first FROM, strips any
        // DISTINCT and TOP n / TOP (n) prefixes, and returns true when what remains is * or ends
        // with .*. Example: "SELECT DISTINCT TOP (10) h.* FROM H h" leaves h.* and returns true;
        // "SELECT a, b FROM T" returns false, and so does text that does not start with SELECT.
        if (string.IsNullOrWhiteSpace(innerSelect))
        {
            return false;
        }

        var sql = innerSelect.Trim();
        if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fromMatch = ListSubqueryFromClause.Match(sql);
        if (!fromMatch.Success)
        {
            return false;
        }

        // sql[6..] skips the six letters of SELECT, which were checked above; the first FROM
        // anywhere, including one inside a column subquery, ends the projection. "SELECT x, t.*
        // FROM T t" also counts, since only the end of the projection is tested.
        var projection = sql[6..fromMatch.Index].Trim();
        // Loops so that stacked prefixes such as DISTINCT TOP (10) are removed one per pass; TOP
        // needs whitespace after the count, so in "TOP (10)*" nothing is stripped and the result
        // is false.
        while (true)
        {
            if (projection.StartsWith("DISTINCT", StringComparison.OrdinalIgnoreCase))
            {
                projection = projection[8..].TrimStart();
                continue;
            }

            var topParen = Regex.Match(projection, @"^TOP\s*\(\s*\d+\s*\)\s+", RegexOptions.IgnoreCase);
            if (topParen.Success)
            {
                projection = projection[topParen.Length..].TrimStart();
                continue;
            }

            var topPlain = Regex.Match(projection, @"^TOP\s+\d+\s+", RegexOptions.IgnoreCase);
            if (topPlain.Success)
            {
                projection = projection[topPlain.Length..].TrimStart();
                continue;
            }

            break;
        }

        if (projection == "*")
        {
            return true;
        }

        return projection.EndsWith(".*", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns, for example, "_list.[Name] ASC" for the first Sortable list column, or null when no
    /// column is sortable, so the caller can fall back to the key.
    /// </summary>
    private static string? FirstSortableColumnOrderBy(
        IReadOnlyList<EntityColumn> displayCols,
        bool useListSubquery)
    {
        var first = displayCols.FirstOrDefault(c => c.Sortable);
        return first is null ? null : QualifyListColumn(useListSubquery, first.Name) + " ASC";
    }

    /// <summary>
    /// Filters the tree OrderBy text down to known columns: segments with more than two words,
    /// unknown columns, and directions other than ASC or DESC are dropped, and names are emitted
    /// unbracketed after validation. Example: "SortNo DESC, Name, Code UP, Ghost" gives "SortNo
    /// DESC, Name"; if nothing is left, the result is null.
    /// </summary>
    private static string? BuildTreeOrderBy(string? rawOrderBy, IReadOnlyList<EntityColumn> columns)
    {
        if (string.IsNullOrWhiteSpace(rawOrderBy))
        {
            return null;
        }

        var allowed = columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var parts = new List<string>();
        foreach (var segment in rawOrderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tokens = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0 || tokens.Length > 2)
            {
                continue;
            }

            var columnName = tokens[0];
            if (!allowed.Contains(columnName))
            {
                continue;
            }

            var safeCol = SqlIdentifierValidator.EnforceValid(columnName, nameof(rawOrderBy));
            var direction = "";
            if (tokens.Length == 2)
            {
                if (tokens[1].Equals("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = " DESC";
                }
                else if (tokens[1].Equals("ASC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = " ASC";
                }
                else
                {
                    continue;
                }
            }

            parts.Add(safeCol + direction);
        }

        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// Looks only at the first word of each segment of the raw text, so "code desc" counts as
    /// containing Code.
    /// </summary>
    private static bool TreeOrderByContainsColumn(string? rawOrderBy, string? columnName)
    {
        if (string.IsNullOrWhiteSpace(rawOrderBy) || string.IsNullOrWhiteSpace(columnName))
        {
            return false;
        }

        foreach (var segment in rawOrderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tokens = segment.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length == 0)
            {
                continue;
            }

            if (tokens[0].Equals(columnName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static void ApplyListSearchFilter(
        IReadOnlyList<EntityColumn> searchCols,
        string? search,
        bool useListSubquery,
        List<string> whereParts,
        DynamicParameters param)
    {
        if (string.IsNullOrWhiteSpace(search) || searchCols.Count == 0)
        {
            return;
        }

        var escaped = EscapeLikePattern(search.Trim());
        var pattern = "%" + escaped + "%";
        param.Add("searchPattern", pattern);
        var clauses = searchCols.Select(c => $"CONVERT(NVARCHAR(MAX), {QualifyListColumn(useListSubquery, c.Name)}) LIKE @searchPattern");
        whereParts.Add("(" + string.Join(" OR ", clauses) + ")");
    }

    public static void ApplyFixedListFilters(
        IReadOnlyList<EntityColumn> displayCols,
        IReadOnlyDictionary<string, object>? fixedFilters,
        bool useListSubquery,
        List<string> whereParts,
        DynamicParameters param)
    {
        if (fixedFilters is null || fixedFilters.Count == 0)
        {
            return;
        }

        var colByName = displayCols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in fixedFilters)
        {
            colByName.TryGetValue(kv.Key, out var col);
            if (col is null)
            {
                continue;
            }

            var colRef = QualifyListColumn(useListSubquery, col.Name);
            var paramName = "fx_" + SanitizeSqlParamName(kv.Key);
            // Columns whose DataType is one of the bool-like names compare ISNULL(col, 0), so
            // filtering on false also matches NULL flags; CoerceBitFilterValue reduces the value
            // to 0 or 1.
            var mappedType = col.DataType.Trim().ToLowerInvariant();
            var isBitColumn = mappedType is "bool" or "boolean" or "toggle" or "onoff" or "switch";
            if (isBitColumn)
            {
                whereParts.Add("ISNULL(" + colRef + ", 0) = @" + paramName);
                param.Add(paramName, CoerceBitFilterValue(kv.Value));
            }
            else
            {
                whereParts.Add(colRef + " = @" + paramName);
                // Other types compare with plain =, and a null filter value is sent as DBNull; the
                // column's ConvertValue is not applied here, so the value binds with whatever CLR
                // type the caller or ParseFixedFilterSpec produced.
                param.Add(paramName, kv.Value ?? DBNull.Value);
            }
        }
    }

    /// <summary>
    /// Maps a loosely typed flag to 1 or 0. It handles true, a nonzero int or long, "True"/"false"
    /// text, and numeric text such as "1" or "-2"; anything else, including null, "yes" and decimal
    /// values, becomes 0.
    /// </summary>
    private static int CoerceBitFilterValue(object? value)
    {
        if (value is bool boolValue)
        {
            return boolValue ? 1 : 0;
        }

        if (value is int intValue)
        {
            return intValue != 0 ? 1 : 0;
        }

        if (value is long longValue)
        {
            return longValue != 0 ? 1 : 0;
        }

        if (value is string text)
        {
            if (bool.TryParse(text, out var b))
            {
                return b ? 1 : 0;
            }

            if (int.TryParse(text, out var i))
            {
                return i != 0 ? 1 : 0;
            }
        }

        return 0;
    }

    /// <summary>
    /// <see cref="EntityListDefinition.FixedFilter"/> (danh mục) là mặc định; <see cref="EntityListRequest.FixedListFilters"/> (vd. Tra cứu) ghi đè cùng cột.
    /// </summary>
    private static IReadOnlyDictionary<string, object>? MergeFixedListFilters(
        IReadOnlyDictionary<string, object>? requestFixedFilters,
        string? schemaFixedFilterSpec)
    {
        // Returns one side untouched when the other is empty, so in that case the request
        // dictionary keeps its own key comparer; only a real merge builds a new case-insensitive
        // copy seeded from the schema spec. Example: schema "Active:true" and request {active:
        // false} merge into one key holding false.
        var fromSchema = ParseFixedFilterSpec(schemaFixedFilterSpec);
        if (requestFixedFilters is null || requestFixedFilters.Count == 0)
        {
            return fromSchema;
        }

        if (fromSchema is null || fromSchema.Count == 0)
        {
            return requestFixedFilters;
        }

        var merged = new Dictionary<string, object>(fromSchema, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in requestFixedFilters)
        {
            merged[kv.Key] = kv.Value;
        }

        return merged;
    }

    /// <summary>
    /// Định dạng: <c>Tên cột:giá trị</c>, nhiều cặp ngăn cách bằng dấu <c>;</c> hoặc <c>,</c> (tên cột không chứa <c>:</c> / <c>;</c> / <c>,</c>).
    /// Giá trị parse giống cách gộp bool/int trong lọc cố định.
    /// </summary>
    internal static IReadOnlyDictionary<string, object>? ParseFixedFilterSpec(string? spec)
    {
        // Segments are split at the first colon, so "Code:A:B" yields Code = "A:B"; a segment with
        // no colon, a leading colon, or nothing after the colon is skipped, and a later duplicate
        // column overwrites an earlier one. Example: "Active:true; Kind:2" gives Active = true
        // (bool) and Kind = 2 (int); a spec with no valid pairs gives null.
        if (string.IsNullOrWhiteSpace(spec))
        {
            return null;
        }

        var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var segment in spec.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = segment.IndexOf(':');
            if (idx <= 0 || idx >= segment.Length - 1)
            {
                continue;
            }

            var col = segment[..idx].Trim();
            var rawVal = segment[(idx + 1)..].Trim();
            if (col.Length == 0)
            {
                continue;
            }

            dict[col] = CoerceFixedFilterScalar(rawVal);
        }

        return dict.Count > 0 ? dict : null;
    }

    /// <summary>
    /// Tries bool, then int, then long, then decimal, all culture-invariant, and otherwise keeps
    /// the text. Examples: "TRUE" gives true, "42" gives 42, "3000000000" gives a long, "1.5" gives
    /// 1.5m, "1e3" gives 1000m because NumberStyles.Any allows exponents, and "A01" stays a string.
    /// </summary>
    internal static object CoerceFixedFilterScalar(string raw)
    {
        if (raw.Length == 0)
        {
            return raw;
        }

        if (bool.TryParse(raw, out var b))
        {
            return b;
        }

        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i32))
        {
            return i32;
        }

        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i64))
        {
            return i64;
        }

        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
        {
            return dec;
        }

        return raw;
    }

    /// <summary>
    /// Keeps letters and digits, Unicode letters included, and turns every other character into _,
    /// so "Group Id" becomes Group_Id; a blank name becomes col.
    /// </summary>
    private static string SanitizeSqlParamName(string columnName)
    {
        var trimmed = columnName.Trim();
        if (trimmed.Length == 0)
        {
            return "col";
        }

        return new string(trimmed.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }

    /// <summary>
    /// Splits quick filters into at most one date range, bound through the first List.Parameters
    /// entry whose Bind is dateRange, and per-column text filters for every other key. The
    /// date-range key is never treated as a column filter, even when its value is not an
    /// EntityDateRangeQuickFilterValue.
    /// </summary>
    private static void ApplyQuickFilters(
        EntitySchema schema,
        IReadOnlyDictionary<string, object>? quickFilterValues,
        bool useListSubquery,
        List<string> whereParts,
        DynamicParameters param)
    {
        if (quickFilterValues is null || quickFilterValues.Count == 0)
        {
            return;
        }

        var dateRangeBinding = GetDateRangeParameterBinding(schema.List);
        if (dateRangeBinding is null)
        {
            ApplyColumnQuickFilters(schema, quickFilterValues, useListSubquery, whereParts, param);
            return;
        }

        var (paramKey, columnName) = dateRangeBinding.Value;
        // If the bound date column is not a schema column, the method returns before any filter is
        // added, so the column quick filters are not applied either.
        if (!schema.Columns.Any(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        if (!quickFilterValues.TryGetValue(paramKey, out var raw) || raw is not EntityDateRangeQuickFilterValue range)
        {
            ApplyColumnQuickFilters(schema, quickFilterValues, useListSubquery, whereParts, param, paramKey);
            return;
        }

        // Parameter names derive from the key; key Period, for example, gives @qf_Period_from and
        // @qf_Period_to.
        ApplyDateRangeFilter(
            useListSubquery,
            columnName,
            "qf_" + paramKey + "_from",
            "qf_" + paramKey + "_to",
            range,
            whereParts,
            param);

        ApplyColumnQuickFilters(schema, quickFilterValues, useListSubquery, whereParts, param, paramKey);
    }

    /// <summary>
    /// Returns the key and column of the first parameter bound as dateRange (case-insensitive); the
    /// iteration order of List.Parameters decides which entry wins when several qualify. A blank
    /// Column falls back to NgayLap.
    /// </summary>
    private static (string ParamKey, string ColumnName)? GetDateRangeParameterBinding(EntityListDefinition? list)
    {
        var parameters = list?.Parameters;
        if (parameters is null || parameters.Count == 0)
        {
            return null;
        }

        foreach (var kv in parameters)
        {
            if (!string.Equals(kv.Value.Bind, "dateRange", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var columnName = string.IsNullOrWhiteSpace(kv.Value.Column) ? "NgayLap" : kv.Value.Column!.Trim();
            return (kv.Key, columnName);
        }

        return null;
    }

    /// <summary>
    /// Builds a half-open range over whole days: From keeps only its date part for &gt;=, and To
    /// becomes midnight of the following day for &lt;, so any time on the To day is included.
    /// Either bound may be missing, which leaves the range open on that side; with both missing
    /// nothing is added.
    /// </summary>
    private static void ApplyDateRangeFilter(
        bool useListSubquery,
        string columnName,
        string fromParam,
        string toParam,
        EntityDateRangeQuickFilterValue range,
        List<string> whereParts,
        DynamicParameters param)
    {
        var colRef = QualifyListColumn(useListSubquery, columnName);
        if (range.From is { } from)
        {
            whereParts.Add(colRef + " >= @" + fromParam);
            param.Add(fromParam, from.Date);
        }

        if (range.To is { } to)
        {
            whereParts.Add(colRef + " < @" + toParam);
            param.Add(toParam, to.Date.AddDays(1));
        }
    }

    private static void ApplyColumnQuickFilters(
        EntitySchema schema,
        IReadOnlyDictionary<string, object> quickFilterValues,
        bool useListSubquery,
        List<string> whereParts,
        DynamicParameters param,
        string? excludedKey = null)
    {
        var columnByName = schema.GetListColumns().ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in quickFilterValues)
        {
            if (!string.IsNullOrWhiteSpace(excludedKey)
                && string.Equals(kv.Key, excludedKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (kv.Value is null)
            {
                continue;
            }

            var rawValue = Convert.ToString(kv.Value, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                continue;
            }

            if (!columnByName.TryGetValue(kv.Key, out var col))
            {
                continue;
            }

            var paramName = "qfcol_" + SanitizeSqlParamName(kv.Key);
            var colRef = QualifyListColumn(useListSubquery, col.Name);
            var pattern = "%" + EscapeLikePattern(rawValue) + "%";
            whereParts.Add("CONVERT(NVARCHAR(MAX), " + colRef + ") LIKE @" + paramName);
            param.Add(paramName, pattern);
        }
    }

    /// <summary>
    /// Opens a dedicated connection for a single lookup and disposes it after the delegated call.
    /// </summary>
    public async Task<EntityRow?> GetByPrimaryKeyAsync(
        EntitySchema schema,
        string primaryKeyValue,
        bool includeSoftDeleted = false,
        CancellationToken cancellationToken = default)
    {
        using var conn = _appDb.CreateConnection($"getByPrimaryKey:{schema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await GetByPrimaryKeyAsync(schema, primaryKeyValue, conn, includeSoftDeleted, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches one row by key; TOP (2) lets a duplicate key be noticed and logged while the first
    /// row is still returned. Soft-deleted rows are hidden unless includeSoftDeleted is set, and
    /// the result is projected onto the form column names as invariant strings; a form column
    /// missing from the table is simply absent from the row.
    /// </summary>
    public async Task<EntityRow?> GetByPrimaryKeyAsync(
        EntitySchema schema,
        string primaryKeyValue,
        IDbConnection connection,
        bool includeSoftDeleted = false,
        CancellationToken cancellationToken = default)
    {
        var tableRef = Bracket(schema.TableName);
        var pk = schema.GetPrimaryKeyColumn();
        var pkRef = Bracket(pk.Name);
        var sql = $"SELECT TOP (2) * FROM {tableRef} WHERE {pkRef} = @pk";

        if (!includeSoftDeleted && !string.IsNullOrWhiteSpace(schema.SoftDelete))
        {
            var sd = schema.SoftDelete.Trim();
            var sdRef = Bracket(sd);
            sql += " AND ISNULL(" + sdRef + ", 0) = 0";
        }

        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        var param = new DynamicParameters();
        // The key text goes through the key column's ConvertValue, so the binding follows that
        // column's conversion rules.
        AddParameter(param, "pk", pk, primaryKeyValue);
        var rows = (await connection.QueryAsync<dynamic>(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false)).Cast<IDictionary<string, object?>>().ToList();
        if (rows.Count == 0)
        {
            return null;
        }

        if (rows.Count > 1)
        {
            _logger.LogWarning(
                "GetByPrimaryKeyAsync found multiple rows for key. EntityKey={EntityKey}, Table={TableName}, PrimaryKey={PrimaryKey}, Value={PrimaryKeyValue}. Returning first row.",
                schema.EntityKey,
                schema.TableName,
                pk.Name,
                primaryKeyValue);
        }

        return ToRow(rows[0], schema.GetFormColumns().Select(c => c.Name).ToList());
    }

    /// <summary>
    /// The insert connection is disposed before posting, and sys_GhiSo then runs on a connection of
    /// its own; posting is skipped for schemas with a Detail. primaryKeyValue is null because
    /// TryInitIdsAsync may already have written the generated key into values, which is where
    /// TryInvokeGhiSoAsync looks first.
    /// </summary>
    public async Task InsertAsync(EntitySchema schema, EntityRow values, CancellationToken cancellationToken = default)
    {
        using (var conn = _appDb.CreateConnection($"insert:{schema.TableName}"))
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await InsertAsync(schema, values, conn, cancellationToken).ConfigureAwait(false);
        }

        var ghiSo = schema.GhiSo;
        if (ghiSo?.Allow == true && schema.Detail is null)
        {
            await InvokeGhiSoAfterCommitAsync(schema, values, primaryKeyValue: null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Order matters: TryInitIdsAsync and ApplyNgayHtOnCreate write generated keys, NgayLap and
    /// NgayHT into values before the columns are chosen, so a key filled by a counter procedure is
    /// included in the INSERT. The counters are advanced only after the INSERT, so an insert that
    /// throws never reaches TryIncrementIdsAsync.
    /// </summary>
    public async Task InsertAsync(EntitySchema schema, EntityRow values, IDbConnection connection, CancellationToken cancellationToken = default)
    {
        await TryInitIdsAsync(schema, values, connection, cancellationToken).ConfigureAwait(false);
        ApplyNgayHtOnCreate(schema, values);

        // Parsed as (non-key and editable or persisted) or (key with a non-blank value), because
        // && binds tighter than ||. A key left blank is therefore omitted for the database to
        // supply, while a key typed by the user or filled by a counter is inserted.
        var insertCols = schema.GetFormColumns()
            .Where(c =>
                !c.Primary && (c.Editable || c.Persist)
                || (c.Primary && values.TryGetValue(c.Name, out object? pkVal) && !string.IsNullOrWhiteSpace(Convert.ToString(pkVal))))
            .ToList();
        // Happens, for example, when every non-key column is neither editable nor persisted and
        // the key is blank.
        if (insertCols.Count == 0)
        {
            throw new InvalidOperationException("No columns to insert. For identity primary keys, leave the key empty on create.");
        }
        var tableRef = Bracket(schema.TableName);
        var insertColumnList = insertCols.Select(c => Bracket(c.Name)).ToList();
        var valuesList = string.Join(", ", insertCols.Select((_, i) => "@p" + i));
        var sql = $"INSERT INTO {tableRef} ({string.Join(", ", insertColumnList)}) VALUES ({valuesList})";

        var param = new DynamicParameters();
        // Parameters are positional, @p0..@pN in insertCols order; a column missing from values
        // goes through Convert.ToString(null), which yields an empty string, before the column's
        // ConvertValue.
        for (var i = 0; i < insertCols.Count; i++)
        {
            var col = insertCols[i];
            values.TryGetValue(col.Name, out object? raw);
            AddParameter(param, "p" + i, col, Convert.ToString(raw));
        }

        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        await connection.ExecuteAsync(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        await TryIncrementIdsAsync(schema, values, connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same shape as the insert wrapper: the update connection closes first, then posting runs for
    /// GhiSo-enabled schemas without a Detail, with primaryKeyValue as the fallback key when values
    /// has none.
    /// </summary>
    public async Task UpdateAsync(EntitySchema schema, string primaryKeyValue, EntityRow values, CancellationToken cancellationToken = default)
    {
        using (var conn = _appDb.CreateConnection($"update:{schema.TableName}"))
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await UpdateAsync(schema, primaryKeyValue, values, conn, cancellationToken).ConfigureAwait(false);
        }

        var ghiSo = schema.GhiSo;
        if (ghiSo?.Allow == true && schema.Detail is null)
        {
            await InvokeGhiSoAfterCommitAsync(schema, values, primaryKeyValue, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs posting on request; unlike the insert and update wrappers it checks only GhiSo.Allow,
    /// not schema.Detail.
    /// </summary>
    public Task InvokeGhiSoAsync(
        EntitySchema schema,
        EntityRow values,
        string? primaryKeyValue = null,
        CancellationToken cancellationToken = default)
    {
        if (schema.GhiSo?.Allow != true)
        {
            return Task.CompletedTask;
        }

        return InvokeGhiSoAfterCommitAsync(schema, values, primaryKeyValue, cancellationToken);
    }

    /// <summary>
    /// Reads the first CompanyInfo row as text for templates, under the aliases CompanyName,
    /// CompanyAddress and Tel, with NULL cells becoming empty strings. Any failure, cancellation
    /// included, is logged and turns into an empty dictionary, so callers get no values instead of
    /// an exception.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetCompanyInfoValuesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var conn = _appDb.CreateConnection("loadCompanyInfoForTemplate");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            var row = await conn.QueryFirstOrDefaultAsync(
                new CommandDefinition(
                    """
                    SELECT TOP 1
                        CompanyName = Company,
                        CompanyAddress = Address,
                        Tel
                    FROM dbo.CompanyInfo
                    """,
                    cancellationToken: cancellationToken)).ConfigureAwait(false) as IDictionary<string, object>;

            if (row is null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in row)
            {
                dict[kv.Key] = kv.Value?.ToString() ?? "";
            }

            return dict;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CompanyInfo for template export.");
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Raw Logo blob from dbo.CompanyInfo (null when unavailable or empty).</summary>
    public async Task<byte[]?> GetCompanyLogoAsync(CancellationToken cancellationToken = default)
    {
        // Failures, cancellation included, are logged and reported as null, the same value
        // returned for a missing row or a NULL logo.
        try
        {
            using var conn = _appDb.CreateConnection("loadCompanyLogo");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            return await conn.ExecuteScalarAsync<byte[]?>(
                new CommandDefinition(
                    "SELECT TOP 1 Logo FROM dbo.CompanyInfo",
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CompanyInfo logo for export.");
            return null;
        }
    }

    /// <summary>
    /// Loads a fresh master row and its detail rows for export on one connection. When no key
    /// column with a value can be found in the caller's row, a copy of that row is returned with no
    /// details; when the master row is not found, the copy stands in as master and details are
    /// still read by the key.
    /// </summary>
    public async Task<(EntityRow Master, IReadOnlyList<EntityRow> Details)> LoadExportRowsAsync(
        EntitySchema masterSchema,
        EntitySchema? detailSchema,
        EntityRow row,
        CancellationToken cancellationToken = default)
    {
        // Copy of the caller's row, used as master whenever the database cannot supply one.
        var fallbackMaster = new EntityRow(row);
        var masterPkColumn = ResolveMasterExportPrimaryKeyColumn(masterSchema, row);
        if (masterPkColumn is null)
        {
            return (fallbackMaster, Array.Empty<EntityRow>());
        }

        var primaryKeyValue = row.GetValue(masterPkColumn.Name).Trim();
        if (string.IsNullOrWhiteSpace(primaryKeyValue))
        {
            return (fallbackMaster, Array.Empty<EntityRow>());
        }

        using var conn = _appDb.CreateConnection($"loadExportRows:{masterSchema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Both queries share the connection opened above, and a master row that is not found does
        // not stop the details from being read by the same key.
        var masterLoaded = await LoadMasterExportRowAsync(conn, masterSchema, masterPkColumn, primaryKeyValue, cancellationToken).ConfigureAwait(false);
        var master = masterLoaded ?? fallbackMaster;
        IReadOnlyList<EntityRow> detail = Array.Empty<EntityRow>();
        if (detailSchema is not null)
        {
            detail = await LoadDetailExportRowsAsync(conn, masterSchema, detailSchema, primaryKeyValue, cancellationToken).ConfigureAwait(false);
        }

        return (master, detail);
    }

    /// <summary>
    /// Reads the master by key with SELECT TOP 1 * and keeps native cell types through
    /// ToEntityRowRaw; no soft-delete condition is added here.
    /// </summary>
    private static async Task<EntityRow?> LoadMasterExportRowAsync(
        IDbConnection connection,
        EntitySchema schema,
        EntityColumn pk,
        string primaryKeyValue,
        CancellationToken cancellationToken)
    {
        var sql =
            $"""
            SELECT TOP 1 *
            FROM {Bracket(schema.TableName)}
            WHERE {Bracket(pk.Name)} = @masterPk
            """;
        var param = new DynamicParameters();
        AddParameter(param, "masterPk", pk, primaryKeyValue);

        dynamic? rowObj = await connection.QueryFirstOrDefaultAsync(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        return ToEntityRowRaw(rowObj);
    }

    /// <summary>
    /// Returns an empty list when no foreign key column can be resolved. Otherwise it reads every
    /// detail row for the master key in RowOrder/ID order, keeps native cell types, and passes the
    /// list to HangHoaPdfDetailImageEnricher on the same open connection before returning it.
    /// </summary>
    private static async Task<IReadOnlyList<EntityRow>> LoadDetailExportRowsAsync(
        IDbConnection connection,
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        string masterPrimaryKeyValue,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(masterPrimaryKeyValue))
        {
            return Array.Empty<EntityRow>();
        }

        var detailFkCol = ResolveDetailForeignKeyColumn(masterSchema, detailSchema);
        if (detailFkCol is null)
        {
            return Array.Empty<EntityRow>();
        }

        var orderBy = BuildDetailExportOrderBy(detailSchema);
        var sql =
            $"""
            SELECT *
            FROM {Bracket(detailSchema.TableName)}
            WHERE {Bracket(detailFkCol.Name)} = @masterPk
            {orderBy}
            """;
        var param = new DynamicParameters();
        // The master key is converted with the detail foreign key column's ConvertValue, since
        // that is the column it is compared with.
        AddParameter(param, "masterPk", detailFkCol, masterPrimaryKeyValue);

        var rows = await connection.QueryAsync<dynamic>(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        var mapped = new List<EntityRow>();
        foreach (var rowObj in rows)
        {
            var row = ToEntityRowRaw(rowObj);
            if (row is not null)
            {
                mapped.Add(row);
            }
        }

        await HangHoaPdfDetailImageEnricher.EnrichAsync(connection, mapped, cancellationToken).ConfigureAwait(false);
        return mapped;
    }

    /// <summary>
    /// Writes all updatable columns in one UPDATE. Keys, reference columns, columns with Update
    /// false, columns neither editable nor persisted, and NgayHT are excluded, so the stamp set on
    /// insert is not rewritten. Every selected column is set even when values lacks it, and then
    /// receives the column's conversion of an empty string; with nothing to update, the method
    /// returns without touching the database.
    /// </summary>
    public async Task UpdateAsync(EntitySchema schema, string primaryKeyValue, EntityRow values, IDbConnection connection, CancellationToken cancellationToken = default)
    {
        var pk = schema.GetPrimaryKeyColumn();
        var updateCols = schema.GetFormColumns()
            .Where(c => !c.Primary && !c.Reference && c.Update && (c.Editable || c.Persist))
            .Where(c => !c.Name.Equals("NgayHT", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (updateCols.Count == 0)
        {
            return;
        }
        var tableRef = Bracket(schema.TableName);
        // Example: two columns give SET [Name] = @s0, [Note] = @s1 WHERE [ID] = @pk, with the
        // s-index following updateCols order.
        var setClause = string.Join(", ", updateCols.Select((c, i) => $"{Bracket(c.Name)} = @s{i}"));
        var sql = $"UPDATE {tableRef} SET {setClause} WHERE {Bracket(pk.Name)} = @pk";

        var param = new DynamicParameters();
        AddParameter(param, "pk", pk, primaryKeyValue);
        for (var i = 0; i < updateCols.Count; i++)
        {
            var col = updateCols[i];
            values.TryGetValue(col.Name, out object? raw);
            AddParameter(param, "s" + i, col, Convert.ToString(raw));
        }

        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        await connection.ExecuteAsync(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes by key or, when a soft-delete column is configured, sets that column to its
    /// conversion of "true" instead. The soft-delete column must be among schema.Columns, otherwise
    /// First throws InvalidOperationException. Unlike insert and update, posting runs here whether
    /// or not the schema has a Detail.
    /// </summary>
    public async Task DeleteAsync(EntitySchema schema, string primaryKeyValue, CancellationToken cancellationToken = default)
    {
        var pk = schema.GetPrimaryKeyColumn();
        var tableRef = Bracket(schema.TableName);
        var sql = $"DELETE FROM {tableRef} WHERE {Bracket(pk.Name)} = @pk";
        var param = new DynamicParameters();
        AddParameter(param, "pk", pk, primaryKeyValue);
        if (!string.IsNullOrWhiteSpace(schema.SoftDelete))
        {
            var softDeleteName = schema.SoftDelete!.Trim();
            var soft = schema.Columns.First(c => string.Equals(c.Name, softDeleteName, StringComparison.OrdinalIgnoreCase));
            sql = $"UPDATE {tableRef} SET {Bracket(soft.Name)} = @del WHERE {Bracket(pk.Name)} = @pk";
            AddParameter(param, "del", soft, "true");
        }

        using var conn = _appDb.CreateConnection($"delete:{schema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await conn.ExecuteAsync(
            new CommandDefinition(sql, param, cancellationToken: cancellationToken, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        // A deleted posted document is posted again; sys_GhiSo posts nothing for it, so its ledger rows go.
        if (schema.GhiSo?.Allow == true)
            await InvokeGhiSoAfterCommitAsync(schema, new EntityRow(), primaryKeyValue, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Flags one row inside a transaction; any failure, including the configuration checks in
    /// SoftDeleteRowAsync, rolls back and rethrows. No posting is triggered here.
    /// </summary>
    public async Task SoftDeleteAsync(EntitySchema schema, string primaryKeyValue, CancellationToken cancellationToken = default)
    {
        using var conn = _appDb.CreateConnection($"softDelete:{schema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The transaction has to be passed to every command run on this connection, which
        // SoftDeleteRowAsync does through its CommandDefinition.
        using var tx = conn.BeginTransaction();
        try
        {
            await SoftDeleteRowAsync(schema, primaryKeyValue, conn, tx, cancellationToken).ConfigureAwait(false);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Flags the master and then every detail row that points to it in one transaction, so either
    /// both updates commit or neither does. Details are left alone, without error, when the detail
    /// schema has no soft-delete column or no foreign key column can be resolved; the master is
    /// still flagged in that case.
    /// </summary>
    public async Task SoftDeleteMasterDetailAsync(
        EntitySchema masterSchema,
        EntitySchema detailSchema,
        string masterPrimaryKeyValue,
        CancellationToken cancellationToken = default)
    {
        using var conn = _appDb.CreateConnection($"softDeleteMasterDetail:{masterSchema.TableName}");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var tx = conn.BeginTransaction();
        try
        {
            await SoftDeleteRowAsync(masterSchema, masterPrimaryKeyValue, conn, tx, cancellationToken).ConfigureAwait(false);
            await SoftDeleteDetailsByMasterPkAsync(masterSchema, detailSchema, masterPrimaryKeyValue, conn, tx, cancellationToken)
                .ConfigureAwait(false);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for a blank key or for a schema without soft delete before
    /// any SQL is built; the UPDATE affects whichever rows match the key, and a missing row is not
    /// reported.
    /// </summary>
    private static async Task SoftDeleteRowAsync(
        EntitySchema schema,
        string primaryKeyValue,
        IDbConnection connection,
        IDbTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(primaryKeyValue))
        {
            throw new InvalidOperationException("Primary key value is missing.");
        }

        if (string.IsNullOrWhiteSpace(schema.SoftDelete))
        {
            throw new InvalidOperationException($"Soft delete is not configured.");
        }

        var pk = schema.GetPrimaryKeyColumn() ?? throw new InvalidOperationException("Primary key column is missing.");
        var softDelete = ResolveSoftDeleteColumn(schema);

        var sql = $"""
                   UPDATE {Bracket(schema.TableName)}
                   SET {Bracket(softDelete.Name)} = @del
                   WHERE {Bracket(pk.Name)} = @pk
                   """;
        var param = new DynamicParameters();
        AddParameter(param, "pk", pk, primaryKeyValue);
        AddParameter(param, "del", softDelete, "true");

        await connection.ExecuteAsync(
            new CommandDefinition(sql, param, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the flag on all detail rows whose foreign key equals the master key; unlike
    /// SoftDeleteRowAsync, its early returns make a missing configuration a no-op rather than an
    /// error.
    /// </summary>
    private static async Task SoftDeleteDetailsByMasterPkAsync(
        EntitySchema masterSchema,
        EntitySchema? detailSchema,
        string masterPrimaryKeyValue,
        IDbConnection connection,
        IDbTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (detailSchema is null || string.IsNullOrWhiteSpace(detailSchema.SoftDelete))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(masterPrimaryKeyValue))
        {
            return;
        }

        var detailFkCol = ResolveDetailForeignKeyColumn(masterSchema, detailSchema);
        if (detailFkCol is null)
        {
            return;
        }

        var softDelete = ResolveSoftDeleteColumn(detailSchema);

        var sql = $"""
                   UPDATE {Bracket(detailSchema.TableName)}
                   SET {Bracket(softDelete.Name)} = @del
                   WHERE {Bracket(detailFkCol.Name)} = @masterPk
                   """;
        var param = new DynamicParameters();
        AddParameter(param, "del", softDelete, "true");
        AddParameter(param, "masterPk", detailFkCol, masterPrimaryKeyValue);

        await connection.ExecuteAsync(
            new CommandDefinition(sql, param, transaction: transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries, in order, schema.PrimaryKey, the first column marked Primary, a column named ID1, and
    /// GetPrimaryKeyColumn, skipping blanks and names already tried, and returns the first
    /// candidate that is a schema column with a non-blank value in the row. Example: if PrimaryKey
    /// names a column the row leaves empty but ID1 is filled, ID1 is used.
    /// </summary>
    private static EntityColumn? ResolveMasterExportPrimaryKeyColumn(EntitySchema schema, EntityRow row)
    {
        var candidates = new[]
        {
            schema.PrimaryKey,
            schema.Columns.FirstOrDefault(c => c.Primary)?.Name,
            "ID1",
            schema.GetPrimaryKeyColumn()?.Name
        };

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < candidates.Length; i++)
        {
            var name = candidates[i];
            if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
            {
                continue;
            }

            var col = schema.Columns.FirstOrDefault(c => string.Equals(c.Name, name!.Trim(), StringComparison.OrdinalIgnoreCase));
            if (col is null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.GetValue(col.Name)))
            {
                return col;
            }
        }

        return null;
    }

    /// <summary>
    /// Orders by RowOrder as a number when that column exists, pushing non-numeric or NULL values
    /// last through 2147483647 (int.MaxValue), then by ID or the key as a tiebreak. Example:
    /// RowOrder values 2, NULL, 10 sort as 2, 10, NULL, where text ordering would put 10 before 2.
    /// With neither RowOrder nor a key column the result is empty, so no ORDER BY is emitted.
    /// </summary>
    private static string BuildDetailExportOrderBy(EntitySchema detailSchema)
    {
        var terms = new List<string>();
        var rowOrder = detailSchema.Columns.FirstOrDefault(c => string.Equals(c.Name, "RowOrder", StringComparison.OrdinalIgnoreCase));
        if (rowOrder is not null)
        {
            var colRef = Bracket(rowOrder.Name);
            terms.Add($"CASE WHEN TRY_CONVERT(int, {colRef}) IS NULL THEN 2147483647 ELSE TRY_CONVERT(int, {colRef}) END");
        }

        var id = detailSchema.Columns.FirstOrDefault(c => string.Equals(c.Name, "ID", StringComparison.OrdinalIgnoreCase))
                 ?? detailSchema.GetPrimaryKeyColumn();
        if (id is not null && !terms.Any(t => t.Contains(Bracket(id.Name), StringComparison.OrdinalIgnoreCase)))
        {
            terms.Add(Bracket(id.Name));
        }

        return terms.Count == 0 ? "" : "ORDER BY " + string.Join(", ", terms);
    }

    private static EntityColumn ResolveSoftDeleteColumn(EntitySchema schema)
    {
        var softDeleteName = schema.SoftDelete?.Trim();
        if (string.IsNullOrWhiteSpace(softDeleteName))
        {
            throw new InvalidOperationException("Soft delete is not configured.");
        }

        return schema.Columns.FirstOrDefault(c => string.Equals(c.Name, softDeleteName, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"Soft delete column '{softDeleteName}' is missing.");
    }

    /// <summary>
    /// An explicit DetailForeignKeyColumn wins and is final: if the detail schema lacks that
    /// column, null is returned without trying other names. Otherwise the detail column with the
    /// master key's name is used, then a column named ID1, and otherwise null.
    /// </summary>
    public static EntityColumn? ResolveDetailForeignKeyColumn(EntitySchema masterSchema, EntitySchema detailSchema)
    {
        var detailFkColumn = masterSchema.DetailForeignKeyColumn;
        if (!string.IsNullOrWhiteSpace(detailFkColumn))
        {
            return detailSchema.Columns.FirstOrDefault(c => string.Equals(c.Name, detailFkColumn!.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        var masterPkCol = masterSchema.GetPrimaryKeyColumn();
        if (masterPkCol is null)
        {
            return null;
        }

        var masterPkRef = detailSchema.Columns.FirstOrDefault(c => string.Equals(c.Name, masterPkCol.Name, StringComparison.OrdinalIgnoreCase));
        if (masterPkRef is not null)
        {
            return masterPkRef;
        }

        return detailSchema.Columns.FirstOrDefault(c => string.Equals(c.Name, "ID1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validates the name through SqlIdentifierValidator, then quotes it for T-SQL and doubles any
    /// ] inside it. Example: Name becomes [Name], and a name containing ], if the validator lets it
    /// through, becomes for instance [a]]b].
    /// </summary>
    private static string Bracket(string name)
    {
        SqlIdentifierValidator.EnforceValid(name, nameof(name));
        return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// Text keys and form values in this class reach their parameters through
    /// EntityColumn.ConvertValue, so each is bound according to its column's own conversion.
    /// </summary>
    private static void AddParameter(DynamicParameters param, string name, EntityColumn col, string? raw)
    {
        var value = ConvertValue(col, raw);
        param.Add(name, value);
    }

    private static object? ConvertValue(EntityColumn col, string? raw)
    {
        return col.ConvertValue(raw);
    }

    /// <summary>
    /// Fills generated identifiers into values before an insert. It resolves the counter key
    /// through ResolveMaCongTo, normalises NgayLap and, unless every key column already has a
    /// value, asks sys_GetMaDVCS for CounterId1Column and sys_GetCounter for CounterId2Column. An
    /// empty counter key skips everything with a warning, and an empty procedure result leaves the
    /// target column as it was.
    /// </summary>
    private async Task TryInitIdsAsync(EntitySchema schema, EntityRow values, IDbConnection connection, CancellationToken cancellationToken)
    {
        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        var maCongTo = ResolveMaCongTo(schema, values);
        if (string.IsNullOrWhiteSpace(maCongTo))
        {
            _logger.LogWarning("TryInitIdsAsync skipped ID init because maCongTo is empty. EntityKey={EntityKey}, Table={TableName}", schema.EntityKey, schema.TableName);
            return;
        }

        _logger.LogInformation(
            "TryInitIdsAsync start. EntityKey={EntityKey}, Table={TableName}, MaCongTo={MaCongTo}",
            schema.EntityKey,
            schema.TableName,
            maCongTo);

        // NgayLap is parsed with the current culture first, then the invariant culture, and
        // otherwise set to now. It is always rewritten as "yyyy-MM-dd HH:mm:ss" and passed to the
        // counter procedure as MM/dd/yyyy.
        var ngayLapStr = values.GetValue("NgayLap").Trim();
        DateTime ngay;
        if (string.IsNullOrWhiteSpace(ngayLapStr))
        {
            ngay = DateTime.Now;
            values["NgayLap"] = ngay.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        else if (DateTime.TryParse(ngayLapStr, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var parsed))
        {
            ngay = parsed;
        }
        else if (DateTime.TryParse(ngayLapStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedAlt))
        {
            ngay = parsedAlt;
        }
        else
        {
            ngay = DateTime.Now;
        }

        values["NgayLap"] = ngay.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var ngayStr = ngay.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

        // The all-keys check comes after the NgayLap rewrite, so rows whose keys were typed in
        // still get NgayLap normalised; when there is no Primary form column at all, the counters
        // are always fetched.
        var primaryCols = schema.GetFormColumns().Where(c => c.Primary).ToList();
        if (primaryCols.Count > 0 && primaryCols.All(c =>
                values.TryGetValue(c.Name, out var v) && !string.IsNullOrWhiteSpace(Convert.ToString(v))))
        {
            _logger.LogDebug(
                "TryInitIdsAsync skipped because all primary keys already have values. EntityKey={EntityKey}, PrimaryColumns={PrimaryColumns}",
                schema.EntityKey,
                string.Join(",", primaryCols.Select(c => c.Name)));
            return;
        }

        // Each counter column is filled on its own; a schema can configure either, both or
        // neither, and with neither the method only normalises NgayLap.
        var counterId1Column = schema.CounterId1Column?.Trim();
        if (!string.IsNullOrWhiteSpace(counterId1Column))
        {
            var id1 = await connection.QueryFirstOrDefaultAsync<string>(
                new CommandDefinition(
                    "sys_GetMaDVCS",
                    new { aCongTy = maCongTo },
                    commandType: CommandType.StoredProcedure,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(id1))
            {
                values[counterId1Column] = id1.Trim();
            }
            else
            {
                _logger.LogWarning(
                    "sys_GetMaDVCS returned empty. EntityKey={EntityKey}, MaCongTo={MaCongTo}",
                    schema.EntityKey,
                    maCongTo);
            }
        }

        var counterId2Column = schema.CounterId2Column?.Trim();
        if (!string.IsNullOrWhiteSpace(counterId2Column))
        {
            var id2 = await connection.QueryFirstOrDefaultAsync<string>(
                new CommandDefinition(
                    "sys_GetCounter",
                    new { aCongTy = maCongTo, phieuKH = false, ngay = ngayStr },
                    commandType: CommandType.StoredProcedure,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(id2))
            {
                values[counterId2Column] = id2.Trim();
                _logger.LogInformation(
                    "sys_GetCounter returned value. EntityKey={EntityKey}, MaCongTo={MaCongTo}, TargetColumn={TargetColumn}, Value={Value}, Ngay={Ngay}",
                    schema.EntityKey,
                    maCongTo,
                    counterId2Column,
                    id2.Trim(),
                    ngayStr);
            }
            else
            {
                _logger.LogWarning(
                    "sys_GetCounter returned empty. EntityKey={EntityKey}, MaCongTo={MaCongTo}, TargetColumn={TargetColumn}, Ngay={Ngay}",
                    schema.EntityKey,
                    maCongTo,
                    counterId2Column,
                    ngayStr);
            }
        }
    }

    /// <summary>
    /// Advances both counters after the insert by calling sys_sTangDVCS and then sys_sTangCongTo
    /// with the same resolved key. It runs even when TryInitIdsAsync skipped because the keys were
    /// already filled, and does nothing when no counter key resolves.
    /// </summary>
    private async Task TryIncrementIdsAsync(EntitySchema schema, EntityRow values, IDbConnection connection, CancellationToken cancellationToken)
    {
        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        var maCongTo = ResolveMaCongTo(schema, values);
        if (string.IsNullOrWhiteSpace(maCongTo))
        {
            return;
        }

        await connection.ExecuteAsync(
            new CommandDefinition(
                "sys_sTangDVCS",
                new { aCongTy = maCongTo },
                commandType: CommandType.StoredProcedure,
                cancellationToken: cancellationToken)).ConfigureAwait(false);

        await connection.ExecuteAsync(
            new CommandDefinition(
                "sys_sTangCongTo",
                new { aCongTy = maCongTo },
                commandType: CommandType.StoredProcedure,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the counter key. If MaCongToMap has entries and a Field, the row's value for that
    /// field selects a mapping, then the "*" entry is tried, then schema.MaCongTo; without a map,
    /// only schema.MaCongTo is used. Example: Field Kind, Map {A: K1, *: K0} and a row with Kind =
    /// B give K0; without the * entry they give MaCongTo, or null if that is blank. Mapped values
    /// are trimmed, and blank ones are ignored.
    /// </summary>
    private string? ResolveMaCongTo(EntitySchema schema, EntityRow values)
    {
        var baseKey = schema.MaCongTo?.Trim();
        var map = schema.MaCongToMap;
        if (map is null || map.Map.Count == 0 || values is null)
        {
            if (!string.IsNullOrWhiteSpace(baseKey))
            {
                _logger.LogDebug(
                    "ResolveMaCongTo: using base key '{MaCongTo}' for entity '{EntityKey}' (no map or values).",
                    baseKey,
                    schema.EntityKey);
            }

            return string.IsNullOrWhiteSpace(baseKey) ? null : baseKey;
        }

        var fieldName = map.Field.Trim();
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return string.IsNullOrWhiteSpace(baseKey) ? null : baseKey;
        }

        var fieldValue = values.GetValue(fieldName).Trim();
        if (!string.IsNullOrWhiteSpace(fieldValue)
            && map.Map.TryGetValue(fieldValue, out var mapped)
            && !string.IsNullOrWhiteSpace(mapped))
        {
            _logger.LogDebug(
                "ResolveMaCongTo: mapped field '{FieldName}' value '{FieldValue}' to key '{MaCongTo}' for entity '{EntityKey}'.",
                fieldName,
                fieldValue,
                mapped.Trim(),
                schema.EntityKey);
            return mapped.Trim();
        }

        if (map.Map.TryGetValue("*", out var fallback) && !string.IsNullOrWhiteSpace(fallback))
        {
            _logger.LogDebug(
                "ResolveMaCongTo: using fallback '*' key '{MaCongTo}' for entity '{EntityKey}' (field '{FieldName}' value '{FieldValue}').",
                fallback.Trim(),
                schema.EntityKey,
                fieldName,
                fieldValue);
            return fallback.Trim();
        }

        if (!string.IsNullOrWhiteSpace(baseKey))
        {
            _logger.LogDebug(
                "ResolveMaCongTo: no map match for entity '{EntityKey}', using base key '{MaCongTo}' (field '{FieldName}' value '{FieldValue}').",
                schema.EntityKey,
                baseKey,
                fieldName,
                fieldValue);
        }

        return string.IsNullOrWhiteSpace(baseKey) ? null : baseKey;
    }

    /// <summary>
    /// Stamps NgayHT with the local time as yyyy-MM-dd HH:mm:ss when the schema has that column and
    /// the row leaves it blank; a supplied value is kept. UpdateAsync excludes NgayHT, so this
    /// stamp is written only on insert.
    /// </summary>
    private static void ApplyNgayHtOnCreate(EntitySchema schema, EntityRow values)
    {
        if (!schema.Columns.Any(c => c.Name.Equals("NgayHT", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var raw = values.GetValue("NgayHT").Trim();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        values["NgayHT"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs posting on a fresh connection of its own, separate from the one that wrote the row, and
    /// disposes it afterwards.
    /// </summary>
    private async Task InvokeGhiSoAfterCommitAsync(
        EntitySchema schema,
        EntityRow values,
        string? primaryKeyValue,
        CancellationToken cancellationToken)
    {
        using var ghiSoConn = _appDb.CreateConnection($"ghiSo:{schema.TableName}");
        await ghiSoConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await TryInvokeGhiSoAsync(schema, values, primaryKeyValue, ghiSoConn, cancellationToken).ConfigureAwait(false);
    }

    private async Task TryInvokeGhiSoAsync(
        EntitySchema schema,
        EntityRow values,
        string? primaryKeyValue,
        IDbConnection connection,
        CancellationToken cancellationToken)
    {
        var ghiSo = schema.GhiSo;
        if (ghiSo is null)
        {
            return;
        }

        if (connection is SqlConnection sqlConn && sqlConn.State != ConnectionState.Open)
        {
            await sqlConn.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        // Delete passes an empty EntityRow, so in that path the key is expected to come from
        // primaryKeyValue.
        var keyValue = (values.GetPrimaryKeyValue(schema) ?? "").Trim();
        if (string.IsNullOrWhiteSpace(keyValue))
        {
            keyValue = (primaryKeyValue ?? "").Trim();
        }

        if (string.IsNullOrWhiteSpace(keyValue))
        {
            _logger.LogWarning(
                "sys_GhiSo skipped because primary key value is empty. PrimaryKey={PrimaryKey}, EntityKey={EntityKey}, Table={TableName}",
                schema.PrimaryKey,
                schema.EntityKey,
                schema.TableName);
            return;
        }

        _logger.LogInformation(
            "sys_GhiSo start. EntityKey={EntityKey}, Table={TableName}, PrimaryKey={PrimaryKey}, MaNVu={MaNVu}, LoaiCT={LoaiCT}",
            schema.EntityKey,
            schema.TableName,
            keyValue,
            ghiSo.MaNVu.Trim(),
            ghiSo.LoaiCt.Trim());

        var pars = new DynamicParameters();
        pars.Add("@sID1", keyValue);
        pars.Add("@MaNVu", ghiSo.MaNVu.Trim());
        pars.Add("@LoaiCT", ghiSo.LoaiCt.Trim());
        pars.Add("@User", "");
        pars.Add("@LoaiGS", 0);

        await connection.ExecuteAsync(
            new CommandDefinition(
                "sys_GhiSo",
                pars,
                commandType: CommandType.StoredProcedure,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns database cells into culture-invariant text and maps both null and DBNull to null; a
    /// decimal 1.5, for example, becomes "1.5" whatever the current culture.
    /// </summary>
    private static string? CellToString(object? value)
    {
        if (value is null || value is DBNull)
        {
            return null;
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies only the requested columns, matching result keys case-insensitively but storing them
    /// under the schema's spelling; result columns outside the list are dropped, and requested
    /// columns missing from the result are left unset.
    /// </summary>
    private static EntityRow ToRow(IDictionary<string, object?> row, IReadOnlyList<string> columns)
    {
        var model = new EntityRow();
        foreach (var column in columns)
        {
            var key = row.Keys.FirstOrDefault(k => string.Equals(k, column, StringComparison.OrdinalIgnoreCase));
            if (key is not null)
            {
                model[column] = CellToString(row[key]);
            }
        }

        return model;
    }

    /// <summary>
    /// Keeps native cell values for export; anything that is not a row dictionary, such as the null
    /// returned by QueryFirstOrDefault when nothing matches, yields null.
    /// </summary>
    private static EntityRow? ToEntityRowRaw(object? rowObj)
    {
        if (rowObj is not IDictionary<string, object?> raw)
        {
            return null;
        }

        var model = new EntityRow();
        foreach (var kv in raw)
        {
            model[kv.Key] = kv.Value;
        }

        return model;
    }

    /// <summary>
    /// Casts each dynamic Dapper row to its dictionary view and projects it through ToRow.
    /// </summary>
    private static IReadOnlyList<EntityRow> ToRowList(IEnumerable<dynamic> rows, IReadOnlyList<string> columns)
    {
        var items = new List<EntityRow>();
        foreach (var r in rows)
        {
            IDictionary<string, object?> d = r;
            items.Add(ToRow(d, columns));
        }

        return items;
    }

    /// <summary>Projects every dynamic column from the SQL read as <see cref="string"/> (for SQLite list subqueries and similar).</summary>
    private static IReadOnlyList<EntityRow> ToRowListAllColumns(IEnumerable<dynamic> rows)
    {
        // Column names are kept exactly as the query returned them, since no schema column list
        // applies to a wrapped list SQL.
        var items = new List<EntityRow>();
        foreach (var r in rows)
        {
            IDictionary<string, object?> d = r;
            var model = new EntityRow();
            foreach (var kv in d)
            {
                model[kv.Key] = CellToString(kv.Value);
            }

            items.Add(model);
        }

        return items;
    }

    /// <summary>
    /// The settings reads delegate to HeThongSettingsReader with this repository's AppDatabase, and
    /// nothing is cached here.
    /// </summary>
    public Task<string?> GetHeThongGiaTriAsync(string maTs, CancellationToken cancellationToken = default)
    {
        return HeThongSettingsReader.GetGiaTriAsync(_appDb, maTs, cancellationToken);
    }

    public Task<bool> IsHeThongFlagEnabledAsync(string maTs, CancellationToken cancellationToken = default)
    {
        return HeThongSettingsReader.IsFlagEnabledAsync(_appDb, maTs, cancellationToken);
    }

    /// <summary>
    /// Passes the whole list through; HeThongSettingsReader decides what counts as enabled.
    /// </summary>
    public Task<bool> IsAnyHeThongFlagEnabledAsync(IEnumerable<string> maTsList, CancellationToken cancellationToken = default)
    {
        return HeThongSettingsReader.IsAnyFlagEnabledAsync(_appDb, maTsList, cancellationToken);
    }
}
