/*
 * Builds a case-insensitive map from column name to display metadata. The map starts with defaults
 * for each requested column, then takes header captions from sys_I18n rows for the form named by
 * the trimmed langKey; a blank langKey returns the defaults without touching the database. The
 * query runs under an eight-second timeout linked to the caller's token. A timeout or query
 * failure is logged, and whatever was merged so far is returned. Only the query and merge sit
 * inside the try, so an error while opening the connection reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Dapper;
using Microsoft.Extensions.Logging;
using Sydara.Initialize;

namespace Sydara.Settings;

public sealed class FormProvider : IFormProvider
{
	private readonly AppDatabase _appDb;
	private readonly ILogger<FormProvider> _log;
	private static readonly TimeSpan FormI18nTimeout = TimeSpan.FromSeconds(8);

	private sealed class I18nRow
	{
		public string I18nCode { get; set; } = "";
		public string? I18nCaption { get; set; }
	}

	public FormProvider(AppDatabase appDb, ILogger<FormProvider> log) => (_appDb, _log) = (appDb, log);

	public async Task<IReadOnlyDictionary<string, ColumnDisplayMetadata>> GetFormI18nAsync(
		string langKey, IReadOnlyList<string> columnNames, CancellationToken cancellationToken = default)
	{
		var dict = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
		foreach (var c in columnNames)
			dict[c] = new ColumnDisplayMetadata();

		if (string.IsNullOrWhiteSpace(langKey)) return dict;
		var gn = langKey.Trim();

		using var timeoutCts = new CancellationTokenSource(FormI18nTimeout);
		using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
		using var conn = _appDb.CreateConnection($"form:i18n:{gn}");
		await conn.OpenAsync(linkedCts.Token);
		try
		{
			const string sqlI18n = """
				SELECT I18nCode, I18nCaption
				FROM dbo.sys_I18n
				WHERE I18nForm = @I18nForm
				""";
			var rowsI18n = await conn.QueryAsync<I18nRow>(
				new CommandDefinition(sqlI18n, new { I18nForm = gn }, cancellationToken: linkedCts.Token));

			foreach (var row in rowsI18n)
			{
				var key = FindColumnKey(dict.Keys.ToList(), row.I18nCode);
				// FindColumnKey returns the stored column name, so this skip is exact-case: a
				// requested "stt" column is not skipped.
				if (key == "STT")
					continue;
				// A code that matches no requested column still gets an entry, keyed by the
				// untrimmed code, so the result can hold more keys than were asked for.
				if (key == null)
				{
					var dbName = CoalesceString(row.I18nCode);
					if (string.IsNullOrWhiteSpace(dbName)) continue;
					key = dbName;
					if (key == "STT")
						continue;
					if (!dict.ContainsKey(key)) dict[key] = new ColumnDisplayMetadata();
				}

				var prev = dict[key];
				// Only non-blank captions apply; when several rows map to one key, the last row
				// read wins.
				if (!string.IsNullOrWhiteSpace(row.I18nCaption))
					dict[key] = prev with { HeaderCaption = row.I18nCaption };
			}
		}
		catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
		{
			_log.LogWarning("Timed out loading form sys_I18n for langKey={langKey} after {TimeoutMs}ms", gn, FormI18nTimeout.TotalMilliseconds);
		}
		catch (Exception ex)
		{
			// Cancellation from the caller's own token also lands here, because the filter above
			// only takes timeout cancellations, so it too is logged and swallowed.
			_log.LogWarning(ex, "Failed to load form sys_I18n for langKey={langKey}", gn);
		}

		return dict;
	}

	private static string? CoalesceString(string? a, string? b = null)
	{
		if (string.IsNullOrWhiteSpace(a)) return b;
		return a;
	}

	private static string? FindColumnKey(IReadOnlyList<string> columnNames, string? dbName)
	{
		if (string.IsNullOrWhiteSpace(dbName)) return null;
		dbName = dbName.Trim();
		return columnNames.FirstOrDefault(n => n.Equals(dbName, StringComparison.OrdinalIgnoreCase));
	}
}
