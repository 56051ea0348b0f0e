namespace Sydara.Components.Shared;

/// <summary>
/// Route prefixes of the document (master/detail) menu groups, as in "/{prefix}/{EntityKey}/edit/{id}".
/// </summary>
public static class MasterDetailNav
{
    private static readonly HashSet<string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "bh", "mh", "kho", "thuchi", "congno", "km"
    };

    public static bool IsPrefix(string? segment) => !string.IsNullOrWhiteSpace(segment) && Prefixes.Contains(segment.Trim());

    /// <summary>The first path segment of an absolute or relative URI when it is a document prefix.</summary>
    public static string? TryGetPrefixFromUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return null;
        var path = Uri.TryCreate(uri, UriKind.Absolute, out var abs) ? abs.AbsolutePath : uri.Split('?', '#')[0];
        var first = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return IsPrefix(first) ? first!.Trim().ToLowerInvariant() : null;
    }
}
