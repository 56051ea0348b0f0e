/*
 * Declares data shapes with no behavior: one public positional record, four internal row classes
 * whose properties can only be set during initialization, and one public state class whose members
 * mostly stay settable.
 */
using System;
using System.Collections.Generic;
using Sydara.Schema;

namespace Sydara.Components.KhachHang;

/// <summary>
/// Has the same members, types and order as RecentTransactionRow, so it can be built from a row
/// positionally; as a record it compares by value.
/// </summary>
public sealed record KhachHangRecentTransaction(
    DateTime? NgayLap,
    string? NguoiNop,
    string? HinhThucTT,
    string? DienGiai,
    string? SoPhieu,
    string? LoaiPhieu,
    string? LoaiCT,
    decimal TienHangPhaiThu,
    string Id);

internal sealed class MonthlyRevenueRow
{
    public int Thang { get; init; }
    public int Nam { get; init; }
    public decimal DoanhSo { get; init; }
}

internal sealed class TopItemRow
{
    /// <summary>
    /// Empty-string defaults keep these non-nullable strings from being null when an initializer
    /// leaves them unset.
    /// </summary>
    public string MaHang { get; init; } = "";
    public string TenHang { get; init; } = "";
    public decimal DoanhSo { get; init; }
}

internal sealed class RecentTransactionRow
{
    public DateTime? NgayLap { get; init; }
    public string? NguoiNop { get; init; }
    public string? HinhThucTT { get; init; }
    public string? DienGiai { get; init; }
    public string? SoPhieu { get; init; }
    public string? LoaiPhieu { get; init; }
    public string? LoaiCT { get; init; }
    public decimal TienHangPhaiThu { get; init; }
    /// <summary>
    /// null! lets this non-nullable string compile without a default, so it stays null if an
    /// initializer omits it.
    /// </summary>
    public string Id { get; init; } = null!;
}

internal sealed class DebtByDocumentRow
{
    public string SoPhieuNhap { get; init; } = "";
    public DateTime? NgayLap { get; init; }
    public decimal SoTienHD { get; init; }
    public decimal DaThanhToan { get; init; }
    public decimal ConLai { get; init; }
    public string MaKH { get; init; } = "";
    public string DienGiai { get; init; } = "";
}

/// <summary>
/// Columns and Rows start as empty arrays rather than null, and every member except Definition can
/// be reassigned as the state changes.
/// </summary>
public sealed class KhachHangRelatedTabState
{
    public EntityRelatedTabDefinition Definition { get; init; } = null!;
    public IReadOnlyList<EntityColumn> Columns { get; set; } = Array.Empty<EntityColumn>();
    public IReadOnlyList<EntityRow> Rows { get; set; } = Array.Empty<EntityRow>();
    public bool Loading { get; set; }
    public bool Loaded { get; set; }
    public bool HasMissingFilterValue { get; set; }
    public string? Error { get; set; }
}
