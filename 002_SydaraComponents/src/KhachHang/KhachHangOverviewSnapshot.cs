/*
 * Immutable positional records that bundle decimal amounts, their paired counts and read-only
 * lists into one snapshot value.
 */
using System;
using System.Collections.Generic;

namespace Sydara.Components.KhachHang;

/// <summary>
/// Record equality compares list properties by reference, so two snapshots with equal list contents
/// but different list instances are unequal.
/// </summary>
public sealed record KhachHangOverviewSnapshot(
    decimal TongDoanhSo,
    int SoGiaoDichDoanhSo,
    decimal TongDaThu,
    int SoGiaoDichThu,
    decimal ConNo,
    int SoGiaoDichConNo,
    int SoDonHang,
    IReadOnlyList<KhachHangMonthlyRevenue> MonthlyRevenue,
    IReadOnlyList<KhachHangTopItem> TopItems,
    IReadOnlyList<KhachHangDebtByDocument> DebtByDocuments,
    IReadOnlyList<KhachHangRecentTransaction> RecentTransactions);

public sealed record KhachHangMonthlyRevenue(int Thang, int Nam, decimal DoanhSo);

public sealed record KhachHangTopItem(string MaHang, string TenHang, decimal DoanhSo);

/// <summary>
/// NgayLap is nullable, so a document may have no date.
/// </summary>
public sealed record KhachHangDebtByDocument(
    string SoPhieuNhap,
    DateTime? NgayLap,
    string MaKH,
    string DienGiai,
    decimal SoTienHD,
    decimal DaThanhToan,
    decimal ConLai,
    string Id);
