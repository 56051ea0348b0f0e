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

        SetIfBlank(master, "NgayHT", DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        SetIfBlank(master, "TongTienHangVaDV", Number(master.GetDecimal("TienHang") ?? tongTien));
        SetIfBlank(master, "TongTienPhaiTra", Number(tongTien));
        SetIfBlank(master, "TongTienBangChu", NumberToTextConverter.ConvertToText(tongTien));
        SetIfBlank(master, "TienBangChu", NumberToTextConverter.ConvertToText(tongTien));
        SetIfBlank(master, "TienPhaiThu", Number(coNoCu));
        SetIfBlank(master, "TienPhaiThuBangChu", NumberToTextConverter.ConvertToText(coNoCu));
        SetIfBlank(master, "TongTienCoNoCu", Number(coNoCu));
        SetIfBlank(master, "TongTienCoNoCuBangChu", NumberToTextConverter.ConvertToText(coNoCu));
    }

    private static string Number(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static void SetIfBlank(EntityRow row, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(row.GetValue(key, "")))
            row[key] = value;
    }
}
