using System.Globalization;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// Fills the computed master fields that print and Excel layouts may use (see
/// <see cref="DesignerExportFieldCatalog"/>): print date, totals with old debt, and amounts in
/// Vietnamese words. Values the row already carries are kept.
/// </summary>
public static class MasterExportFieldEnricher
{
    public static void Apply(string entityKey, EntityRow master, AppDatabase appDb)
    {
        if (master is null) return;
        var tongTien = master.GetDecimal("TongTien") ?? master.GetDecimal("ThanhTien") ?? 0m;
        var noCu = master.GetDecimal("NoCu") ?? 0m;
        var coNoCu = tongTien + noCu;

        Set(master, "NgayHT", DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        Set(master, "TongTienHangVaDV", Number(master.GetDecimal("TienHang") ?? tongTien));
        Set(master, "TongTienPhaiTra", Number(tongTien));
        Set(master, "TongTienBangChu", NumberToTextConverter.ConvertToText(tongTien));
        Set(master, "TienBangChu", NumberToTextConverter.ConvertToText(tongTien));
        Set(master, "TienPhaiThu", Number(coNoCu));
        Set(master, "TienPhaiThuBangChu", NumberToTextConverter.ConvertToText(coNoCu));
        Set(master, "TongTienCoNoCu", Number(coNoCu));
        Set(master, "TongTienCoNoCuBangChu", NumberToTextConverter.ConvertToText(coNoCu));
    }

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static void Set(EntityRow row, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(row.GetValue(key, "")))
            row[key] = value;
    }
}
