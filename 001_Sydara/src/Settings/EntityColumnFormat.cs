/*
 * Turns a raw stored cell string into display text for one column. It tries, in order, an enum map
 * label, a dropdown option label, Yes/No for bool-typed columns, a caller-supplied format pattern,
 * and finally default rules for money, dates and plain text. Blank labels and empty pattern
 * results show as an em dash.
 */
using System;
using System.Globalization;
using System.Linq;
using Sydara.Schema;

namespace Sydara.Settings;

public static class EntityColumnFormat
{
	public static string FormatDisplay(string raw, EntityColumn column, string? formatOverride, CultureInfo culture)
	{
		raw ??= "";
		var v = raw.Trim();

		// Map lookups use the trimmed value, but the bool, pattern and default steps below still
		// receive the untrimmed raw string.
		if (column.EnumMap is { Count: > 0 } && column.EnumMap.TryGetValue(v, out var enumLabel))
			return string.IsNullOrWhiteSpace(enumLabel) ? "—" : enumLabel;

		if (column.Dropdown?.Options is { Count: > 0 } dd && dd.TryGetValue(v, out var label))
			return string.IsNullOrWhiteSpace(label) ? "—" : label;

		if (IsBoolColumn(column))
			return ParseBool(raw) ? "Yes" : "No";

		// A pattern that no parse attempt can apply falls through to the default rules.
		if (!string.IsNullOrWhiteSpace(formatOverride))
		{
			var f = formatOverride.Trim();
			if (TryFormatWithPattern(raw, column, f, culture, out var pretty))
				return string.IsNullOrEmpty(pretty) ? "—" : pretty;
		}

		return DefaultFormat(raw, column, culture);
	}

	private static string DefaultFormat(string raw, EntityColumn column, CultureInfo culture)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return "—";

		// Money columns are chosen by name, not by type. N0 drops decimals by rounding, so
		// 1234567.6 shows as 1,234,568 under en-US.
		if (LooksLikeMoney(column) &&
		    decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var money))
			return money.ToString("N0", culture);

		if (column.DataType.Contains("datetime", StringComparison.OrdinalIgnoreCase) ||
		    column.DataType.Contains("date", StringComparison.OrdinalIgnoreCase))
		{
			// Date-typed columns parse with the display culture, so under en-US "03/04/2024" reads
			// as March 4 and shows as 04/03/2024.
			if (DateTime.TryParse(raw, culture, DateTimeStyles.None, out var dt))
				return dt.ToString("dd/MM/yyyy", culture);
		}

		// Any text that parses as a date, but not as a number, becomes dd/MM/yyyy, even in
		// non-date columns.
		if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out _) &&
		    DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
			return d2.ToString("dd/MM/yyyy", culture);

		return raw;
	}

	private static bool TryFormatWithPattern(string raw, EntityColumn column, string f, CultureInfo culture, out string formatted)
	{
		formatted = "";

		// Blank input counts as handled with an empty result, which FormatDisplay then shows as an
		// em dash.
		if (string.IsNullOrWhiteSpace(raw))
		{
			formatted = "";
			return true;
		}

		if (IsDateColumn(column) || LooksLikeDateFormat(f))
		{
			if ((DateTime.TryParse(raw, culture, DateTimeStyles.None, out var dt) ||
			     DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)))
			{
				formatted = dt.ToString(f, culture);
				return true;
			}
		}

		if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var m) ||
		    decimal.TryParse(raw, NumberStyles.Any, culture, out m))
		{
			// A FormatException from a pattern .NET rejects is swallowed here, so the double
			// attempt below still runs.
			try
			{
				formatted = m.ToString(f, culture);
				return true;
			}
			catch (FormatException)
			{
			}
		}

		// Values outside the decimal range, such as 1e30, first succeed here; only invariant
		// parsing is tried.
		if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var dbl))
		{
			try
			{
				formatted = dbl.ToString(f, culture);
				return true;
			}
			catch (FormatException)
			{
			}
		}

		return false;
	}

	/// <summary>
	/// Any type name containing "time" also counts, so a time-only type takes the date branch.
	/// </summary>
	private static bool IsDateColumn(EntityColumn column)
	{
		var t = column.DataType.Trim();
		return t.Contains("date", StringComparison.OrdinalIgnoreCase)
		       || t.Contains("time", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Heuristic on the pattern text: "dd/MM" and "yyyy-MM-dd" match, while "N2" and "#,##0.00" do
	/// not.
	/// </summary>
	private static bool LooksLikeDateFormat(string f)
	{
		if (f.Contains("yyyy", StringComparison.Ordinal)) return true;
		if (f.Contains('/') && (f.Contains('d', StringComparison.OrdinalIgnoreCase) || f.Contains('M'))) return true;
		if (f.Contains('-') && f.Count(c => c == '-') >= 2) return true;
		if (f.Contains("dd", StringComparison.OrdinalIgnoreCase) && f.Contains("MM", StringComparison.Ordinal)) return true;
		return false;
	}

	private static bool IsBoolColumn(EntityColumn column)
	{
		var t = column.DataType.Trim().ToLowerInvariant();
		return t is "bool" or "boolean";
	}

	private static bool ParseBool(string v) => EntityFormColumns.ParseBool(v);

	/// <summary>
	/// Case-insensitive substring match on the name, so names like UnitPrice or TotalAmount count
	/// as money.
	/// </summary>
	private static bool LooksLikeMoney(EntityColumn c)
	{
		var n = c.Name;
		return n.Contains("Salary", StringComparison.OrdinalIgnoreCase) ||
		       n.Contains("Price", StringComparison.OrdinalIgnoreCase) ||
		       n.Contains("Amount", StringComparison.OrdinalIgnoreCase) ||
		       n.Contains("Tien", StringComparison.OrdinalIgnoreCase) ||
		       n.Contains("TongThanhToan", StringComparison.OrdinalIgnoreCase) ||
		       n.Contains("Gia", StringComparison.OrdinalIgnoreCase);
	}
}
