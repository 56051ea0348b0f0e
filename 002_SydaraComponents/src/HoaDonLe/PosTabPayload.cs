/*
 * Holds one tab's master fields (keys compared case-insensitively), detail lines, discount amount
 * and delivery flag.
 */
namespace Sydara.Components.HoaDonLe;

/// <summary>POS tab snapshot.</summary>
public sealed class PosTabPayload
{
    public Dictionary<string, object?> Master { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<HoaDonBanDetailRow> Details { get; set; } = new();
    public decimal Discount { get; set; }
    public bool Delivery { get; set; }
}
