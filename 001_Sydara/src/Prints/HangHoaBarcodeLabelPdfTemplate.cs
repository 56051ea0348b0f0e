/*
 * Builds a new default PDF template for item barcode labels each time it is called: A4 portrait,
 * margins of 22 on every side and font size 9. Its single BarcodeLabels section uses three label
 * columns, each label 65 by 30 mm with an 11 mm barcode. Because every call returns a fresh
 * instance, callers can change it freely.
 */
namespace Sydara.Prints;

/// <summary>Default layout for A4 PDF: 3-column barcode labels (BarcodeLabels section).</summary>
public static class HangHoaBarcodeLabelPdfTemplate
{
    public const string TemplateEntityKey = "HangHoaBarcodeLabels";

    public static PdfTemplate CreateDefault() => new()
    {
        EntityKey = TemplateEntityKey,
        Title = "Hang hoa barcode labels",
        PaperSize = "A4",
        Orientation = "Portrait",
        Margins = new PdfMargins { Top = 22, Right = 22, Bottom = 22, Left = 22 },
        DefaultFontSize = 9,
        Sections =
        [
            new PdfTemplateSection
            {
                Type = "BarcodeLabels",
                LabelColumns = 3,
                LabelWidthMm = 65,
                LabelHeightMm = 30,
                BarcodeHeightMm = 11
            }
        ]
    };
}
