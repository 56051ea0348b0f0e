/*
 * Holds one product entry immutably: the constructor copies each argument into a get-only
 * property.
 */
namespace Sydara.Components.HoaDonLe;

public sealed class HoaDonLeGalleryProduct
{
    /// <summary>
    /// Only code, name and price are required; the other four default to null and are stored
    /// unchecked.
    /// </summary>
    public HoaDonLeGalleryProduct(string code, string name, decimal price, string? maHang = null, string? maDvt = null, string? tenDvt = null,
        string? itemImage = null)
    {
        Code = code;
        Name = name;
        Price = price;
        MaHang = maHang;
        MaDVT = maDvt;
        TenDVT = tenDvt;
        ItemImage = itemImage;
    }

    public string Code { get; }
    public string Name { get; }
    public decimal Price { get; }
    public string? MaHang { get; }
    public string? MaDVT { get; }
    public string? TenDVT { get; }
    public string? ItemImage { get; }
}
