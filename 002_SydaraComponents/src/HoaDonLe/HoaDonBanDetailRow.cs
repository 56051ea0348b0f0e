/*
 * Holds one sale-invoice detail line and keeps its money fields consistent: TienHang is SoLuong
 * times GiaBan rounded to 2 decimals, and ThanhTien is TienHang minus TienCk2, floored at zero.
 * FromEntityRow loads a line from a stored row, keeping any stored totals and computing only the
 * ones that are missing. FromGallery builds a new line and computes both totals through
 * RecalculateAmounts, which always refreshes ThanhTien after TienHang.
 */
using Sydara.Schema;
using System;

namespace Sydara.Components.HoaDonLe;

/// <summary>Một dòng chi tiết hóa đơn bán.</summary>
public sealed class HoaDonBanDetailRow
{
    /// <summary>Giá trị PK chi tiết.</summary>
    public string DetailPk { get; set; } = "";
    public string MaBienThe { get; set; } = "";
    public string MaHang { get; set; } = "";
    public string TenHang2 { get; set; } = "";
    public string MaDVT { get; set; } = "";
    public decimal SoLuong { get; set; } = 1;

    /// <summary>Giá bán.</summary>
    public decimal GiaBan { get; set; }
    public decimal TienHang { get; set; }
    public decimal Ck2 { get; set; }
    /// <summary>
    /// Ck2 is carried along but plays no part in either recalculation; only this amount is
    /// subtracted.
    /// </summary>
    public decimal TienCk2 { get; set; }
    public decimal ThanhTien { get; set; }

    public void RecalculateAmounts()
    {
        // Rounds half away from zero, e.g. 3 × 1.255 = 3.765 becomes 3.77.
        TienHang = Math.Round(SoLuong * GiaBan, 2, MidpointRounding.AwayFromZero);
        RecalculateThanhTienFromDiscount();
    }

    public void RecalculateThanhTienFromDiscount()
    {
        // The floor turns a discount larger than the goods amount, e.g. 100 − 120, into 0 rather
        // than −20.
        ThanhTien = Math.Max(0, TienHang - TienCk2);
    }

    public static HoaDonBanDetailRow FromEntityRow(EntityRow r, string detailPkColumn)
    {
        var sl = r.GetDecimal("SoLuong");
        var gb = r.GetDecimal("GiaBan") ?? 0m;
        // A missing, zero or negative stored quantity becomes 0.001, so the loaded line always has
        // a positive quantity.
        var qty = sl.HasValue && sl.Value > 0 ? sl.Value : 0.001m;
        var th = r.GetDecimal("TienHang");
        var tt = r.GetDecimal("ThanhTien");
        var computedTh = Math.Round(qty * gb, 2, MidpointRounding.AwayFromZero);
        // Stored totals win over computed ones, so after loading TienHang may differ from qty ×
        // price; only a null value is recomputed.
        var tienHang = th ?? computedTh;
        var ck2 = r.GetDecimal("CK2") ?? 0m;
        var tienCk2 = r.GetDecimal("TienCK2") ?? 0m;
        var thanhTien = tt ?? Math.Max(0, tienHang - tienCk2);

        // Without a configured PK column the line gets an empty DetailPk.
        var pk = string.IsNullOrWhiteSpace(detailPkColumn)
            ? ""
            : (r.GetValue(detailPkColumn, "") ?? "").Trim();

        return new HoaDonBanDetailRow
        {
            DetailPk = pk,
            MaBienThe = r.GetValue("MaBienThe", ""),
            MaHang = r.GetValue("MaHang", ""),
            TenHang2 = r.GetValue("TenHang2", ""),
            MaDVT = r.GetValue("MaDVT", ""),
            SoLuong = qty,
            GiaBan = gb,
            TienHang = tienHang,
            Ck2 = ck2,
            TienCk2 = tienCk2,
            ThanhTien = thanhTien,
        };
    }

    /// <summary>Dòng mới từ mã, tên, số lượng và đơn giá.</summary>
    public static HoaDonBanDetailRow FromGallery(string code, string name, decimal qty, decimal unitPrice)
    {
        var line = new HoaDonBanDetailRow
        {
            MaBienThe = code,
            MaHang = code,
            TenHang2 = name,
            MaDVT = "",
            SoLuong = qty,
            GiaBan = unitPrice,
        };
        // The discount stays zero here, so ThanhTien comes out equal to TienHang.
        line.RecalculateAmounts();
        return line;
    }
}
