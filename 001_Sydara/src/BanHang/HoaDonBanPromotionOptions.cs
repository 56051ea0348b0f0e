namespace Sydara.BanHang;

/// <summary>
/// Options passed to HoaDonBanPromotionApplier when applying item promotions.
/// Defaults are FALSE/GiaBan/TRUE. PatchMoneyAfterQtyChange recomputes TienHang and ThanhTien of a
/// promotion line whose quantity the gift branch replaced.
/// </summary>
public sealed record HoaDonBanPromotionOptions(
    bool PatchMoneyAfterQtyChange = false,
    string PriceColumnName = "GiaBan",
    bool QuanLyMultiDvt = true);
