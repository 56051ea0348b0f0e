/*
 * Gives typed reads over one promotion row stored as column-to-value pairs. Missing, null and
 * DBNull values become empty text, false or 0.
 */
using System.Globalization;

namespace Sydara.BanHang;

/// <summary>
/// Tiny read-only rowlike accessor over a case-insensitive dictionary produced by
/// <see cref="HoaDonBanPromotionApplier.MapToPromoDict"/>.
/// </summary>
internal sealed class PromoDictRow
{
    private readonly Dictionary<string, object?> _values;

    public PromoDictRow(Dictionary<string, object?> backing)
    {
        // The dictionary is kept by reference, so later changes the caller makes to it show
        // through.
        _values = backing;
    }

    public PromoDictRow(IEnumerable<KeyValuePair<string, object?>> pairs)
        : this(ToDict(pairs)) { }

    private static Dictionary<string, object?> ToDict(IEnumerable<KeyValuePair<string, object?>> pairs)
    {
        // Keys that differ only in case collapse into one, and the later value wins.
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pairs)
            d[p.Key] = p.Value;
        return d;
    }

    public string Text(string column, string fallback = "")
    {
        // Only a missing column gives the fallback. A null or DBNull value converts to empty text.
        if (!TryGetColumn(column, out var v)) return fallback;
        return Convert.ToString(v)?.Trim() ?? fallback;
    }

    public bool Flag(string column)
    {
        if (!TryGetColumn(column, out var v) || v is null || v is DBNull) return false;
        // Other types are read through their text. "true" and "false" parse as booleans; anything
        // else is read as a number, so a short 1 or the string "1" is true. Text that is neither
        // makes Convert.ToDecimal throw.
        return v switch
        {
            bool b => b,
            byte by => by != 0,
            int i => i != 0,
            long l => l != 0,
            _ => bool.TryParse(Convert.ToString(v), out var flag)
                ? flag
                : Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0
                    || string.Equals("1", Convert.ToString(v)?.Trim(), StringComparison.OrdinalIgnoreCase),
        };
    }

    public decimal Number(string column)
    {
        if (!TryGetColumn(column, out var v) || !TryDec(v, out var d)) return 0m;
        return d;
    }

    private static bool TryDec(object? v, out decimal d)
    {
        d = 0;
        if (v is null || v is DBNull) return false;
        if (v is decimal dd) { d = dd; return true; }
        // Non-decimal values are parsed from invariant text with NumberStyles.Any, so a double 1.5
        // becomes 1.5m and "1,234.5" becomes 1234.5.
        var s = Convert.ToString(v, CultureInfo.InvariantCulture);
        return !string.IsNullOrWhiteSpace(s)
            && decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out d);
    }

    /// <summary>
    /// The exact lookup runs first. The linear scan that ignores case covers a backing dictionary
    /// passed in with a case-sensitive comparer.
    /// </summary>
    private bool TryGetColumn(string column, out object? val) => _values.TryGetValue(column, out val) || TryInsensitive(column, out val);

    private bool TryInsensitive(string column, out object? val)
    {
        foreach (var kv in _values)
            if (column.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
            {
                val = kv.Value;
                return true;
            }

        val = null;
        return false;
    }
}
