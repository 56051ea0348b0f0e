using System.Text.Json.Nodes;
using Sydara.Desktop;

namespace Sydara.Components.HoaDonLe;

/// <summary>
/// Keeps <see cref="HoaDonLePrintSettings"/> in the "HoaDonLePrint" section of the machine's
/// desktop settings document, so each till keeps its own receipt printer.
/// </summary>
public sealed class HoaDonLePrintSettingsService
{
    private const string SectionName = "HoaDonLePrint";

    private readonly IDesktopSettingsDocumentStore _store;
    private bool _loaded;

    public HoaDonLePrintSettingsService(IDesktopSettingsDocumentStore store)
    {
        _store = store;
    }

    public string? DefaultPrinterName { get; private set; }

    /// <summary>Reads the section once; later calls reuse the loaded values.</summary>
    public Task EnsurePrintSettingsLoadedAsync()
    {
        if (!_loaded)
        {
            var section = _store.LoadRoot()[SectionName] as JsonObject;
            DefaultPrinterName = Normalize(section?["DefaultPrinterName"]?.GetValue<string>());
            _loaded = true;
        }

        return Task.CompletedTask;
    }

    public Task SaveAsync(HoaDonLePrintSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var name = Normalize(settings.DefaultPrinterName);
        var root = _store.LoadRoot();
        root[SectionName] = new JsonObject { ["DefaultPrinterName"] = name };
        _store.SaveRoot(root);
        DefaultPrinterName = name;
        _loaded = true;
        return Task.CompletedTask;
    }

    private static string? Normalize(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();
}
