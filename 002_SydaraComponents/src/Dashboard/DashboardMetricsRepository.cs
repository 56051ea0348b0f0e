/*
 * Reads dashboard metrics from SQL Server through Dapper, each comparing the current calendar
 * month with the previous one. LoadAllAsync sends three SELECTs in one batch over one connection
 * and reads their single rows, in order, into a DashboardMetricsSnapshot. The four per-metric
 * loaders each open their own connection and run one SELECT through a shared pair helper. Every
 * query is prefixed with MonthVars, so the SQL bodies depend on the variable names it declares,
 * and a missing row becomes zeros.
 */
namespace Sydara.Components.Dashboard;
#nullable enable
using Sydara.Initialize;
using Dapper;

internal static class DashboardMetricsRepository
{
    /// <summary>
    /// Passed as Dapper's commandTimeout on every command, in seconds.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;
    private const string MonthVars = """
        DECLARE @thisMonthStart date = DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1);
        DECLARE @lastMonthStart date = DATEADD(MONTH, -1, @thisMonthStart);
        """;

    public static async Task<DashboardMetricsSnapshot> LoadAllAsync(AppDatabase appDb)
    {
        await using var conn = appDb.CreateConnection("dashboard:metrics");
        await conn.OpenAsync();

        // Each SELECT scans only rows since @lastMonthStart and splits them with CASE into
        // this-month and last-month sums; ISNULL turns the NULL SUM of an empty set into 0. Rows
        // with a nonzero Huy are left out, and TRY_CONVERT makes a non-numeric TongTien NULL,
        // which SUM skips.
        var sql = $"""
            {MonthVars}
            SELECT
                TotalSalesThisMonth = ISNULL(SUM(CASE WHEN NgayLap >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                TotalSalesLastMonth = ISNULL(SUM(CASE WHEN NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart THEN 1 ELSE 0 END), 0),
                RevenueThisMonth = ISNULL(SUM(CASE WHEN NgayLap >= @thisMonthStart THEN TRY_CONVERT(decimal(18, 2), TongTien) ELSE 0 END), 0),
                RevenueLastMonth = ISNULL(SUM(CASE WHEN NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart THEN TRY_CONVERT(decimal(18, 2), TongTien) ELSE 0 END), 0)
            FROM dbo.S04T_HOADONBAN_INFO
            WHERE ISNULL(Huy, 0) = 0
              AND NgayLap >= @lastMonthStart;

            SELECT
                NewCustomersThisMonth = ISNULL(SUM(CASE WHEN NgayTao >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                NewCustomersLastMonth = ISNULL(SUM(CASE WHEN NgayTao >= @lastMonthStart AND NgayTao < @thisMonthStart THEN 1 ELSE 0 END), 0)
            FROM dbo.S00T_KhachHang
            WHERE NgayTao >= @lastMonthStart;

            SELECT
                ReturnsThisMonth = ISNULL(SUM(CASE WHEN NgayLap >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                ReturnsLastMonth = ISNULL(SUM(CASE WHEN NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart THEN 1 ELSE 0 END), 0)
            FROM dbo.S04T_PhieuTraHangKH_INFO
            WHERE ISNULL(Huy, 0) = 0
              AND NgayLap >= @lastMonthStart;
            """;

        using var multi = await conn.QueryMultipleAsync(
            new CommandDefinition(sql, commandTimeout: CommandTimeoutSeconds));

        // Reads must follow the order of the SELECTs in the batch; reordering either side would
        // bind a result set to the wrong record type.
        var sales = await multi.ReadSingleOrDefaultAsync<SalesMetricsRow>();
        var customers = await multi.ReadSingleOrDefaultAsync<CustomerMetricsRow>();
        var returns = await multi.ReadSingleOrDefaultAsync<ReturnsMetricsRow>();

        // Each metric falls back to zero on its own when its row is null.
        return new DashboardMetricsSnapshot(
            sales?.TotalSalesThisMonth ?? 0,
            sales?.TotalSalesLastMonth ?? 0,
            customers?.NewCustomersThisMonth ?? 0,
            customers?.NewCustomersLastMonth ?? 0,
            returns?.ReturnsThisMonth ?? 0,
            returns?.ReturnsLastMonth ?? 0,
            sales?.RevenueThisMonth ?? decimal.Zero,
            sales?.RevenueLastMonth ?? decimal.Zero);
    }

    public static Task<(int ThisMonth, int LastMonth)> LoadTotalSalesAsync(AppDatabase appDb) =>
        LoadIntPairAsync(appDb, "dashboard:metric:totalSales", """
            SELECT
                ThisMonth = ISNULL(SUM(CASE WHEN NgayLap >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                LastMonth = ISNULL(SUM(CASE WHEN NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart THEN 1 ELSE 0 END), 0)
            FROM dbo.S04T_HOADONBAN_INFO
            WHERE ISNULL(Huy, 0) = 0
              AND NgayLap >= @lastMonthStart
            """);

    public static Task<(int ThisMonth, int LastMonth)> LoadNewCustomersAsync(AppDatabase appDb) =>
        LoadIntPairAsync(appDb, "dashboard:metric:newCustomers", """
            SELECT
                ThisMonth = ISNULL(SUM(CASE WHEN NgayTao >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                LastMonth = ISNULL(SUM(CASE WHEN NgayTao >= @lastMonthStart AND NgayTao < @thisMonthStart THEN 1 ELSE 0 END), 0)
            FROM dbo.S00T_KhachHang
            WHERE NgayTao >= @lastMonthStart
            """);

    public static Task<(int ThisMonth, int LastMonth)> LoadReturnsAsync(AppDatabase appDb) =>
        LoadIntPairAsync(appDb, "dashboard:metric:returns", """
            SELECT
                ThisMonth = ISNULL(SUM(CASE WHEN NgayLap >= @thisMonthStart THEN 1 ELSE 0 END), 0),
                LastMonth = ISNULL(SUM(CASE WHEN NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart THEN 1 ELSE 0 END), 0)
            FROM dbo.S04T_PhieuTraHangKH_INFO
            WHERE ISNULL(Huy, 0) = 0
              AND NgayLap >= @lastMonthStart
            """);

    /// <summary>
    /// Unlike the count loaders, this one uses two scalar subqueries over the whole table, so each
    /// month's SUM is filtered independently; ISNULL still yields 0 for a month with no rows.
    /// </summary>
    public static Task<(decimal ThisMonth, decimal LastMonth)> LoadRevenueAsync(AppDatabase appDb) =>
        LoadDecimalPairAsync(appDb, "dashboard:metric:revenue", """
            SELECT
                ThisMonth = ISNULL((SELECT SUM(TRY_CONVERT(decimal(18,2), TongTien)) FROM dbo.S04T_HOADONBAN_INFO WHERE NgayLap >= @thisMonthStart AND ISNULL(Huy,0) = 0), 0),
                LastMonth = ISNULL((SELECT SUM(TRY_CONVERT(decimal(18,2), TongTien)) FROM dbo.S04T_HOADONBAN_INFO WHERE NgayLap >= @lastMonthStart AND NgayLap < @thisMonthStart AND ISNULL(Huy,0) = 0), 0)
            """);

    private static async Task<(int ThisMonth, int LastMonth)> LoadIntPairAsync(AppDatabase appDb, string connectionPurpose, string selectBody)
    {
        await using var conn = appDb.CreateConnection(connectionPurpose);
        await conn.OpenAsync();
        var row = await conn.QuerySingleOrDefaultAsync<IntPairRow>(
            new CommandDefinition(MonthVars + selectBody, commandTimeout: CommandTimeoutSeconds));
        return row is null ? (0, 0) : (row.ThisMonth, row.LastMonth);
    }

    /// <summary>
    /// Decimal counterpart of LoadIntPairAsync; a null row gives (0, 0).
    /// </summary>
    private static async Task<(decimal ThisMonth, decimal LastMonth)> LoadDecimalPairAsync(AppDatabase appDb, string connectionPurpose, string selectBody)
    {
        await using var conn = appDb.CreateConnection(connectionPurpose);
        await conn.OpenAsync();
        var row = await conn.QuerySingleOrDefaultAsync<DecimalPairRow>(
            new CommandDefinition(MonthVars + selectBody, commandTimeout: CommandTimeoutSeconds));
        return row is null ? (decimal.Zero, decimal.Zero) : (row.ThisMonth, row.LastMonth);
    }

    /// <summary>
    /// Parameter names must match the column aliases of the first SELECT in LoadAllAsync for Dapper
    /// to bind them.
    /// </summary>
    private sealed record SalesMetricsRow(
        int TotalSalesThisMonth,
        int TotalSalesLastMonth,
        decimal RevenueThisMonth,
        decimal RevenueLastMonth);

    private sealed record CustomerMetricsRow(int NewCustomersThisMonth, int NewCustomersLastMonth);

    private sealed record ReturnsMetricsRow(int ReturnsThisMonth, int ReturnsLastMonth);

    private sealed record IntPairRow(int ThisMonth, int LastMonth);

    private sealed record DecimalPairRow(decimal ThisMonth, decimal LastMonth);
}
