/*
 * Reads the AppDb and MasterDb connection strings from configuration, treating missing entries as
 * empty. It returns both trimmed, with MasterDb replaced by AppDb when MasterDb is blank.
 */
using Microsoft.Extensions.Configuration;

namespace Sydara.Initialize;

/// <summary>
/// Default: reads base connection strings from <c>ConnectionStrings:AppDb</c> / <c>MasterDb</c> (appsettings for desktop).
/// </summary>
public sealed class ConfigurationAppDbBaseConnectionProvider : IAppDbBaseConnectionProvider {
  private readonly IConfiguration _config;

  public ConfigurationAppDbBaseConnectionProvider(IConfiguration config) {
    _config = config;
  }

  public (string appDbBaseConnectionString, string masterDbBaseConnectionString) GetBaseConnectionStrings() {
    var app = _config.GetConnectionString("AppDb")
      ?? _config["ConnectionStrings:AppDb"]
      ?? "";

    var master = _config.GetConnectionString("MasterDb")
      ?? _config["ConnectionStrings:MasterDb"]
      ?? "";

    // A whitespace-only MasterDb also counts as blank. If AppDb is missing too, both results are
    // empty and AppDatabase throws.
    if (string.IsNullOrWhiteSpace(master)) master = app;

    return (app.Trim(), master.Trim());
  }
}
