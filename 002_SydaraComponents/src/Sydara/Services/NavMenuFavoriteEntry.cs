/*
 * Immutable records describe a favorite navigation link, and the meta record holds the same fields
 * minus Href.
 */
namespace Sydara.Services;

public sealed record NavMenuFavoriteEntry(string Href, string Title, string GroupTitle, string IconName);

public sealed record NavMenuFavoriteMeta(string Title, string GroupTitle, string IconName);
