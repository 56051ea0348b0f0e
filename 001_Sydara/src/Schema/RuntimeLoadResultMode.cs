/*
 * String constants naming runtime load result modes, plus a repository contract for loading and
 * resolving entity schemas, previewing master list sources, fetching rows for summaries, saving
 * menu designer data and running queries. Queries can return untyped rows or rows mapped to a
 * type.
 */
using System.Data;

namespace Sydara.Schema;

public static class RuntimeLoadResultMode
{
    /// <summary>
    /// Values are camelCase strings; comparing stored text against them must match this exact
    /// spelling unless case is ignored.
    /// </summary>
    public const string SumDiffRows = "sumDiffRows";

    public const string SumColumn = "sumColumn";

    public const string FirstRowColumn = "firstRowColumn";

    public const string FirstRowFirstColumn = "firstRowFirstColumn";
}

public interface ISchemaMenuRepository
{
    Task<EntitySchema?> LoadRuntimeEntitySchemaAsync(string entityKey, CancellationToken cancellationToken = default);
    Task<EntitySchema?> ResolveEntitySchemaAsync(string entityKey, CancellationToken cancellationToken = default);
    /// <summary>
    /// The rows and columns preview methods take the same list source arguments, so one set can be
    /// passed to both; previewRowLimit defaults to 20.
    /// </summary>
    Task<IReadOnlyList<object?>> LoadMasterListSourcePreviewRowsAsync(string listSourceMode, string listSql, string storeName, string tableName, string softDeleteColumn, int previewRowLimit = 20, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> LoadMasterListSourcePreviewColumnsAsync(string listSourceMode, string listSql, string storeName, string tableName, string softDeleteColumn, int previewRowLimit = 20, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<object?>> QueryListPreviewFromSqlAsync(string listSql, string softDeleteColumn, object? parameters = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EntityRow>> FetchListRowsForSummaryAsync(EntitySchema schema, int maxRows, CancellationToken cancellationToken = default);
    Task UpsertMenuGroupsAsync(IEnumerable<DesignerMenuGroupConfig> groups, string updatedBy, CancellationToken cancellationToken = default);
    Task SaveMenuGroupsAndItemsAsync(MenuSchemaDesignerConfigDocument document, string updatedBy, CancellationToken cancellationToken = default);
    /// <summary>
    /// commandType defaults to CommandType.Text; CommandType.StoredProcedure makes commandText a
    /// procedure name instead of SQL text.
    /// </summary>
    Task<IReadOnlyList<object?>> QueryRowsAsync(string operationName, string commandText, object? parameters = null, CommandType commandType = CommandType.Text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Generic form returning rows as T; elements may be null.
    /// </summary>
    Task<IReadOnlyList<T?>> QueryRowsAsync<T>(string operationName, string commandText, object? parameters = null, CommandType commandType = CommandType.Text, CancellationToken cancellationToken = default);
}
