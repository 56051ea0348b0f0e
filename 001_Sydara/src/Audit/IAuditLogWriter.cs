namespace Sydara.Audit;

/// <summary>Appends one change record to sys_AuditLog (read back by AuditList).</summary>
public interface IAuditLogWriter
{
    Task WriteAsync(AuditLogEntry entry, CancellationToken cancellationToken = default);
}
