/*
 * Keeps one client's nav menu favorites in memory and saves them as a single JSON list through an
 * IClientMenuStore created in a new scope for each store call. IsFavorite, TryGetEntry and
 * OrderedFavoriteHrefs only see what has already been loaded. ToggleAsync and RemoveAsync first
 * await EnsureFavoritesLoadedAsync, then change the list and the href map together, write the
 * whole list back and raise FavoritesChanged. The client key is the machine id, except that the
 * machine id "cloud" is replaced by a key for the signed-in user. Every href is trimmed and given
 * a leading slash before it is looked up or stored.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Sydara.Client;
using Sydara.Components.Shared;
using Sydara.Device;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Sydara.Services;

public sealed class NavMenuFavoritesService
{
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true
  };

  private readonly IServiceScopeFactory _scopeFactory;
  private readonly IClientMachineId _clientMachineId;
  private readonly AuthenticationStateProvider _authStateProvider;
  private readonly ILogger<NavMenuFavoritesService> _logger;
  /// <summary>
  /// _ordered and _byHref hold the same entries, keyed by normalized href; every change updates
  /// both so order and lookup stay in step.
  /// </summary>
  private readonly List<NavMenuFavoriteEntry> _ordered = new();
  private readonly Dictionary<string, NavMenuFavoriteEntry> _byHref =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Serializes EnsureFavoritesLoadedAsync so that concurrent callers neither start parallel loads
  /// nor switch clients in parallel.
  /// </summary>
  private readonly SemaphoreSlim _loadLock = new(1, 1);
  /// <summary>
  /// Store key for the current client; null when there is no machine id or no valid cloud user.
  /// </summary>
  private string? _activeClientId;
  /// <summary>
  /// Null means nothing is loaded for the current client; a completed task, including
  /// Task.CompletedTask from MarkLoadedEmpty, means loaded.
  /// </summary>
  private Task? _loadTask;
  private IReadOnlyList<string>? _orderedHrefsCache; // null = dirty

  public NavMenuFavoritesService(
    IServiceScopeFactory scopeFactory,
    IClientMachineId clientMachineId,
    AuthenticationStateProvider authStateProvider,
    ILogger<NavMenuFavoritesService> logger)
  {
    _scopeFactory = scopeFactory;
    _clientMachineId = clientMachineId;
    _authStateProvider = authStateProvider;
    _logger = logger;
  }

  public event Action? FavoritesChanged;

  /// <summary>
  /// Also true after a failed load, while EnsureFavoritesLoadedAsync treats only a successful load
  /// as done and retries otherwise.
  /// </summary>
  public bool IsLoaded => _loadTask?.IsCompleted == true;

  public bool IsLoading => _loadTask is { IsCompleted: false };

  /// <summary>Ordered hrefs as stored (cached after first build).</summary>
  public IReadOnlyList<string> OrderedFavoriteHrefs =>
    _orderedHrefsCache ??= BuildOrderedHrefsCache();

  public bool TryGetEntry(string href, out NavMenuFavoriteEntry? entry)
  {
    var key = NormalizeHref(href);
    if (string.IsNullOrEmpty(key))
    {
      entry = null;
      return false;
    }

    return _byHref.TryGetValue(key, out entry);
  }

  public bool IsFavorite(string href)
  {
    var key = NormalizeHref(href);
    return !string.IsNullOrEmpty(key) && _byHref.ContainsKey(key);
  }

  public async Task EnsureFavoritesLoadedAsync(CancellationToken cancellationToken = default)
  {
    // Fast path without the lock; the same check is repeated under the lock because another caller
    // may have finished loading in the meantime.
    if (_loadTask?.IsCompletedSuccessfully == true)
    {
      return;
    }

    await _loadLock.WaitAsync(cancellationToken);
    try
    {
      if (_loadTask?.IsCompletedSuccessfully == true)
      {
        return;
      }

      _logger.LogInformation("Nav menu favorites loading");

      // The client is resolved only while no successful load exists; without a usable client id
      // the service is marked loaded with no entries.
      if (!await EnsureClientScopeAsync(cancellationToken))
      {
        MarkLoadedEmpty();
        return;
      }

      // An unfinished load is awaited rather than started a second time.
      if (_loadTask is { IsCompleted: false })
      {
        await _loadTask;
        return;
      }

      var sw = Stopwatch.StartNew();
      // A failed or canceled load leaves a faulted task here, so the next call starts a new load.
      _loadTask = LoadFromDatabaseAsync(cancellationToken);
      await _loadTask;
      _logger.LogInformation(
        "Nav menu favorites loaded ({Count} items, client {ClientId}) in {ElapsedMs} ms",
        _ordered.Count,
        _activeClientId,
        sw.ElapsedMilliseconds);
    }
    finally
    {
      _loadLock.Release();
    }
  }

  public async Task ToggleAsync(
    string href,
    NavMenuFavoriteMeta? meta = null,
    CancellationToken cancellationToken = default)
  {
    _logger.LogInformation("Nav menu favorites toggle");
    await EnsureFavoritesLoadedAsync(cancellationToken);

    var key = NormalizeHref(href);
    if (string.IsNullOrEmpty(key))
    {
      return;
    }

    // An existing href is removed; a new one is inserted at index 0, so the newest favorite comes
    // first, and a missing meta gives an empty title and group.
    if (_byHref.ContainsKey(key))
    {
      _byHref.Remove(key);
      _ordered.RemoveAll(e => string.Equals(e.Href, key, StringComparison.Ordinal));
    }
    else
    {
      var entry = new NavMenuFavoriteEntry(
        key,
        meta?.Title ?? "",
        meta?.GroupTitle ?? "",
        meta?.IconName);
      _byHref[key] = entry;
      _ordered.Insert(0, entry);
    }

    // Saving happens before Notify; if PersistAsync throws, the in-memory change remains but
    // listeners are not told.
    await PersistAsync(cancellationToken);
    Notify();
  }

  public async Task RemoveAsync(string href, CancellationToken cancellationToken = default)
  {
    _logger.LogInformation("Nav menu favorites remove");
    await EnsureFavoritesLoadedAsync(cancellationToken);

    var key = NormalizeHref(href);
    if (string.IsNullOrEmpty(key) || !_byHref.ContainsKey(key))
    {
      return;
    }

    _byHref.Remove(key);
    _ordered.RemoveAll(e => string.Equals(e.Href, key, StringComparison.Ordinal));
    await PersistAsync(cancellationToken);
    Notify();
  }

  private async Task LoadFromDatabaseAsync(CancellationToken cancellationToken)
  {
    try
    {
      _logger.LogInformation(
        "Nav menu favorites load start client {ClientId}",
        _activeClientId);

      if (_activeClientId is null)
      {
        ApplyEntries(Array.Empty<NavMenuFavoriteEntry>());
        return;
      }

      var json = await WithStoreAsync(
        store => store.LoadJsonAsync(_activeClientId, cancellationToken),
        cancellationToken);

      _logger.LogInformation(
        "Nav menu favorites load end client {ClientId}",
        _activeClientId);

      // Empty or whitespace JSON means no favorites; a JSON literal null deserializes to null,
      // which ApplyEntries turns into an empty list.
      var entries = string.IsNullOrWhiteSpace(json)
        ? new List<NavMenuFavoriteEntry>()
        : JsonSerializer.Deserialize<List<NavMenuFavoriteEntry>>(json, JsonOptions);

      ApplyEntries(entries!);
      Notify();
    }
    catch (Exception ex) when (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Nav menu favorites load failed");
      throw;
    }
  }

  /// <summary>
  /// Used when there is no client id; a finished load is left alone, otherwise entries are cleared
  /// and a completed task is recorded so callers stop waiting.
  /// </summary>
  private void MarkLoadedEmpty()
  {
    if (_loadTask?.IsCompleted == true)
    {
      return;
    }

    ApplyEntries(Array.Empty<NavMenuFavoriteEntry>());
    _loadTask = Task.CompletedTask;
    Notify();
  }

  /// <summary>
  /// Returns whether a client id exists; when the resolved id differs from the active one, entries
  /// and the load task are dropped so the next load reads the new client's data.
  /// </summary>
  private async Task<bool> EnsureClientScopeAsync(CancellationToken cancellationToken)
  {
    var normalized = await ResolveClientIdAsync(cancellationToken);
    if (string.Equals(_activeClientId, normalized, StringComparison.Ordinal))
    {
      return !string.IsNullOrEmpty(normalized);
    }

    _activeClientId = normalized;
    _loadTask = null;
    ApplyEntries(Array.Empty<NavMenuFavoriteEntry>());
    InvalidateOrderedHrefsCache();
    return !string.IsNullOrEmpty(normalized);
  }

  private async Task<string?> ResolveClientIdAsync(CancellationToken cancellationToken)
  {
    var clientId = _clientMachineId.Value?.Trim();
    if (string.IsNullOrEmpty(clientId))
    {
      return null;
    }

    // Any machine id other than "cloud" (case-insensitive) is used directly; for "cloud" the key
    // depends on the user, e.g. user id 42 gives "cloud.u42", and a missing or non-positive id
    // gives null.
    if (!string.Equals(clientId, "cloud", StringComparison.OrdinalIgnoreCase))
    {
      return clientId;
    }

    var authState = await _authStateProvider.GetAuthenticationStateAsync();
    cancellationToken.ThrowIfCancellationRequested();
    var userId = authState.User.GetUserId();
    return userId is null or <= 0 ? null : $"cloud.u{userId}";
  }

  /// <summary>
  /// Rebuilds both collections from scratch: hrefs are normalized, blank ones are skipped and only
  /// the first of any duplicates is kept, e.g. "a" then "/a" leaves one entry "/a".
  /// </summary>
  private void ApplyEntries(IEnumerable<NavMenuFavoriteEntry> entries)
  {
    _ordered.Clear();
    _byHref.Clear();
    InvalidateOrderedHrefsCache();

    if (entries is null)
    {
      return;
    }

    foreach (var raw in entries)
    {
      var href = NormalizeHref(raw.Href);
      if (string.IsNullOrEmpty(href) || _byHref.ContainsKey(href))
      {
        continue;
      }

      var entry = raw with { Href = href };
      _byHref[href] = entry;
      _ordered.Add(entry);
    }
  }

  /// <summary>
  /// Writes the whole ordered list rather than only the change; with no client id nothing is saved
  /// and changes exist only in memory.
  /// </summary>
  private async Task PersistAsync(CancellationToken cancellationToken)
  {
    if (_activeClientId is null)
    {
      return;
    }

    var json = JsonSerializer.Serialize(_ordered, JsonOptions);
    await WithStoreAsync(
      store => store.SaveJsonAsync(_activeClientId, json, cancellationToken),
      cancellationToken);
  }

  private async Task WithStoreAsync(
    Func<IClientMenuStore, Task> action,
    CancellationToken cancellationToken)
  {
    // Each store call gets its own async scope, so the scoped store is disposed right after the
    // single operation.
    await using var scope = _scopeFactory.CreateAsyncScope();
    var store = scope.ServiceProvider.GetRequiredService<IClientMenuStore>();
    await action(store);
  }

  private async Task<T> WithStoreAsync<T>(
    Func<IClientMenuStore, Task<T>> action,
    CancellationToken cancellationToken)
  {
    await using var scope = _scopeFactory.CreateAsyncScope();
    var store = scope.ServiceProvider.GetRequiredService<IClientMenuStore>();
    cancellationToken.ThrowIfCancellationRequested();
    return await action(store);
  }

  /// <summary>
  /// Clears the cached href list before raising the event, so handlers that read
  /// OrderedFavoriteHrefs see the new order.
  /// </summary>
  private void Notify()
  {
    InvalidateOrderedHrefsCache();
    FavoritesChanged?.Invoke();
  }

  private IReadOnlyList<string> BuildOrderedHrefsCache() =>
    _ordered.Select(e => e.Href).ToList();

  private void InvalidateOrderedHrefsCache() => _orderedHrefsCache = null;

  /// <summary>
  /// Example: " home " becomes "/home", while null or whitespace becomes "", which every caller
  /// treats as an invalid href.
  /// </summary>
  private static string NormalizeHref(string? href)
  {
    if (string.IsNullOrWhiteSpace(href))
    {
      return "";
    }

    var normalized = href.Trim();
    if (!normalized.StartsWith('/'))
    {
      normalized = "/" + normalized;
    }

    return normalized;
  }
}
