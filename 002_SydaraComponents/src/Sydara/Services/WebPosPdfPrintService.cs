namespace Sydara.Services;

/// <summary>
/// Web has no local printer access — caller should open the PDF and use the browser print dialog.
/// </summary>
public sealed class WebPosPdfPrintService : IPosPdfPrintService
{
  public bool CanListPrinters => false;

  public bool CanPrintSilently => false;

  /// <summary>
  /// Always empty because CanListPrinters is false.
  /// </summary>
  public Task<IReadOnlyList<string>> GetPrinterNamesAsync(CancellationToken cancellationToken = default) =>
    Task.FromResult<IReadOnlyList<string>>([]);

  /// <summary>
  /// Never prints and ignores the printer name; callers must show the PDF in the browser's print
  /// dialog.
  /// </summary>
  public Task<PosPdfPrintOutcome> TryPrintAsync(
    byte[] pdfBytes,
    string? printerName,
    CancellationToken cancellationToken = default) =>
    Task.FromResult(PosPdfPrintOutcome.UsePrintDialog);
}
