/*
 * Data access contract for schema-driven entities on SQL Server through Microsoft.Data.SqlClient:
 * paged lists, tree rows, detail rows keyed by one SQL parameter, lookup by primary key, insert,
 * update, soft and hard delete, company info and logo, and settings values looked up by maTs.
 * Several operations come in pairs, one without and one with a caller-supplied IDbConnection, so a
 * caller can run a sequence of calls on one connection it holds.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Schema;

public interface IEntityRepository
{
    /// <summary>
    /// Returns a SqlConnection for the given connection name; it can be passed to the IDbConnection
    /// overloads below to reuse it across calls.
    /// </summary>
    Task<SqlConnection> AcquireConnectionAsync(string connectionName, CancellationToken cancellationToken = default);
    Task<EntityPage> ListPagedAsync(EntityListRequest request, CancellationToken cancellationToken = default);
    Task<EntityPage> ListPagedAsync(EntityListRequest request, IDbConnection connection, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<EntityTreeRow>> LoadTreeRowsAsync(EntitySchema treeSchema, EntityListTreeDefinition treeDefinition, IReadOnlyDictionary<string, object?>? fixedFilters = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// sqlParameterNameWithoutAt is the parameter name with no leading @ sign; further named values
    /// go in additionalSqlParameters.
    /// </summary>
    Task<List<EntityRow>> LoadDetailRowsBySqlParamAsync(
        EntitySchema detailSchema,
        string sqlParameterNameWithoutAt,
        object? parameterValue,
        int pageSize,
        IReadOnlyDictionary<string, object?>? additionalSqlParameters = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// includeSoftDeleted defaults to false; a null result means no row came back for the key.
    /// </summary>
    Task<EntityRow?> GetByPrimaryKeyAsync(EntitySchema schema, string primaryKeyValue, bool includeSoftDeleted = false, CancellationToken cancellationToken = default);
    Task<EntityRow?> GetByPrimaryKeyAsync(EntitySchema schema, string primaryKeyValue, IDbConnection connection, bool includeSoftDeleted = false, CancellationToken cancellationToken = default);
    Task InsertAsync(EntitySchema schema, EntityRow values, CancellationToken cancellationToken = default);
    Task InsertAsync(EntitySchema schema, EntityRow values, IDbConnection connection, CancellationToken cancellationToken = default);
    Task UpdateAsync(EntitySchema schema, string primaryKeyValue, EntityRow values, CancellationToken cancellationToken = default);
    Task UpdateAsync(EntitySchema schema, string primaryKeyValue, EntityRow values, IDbConnection connection, CancellationToken cancellationToken = default);
    Task InvokeGhiSoAsync(EntitySchema schema, EntityRow values, string? primaryKeyValue = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, string>> GetCompanyInfoValuesAsync(CancellationToken cancellationToken = default);
    Task<byte[]?> GetCompanyLogoAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the master row with its detail rows; detailSchema may be null.
    /// </summary>
    Task<(EntityRow Master, IReadOnlyList<EntityRow> Details)> LoadExportRowsAsync(EntitySchema masterSchema, EntitySchema? detailSchema, EntityRow row, CancellationToken cancellationToken = default);
    Task SoftDeleteAsync(EntitySchema schema, string primaryKeyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both schemas and only the master key, so detail rows are addressed through that master
    /// key.
    /// </summary>
    Task SoftDeleteMasterDetailAsync(EntitySchema masterSchema, EntitySchema detailSchema, string masterPrimaryKeyValue, CancellationToken cancellationToken = default);
    Task DeleteAsync(EntitySchema schema, string primaryKeyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned value may be null; HeThongMaTs holds named maTs keys.
    /// </summary>
    Task<string?> GetHeThongGiaTriAsync(string maTs, CancellationToken cancellationToken = default);
    Task<bool> IsHeThongFlagEnabledAsync(string maTs, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes several maTs keys and returns one bool for the whole set.
    /// </summary>
    Task<bool> IsAnyHeThongFlagEnabledAsync(IEnumerable<string> maTsList, CancellationToken cancellationToken = default);
}
