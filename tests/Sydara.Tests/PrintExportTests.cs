/*
 * Exercises the PDF and barcode output: a master-detail export and a section template are rendered
 * to PDF bytes, then read back with PdfPig and checked as page text and embedded images. A Code
 * 128 PNG is decoded with ZXing to confirm it carries its value. The shared master row, company
 * dictionary and generated detail lines feed both PDF tests.
 */
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sydara.Prints;
using Sydara.Schema;
using UglyToad.PdfPig;
using ZXing;

namespace Sydara.Tests;

public class PrintExportTests
{
    private static readonly Dictionary<string, string> Company = new() { ["CompanyName"] = "Công ty TNHH Sydara Việt Nam" };
    /// <summary>
    /// TongTien is a plain digit string; the export is expected to print it with thousands
    /// separators, as the first test's last assertion shows.
    /// </summary>
    private static readonly EntityRow Master = new() { ["ID2"] = "PX-0042", ["TenKH"] = "Nguyễn Thị Hồng", ["TongTien"] = "1308023" };

    private static List<EntityRow> Details(int n) =>
        Enumerable.Range(1, n).Select(i => new EntityRow { ["MaHang"] = $"SP{i:000}", ["TenHang"] = $"Nước mắm loại {i}", ["SoLuong"] = i }).ToList();

    // Text of each page with whitespace removed, so word spacing in the PDF does not matter.
    private static string[] Pages(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return doc.GetPages().Select(p => Regex.Replace(p.Text, @"\s", "")).ToArray();
    }

    [Fact]
    public void MasterDetailExportPrintsHeaderFieldsAndRowsAcrossPages()
    {
        // Eighty lines are more than one page holds, so the last line must land on a later page
        // while the company name repeats on every page.
        var pages = Pages(MasterDetailPdfExport.Build("x", Master, Details(80), Company));

        Assert.True(pages.Length > 1);
        Assert.All(pages, p => Assert.Contains("CôngtyTNHHSydaraViệtNam", p));
        Assert.Contains("Phiếuxuấtkhobánhàng", pages[0]);
        Assert.Contains("Tênkháchhàng:NguyễnThịHồng", pages[0]);
        Assert.Contains("Nướcmắmloại1", pages[0]);
        Assert.DoesNotContain("SP080", pages[0]);
        Assert.Contains("SP080", string.Concat(pages));
        Assert.Contains("Tổngtiềnthanhtoán:1,308,023", string.Concat(pages));
    }

    [Fact]
    public void TemplateRendersTextTableBarcodeAndQr()
    {
        var template = new PdfTemplate
        {
            Sections =
            [
                new() { Type = "Title", Text = "HÓA ĐƠN BÁN HÀNG" },
                new() { Type = "MasterFields", LeftFields = [new() { Label = "Khách hàng", Field = "TenKH" }, new() { Label = "QR", Field = "ID2", RenderAsQr = true }] },
                new() { Type = "DetailTable", Columns = [new() { Header = "Mã", Field = "MaHang", RenderAsBarcode = true }, new() { Header = "Tên hàng", Field = "TenHang" }] },
                new() { Type = "Text", Text = "Cảm ơn {TenKH}!" },
            ],
        };
        using var doc = PdfDocument.Open(TemplatePdfRenderer.Render(template, Master, Details(3), Company));
        var page = doc.GetPage(1);
        var text = Regex.Replace(page.Text, @"\s", "");

        Assert.Contains("HÓAĐƠNBÁNHÀNG", text);
        Assert.Contains("Kháchhàng:NguyễnThịHồng", text);
        Assert.Contains("Nướcmắmloại3", text);
        Assert.Contains("CảmơnNguyễnThịHồng!", text);
        // One QR image for the master field plus one barcode per detail line gives 1 + 3 = 4.
        Assert.Equal(4, page.GetImages().Count());
    }

    [Fact]
    public void BarcodePngDecodesToItsValue()
    {
        // The value is padded with spaces and is expected back trimmed; a blank value yields no
        // image at all, as the last assertion checks.
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(BarcodePng.CreateCode128(" SP-0042 ")!);
        var pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        // PureBarcode tells ZXing the image holds only the barcode, with no surrounding scene to
        // search.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [BarcodeFormat.CODE_128], PureBarcode = true } };

        var result = reader.Decode(new RGBLuminanceSource(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32));

        Assert.Equal("SP-0042", result?.Text);
        Assert.Null(BarcodePng.CreateCode128(" "));
    }
}
