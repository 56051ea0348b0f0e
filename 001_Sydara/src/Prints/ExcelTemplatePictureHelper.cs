/*
 * Puts an image into a ClosedXML worksheet cell. Any picture already anchored at that cell is
 * deleted and the cell's contents are cleared. The image format is then read from the leading
 * bytes, and the picture is offset inside the cell and scaled to fit a clamped box. The row is
 * made taller to hold it. Failures while adding the picture return false rather than throwing.
 */
namespace Sydara.Prints;

using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

/// <summary>Anchor images to grid cells and clear stored text in the anchor cell.</summary>
public static class ExcelTemplatePictureHelper
{
    public static void RemovePicturesAnchoredToCell(IXLWorksheet ws, IXLCell cell)
    {
        var row = cell.Address.RowNumber;
        var col = cell.Address.ColumnNumber;
        // ToList takes a copy first, so deleting pictures does not alter the sequence being looped
        // over; only pictures whose top-left cell is exactly this row and column are removed.
        foreach (var pic in ws.Pictures.ToList())
        {
            var tl = pic.TopLeftCell;
            if (tl != null && tl.Address.RowNumber == row && tl.Address.ColumnNumber == col)
                pic.Delete();
        }
    }

    /// <summary>
    /// Empty bytes return false before the worksheet is touched. The removal and clearing below run
    /// outside the try, so they are not undone if adding the picture then fails.
    /// </summary>
    public static bool TryAddPictureToCell(
        IXLWorksheet ws,
        IXLCell cell,
        byte[] imageBytes,
        int maxWidthPx = 110,
        int maxHeightPx = 82)
    {
        if (imageBytes.Length == 0) return false;
        RemovePicturesAnchoredToCell(ws, cell);
        cell.Clear(XLClearOptions.Contents);

        var format = DetectPictureFormat(imageBytes);
        try
        {
            var ms = new MemoryStream(imageBytes, writable: false);
            var picture = format == XLPictureFormat.Unknown
                ? ws.AddPicture(ms)
                : ws.AddPicture(ms, format);
            // Anchors the picture's top-left corner inside the cell, offset by 2 in each direction
            // from the cell's corner.
            picture.MoveTo(cell, 2, 2);
            // Box size is held within 24..400 px, e.g. 1000 becomes 400 and 10 becomes 24.
            // The picture is scaled to fit inside the box, keeping its aspect ratio.
            var boxW = Math.Clamp(maxWidthPx, 24, 400);
            var boxH = Math.Clamp(maxHeightPx, 24, 400);
            // Uses the smaller of the two ratios so both sides fit. For example, a 400x200 image
            // in the default 110x82 box gives min(0.275, 0.41) = 0.275, which sizes it to 110x55.
            var scale = Math.Min((double)boxW / picture.OriginalWidth, (double)boxH / picture.OriginalHeight);
            picture.WithSize(
                Math.Max(1, (int)Math.Round(picture.OriginalWidth * scale)),
                Math.Max(1, (int)Math.Round(picture.OriginalHeight * scale)));

            // Row height is in points, and 0.75 converts pixels at 96 dpi to points, so the
            // default 82 px needs 61.5. A row of 15 grows to 61.5, and a row without a positive
            // height gets at least 48. This uses the unclamped maxHeightPx.
            var row = ws.Row(cell.Address.RowNumber);
            if (row.Height > 0)
                row.Height = Math.Max(row.Height, maxHeightPx * 0.75);
            else
                row.Height = Math.Max(48, maxHeightPx * 0.75);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the leading signature bytes are compared. Any RIFF container is taken as WebP without
    /// checking later bytes. When the format is Unknown, the caller adds the picture without a
    /// format argument.
    /// </summary>
    private static XLPictureFormat DetectPictureFormat(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return XLPictureFormat.Jpeg;
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            return XLPictureFormat.Png;
        if (b.Length >= 12 && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F')
            return XLPictureFormat.Webp;
        if (b.Length >= 2 && b[0] == (byte)'B' && b[1] == (byte)'M')
            return XLPictureFormat.Bmp;
        if (b.Length >= 6 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')
            return XLPictureFormat.Gif;
        return XLPictureFormat.Unknown;
    }
}
