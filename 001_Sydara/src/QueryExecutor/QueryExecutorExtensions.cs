using System.Data;
using Dapper;

namespace Sydara.QueryExecutor;

/// <summary>
/// Dapper's dynamic query with a cancellation token, in the form the sales services call it.
/// </summary>
public static class QueryExecutorExtensions
{
    public static Task<IEnumerable<dynamic>> QueryAsync(
        this IDbConnection connection,
        string sql,
        object? param = null,
        CommandType? commandType = null,
        CancellationToken cancellationToken = default) =>
        connection.QueryAsync(new CommandDefinition(sql, param, commandType: commandType, cancellationToken: cancellationToken));
}
