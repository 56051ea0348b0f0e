/*
 * Fixed vi-VN formatting helpers: grouped whole numbers, with Money appending " đ".
 */
using System.Globalization;

namespace Sydara.Components.KhachHang;

internal static class KhachHangFormat
{
    public static CultureInfo Vi { get; } = CultureInfo.GetCultureInfo("vi-VN");

    public static string Money(decimal value) =>
        value.ToString("N0", Vi) + " đ";

    public static string Number(decimal value) =>
        value.ToString("N0", Vi);
}
