/*
 * Defines the result shapes for customer-level summaries of an item: two public records for
 * callers, and internal row classes whose settable properties receive query columns by name.
 * RecentSaleRow keeps SoLuong and ThanhTien nullable while HangHoaRecentSale requires values, so
 * converting a row into the record must pick a value when the column is NULL.
 */
using System.Data.Common;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.HangHoa;

public sealed record HangHoaTopKhachHang(string MaKH, string TenKH, decimal DoanhSo);

public sealed record HangHoaRecentSale(
    DateTime? NgayLap,
    string? MaChungTu,
    string? MaKH,
    string? TenKH,
    decimal SoLuong,
    string? MaDVT,
    decimal ThanhTien,
    string? Id1);

/// <summary>
/// Holds one DoanhSo total per Thang and Nam pair.
/// </summary>
internal sealed class MonthlyRow
{
    public int Thang { get; init; }
    public int Nam { get; init; }
    public decimal DoanhSo { get; init; }
}

internal sealed class TopKhachHangRow
{
    public string MaKH { get; init; } = "";
    public string TenKH { get; init; } = "";
    public decimal DoanhSo { get; init; }
}

internal sealed class RecentSaleRow
{
    public DateTime? NgayLap { get; init; }
    public string? MaChungTu { get; init; }
    public string? MaKH { get; init; }
    public string? TenKH { get; init; }
    public decimal? SoLuong { get; init; }
    public string? MaDVT { get; init; }
    public decimal? ThanhTien { get; init; }
    public string? Id1 { get; init; }
}
