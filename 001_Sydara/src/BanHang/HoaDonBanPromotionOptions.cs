namespace Sydara.BanHang;

/// <summary>
/// Options passed to HoaDonBanPromotionApplier when applying item promotions.
/// Defaults are TRUE/GiaBan.
/// </summary>
public sealed record HoaDonBanPromotionOptions(
    bool QuanLyMultiDvt = true,
    string PriceColumnName = "GiaBan");
