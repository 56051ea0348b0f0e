using System.Linq;
using Sydara.Schema;

namespace Sydara.Prints;

/// <summary>
/// Resolves cell values into image bytes: raw byte arrays, data URLs, paths loaded by the resolver, or raw Base64.
/// </summary>
public static class CellImageBytes
{
    /// <summary>
    /// Order of attempts: non-empty byte array, data URL, resolver path, then long bare Base64.
    /// </summary>
    public static byte[]? TryResolve(EntityRow row, string fieldName, IPdfImagePathResolver? resolver)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return null;
        }

        if (row.TryGetValue(fieldName, out var raw) && raw is byte[] blob && blob.Length > 0)
        {
            return blob;
        }

        var text = row.GetValue(fieldName, "");
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
        {
            var comma = text.IndexOf(',');
            // Requires text both before and after the comma; "data:image/png;base64," with nothing
            // after falls through to the later checks.
            if (comma > 0 && comma < text.Length - 1)
            {
                try
                {
                    return Convert.FromBase64String(text[(comma + 1)..]);
                }
                catch { return null; }
            }
        }

        var t = text.Trim();
        var fromPath = resolver?.TryLoad(t);
        if (fromPath is { Length: > 0 })
        {
            return fromPath;
        }

        // Only strings over 80 characters without backslashes are treated as Base64 ('/' belongs to the
        // Base64 alphabet), so short values and Windows paths are not misdecoded. Invalid Base64 yields null.
        if (t.Length > 80 && !t.Contains('\\'))
        {
            try
            {
                return Convert.FromBase64String(t);
            }
            catch { }
        }

        return null;
    }
}
