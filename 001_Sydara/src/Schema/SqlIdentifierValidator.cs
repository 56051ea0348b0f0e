using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Sydara.Schema;

/// <summary>
/// Validates SQL identifiers (table, column, and schema-qualified names)
/// against a strict allow-list before they are interpolated into SQL strings.
/// </summary>
public static partial class SqlIdentifierValidator
{
    /// <summary>
    /// ASCII-only pattern with CultureInvariant, so letters outside A-Z never pass. Example:
    /// "order_2" passes, "2order" and "dbo.order" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidIdentifier();

    /// <summary>
    /// Returns true when <paramref name="name"/> is a valid SQL identifier,
    /// which must not be empty, must consist solely of ASCII letters, digits and underscores,
    /// and must not begin with a digit.
    /// </summary>
    public static bool IsValid(string? name)
    {
        // Null or whitespace fails before the regex runs.
        return !string.IsNullOrWhiteSpace(name) && ValidIdentifier().IsMatch(name);
    }

    /// <summary>
    /// Throws <see cref="ArgumentException"/> when <paramref name="name"/>
    /// fails identifier validation. Otherwise returns the name unchanged.
    /// </summary>
    public static string EnforceValid(string name, string paramName)
    {
        if (!IsValid(name))
            throw new ArgumentException($"Invalid SQL identifier: '{name}'", paramName);

        return name;
    }
}
