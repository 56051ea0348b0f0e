/*
 * Resolves the acting user once and uses that name for both the audit row and the notify event.
 * The insert runs inside a try that swallows every failure except cancellation. The notify event
 * is then added whether or not the insert succeeded, with the entry's action mapped to a number.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;
using Sydara.Notifications;

namespace Sydara.Audit;

/// <summary>
/// Writes sys_AuditLog rows: Id1 = document key, Changes = the AuditData JSON, and the save's
/// sys_Notify event (Topic = the entity's type in AuditEntityTypeMap) that the notifications menu
/// lists. A failed write is logged and does not undo the save it records.
/// </summary>
public sealed class AuditLogWriter : IAuditLogWriter
{
    /// <summary>
    /// Dapper binds these parameter names by name to the properties of the anonymous object passed
    /// to ExecuteAsync.
    /// </summary>
    private const string InsertSql =
        "INSERT INTO dbo.[sys_AuditLog] ([Id1], [ChangeTime], [UserName], [Action], [Agent], [Changes]) " +
        "VALUES (@Id1, @ChangeTime, @UserName, @Action, @Agent, @Changes);";

    private readonly AppDatabase _appDb;
    private readonly ICurrentUserAccessor _currentUser;
    private readonly ISysNotifyService _notify;
    private readonly ILogger<AuditLogWriter> _log;

    public AuditLogWriter(AppDatabase appDb, ICurrentUserAccessor currentUser, ISysNotifyService notify, ILogger<AuditLogWriter> log)
    {
        _appDb = appDb;
        _currentUser = currentUser;
        _notify = notify;
        _log = log;
    }

    public async Task WriteAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
    {
        // Precedence: the entry's Actor, then the signed-in user's name, then an empty string.
        var userName = entry.Actor ?? _currentUser.User?.Identity?.Name ?? "";
        try
        {
            await using var conn = _appDb.CreateConnection("audit:write");
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            // ChangeTime stores local time converted from the entry's UTC stamp. Agent falls back
            // to "Sydara/" plus the machine name when the entry carries none.
            await conn.ExecuteAsync(new CommandDefinition(InsertSql, new
            {
                Id1 = entry.PrimaryKey,
                ChangeTime = entry.CreatedOnUtc.ToLocalTime(),
                UserName = userName,
                entry.Action,
                Agent = entry.UserAgent ?? $"Sydara/{Environment.MachineName}",
                Changes = entry.PayloadJson
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates, so a cancelled write also
            // skips the notify step below.
            _log.LogWarning(ex, "Audit write failed for {EntityKey} {PrimaryKey}", entry.EntityKey, entry.PrimaryKey);
        }

        // Matching is exact and case-sensitive: "insert", "update" and "delete" give 0, 1 and 2;
        // anything else, including "Insert", gives a null action type.
        var actionType = entry.Action switch { "insert" => 0, "update" => 1, "delete" => 2, _ => (int?)null };
        // Outside the try, so an exception from the notify service reaches the caller even though
        // audit failures do not.
        await _notify.AddAsync(AuditEntityTypeMap.ToEntityType(entry.EntityKey), entry.PrimaryKey, actionType, null, userName, cancellationToken).ConfigureAwait(false);
    }
}
