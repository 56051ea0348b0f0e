/*
 * Supplies localizers to dependency injection. Both factory methods ignore their arguments and
 * return a new JsonStringLocalizer, which costs little because every instance shares one static
 * cache.
 */
using Microsoft.Extensions.Localization;

namespace Sydara.Localization;

/// <summary>
/// Factory for <see cref="JsonStringLocalizer"/> (embedded JSON).
/// </summary>
public sealed class JsonStringLocalizerFactory : IStringLocalizerFactory {
  public IStringLocalizer Create(Type resourceSource) => new JsonStringLocalizer();

  public IStringLocalizer Create(string baseName, string location) => new JsonStringLocalizer();
}

/// <summary>
/// Typed wrapper that forwards every call to a localizer made by the injected factory. With
/// JsonStringLocalizerFactory, T does not change which strings are found.
/// </summary>
public sealed class JsonStringLocalizer<T> : IStringLocalizer<T> {
  private readonly IStringLocalizer _inner;

  public JsonStringLocalizer(IStringLocalizerFactory factory) {
    _inner = factory.Create(typeof(T));
  }

  public LocalizedString this[string name] => _inner[name];

  public LocalizedString this[string name, params object[] arguments] => _inner[name, arguments];

  public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
    _inner.GetAllStrings(includeParentCultures);

  public IStringLocalizer WithCulture(System.Globalization.CultureInfo culture) => _inner;
}
