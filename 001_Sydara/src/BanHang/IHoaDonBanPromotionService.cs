/*
 * Fetches promotion programs for a date, an optional maKh and a language; a returned program then
 * goes, with context and options, to ApplyProgramAsync.
 */
namespace Sydara.BanHang;

public interface IHoaDonBanPromotionService
{
    Task<IReadOnlyList<ChuongTrinhKhuyenMaiPick>> FetchProgramsAsync(DateTime ngayLap, string? maKh, string language, CancellationToken cancellationToken = default);
    Task ApplyProgramAsync(ChuongTrinhKhuyenMaiPick program, MasterPromotionApplyContext context, HoaDonBanPromotionOptions options, CancellationToken cancellationToken = default);
}
