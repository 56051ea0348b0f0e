/*
 * Reads CRM survey requests, survey options and survey field definitions from SQL Server with
 * Dapper. Each public repository method opens its own connection from AppDatabase, runs
 * parameterised SQL and disposes the connection when it returns. The paged listing builds one
 * WHERE clause and one DynamicParameters set and uses both for a total count and then a page of
 * rows, so the two queries filter the same rows. When a single survey is selected, the list skips
 * per-request item aggregation, and GetRequestItemsAsync returns raw answers per request and field
 * id. The classes after the repository are the query input and the row shapes Dapper maps into.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Sydara.Components.Crm.SurveyRequest;

public sealed class SurveyRequestRepository : ISurveyRequestRepository
{
    private AppDatabase _appDb;

    public SurveyRequestRepository(AppDatabase appDb)
    {
        _appDb = appDb;
    }

    /// <summary>
    /// Lists only surveys that have at least one request, once each. A survey row that is missing
    /// or has a null title falls back to the id as text, so survey 42 with no title gets the title
    /// "42".
    /// </summary>
    public async Task<IEnumerable<SurveyOptionRow>> GetSurveyOptionsAsync()
    {
        await using SqlConnection conn = _appDb.CreateConnection("crm:surveyRequests:options");
        await conn.OpenAsync();

        var sql = @"SELECT DISTINCT r.survey_id AS Id, ISNULL(s.title, CAST(r.survey_id AS nvarchar(32))) AS Title
FROM dbo.crm_survey_request r
LEFT JOIN dbo.crm_survey s ON s.id = r.survey_id
ORDER BY Id;";

        return await conn.QueryAsync<SurveyOptionRow>(sql);
    }

    /// <summary>
    /// Rows come back in display order with id as tie-breaker; in SQL Server a null display_order
    /// sorts first in ascending order.
    /// </summary>
    public async Task<IEnumerable<DefSqlRow>> GetSurveyDefinitionRowsAsync(long surveyId)
    {
        await using SqlConnection conn = _appDb.CreateConnection("crm:surveyRequests:definition");
        await conn.OpenAsync();

        var sql = @"SELECT id AS Id, field AS Field, title AS Title, field_type AS FieldType, input_type AS InputType, display_order AS DisplayOrder, setting AS Setting
FROM dbo.crm_survey_definition
WHERE survey_id = @SurveyId
ORDER BY display_order, id;";

        return await conn.QueryAsync<DefSqlRow>(sql, new { SurveyId = surveyId });
    }

    /// <summary>
    /// Only the fixed column expressions below can reach the SQL text, and any unknown SortBy falls
    /// back to created_at. item_count is accepted only when no survey is selected, because the agg
    /// join exists only in that query shape. The trailing r.id DESC keeps row order stable across
    /// pages. Example: SortBy "agent", ascending gives "ISNULL(r.agent, N'') ASC, r.id DESC".
    /// </summary>
    private static string GetOrderByClause(SurveyRequestPageQuery query)
    {
        var direction = query.SortDescending ? "DESC" : "ASC";
        var singleSurvey = query.SurveyId is not null;

        var column = query.SortBy switch
        {
            "id" => "r.id",
            "survey_id" => "r.survey_id",
            "survey_title" => "ISNULL(s.title, N'')",
            "agent" => "ISNULL(r.agent, N'')",
            "created_by" => "ISNULL(r.created_by, N'')",
            "updated_by" => "ISNULL(r.updated_by, N'')",
            "updated_at" => "r.updated_at",
            "item_count" when !singleSurvey => "ISNULL(agg.ItemCount, 0)",
            _ => "r.created_at"
        };

        return $"{column} {direction}, r.id DESC";
    }

    public async Task<PagedSurveyRequestResult> GetSurveyRequestsPageAsync(SurveyRequestPageQuery query)
    {
        await using SqlConnection conn = _appDb.CreateConnection("crm:surveyRequests:paged");
        await conn.OpenAsync();

        // Page 0 or below becomes 1, and a non-positive page size becomes 20. Page 3 with size 20
        // gives offset 40.
        var page = Math.Max(1, query.Page);
        var pageSize = query.PageSize <= 0 ? 20 : query.PageSize;
        var offset = (page - 1) * pageSize;

        // Whitespace-only search counts as no search; otherwise the trimmed text is wrapped in %
        // so it matches anywhere in a value.
        var search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim();
        var searchLike = search is null ? null : $"%{search}%";

        // The date filters are always in the text; a null parameter turns each one off.
        // CreatedToExclusive is an exclusive upper bound.
        var where = new StringBuilder();
        where.AppendLine("WHERE (@CreatedFrom IS NULL OR r.created_at >= @CreatedFrom)");
        where.Append("  AND (@CreatedToExclusive IS NULL OR r.created_at < @CreatedToExclusive)");

        // Both the count and the list query use this same set; the count query ignores Offset and
        // PageSize.
        var p = new DynamicParameters();
        p.Add("CreatedFrom", query.CreatedFrom);
        p.Add("CreatedToExclusive", query.CreatedToExclusive);
        p.Add("Offset", offset);
        p.Add("PageSize", pageSize);

        if (query.SurveyId is { } sid)
        {
            where.AppendLine("  AND r.survey_id = @SurveyId");
            p.Add("SurveyId", sid);
        }

        // A row matches if the text appears in its id, survey id, survey title, agent, creator,
        // last updater, or in any answer of its own items.
        if (search is not null)
        {
            where.AppendLine("  AND (");
            where.AppendLine("        CAST(r.id AS nvarchar(30)) LIKE @SearchLike");
            where.AppendLine("        OR CAST(r.survey_id AS nvarchar(30)) LIKE @SearchLike");
            where.AppendLine("        OR ISNULL(s.title, N'') LIKE @SearchLike");
            where.AppendLine("        OR ISNULL(r.agent, N'') LIKE @SearchLike");
            where.AppendLine("        OR ISNULL(r.created_by, N'') LIKE @SearchLike");
            where.AppendLine("        OR ISNULL(r.updated_by, N'') LIKE @SearchLike");
            where.AppendLine("        OR EXISTS (");
            where.AppendLine("            SELECT 1");
            where.AppendLine("            FROM dbo.crm_survey_request_item si");
            where.AppendLine("            WHERE si.request_id = r.id");
            where.AppendLine("              AND si.survey_id = r.survey_id");
            where.AppendLine("              AND ISNULL(si.answer, N'') LIKE @SearchLike");
            where.AppendLine("        )");
            where.AppendLine("      )");
            p.Add("SearchLike", searchLike);
        }

        // Dropdown filters apply only when a survey is selected. Each non-blank entry adds an
        // EXISTS requiring an item for that field whose trimmed answer equals the value exactly,
        // and all entries must hold together. The counter grows only for used entries, so
        // {5:"Yes", 7:" ", 9:"No"} yields parameter pairs 0 for field 5 and 1 for field 9.
        if (query.SurveyId is { } surveyId && query.DropdownAnswerFilterByFieldId.Count > 0)
        {
            var fi = 0;

            foreach (var kv in query.DropdownAnswerFilterByFieldId)
            {
                var value = kv.Value?.Trim();
                if (string.IsNullOrEmpty(value)) continue;

                var fieldParam = $"FilterFieldId{fi}";
                var ansParam = $"FilterAnswer{fi}";

                where.AppendLine($@"  AND EXISTS (
        SELECT 1
        FROM dbo.crm_survey_request_item fi
        WHERE fi.request_id = r.id
          AND fi.survey_id = r.survey_id
          AND fi.field_id = @{fieldParam}
          AND LTRIM(RTRIM(ISNULL(fi.answer, N''))) = @{ansParam}
      )");

                p.Add(fieldParam, kv.Key);
                p.Add(ansParam, value);
                fi++;
            }
        }

        // Uses the same joins and WHERE as the list query but without the aggregate join, so the
        // total matches the rows that can be paged.
        var countSql = $@"SELECT COUNT_BIG(1)
FROM dbo.crm_survey_request r
LEFT JOIN dbo.crm_survey s ON s.id = r.survey_id
{where}";

        var totalItems = await conn.ExecuteScalarAsync<long>(countSql, p);
        var orderBy = GetOrderByClause(query);

        // With no survey selected, agg counts each request's items and builds a summary. Each item
        // becomes "label: answer" cut to 240 characters, joined with " | " in item id order, and
        // the whole summary is cut to 4000 characters. The label is the definition title, else its
        // field, else "#" plus the field id. With a survey selected, ItemCount is 0 and the
        // summary is NULL.
        var listSql = query.SurveyId is null
            ? $@"SELECT
    r.id AS Id,
    r.survey_id AS SurveyId,
    s.title AS SurveyTitle,
    r.agent AS Agent,
    ISNULL(agg.ItemCount, 0) AS ItemCount,
    agg.AnswersSummary,
    r.created_at AS CreatedAt,
    r.created_by AS CreatedBy,
    r.updated_at AS UpdatedAt,
    r.updated_by AS UpdatedBy
FROM dbo.crm_survey_request r
LEFT JOIN dbo.crm_survey s ON s.id = r.survey_id
LEFT JOIN (
    SELECT
        i.request_id AS RequestId,
        COUNT(*) AS ItemCount,
        LEFT(STRING_AGG(
            LEFT(CONCAT(
                COALESCE(NULLIF(LTRIM(RTRIM(d.title)), N''), NULLIF(LTRIM(RTRIM(d.field)), N''), N'#' + CAST(i.field_id AS nvarchar(30))),
                N': ',
                COALESCE(i.answer, N'')
            ), 240),
            N' | '
        ) WITHIN GROUP (ORDER BY i.id), 4000) AS AnswersSummary
    FROM dbo.crm_survey_request_item i
    LEFT JOIN dbo.crm_survey_definition d ON d.id = i.field_id AND d.survey_id = i.survey_id
    GROUP BY i.request_id
) agg ON agg.RequestId = r.id
{where}
ORDER BY {orderBy}
OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;"
            : $@"SELECT
    r.id AS Id,
    r.survey_id AS SurveyId,
    s.title AS SurveyTitle,
    r.agent AS Agent,
    0 AS ItemCount,
    CAST(NULL AS nvarchar(4000)) AS AnswersSummary,
    r.created_at AS CreatedAt,
    r.created_by AS CreatedBy,
    r.updated_at AS UpdatedAt,
    r.updated_by AS UpdatedBy
FROM dbo.crm_survey_request r
LEFT JOIN dbo.crm_survey s ON s.id = r.survey_id
{where}
ORDER BY {orderBy}
OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;";

        var items = (await conn.QueryAsync<SurveyRequestListRow>(listSql, p)).ToList();
        return new PagedSurveyRequestResult
        {
            TotalItems = totalItems,
            Items = items
        };
    }

    public async Task<IEnumerable<(long SurveyRequestId, long? FieldId, string ResponseText)>> GetRequestItemsAsync(
        long surveyId, IEnumerable<long> requestIds)
    {
        await using SqlConnection conn = _appDb.CreateConnection("crm:surveyRequests:items");
        await conn.OpenAsync();

        var itemSql = @"SELECT i.request_id AS RequestId, i.field_id AS FieldId, i.answer AS Answer
FROM dbo.crm_survey_request_item i
WHERE i.survey_id = @SurveyId AND i.request_id IN @RequestIds;";

        return await conn.QueryAsync<(long, long?, string)>(itemSql, new { SurveyId = surveyId, RequestIds = requestIds });
    }

    /// <summary>
    /// Returns the same columns as the single-survey list shape, or null when no request has that
    /// id.
    /// </summary>
    public async Task<SurveyRequestListRow?> GetSurveyRequestHeaderAsync(long requestId)
    {
        await using SqlConnection conn = _appDb.CreateConnection("crm:surveyRequests:header");
        await conn.OpenAsync();

        var sql = @"SELECT
    r.id AS Id,
    r.survey_id AS SurveyId,
    s.title AS SurveyTitle,
    r.agent AS Agent,
    0 AS ItemCount,
    CAST(NULL AS nvarchar(4000)) AS AnswersSummary,
    r.created_at AS CreatedAt,
    r.created_by AS CreatedBy,
    r.updated_at AS UpdatedAt,
    r.updated_by AS UpdatedBy
FROM dbo.crm_survey_request r
LEFT JOIN dbo.crm_survey s ON s.id = r.survey_id
WHERE r.id = @RequestId;";

        return await conn.QueryFirstOrDefaultAsync<SurveyRequestListRow>(sql, new { RequestId = requestId });
    }
}

/// <summary>
/// The defaults ask for the first page of 20, newest first.
/// </summary>
public sealed class SurveyRequestPageQuery
{
    public long? SurveyId { get; init; }
    public DateTime? CreatedFrom { get; init; }
    public DateTime? CreatedToExclusive { get; init; }
    public string? Search { get; init; }
    /// <summary>
    /// Keys are definition field ids and values are the exact answers to require; blank values are
    /// skipped.
    /// </summary>
    public IReadOnlyDictionary<long, string> DropdownAnswerFilterByFieldId { get; init; } = new Dictionary<long, string>();
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public string SortBy { get; init; } = "created_at";
    public bool SortDescending { get; init; } = true;
}

/// <summary>
/// TotalItems counts every matching row, while Items holds only the requested page.
/// </summary>
public sealed class PagedSurveyRequestResult
{
    public long TotalItems { get; init; }
    public List<SurveyRequestListRow> Items { get; init; } = new();
}

public sealed class SurveyOptionRow
{
    public long Id { get; set; }
    public string? Title { get; set; }
}

public sealed class SurveyRequestListRow
{
    public long Id { get; set; }
    public long SurveyId { get; set; }
    public string? SurveyTitle { get; set; }
    public string? Agent { get; set; }
    /// <summary>
    /// This is 0 whenever the list was filtered to one survey, and in header rows.
    /// </summary>
    public int ItemCount { get; set; }
    public string? AnswersSummary { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// No query in this repository fills this; it starts empty.
    /// </summary>
    public Dictionary<long, string> AnswersByFieldId { get; set; } = new();
}

/// <summary>
/// One field of a survey definition, as read by GetSurveyDefinitionRowsAsync.
/// </summary>
public sealed class DefSqlRow
{
    public long Id { get; set; }
    public string? Field { get; set; }
    public string? Title { get; set; }
    public string? FieldType { get; set; }
    public string? InputType { get; set; }
    public int? DisplayOrder { get; set; }
    public string? Setting { get; set; }
}
