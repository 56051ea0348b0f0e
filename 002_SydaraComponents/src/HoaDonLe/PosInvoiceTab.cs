/*
 * Holds one POS invoice tab's identifier, label and whether it was persisted.
 */
namespace Sydara.Components.HoaDonLe;

public sealed class PosInvoiceTab
{
    public string Id1 { get; set; } = "";
    public string DisplayLabel { get; set; } = "Hóa đơn mới";
    public bool IsPersisted { get; set; }
    public string ShortLabel => DisplayLabel;
}
