namespace Sydara.Services;

/// <summary>Prints POS receipts (PDF) on a local printer where the host can.</summary>
public interface IPosPdfPrintService
{
  bool CanListPrinters { get; }

  bool CanPrintSilently { get; }

  Task<IReadOnlyList<string>> GetPrinterNamesAsync(CancellationToken cancellationToken = default);

  Task<PosPdfPrintOutcome> TryPrintAsync(byte[] pdfBytes, string? printerName, CancellationToken cancellationToken = default);
}
