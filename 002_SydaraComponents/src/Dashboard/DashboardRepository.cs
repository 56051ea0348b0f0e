/*
 * Reads dashboard figures from the SQL Server database through Dapper: recent sales orders, the
 * five best-selling products of the current year, and revenue per month for a chosen year. Each
 * load method opens its own connection from AppDatabase under a tag name, runs one SQL constant
 * with a 30-second timeout and buffered reading, and returns the rows as a list. The records and
 * the row class give the shapes Dapper fills, matching result columns to properties by name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Sydara.Components.Dashboard;

public sealed record DashboardMetricsSnapshot(
    int TotalSalesThisMonth,
    int TotalSalesLastMonth,
    int NewCustomersThisMonth,
    int NewCustomersLastMonth,
    int ReturnsThisMonth,
    int ReturnsLastMonth,
    decimal RevenueThisMonth,
    decimal RevenueLastMonth);

public sealed record DashboardChartPeriodOption(string Value, string Label);
/// <summary>
/// Month comes from MONTH() and runs from 1 to 12; months without invoices produce no row, so the
/// list can hold fewer than twelve entries.
/// </summary>
public sealed record DashboardMonthRevenue(int Month, decimal Revenue);
public sealed record DashboardTopProduct(string ProductName, double TotalQty);

/// <summary>
/// Settable properties let Dapper map the query's column aliases onto this row by name.
/// </summary>
public sealed class DashboardOrderRow
{
    public string ProductName { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string OrderId { get; set; } = "";
    public DateTime OrderDate { get; set; }
    public string Customer { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public int ItemCount { get; set; }
    public decimal Total { get; set; }
}

internal static class DashboardRepository
{
    /// <summary>
    /// Shared by all three queries; a query running longer than this fails with a timeout
    /// exception.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;

    // Recent orders — DonDatHangBan_INFO + customer
    public const string SelectRecentDonHangBan = """
        SELECT TOP (@take)
            ProductName = ISNULL(m.TenHD, N''),
            ImageUrl = CAST(NULL AS nvarchar(512)),
            OrderId = ISNULL(m.ID2, N''),
            OrderDate = ISNULL(m.NgayLap, GETDATE()),
            Customer = ISNULL(kh.TenKH_V, ISNULL(m.MaKH, N'')),
            Category = N'Đơn hàng bán',
            Status = m.TrangThaiCT,
            ItemCount = 0,
            Total = TRY_CONVERT(decimal(18, 2), ISNULL(m.TongTien, 0))
        FROM dbo.S04T_DonDatHangBan_INFO m
        LEFT JOIN dbo.S00T_KhachHang kh ON kh.MaKH = m.MaKH
        WHERE ISNULL(m.Huy, 0) = 0
        ORDER BY m.NgayLap DESC, m.ID1 DESC
        """;

    // Top products this year — HOADONBAN_ITEM + HOADONBAN_INFO
    public const string SelectTopProducts = """
        SELECT TOP 5
            ProductName = ISNULL(NULLIF(i.TenHang2, ''), i.MaHang),
            TotalQty    = SUM(ISNULL(i.SoLuong, 0))
        FROM dbo.S04T_HOADONBAN_ITEM i
        JOIN dbo.S04T_HOADONBAN_INFO m ON m.ID1 = i.ID1
        WHERE YEAR(m.NgayLap) = YEAR(GETDATE())
          AND ISNULL(m.Huy, 0) = 0
          AND ISNULL(i.MaHang, '') <> ''
        GROUP BY i.MaHang, i.TenHang2
        ORDER BY TotalQty DESC
        """;

    // Revenue by month — HOADONBAN_INFO
    public const string SelectRevenueByMonth = """
        SELECT Month  = MONTH(NgayLap),
               Revenue = SUM(ISNULL(TRY_CONVERT(decimal(18,2), TongTien), 0))
        FROM dbo.S04T_HOADONBAN_INFO
        WHERE YEAR(NgayLap) = @year AND ISNULL(Huy, 0) = 0
        GROUP BY MONTH(NgayLap)
        ORDER BY Month
        """;

    /// <summary>
    /// Returns up to take orders, newest NgayLap first with ID1 breaking ties, leaving out orders
    /// whose Huy is set; the left join keeps orders with no matching customer, and Customer then
    /// falls back to MaKH.
    /// </summary>
    public static async Task<IReadOnlyList<DashboardOrderRow>> LoadRecentDonHangBanAsync(
        AppDatabase appDb, int take)
    {
        await using var conn = appDb.CreateConnection("dashboard:recentDonHangBan");
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<DashboardOrderRow>(
            new CommandDefinition(SelectRecentDonHangBan,
                new { take },
                commandTimeout: CommandTimeoutSeconds,
                flags: CommandFlags.Buffered));
        // Buffered reading pulls every row before the connection is disposed at method exit, so
        // the returned list stays usable.
        return rows.AsList();
    }

    /// <summary>
    /// Grouping on both MaHang and TenHang2 lists one product code under two different names as two
    /// separate rows; the year is taken from the database server's clock.
    /// </summary>
    public static async Task<IReadOnlyList<DashboardTopProduct>> LoadTopProductsAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("dashboard:topProducts");
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<DashboardTopProduct>(
            new CommandDefinition(SelectTopProducts,
                commandTimeout: CommandTimeoutSeconds,
                flags: CommandFlags.Buffered));
        return rows.AsList();
    }

    /// <summary>
    /// A TongTien value that cannot convert counts as 0, so two March invoices of 100 and 250.50
    /// yield (3, 350.50).
    /// </summary>
    public static async Task<IReadOnlyList<DashboardMonthRevenue>> LoadRevenueByMonthAsync(
        AppDatabase appDb, int year)
    {
        await using var conn = appDb.CreateConnection("dashboard:revenueTrend");
        await conn.OpenAsync();
        var rows = await conn.QueryAsync<DashboardMonthRevenue>(
            new CommandDefinition(SelectRevenueByMonth, new { year },
                commandTimeout: CommandTimeoutSeconds,
                flags: CommandFlags.Buffered));
        return rows.AsList();
    }
}
