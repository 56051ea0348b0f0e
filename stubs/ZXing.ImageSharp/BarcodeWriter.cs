// Stand-in for ZXing.Net.Bindings.ImageSharp (not served here): a ZXing.Net barcode writer whose output is an ImageSharp image.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.ImageSharp;

/// <summary>
/// Ignores content and options, unlike the library's renderer, which can print the content under
/// linear barcodes.
/// </summary>
public class BarcodeWriter<TPixel> : ZXing.BarcodeWriter<Image<TPixel>> where TPixel : unmanaged, IPixel<TPixel>
{
    public BarcodeWriter() => Renderer = new ImageRenderer();

    sealed class ImageRenderer : IBarcodeRenderer<Image<TPixel>>
    {
        public Image<TPixel> Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, new EncodingOptions());

        public Image<TPixel> Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            TPixel black = Color.Black.ToPixel<TPixel>(), white = Color.White.ToPixel<TPixel>();
            var image = new Image<TPixel>(matrix.Width, matrix.Height);
            for (int y = 0; y < matrix.Height; y++)
                for (int x = 0; x < matrix.Width; x++)
                    image[x, y] = matrix[x, y] ? black : white;
            return image;
        }
    }
}
