using System;

namespace Sydara.Audit;
/// <summary>
/// Đại diện cho một bản ghi audit trong bảng <c>sys_AuditLogs</c>.
/// </summary>
public sealed record AuditLogEntry
{
    /// <summary>Khóa thực thể (gom nhóm theo bảng hoặc module).</summary>
    public required string EntityKey { get; init; }

    /// <summary>Action chuẩn hóa.</summary>
    public required string Action { get; init; }

    /// <summary>Khóa chính tham chiếu phiếu, có thể null.</summary>
    public string PrimaryKey { get; init; }

    /// <summary>
    /// Version map cột master tại thời điểm ghi audit.
    /// </summary>
    public int MasterColumnMapVersion { get; init; } = 1;

    /// <summary>Version map cột detail.</summary>
    public int DetailColumnMapVersion { get; init; } = 1;

    /// <summary>JSON payload snapshot/diff – có thể chứa master + detail lines.</summary>
    public required string PayloadJson { get; init; }

    /// <summary>Người thực hiện thao tác.</summary>
    public string Actor { get; init; }

    /// <summary>Mã theo dõi request, dùng gom các bản ghi cùng một request.</summary>
    public string CorrelationId { get; init; }

    /// <summary>Địa chỉ IP của client.</summary>
    public string ClientIp { get; init; }

    /// <summary>Client UA.</summary>
    public string UserAgent { get; init; }

    /// <summary>Thời điểm ghi (UTC).</summary>
    public DateTime CreatedOnUtc { get; init; } = DateTime.UtcNow;
}
