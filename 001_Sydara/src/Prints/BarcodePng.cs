/*
 * Encodes a trimmed payload as a Code128 barcode with ZXing's ImageSharp writer and returns the
 * image as PNG bytes, giving null instead of throwing.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using ZXing.Common;
using ZXing.ImageSharp;

namespace Sydara.Prints;

/// <summary>
/// Renders a machine-readable Code128 barcode of the trimmed payload as PNG bytes.
/// </summary>
public static class BarcodePng
{
    public static byte[]? CreateCode128(string payload, int width = 280, int height = 64)
    {
        // Blank or whitespace-only payloads return null before any encoding.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        try
        {
            // PureBarcode draws only the bars, without the payload printed as text.
            var writer = new BarcodeWriter<Rgba32>
            {
                Format = ZXing.BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 2,
                    PureBarcode = true,
                },
            };

            using var image = writer.Write(payload.Trim());
            using var stream = new MemoryStream();
            image.SaveAsPng(stream);
            return stream.ToArray();
        }
        catch
        {
            // Any failure while writing or saving returns null, such as characters Code128 cannot
            // encode.
            return null;
        }
    }
}
