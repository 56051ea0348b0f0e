/*
 * Resolves UI strings from JSON files embedded in this assembly, one flat key-to-text object per
 * culture. Each culture name is loaded once into a static cache that all instances share. A lookup
 * tries the current UI culture, then its parent, then vi-VN, and finally returns the key itself,
 * which is also how a missing entry is detected.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Localization;

namespace Sydara.Localization;

/// <summary>
/// String-key localizer backed by embedded <c>Resources/i18n/*.json</c>.
/// </summary>
public sealed class JsonStringLocalizer : IStringLocalizer {
  public static string DefaultCulture { get; } = "vi-VN";

  private static readonly Assembly ResourcesAssembly = typeof(JsonStringLocalizer).Assembly;
  private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Cache =
    new(StringComparer.OrdinalIgnoreCase);

  public LocalizedString this[string name] {
    get {
      var value = GetString(name, CultureInfo.CurrentUICulture);
      // Not-found is inferred from the result being equal to the key, so a translation identical
      // to its key is also reported as not found.
      var resourceNotFound = string.Equals(value, name, StringComparison.Ordinal);
      return new LocalizedString(name, value, resourceNotFound);
    }
  }

  public LocalizedString this[string name, params object[] arguments] {
    get {
      var format = GetString(name, CultureInfo.CurrentUICulture);
      // The text is chosen by CurrentUICulture, but the arguments are formatted with
      // CurrentCulture. A malformed format string makes string.Format throw FormatException.
      var value = string.Format(CultureInfo.CurrentCulture, format, arguments);
      var resourceNotFound = string.Equals(format, name, StringComparison.Ordinal);
      return new LocalizedString(name, value, resourceNotFound);
    }
  }

  public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) {
    var current = CultureInfo.CurrentUICulture;
    var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // The layers are merged in order default, parent, then current. Each later layer overwrites
    // earlier keys, so the current culture wins over its parent, as in GetString.
    foreach (var kv in LoadCulture(DefaultCulture))
      merged[kv.Key] = kv.Value;
    if (includeParentCultures && !string.IsNullOrWhiteSpace(current.Parent?.Name)) {
      foreach (var kv in LoadCulture(current.Parent!.Name))
        merged[kv.Key] = kv.Value;
    }
    foreach (var kv in LoadCulture(current.Name))
      merged[kv.Key] = kv.Value;
    return merged.Select(x => new LocalizedString(x.Key, x.Value));
  }

  /// <summary>
  /// The culture argument is ignored, and lookups keep using CurrentUICulture at call time.
  /// </summary>
  public IStringLocalizer WithCulture(CultureInfo culture) => this;

  private string GetString(string key, CultureInfo culture) {
    if (LoadCulture(culture.Name).TryGetValue(key, out var value))
      return value;
    // Example: for en-US the chain is en-US.json, then en.json, then vi-VN.json, then the key. The
    // invariant culture's empty name stops the parent step.
    if (!string.IsNullOrWhiteSpace(culture.Parent?.Name) &&
        LoadCulture(culture.Parent!.Name).TryGetValue(key, out value))
      return value;
    if (LoadCulture(DefaultCulture).TryGetValue(key, out value))
      return value;
    return key;
  }

  private static IReadOnlyDictionary<string, string> LoadCulture(string cultureName) {
    // This result is not cached, so an empty name allocates a fresh empty map on every call.
    if (string.IsNullOrWhiteSpace(cultureName))
      return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    return Cache.GetOrAdd(cultureName, static (name, asm) => {
      var resourceName = $"Resources.i18n.{name}.json";
      using var stream = asm.GetManifestResourceStream(resourceName);
      // A missing resource is cached as an empty map, so it is not looked up again while the
      // process runs.
      if (stream == null)
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      try {
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        // The deserialized map uses the default case-sensitive comparer, so keys from a file must
        // match exactly, unlike in the empty fallback maps.
        var items = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        return items ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      } catch {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      }
    }, ResourcesAssembly);
  }
}
