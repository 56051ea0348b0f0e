/*
 * Renders an A4 PDF goods-issue slip and returns its bytes. The company name and address come from
 * a dictionary. Each master and detail field is the first non-blank value from a list of candidate
 * column keys. The page has a header, a customer block, a six-column item table, totals and three
 * signature captions. Dates and amounts are normalized where they parse and passed through
 * unchanged where they do not. QuestPDF draws the header on every page the content spans.
 */
namespace Sydara.Prints;

using System;
using System.Collections.Generic;
using System.Linq;
using Sydara.Schema;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

public static class MasterDetailPdfExport
{
    public static byte[] Build(
        string title,
        EntityRow masterRow,
        IReadOnlyList<EntityRow> detailRows,
        IReadOnlyDictionary<string, string> companyValues)
    {
        // Both settings are process-wide static values in QuestPDF, so they also apply to any
        // other document generated in the same process.
        QuestPDF.Settings.License = LicenseType.Community;
        if (System.Diagnostics.Debugger.IsAttached) QuestPDF.Settings.EnableDebugging = true;

        var companyName = First(companyValues, "CompanyName", "Company", "TenCongTy", "TenCT");
        var companyAddress = First(companyValues, "CompanyAddress", "Address", "DiaChi");

        // Each lookup takes the first key with non-blank text. For example, if ID2 is blank and
        // SoHoaDon is "HD01", the number shown is "HD01". If every key is blank, the label prints
        // with nothing after it.
        var soChungTu = First(masterRow, "ID2", "SoHoaDon", "SoChungTu");
        var ngayChungTu = FormatDate(First(masterRow, "NgayLap", "NgayCT", "NgayChungTu"));
        var tenKh = First(masterRow, "TenKH", "TenKhachHang");
        var diaChi = First(masterRow, "DiaChi");
        var dienThoai = First(masterRow, "DienThoai", "DienThoaiKH");
        var dienGiai = First(masterRow, "DienGiai");
        var tienHang = FormatMoney(First(masterRow, "TienHang"));
        var tienThue = FormatMoney(First(masterRow, "TienThue", "Vat"));
        var tienChietKhau = FormatMoney(First(masterRow, "TienCK", "TienCK2"));
        var tongTien = FormatMoney(First(masterRow, "TongTien", "ThanhTien"));

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(18);
                page.Size(PageSizes.A4);
                page.DefaultTextStyle(x => x.FontSize(10));

                // Company lines are drawn only when they have text, while the slip title always
                // appears.
                page.Header().Column(col =>
                {
                    if (!string.IsNullOrWhiteSpace(companyName))
                        col.Item().Text(companyName).Bold();

                    if (!string.IsNullOrWhiteSpace(companyAddress))
                        col.Item().Text(companyAddress).FontColor(Colors.Grey.Darken2);

                    col.Item()
                        .PaddingTop(4)
                        .AlignCenter()
                        .Text("Phiếu xuất kho bán hàng")
                        .Bold()
                        .FontSize(15);
                });

                page.Content().Column(col =>
                {
                    col.Spacing(4);

                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Tên khách hàng: " + tenKh);
                            c.Item().Text("Địa chỉ: " + diaChi);
                            c.Item().Text("Số điện thoại: " + dienThoai);
                            c.Item().Text("Diễn giải: " + dienGiai);
                        });

                        // The ID and date block sizes to its content but is capped at 200 points
                        // wide, and the customer column takes the rest of the row.
                        r.AutoItem().MaxWidth(200).Column(c =>
                        {
                            c.Item().Text("ID: " + soChungTu);
                            c.Item().Text("Ngày: " + ngayChungTu);
                        });
                    });

                    col.Item().PaddingTop(4).Table(t =>
                    {
                        // The sequence-number column has a fixed 28 points. The remaining width is
                        // split 1 : 2.2 : 0.9 : 0.8 : 1.2 (6.1 in total), so the item-name column
                        // gets about 36% of it.
                        t.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(28);
                            c.RelativeColumn();
                            c.RelativeColumn(2.2f);
                            c.RelativeColumn(0.9f);
                            c.RelativeColumn(0.8f);
                            c.RelativeColumn(1.2f);
                        });

                        t.Header(h =>
                        {
                            HeaderCell(h.Cell(), "STT");
                            HeaderCell(h.Cell(), "Mã hàng");
                            HeaderCell(h.Cell(), "Tên hàng");
                            HeaderCell(h.Cell(), "Số lượng");
                            HeaderCell(h.Cell(), "Dvt");
                            HeaderCell(h.Cell(), "Ghi chú");
                        });

                        // Table cells fill row by row in column order, so each iteration must add
                        // exactly six cells to match the six columns. Adding or dropping one would
                        // shift every later cell into the wrong column. STT numbering starts at 1.
                        for (int i = 0; i < detailRows.Count; i++)
                        {
                            var row = detailRows[i];
                            BodyCell(t, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), center: true);
                            BodyCell(t, First(row, "MaHang", "MaBienThe"));
                            BodyCell(t, First(row, "TenHang2", "TenHang"));
                            // Quantity is printed as raw text, without the money formatting used
                            // for the totals.
                            BodyCell(t, First(row, "SoLuong"), center: true);
                            BodyCell(t, First(row, "MaDVT", "DVT"));
                            BodyCell(t, First(row, "GhiChu", "Note"));
                        }
                    });

                    // The totals come from master fields, not from summing the detail rows.
                    col.Item().PaddingTop(6).AlignRight().Column(c =>
                    {
                        c.Item().Text("Cộng tiền hàng: " + tienHang);
                        c.Item().Text("Tiền chiết khấu: " + tienChietKhau);
                        c.Item().Text("Tiền thuế: " + tienThue);
                        c.Item().Text("Tổng tiền thanh toán: " + tongTien).Bold();
                    });

                    col.Item().PaddingTop(10).Row(r =>
                    {
                        r.RelativeItem().AlignCenter().Text("Người lập phiếu");
                        r.RelativeItem().AlignCenter().Text("Người giao hàng");
                        r.RelativeItem().AlignCenter().Text("Người nhận hàng");
                    });
                });
            });
        });

        return document.GeneratePdf();
    }

    private static void HeaderCell(IContainer cell, string text) =>
        cell.Background(Colors.Grey.Lighten3)
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Padding(3)
            .Text(text)
            .SemiBold();

    private static void BodyCell(TableDescriptor t, string text, bool center = false)
    {
        var cell = t.Cell()
            .BorderBottom(1)
            .BorderColor(Colors.Grey.Lighten2)
            .Padding(3);
        // The discard is needed because a conditional expression cannot stand alone as a
        // statement.
        _ = center
            ? cell.AlignCenter().Text(text)
            : cell.Text(text);
    }

    /// <summary>
    /// Whitespace-only values count as missing, so the search continues to the next key.
    /// </summary>
    private static string First(EntityRow row, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = row.GetValue(k, "");
            if (!string.IsNullOrWhiteSpace(v))
                return v;
        }
        return "";
    }

    /// <summary>
    /// Key case sensitivity depends on the comparer of the dictionary passed in.
    /// </summary>
    private static string First(IReadOnlyDictionary<string, string> row, params string[] keys)
    {
        foreach (var k in keys)
            if (row.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                return v;
        return "";
    }

    /// <summary>
    /// Parsing uses the current culture, so day and month order follows the machine's settings. Any
    /// time part is dropped, and text that does not parse is returned unchanged.
    /// </summary>
    private static string FormatDate(string raw)
    {
        if (DateTime.TryParse(raw, out var d))
            return d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// Invariant parsing, without group separators, is tried before current culture, so "1234.5"
    /// reads as 1234.5 and a comma-decimal "1234,5" falls to the current culture; the
    /// result is rounded with thousands separators, e.g. 1234.5 becomes "1,234" under banker's
    /// rounding. Text that does not parse is returned unchanged.
    /// </summary>
    private static string FormatMoney(string raw)
    {
        // Any also accepts parentheses and exponents. For example, "(1500)" reads as -1500 and
        // prints as "-1,500". An empty string fails both parses and comes back empty.
        if (decimal.TryParse(raw,
                System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture,
                out var m) ||
            decimal.TryParse(raw,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture,
                out m))
        {
            return m.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }
        return raw;
    }
}
