namespace Sydara.Components.HoaDonLe;

/// <summary>POS receipt print settings of this machine.</summary>
public sealed class HoaDonLePrintSettings
{
    /// <summary>Printer that receives receipts; blank means the browser print dialog.</summary>
    public string? DefaultPrinterName { get; set; }
}
