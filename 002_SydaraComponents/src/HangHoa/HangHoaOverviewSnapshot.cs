/*
 * Immutable result types holding one item's overview totals and lists, as built by LoadAsync.
 */
namespace Sydara.Components.HangHoa;

public sealed record HangHoaOverviewSnapshot(
    decimal TongDoanhSo,
    decimal TongSoLuong,
    int SoGiaoDich,
    decimal TongDoanhSoLe,
    decimal TongSoLuongLe,
    int SoGiaoDichLe,
    IReadOnlyList<HangHoaMonthlyRevenue> MonthlyRevenue,
    IReadOnlyList<HangHoaTopKhachHang> TopKhachHang,
    IReadOnlyList<HangHoaRecentSale> RecentSales);

/// <summary>
/// One entry per year and month that had sales.
/// </summary>
public sealed record HangHoaMonthlyRevenue(int Thang, int Nam, decimal DoanhSo);
