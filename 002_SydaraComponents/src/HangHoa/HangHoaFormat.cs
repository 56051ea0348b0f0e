/*
 * Formats money and quantities with Vietnamese number conventions.
 */
using System.Globalization;

namespace Sydara.Components.HangHoa;

internal static class HangHoaFormat
{
    public static CultureInfo Vi { get; } = CultureInfo.GetCultureInfo("vi-VN");

    public static string Money(decimal value)
        => value.ToString("N0", Vi) + " đ";

    /// <summary>
    /// Example: 1234.50 gives "1.234,50", which trims to "1.234,5".
    /// </summary>
    public static string Qty(decimal value)
        => value.ToString("N2", Vi).TrimEnd('0').TrimEnd(',').TrimEnd('.');
}
