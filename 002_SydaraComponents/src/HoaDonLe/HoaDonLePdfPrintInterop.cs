/*
 * Sends an invoice PDF to a printer. It first tries a silent print to the configured default
 * printer through the print service. If there is no printer, or that attempt does not succeed, it
 * prints through the browser using JavaScript interop. The caller passes in a flag saying whether
 * the host scripts were confirmed and stores the returned value back. Outcomes are reported to the
 * user as snackbar messages.
 */
using Sydara.Resources;
using Sydara.Services;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HoaDonLe;

internal static class HoaDonLePdfPrintInterop
{
    /// <summary>Silent print (server printer) or browser fallback. Returns updated host-script verification state.</summary>
    public static async Task<bool> PrintPdfAsync(
        IJSRuntime js,
        ISnackbar snackbar,
        IStringLocalizer<SharedResource> localizer,
        IPosPdfPrintService printerService,
        HoaDonLePrintSettingsService printSettings,
        byte[] pdfBytes,
        bool scriptsVerified)
    {
        // Null or empty input only warns and returns the flag unchanged, without loading settings
        // or contacting the printer.
        if (pdfBytes is null || pdfBytes.Length <= 0)
        {
            snackbar.Add(localizer["HoaDonLe_Print_NoPdf"], Severity.Warning);
            return scriptsVerified;
        }

        await printSettings.EnsurePrintSettingsLoadedAsync();
        var printerName = printSettings.DefaultPrinterName;

        // With no default printer configured, the silent attempt is skipped and the browser path
        // runs directly.
        if (!string.IsNullOrWhiteSpace(printerName))
        {
            try
            {
                var outcome = await printerService.TryPrintAsync(pdfBytes, printerName);
                // Only Success returns here. SilentPrintFailed shows a warning, any other outcome
                // gives no message, and in both cases the browser print follows.
                if (outcome == PosPdfPrintOutcome.Success)
                {
                    snackbar.Add(localizer["HoaDonLe_Print_SentToPrinter", printerName], Severity.Success);
                    return scriptsVerified;
                }

                if (outcome == PosPdfPrintOutcome.SilentPrintFailed)
                    snackbar.Add(localizer["HoaDonLe_Print_SilentFailed"], Severity.Warning);
            }
            catch (Exception ex)
            {
                // An exception from the print service is shown but does not stop the browser
                // fallback below.
                snackbar.Add(localizer["Shared_Msg_Error", ex.Message], Severity.Error);
            }
        }

        try
        {
            // The flag is set only after the ensure call returns, so a failed check is retried on
            // the next print.
            if (!scriptsVerified)
            {
                await js.InvokeVoidAsync("sydaraEnsureHostScripts", "sydaraPrintBase64Pdf");
                scriptsVerified = true;
            }

            await js.InvokeVoidAsync("sydaraPrintBase64Pdf", Convert.ToBase64String(pdfBytes));
            // When a printer is configured but the service cannot print silently, the user is told
            // to choose that printer in the browser dialog.
            if (!string.IsNullOrWhiteSpace(printerName) && !printerService.CanPrintSilently)
                snackbar.Add(localizer["HoaDonLe_Print_SelectPrinterInDialog", printerName], Severity.Info);
        }
        catch (JSException)
        {
            // A JavaScript error from either interop call is reported as a blocked popup. This
            // catch comes before the general handler, so it takes precedence.
            snackbar.Add(localizer["HoaDonLe_Print_PopupBlocked"], Severity.Warning);
        }
        catch (Exception ex)
        {
            snackbar.Add(localizer["Shared_Msg_Error", ex.Message], Severity.Error);
        }

        return scriptsVerified;
    }
}
