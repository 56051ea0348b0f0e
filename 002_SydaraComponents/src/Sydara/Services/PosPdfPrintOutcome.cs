namespace Sydara.Services;

public enum PosPdfPrintOutcome
{
  /// <summary>
  /// Success is the zero value, so an unassigned outcome reads as Success.
  /// </summary>
  Success,
  SilentPrintFailed,
  UsePrintDialog
}
