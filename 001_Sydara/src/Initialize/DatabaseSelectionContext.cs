/*
 * Keeps each session's database choice, a server and a catalog, in a process-wide static map,
 * while each instance only remembers which session key it speaks for. SetSessionKey must run
 * before SetSelection. Otherwise the selection is dropped with a debug log, and the DataSource and
 * InitialCatalog properties return null.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Sydara.Initialize;

public sealed class DatabaseSelectionContext {
  /// <summary>
  /// The map is static, so every instance with the same trimmed key reads and overwrites the same
  /// entry. Keys compare case-sensitively.
  /// </summary>
  private static readonly ConcurrentDictionary<string, (string? dataSource, string? initialCatalog)> _sessionSelections =
    new(StringComparer.Ordinal);

  private readonly ILogger<DatabaseSelectionContext> _log;
  private string? _sessionKey;

  public DatabaseSelectionContext(ILogger<DatabaseSelectionContext> log) {
    _log = log;
  }

  public string? DataSource => _sessionKey != null && _sessionSelections.TryGetValue(_sessionKey, out var sel) ? sel.dataSource : null;
  public string? InitialCatalog => _sessionKey != null && _sessionSelections.TryGetValue(_sessionKey, out var sel) ? sel.initialCatalog : null;

  public void SetSessionKey(string? sessionKey) {
    _sessionKey = string.IsNullOrWhiteSpace(sessionKey) ? null : sessionKey.Trim();
    _log.LogDebug("DatabaseSelectionContext session key set: {SessionKey}", _sessionKey ?? "(null)");
  }

  public void SetSelection(string? dataSource, string? initialCatalog) {
    if (_sessionKey == null) {
      _log.LogDebug("Database selection ignored: session key is not set.");
      return;
    }
    var prevDataSource = DataSource;
    var prevInitialCatalog = InitialCatalog;
    var normalizedDataSource = string.IsNullOrWhiteSpace(dataSource)
      ? null
      : dataSource.Trim();
    var normalizedInitialCatalog = string.IsNullOrWhiteSpace(initialCatalog)
      ? null
      : initialCatalog.Trim();

    // The whole pair is replaced, so passing a blank catalog clears a catalog stored earlier. A
    // pair with both values null is still stored.
    _sessionSelections[_sessionKey] = (normalizedDataSource, normalizedInitialCatalog);
    _log.LogDebug(
      "Database selection changed: {PrevDataSource}/{PrevInitialCatalog} -> {DataSource}/{InitialCatalog}",
      prevDataSource, prevInitialCatalog, normalizedDataSource, normalizedInitialCatalog);
  }
}
