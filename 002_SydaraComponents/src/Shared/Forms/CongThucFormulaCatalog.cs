/*
 * Supplies fixed, built-in formula choices per document type. GetBuiltInOptions normalises the
 * entity key and picks one of four builders, each returning a one-item array made by Opt. The
 * formula strings are display text only; nothing here evaluates them.
 */
using System.Collections.Generic;

namespace Sydara.Components.Shared.Forms
{
  public static class CongThucFormulaCatalog
  {
    /// <summary>
    /// The key is trimmed and lower-cased, so ' HoaDonLe ' selects BanLeTraHang with GiaBan as the
    /// price column, while 'donhangban' selects BanMuaChung with DonGia. A null or unknown key
    /// gives an empty array, never null.
    /// </summary>
    public static IReadOnlyList<DropdownEditorOption> GetBuiltInOptions(string entityKey)
    {
      var key = (entityKey ?? "").Trim().ToLowerInvariant();
      return key switch
      {
        "hoadonban" => HoaDonBanBanSi(),
        "hoadonle" or "trahangban" => BanLeTraHang("GiaBan"),
        "hoadonmua" or "trahangmua" or "donhangban" or "donhangmua" => BanMuaChung("DonGia"),
        "chuyenkho" or "xuatkho" or "nhapkho" => Kho(),
        _ => System.Array.Empty<DropdownEditorOption>()
      };
    }

    /// <summary>
    /// The expression is passed as both the first and third constructor arguments and the title as
    /// the second. The extra fields repeat both under Expression and Title, with field names
    /// matched without regard to case.
    /// </summary>
    private static DropdownEditorOption Opt(string expression, string title)
    {
      var extra = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
      {
        ["Expression"] = expression,
        ["Title"] = title
      };
      return new DropdownEditorOption(expression, title, expression, null, extra);
    }

    /// <summary>
    /// Differs from the other sale builders by adding Num4 and Num5 to ThanhTien and a GiaTruoc
    /// step.
    /// </summary>
    private static DropdownEditorOption[] HoaDonBanBanSi() =>
    [
      Opt(
        "TienHang = SoLuong × GiaBan; " +
        "TienCK = TienHang × CK / 100; " +
        "CK suy ngược từ TienCK; " +
        "TienCK2 = TienHang × CK2 / 100; " +
        "TienVAT = TyLeVAT × (TienHang − TienCK − TienCK2) / 100; " +
        "ThanhTien = TienHang − TienCK − TienCK2 + TienVAT + ThanhTienGC + ThanhTienDV + ThanhTienCP + Num4 + Num5; " +
        "GiaTruoc = GiaBan",
        "Bán sỉ — CK, VAT, GC/DV/CP, Num4/5"),
    ];

    /// <summary>
    /// priceCol is spliced only into the TienHang term; apart from the title, the text matches
    /// BanMuaChung.
    /// </summary>
    private static DropdownEditorOption[] BanLeTraHang(string priceCol) =>
    [
      Opt(
        "TienHang = SoLuong × " + priceCol + "; " +
        "TienCK = TienHang × CK / 100; " +
        "CK suy ngược từ TienCK; " +
        "TienCK2 = TienHang × CK2 / 100; " +
        "TienVAT = TyLeVAT × (TienHang − TienCK − TienCK2) / 100; " +
        "ThanhTien = TienHang − TienCK − TienCK2 + TienVAT + ThanhTienGC + ThanhTienDV + ThanhTienCP",
        "Bán lẻ / trả hàng — CK + VAT"),
    ];

    private static DropdownEditorOption[] BanMuaChung(string priceCol) =>
    [
      Opt(
        "TienHang = SoLuong × " + priceCol + "; " +
        "TienCK = TienHang × CK / 100; " +
        "CK suy ngược từ TienCK; " +
        "TienCK2 = TienHang × CK2 / 100; " +
        "TienVAT = TyLeVAT × (TienHang − TienCK − TienCK2) / 100; " +
        "ThanhTien = TienHang − TienCK − TienCK2 + TienVAT + ThanhTienGC + ThanhTienDV + ThanhTienCP",
        "Mua / ĐHB — CK + VAT"),
    ];

    /// <summary>
    /// Warehouse entries get a single cost-based line, SoLuong × GiaVon, with no discount or VAT
    /// terms.
    /// </summary>
    private static DropdownEditorOption[] Kho() =>
    [
      Opt("ThanhTien = SoLuong × GiaVon", "Kho — thành tiền"),
    ];
  }
}
