using Dapper;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;

namespace Sydara.Audit;

/// <summary>
/// Writes sys_AuditLog rows: Id1 = document key, Changes = the AuditData JSON. A failed write is
/// logged and does not undo the save it records.
/// </summary>
public sealed class AuditLogWriter : IAuditLogWriter
{
    private const string InsertSql =
        "INSERT INTO dbo.[sys_AuditLog] ([Id1], [ChangeTime], [UserName], [Action], [Agent], [Changes]) " +
        "VALUES (@Id1, @ChangeTime, @UserName, @Action, @Agent, @Changes);";

    private readonly AppDatabase _appDb;
    private readonly ICurrentUserAccessor _currentUser;
    private readonly ILogger<AuditLogWriter> _log;

    public AuditLogWriter(AppDatabase appDb, ICurrentUserAccessor currentUser, ILogger<AuditLogWriter> log)
    {
        _appDb = appDb;
        _currentUser = currentUser;
        _log = log;
    }

    public async Task WriteAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var conn = _appDb.CreateConnection("audit:write");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await conn.ExecuteAsync(new CommandDefinition(InsertSql, new
            {
                Id1 = entry.PrimaryKey,
                ChangeTime = entry.CreatedOnUtc.ToLocalTime(),
                UserName = entry.Actor ?? _currentUser.User?.Identity?.Name ?? "",
                entry.Action,
                Agent = entry.UserAgent ?? $"Sydara/{Environment.MachineName}",
                Changes = entry.PayloadJson
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Audit write failed for {EntityKey} {PrimaryKey}", entry.EntityKey, entry.PrimaryKey);
        }
    }
}
