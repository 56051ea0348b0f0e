using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sydara.Schema;

namespace Sydara.Email;

/// <summary>
/// Fills rule templates from the saved row: <c>{{Column}}</c> is replaced by the column's value, and
/// a rule condition is a JSON object of column/value pairs that must all match.
/// </summary>
public static class EmailTemplateEngine
{
	private static readonly Regex Placeholder = new(@"\{\{\s*([A-Za-z0-9_]+)\s*\}\}", RegexOptions.Compiled);

	public static IReadOnlyDictionary<string, string> BuildMap(EntityRow model)
	{
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (key, value) in model)
		{
			map[key] = value switch
			{
				null or DBNull => "",
				DateTime d => d.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
				IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
				_ => value.ToString() ?? ""
			};
		}

		return map;
	}

	/// <summary>
	/// An empty condition always matches; otherwise every property must equal the row's value
	/// (case-insensitive, trimmed). An array value matches when any of its items does.
	/// </summary>
	public static bool MatchesCondition(string? conditionJson, IReadOnlyDictionary<string, string> values)
	{
		if (string.IsNullOrWhiteSpace(conditionJson))
		{
			return true;
		}

		using var doc = JsonDocument.Parse(conditionJson);
		foreach (var prop in doc.RootElement.EnumerateObject())
		{
			string actual = values.TryGetValue(prop.Name, out var v) ? v.Trim() : "";
			var expected = prop.Value.ValueKind == JsonValueKind.Array
				? prop.Value.EnumerateArray().Select(JsonText)
				: [JsonText(prop.Value)];
			if (!expected.Any(e => string.Equals(e.Trim(), actual, StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}
		}

		return true;
	}

	public static string RenderTemplate(string? template, IReadOnlyDictionary<string, string> values)
	{
		if (string.IsNullOrEmpty(template))
		{
			return "";
		}

		return Placeholder.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
	}

	/// <summary>
	/// Splits on comma, semicolon and white space, drops blanks and repeats, and joins with ", ".
	/// </summary>
	public static string NormalizeAddresses(string? csv)
	{
		if (string.IsNullOrWhiteSpace(csv))
		{
			return "";
		}

		var parts = csv.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
			.Distinct(StringComparer.OrdinalIgnoreCase);
		return string.Join(", ", parts);
	}

	private static string JsonText(JsonElement e) => e.ValueKind switch
	{
		JsonValueKind.String => e.GetString() ?? "",
		JsonValueKind.True => "True",
		JsonValueKind.False => "False",
		JsonValueKind.Null => "",
		_ => e.GetRawText()
	};
}
