/*
 * Fetches the promotion programs valid for a customer and date, and applies a chosen one to an
 * invoice held in memory. Each public call opens its own SQL connection, tagged for query logging,
 * and runs stored procedures through Dapper. Rows come back as dynamic objects and are normalized
 * by HoaDonBanPromotionApplier before they are read. ApplyProgramAsync picks one of three branches
 * by program type. Each branch calls its own procedure and hands the rows to the matching applier
 * method together with the context or its parts.
 */
using System.Data;
using System.Globalization;
using Sydara.Initialize;
using Sydara.QueryExecutor;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.BanHang;

/// <summary>
/// Dapper-backed promotion query + apply.
/// </summary>
public sealed class HoaDonBanPromotionService : IHoaDonBanPromotionService
{
    private readonly AppDatabase _appDb;
    private readonly ILogger<HoaDonBanPromotionService> _log;

    public HoaDonBanPromotionService(AppDatabase appDb, ILogger<HoaDonBanPromotionService> log)
    {
        _appDb = appDb;
        _log = log;
    }

    public async Task<IReadOnlyList<ChuongTrinhKhuyenMaiPick>> FetchProgramsAsync(
        DateTime ngayLap,
        string maKh,
        string language,
        CancellationToken cancellationToken = default)
    {
        await using var conn = CreateConnection("FetchProgramsAsync");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // The date is sent as invariant month/day/year text with the time dropped, so the text
        // does not depend on the current thread culture.
        var ngayLapParam = ngayLap.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        var rows = await conn.QueryAsync(
                "S07F_LayChuongTrinhKM",
                new { MaKH = maKh ?? "", NgayLap = ngayLapParam, Lang = language },
                commandType: CommandType.StoredProcedure,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var result = new List<ChuongTrinhKhuyenMaiPick>();
        // Rows that cannot be mapped, or whose ID1 is blank, are skipped, so the result holds only
        // programs that can be passed back to ApplyProgramAsync.
        foreach (var row in rows)
        {
            var dict = HoaDonBanPromotionApplier.MapToPromoDict(row);
            if (dict is null) continue;
            var pr = new PromoDictRow(dict);
            var id1 = pr.Text("ID1").Trim();
            if (string.IsNullOrWhiteSpace(id1)) continue;
            result.Add(new ChuongTrinhKhuyenMaiPick(
                Id1: id1,
                LoaiKMai: pr.Text("LoaiKMai").Trim(),
                Id2: pr.Text("ID2"),
                TenKmV: pr.Text("TenKM_V")));
        }
        return result;
    }

    public async Task ApplyProgramAsync(
        ChuongTrinhKhuyenMaiPick program,
        MasterPromotionApplyContext context,
        HoaDonBanPromotionOptions options,
        CancellationToken cancellationToken = default)
    {
        // A blank type returns before any connection is opened. Type names match ignoring case and
        // surrounding spaces.
        var loaiRaw = program.LoaiKMai.Trim();
        if (string.IsNullOrWhiteSpace(loaiRaw)) return;

        await using var conn = CreateConnection("ApplyProgramAsync");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        if (string.Equals(loaiRaw, "KMHoaDon", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyKmHoaDonAsync(conn, program, context, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (string.Equals(loaiRaw, "KMMaHang", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyKmMaHangAsync(conn, program, context, options, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (string.Equals(loaiRaw, "KMTangHang", StringComparison.OrdinalIgnoreCase))
        {
            await ApplyKmTangHangAsync(conn, program, context, options, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Unknown types are only logged; the connection is already open and is disposed on return.
        _log.LogInformation("Unhandled promotion LoaiKMai={Loai} for KM {Id}", loaiRaw, program.Id1);
    }

    /// <summary>
    /// Prefixing gives tags such as "hdb-promo-FetchProgramsAsync" for each query.
    /// </summary>
    private SqlConnection CreateConnection(string queryLogTag) => _appDb.CreateConnection($"hdb-promo-{queryLogTag}");

    private async Task ApplyKmHoaDonAsync(
        SqlConnection conn,
        ChuongTrinhKhuyenMaiPick program,
        MasterPromotionApplyContext context,
        CancellationToken ct)
    {
        // An invoice-level discount needs a positive goods total. With zero or a negative total,
        // the procedure is not called and the master row stays as it is.
        var tienHang = HoaDonBanPromotionApplier.ResolveTienHang(context.Master, context.DetailRows);
        if (tienHang <= 0m) return;

        // The total is sent as a double, so the procedure receives a floating-point value rather
        // than a decimal.
        var tienD = (double)tienHang;
        var raw = await conn.QueryAsync(
                "S07S_TinhChietKhauHoaDon",
                new { MaKM_In = program.Id1, TienHang = tienD },
                commandType: CommandType.StoredProcedure,
                cancellationToken: ct)
            .ConfigureAwait(false);

        var rows = HoaDonBanPromotionApplier.ToPromoRows(raw);
        HoaDonBanPromotionApplier.ApplyKmHoaDon(context.Master, rows);
    }

    private async Task ApplyKmMaHangAsync(
        SqlConnection conn,
        ChuongTrinhKhuyenMaiPick program,
        MasterPromotionApplyContext context,
        HoaDonBanPromotionOptions options,
        CancellationToken ct)
    {
        // The item codes of the current detail rows are joined into one parameter, so a single
        // call returns discounts for just those items.
        var joinMh = HoaDonBanPromotionApplier.BuildMaHangJoinParameter(context.DetailRows);
        var raw = await conn.QueryAsync(
                "S07S_LayChietKhauHangHoa",
                new { MaKM_In = program.Id1, MaMH_In = joinMh },
                commandType: CommandType.StoredProcedure,
                cancellationToken: ct)
            .ConfigureAwait(false);

        var rows = HoaDonBanPromotionApplier.ToPromoRows(raw);
        HoaDonBanPromotionApplier.ApplyKmMaHang(context.DetailRows, rows, options);
    }

    private static async Task ApplyKmTangHangAsync(
        SqlConnection conn,
        ChuongTrinhKhuyenMaiPick program,
        MasterPromotionApplyContext ctx,
        HoaDonBanPromotionOptions options,
        CancellationToken ct)
    {
        // Gift promotions send only the program id. The whole context, including the
        // AppendDetailRow callback, goes to the applier rather than just the detail rows.
        var raw = await conn.QueryAsync(
                "S07S_LayChietKhauHangTangHang",
                new { MaKM_In = program.Id1 },
                commandType: CommandType.StoredProcedure,
                cancellationToken: ct)
            .ConfigureAwait(false);

        var rows = HoaDonBanPromotionApplier.ToPromoRows(raw);
        HoaDonBanPromotionApplier.ApplyKmTangHang(ctx, rows, options);
    }
}
