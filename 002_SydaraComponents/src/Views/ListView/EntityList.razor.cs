/*
 * Loads and drives the master list of the entity page: paging, search, sorting, column quick
 * filters, toolbar parameter filters, a date-range picker and a list-tree node all feed one
 * `RefreshMasterAsync` call, which builds an `EntityListRequest` and loads a single page from
 * `Repository`. Every refresh takes a new version number, and only the newest one writes rows,
 * selection and `_loading`. Search and quick-filter input wait 320 ms behind a cancellation token,
 * and most handlers do nothing while the detail dialog is open. Row actions go to a debt redirect,
 * the quick-edit dialog, or view/edit navigation. Exports cover the current page as CSV, or every
 * page fetched in chunks of 200 and written into a chosen Excel template.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using MudBlazor;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Drilldown;
using Sydara.Prints;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Components.Views.ListView;

public partial class EntityList : ComponentBase, IDisposable
{
	/// <summary>
	/// Each refresh increments this counter and keeps its own copy, so a slow response that
	/// finishes after a newer refresh has started is dropped.
	/// </summary>
	int _masterRefreshVersion;

	/// <summary>Reloads the main list for advanced pages that leave <see cref="RefreshListAsync"/> to the owner.</summary>
	public async Task RefreshMasterAsync()
	{
		// Without a master schema there is nothing to load, and `_loading` is left untouched.
		if (_masterSchema == null)
			return;
		_loading = true;
		// Rows come from the list schema when one is set, but primary keys below are still read
		// through `_masterSchema`.
		var listSchema = _masterListSchema ?? _masterSchema;
		// Paging is clamped before use: a page below 1 becomes 1, and a size below 1 becomes 20
		// while a size over 200 becomes 200, so a requested size of 500 loads 200 rows.
		if (_masterPage < 1)
			_masterPage = 1;
		if (_masterPageSize < 1)
			_masterPageSize = 20;
		if (_masterPageSize > 200)
			_masterPageSize = 200;
		// A list with a Store sends toolbar parameter values as SQL parameters; without one they
		// travel as quick filters instead.
		var hasListDefinition = !string.IsNullOrWhiteSpace(listSchema.List?.Store);
		var request = new EntityListRequest(
			listSchema,
			_masterPage,
			_masterPageSize,
			string.IsNullOrWhiteSpace(_masterSearch) ? null : _masterSearch,
			_masterSortColumn,
			_masterSortDescending,
			!_masterListActiveOnly)
		{
			FixedListFilters = BuildRuntimeMasterFixedListFilters()
		};
		// Column quick filters go in first, so a parameter filter with the same key, compared
		// case-insensitively, overwrites it.
		var quickFilters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
		foreach (var kv in _masterColumnQuickFilters)
			quickFilters[kv.Key] = kv.Value;
		if (!hasListDefinition)
		{
			foreach (var kv in _masterParameterFilters)
				quickFilters[kv.Key] = kv.Value;
		}
		// When a date-range parameter exists, QuickFilters is always set, even if the range is the
		// only entry; otherwise it is set only when some filter is present.
		if (HasMasterNgayLapDateRangeFilter)
		{
			var bindKey = _masterDateRangeParameterKey ?? "ngayLap";
			quickFilters[bindKey] = new EntityDateRangeQuickFilterValue(
				_masterNgayLapRange.Start,
				_masterNgayLapRange.End);
			request = request with { QuickFilters = quickFilters };
		}
		else if (quickFilters.Count > 0)
		{
			request = request with { QuickFilters = quickFilters };
		}

		var listDef = listSchema.List;
		if (listDef != null)
		{
			// `&&` binds tighter than `||`: custom filters are sent when the list has a Store, or
			// when a list tree exists and at least one parameter filter is set.
			var includeCustomFilters = hasListDefinition || _listTreeDef != null && _masterParameterFilters.Count > 0;
			var sqlParams = BuildMasterSqlParameters(listDef, includeCustomFilters);
			// A list that declares parameters always gets a SqlParameters dictionary, even an
			// empty one.
			if (sqlParams.Count > 0 || (listDef.Parameters is { Count: > 0 }))
				request = request with { SqlParameters = sqlParams };
		}

		var version = ++_masterRefreshVersion;
		try
		{
			var page = await Repository.ListPagedAsync(request);
			// A later refresh has started, so these rows are for an older search.
			if (version != _masterRefreshVersion)
				return;
			_masterRows = page.Items;
			_masterTotalCount = page.TotalCount;
			_masterPageCount = page.PageCount;
			// The current selection survives only if its primary key is still on the loaded page,
			// compared case-insensitively.
			var keepDetail = !string.IsNullOrWhiteSpace(_selectedMasterPk) &&
			                 _masterRows.Any(r => string.Equals(r.GetPrimaryKeyValue(_masterSchema), _selectedMasterPk, StringComparison.OrdinalIgnoreCase));
			if (_detailDialogOpen)
			{
				// Keep detail form bound to user-selected master row.
			}
			else if (!keepDetail || string.IsNullOrWhiteSpace(_selectedMasterPk))
			{
				// Otherwise selection moves to the first row, or to null when the page is empty.
				var firstPk = _masterRows.Count > 0 ? _masterRows[0].GetPrimaryKeyValue(_masterSchema) : null;
				_selectedMasterPk = firstPk;
			}
		}
		finally
		{
			// Only the newest refresh clears `_loading`; an exception from `ListPagedAsync` still
			// reaches the caller after this runs.
			if (version == _masterRefreshVersion)
				_loading = false;
		}
	}

	void CreateNewMaster()
	{
		// In dialog mode a blank model is built from `_masterSchema`, which is assumed loaded;
		// otherwise the edit route opens with no primary key.
		if (string.IsNullOrWhiteSpace(EntityKey))
			return;
		if (EditsInDetailDialog)
		{
			OpenDetailDialog(EntityQuickEditDialog.CreateBlankCreateModel(_masterSchema!), isCreate: true);
			return;
		}
		Navigation.NavigateToEdit(MasterDetailRoutePrefix, EntityKey, null);
	}

	async Task OnMasterGridInlineCellCommittedAsync(EntityGridInlineCellCommittedEventArgs e)
	{
		if (_masterSchema == null)
			return;

		// The key is trimmed, and rows without one are ignored, so nothing is saved for them.
		var pk = e.Row.GetPrimaryKeyValue(_masterSchema)?.Trim();
		if (string.IsNullOrWhiteSpace(pk))
			return;

		try
		{
			// The list row holds only the list's columns; the stored record takes the one edited
			// cell, so the update leaves every other column as it is.
			var stored = await Repository.GetByPrimaryKeyAsync(_masterSchema, pk, includeSoftDeleted: true) ?? e.Row;
			stored[e.Column.Name] = e.Row.GetValueOrDefault(e.Column.Name);
			await Repository.UpdateAsync(_masterSchema, pk, stored);
			Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
		}
		catch (Exception ex)
		{
			// A failed fetch or update is logged and shown, and the list reloads so the grid shows
			// stored values instead of the unsaved cell.
			Log.LogWarning(ex, "Inline grid update failed for {EntityKey} column {Column}", EntityKey, e.Column.Name);
			Snackbar.Add(L["HoaDonLe_SaveFailedWithDetail", ex.Message], Severity.Error);
			await RefreshMasterAsync();
		}
	}

	Task StartEditMasterAsync(EntityRow masterRow)
	{
		Log.LogDebug("StartEditMasterAsync invoked for BH entity {EntityKey}", EntityKey);

		if (_masterSchema == null)
		{
			Log.LogWarning("StartEditMasterAsync: _masterSchema is null for {EntityKey}", EntityKey);
			return Task.CompletedTask;
		}
		var pkVal = masterRow.GetPrimaryKeyValue(_masterSchema)?.Trim();
		if (string.IsNullOrWhiteSpace(pkVal))
		{
			Log.LogWarning("StartEditMasterAsync: row missing primary key for master schema {SchemaKey}", _masterSchema.EntityKey);
			return Task.CompletedTask;
		}
		Log.LogDebug("StartEditMasterAsync: navigating to master edit page for {SchemaKey} with PK '{PkValue}' at {Base}", _masterSchema.EntityKey, pkVal, MasterEditBasePath);
		// The debt redirect wins over both the dialog and page navigation.
		if (TryBuildCongNoRedirectEditPath(masterRow, pkVal, out var redirectPath))
		{
			Nav.NavigateTo(redirectPath, forceLoad: false);
			return Task.CompletedTask;
		}
		// editDetail "dialog": the row opens in the quick-edit dialog over the list.
		if (EditsInDetailDialog)
			return OpenDetailDialogAsync(pkVal);
		// A registered view for the entity opens the read-only view page; otherwise the row goes
		// straight to the edit page.
		if (ViewResolver.TryResolve(_masterSchema.EntityKey) != null)
			Navigation.NavigateToView(MasterDetailRoutePrefix, EntityKey, pkVal);
		else
			Navigation.NavigateToEdit(MasterDetailRoutePrefix, EntityKey, pkVal);
		return Task.CompletedTask;
	}

	Task OnGridDelete(EntityRow row)
	{
		OpenDeleteConfirm(row);
		return Task.CompletedTask;
	}

	void OpenDeleteConfirm(EntityRow row)
	{
		if (_masterSchema == null)
			return;
		// Nothing is deleted here: the trimmed key and a message naming the key column are staged,
		// and the confirmation flag is raised.
		var pkCol = _masterSchema.GetPrimaryKeyColumn();
		var pkVal = row.GetPrimaryKeyValue(_masterSchema)?.Trim();
		if (string.IsNullOrWhiteSpace(pkVal))
			return;
		_deletePkValue = pkVal;
		_deleteMessage = L["EntityList_DeleteRowConfirm", pkCol.Name, pkVal];
		_confirmDeleteOpen = true;
	}

	protected virtual bool TryBuildCongNoRedirectEditPath(EntityRow masterRow, string pkVal, out string path)
	{
		// `path` is empty whenever the method returns false.
		path = "";
		if (string.IsNullOrWhiteSpace(pkVal))
			return false;

		// Only the `phaithu` and `phaitra` entity keys, in any case, redirect; the target comes
		// from the row's `LoaiCT` value and the key.
		var keyIsCongNo =
			string.Equals(EntityKey, "phaithu", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(EntityKey, "phaitra", StringComparison.OrdinalIgnoreCase);
		if (!keyIsCongNo)
			return false;

		var redirect = LoaiCtEntityResolver.TryBuildEditPath(masterRow.GetValue("LoaiCT", ""), pkVal);
		if (string.IsNullOrWhiteSpace(redirect))
			return false;

		path = redirect;
		return true;
	}

	async Task OnMasterSearchAfterBind()
	{
		await DebouncedMasterSearchAsync();
	}

	async Task DebouncedMasterSearchAsync()
	{
		if (_detailDialogOpen)
			return;

		// Each new keystroke cancels the previous wait, so only input followed by 320 ms of quiet
		// refreshes, always from page 1.
		_masterSearchDebounceCts?.Cancel();
		_masterSearchDebounceCts?.Dispose();
		_masterSearchDebounceCts = new CancellationTokenSource();
		var token = _masterSearchDebounceCts.Token;
		try
		{
			// The token only cancels the delay; a refresh that has already started runs to the
			// end, and the version counter then settles which result wins.
			await Task.Delay(320, token);
			_masterPage = 1;
			await RefreshMasterAsync();
		}
		catch (OperationCanceledException)
		{
		}
	}

	async Task OnMasterListActiveOnlyChanged(bool value)
	{
		if (_detailDialogOpen)
			return;

		_masterListActiveOnly = value;
		_masterPage = 1;
		await RefreshMasterAsync();
	}

	async Task OnMasterNgayLapRangeChanged(DateRange? value)
	{
		if (_detailDialogOpen)
			return;

		// A cleared picker becomes an open range, and `BuildMasterSqlParameters` then falls back
		// to today.
		_masterNgayLapRange = value ?? new DateRange(null, null);
		_masterPage = 1;
		await RefreshMasterAsync();
	}

	/// <summary>
	/// True only after `ResolveMasterDateRangeParameterBindings` has found a parameter bound to
	/// `dateRange`.
	/// </summary>
	bool HasMasterNgayLapDateRangeFilter => !string.IsNullOrWhiteSpace(_masterDateRangeParameterKey);

	bool HasMasterParameterFilters => MasterFilterParameterEntries.Count > 0;

	/// <summary>
	/// The configured label key wins, then the bound column name, then `NgayLap`.
	/// </summary>
	string MasterNgayLapDateRangeLabel =>
		string.IsNullOrWhiteSpace(_masterDateRangeLabel) ? _masterDateRangeColumnName ?? "NgayLap" : _masterDateRangeLabel;

	void ResolveMasterDateRangeParameterBindings()
	{
		// All three fields are reset first, so a list without a dateRange binding hides the
		// picker.
		_masterDateRangeParameterKey = null;
		_masterDateRangeColumnName = null;
		_masterDateRangeLabel = null;

		var parameters = _masterListSchema?.List?.Parameters;
		if (parameters == null || parameters.Count == 0)
			return;

		// Only the first parameter bound to `dateRange` is used; its column defaults to `NgayLap`
		// when blank.
		foreach (var kv in parameters)
		{
			var bind = kv.Value.Bind?.Trim();
			if (string.IsNullOrWhiteSpace(bind) || !string.Equals(bind, "dateRange", StringComparison.OrdinalIgnoreCase))
				continue;

			_masterDateRangeParameterKey = kv.Key;
			_masterDateRangeColumnName = string.IsNullOrWhiteSpace(kv.Value.Column) ? "NgayLap" : kv.Value.Column.Trim();
			if (string.IsNullOrWhiteSpace(_masterDateRangeLabel))
				_masterDateRangeLabel = kv.Value.LabelKey;
			break;
		}
	}

	async Task OnMasterPageChangedAsync(int page)
	{
		if (_detailDialogOpen)
			return;

		_masterPage = page;
		await RefreshMasterAsync();
	}

	async Task OnMasterPageSizeChanged(int size)
	{
		if (_detailDialogOpen)
			return;

		_masterPageSize = size;
		_masterPage = 1;
		await RefreshMasterAsync();
	}

	List<KeyValuePair<string, EntityListParameterBinding>> MasterFilterParameterEntries
	{
		get
		{
			// Recomputed on every read from the current list schema, keeping declaration order.
			var parameters = _masterListSchema?.List?.Parameters;
			if (parameters == null || parameters.Count == 0)
				return [];

			return parameters
				.Where(kv => ShouldRenderMasterFilterParameter(kv.Value))
				.ToList();
		}
	}

	static bool ShouldRenderMasterFilterParameter(EntityListParameterBinding spec)
	{
		var bind = spec.Bind?.Trim();
		// Date-range, date-bound, language and paging bindings are filled by the component itself,
		// so they get no toolbar field.
		if (string.Equals(bind, "dateRange", StringComparison.OrdinalIgnoreCase))
			return false;
		if (string.Equals(bind, "DateFrom", StringComparison.OrdinalIgnoreCase) ||
		    string.Equals(bind, "DateTo", StringComparison.OrdinalIgnoreCase) ||
		    string.Equals(bind, "Lang", StringComparison.OrdinalIgnoreCase) ||
		    string.Equals(bind, "PageNumber", StringComparison.OrdinalIgnoreCase) ||
		    string.Equals(bind, "PageSize", StringComparison.OrdinalIgnoreCase))
			return false;
		return true;
	}

	async Task OnMasterFilterToolbarValuesChangedAsync(IReadOnlyDictionary<string, string> values)
	{
		// Replace the whole dictionary (not just merge).
		_masterParameterFilters.Clear();
		foreach (var kv in values)
		{
			if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
				continue;
			// Keys are trimmed and lose a leading '@', so "@X" and "X" land on the same entry.
			_masterParameterFilters[kv.Key.Trim().TrimStart('@')] = kv.Value.Trim();
		}

		_masterPage = 1;
		await RefreshMasterAsync();
	}

	Dictionary<string, object> BuildMasterSqlParameters(EntityListDefinition listDef, bool includeCustomFilters)
	{
		// A range with only a start uses that day for both bounds, and an empty range uses today
		// for both.
		var d0 = _masterNgayLapRange.Start?.Date ?? DateTime.Today;
		var d1 = _masterNgayLapRange.End?.Date ?? d0;
		var sql = listDef.BuildParametersFromBindings(d0, d1, null, _masterPage, _masterPageSize);
		if (listDef.Parameters is not { Count: > 0 } parameters)
			return sql;

		foreach (var kv in parameters)
		{
			var paramName = kv.Key.Trim().TrimStart('@');
			// Toolbar-free bindings keep whatever `BuildParametersFromBindings` produced.
			if (!ShouldRenderMasterFilterParameter(kv.Value))
				continue;
			// When custom filters are off, these parameters are removed rather than sent empty.
			if (!includeCustomFilters)
			{
				sql.Remove(paramName);
				continue;
			}
			// A declared parameter is always present: the user's trimmed value, else any value
			// already built, else an empty string.
			if (_masterParameterFilters.TryGetValue(paramName, out var raw) && !string.IsNullOrWhiteSpace(raw))
				sql[paramName] = raw.Trim();
			else if (!sql.ContainsKey(paramName))
				sql[paramName] = "";
		}
		return sql;
	}

	/// <summary>
	/// The configured fixed filters are copied case-insensitively and the selected tree node is
	/// added under the tree's filter column; the result is null when neither applies.
	/// </summary>
	IReadOnlyDictionary<string, object>? BuildRuntimeMasterFixedListFilters()
	{
		Dictionary<string, object>? values = null;
		if (_masterFixedListFilters is { Count: > 0 })
		{
			values = new Dictionary<string, object>(_masterFixedListFilters, StringComparer.OrdinalIgnoreCase);
		}

		var filterColumn = _listTreeDef?.FilterColumn?.Trim();
		if (!string.IsNullOrWhiteSpace(filterColumn) && !string.IsNullOrWhiteSpace(_selectedNode))
		{
			values ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			values[filterColumn] = _selectedNode;
		}

		return values;
	}

	async Task OnMasterSortHeaderClickAsync(EntityColumn column)
	{
		if (_detailDialogOpen)
			return;

		if (column == null || !column.Sortable || string.IsNullOrWhiteSpace(column.Name))
			return;

		// Clicking the sorted column flips direction; another column starts ascending.
		if (string.Equals(_masterSortColumn, column.Name, StringComparison.OrdinalIgnoreCase))
			_masterSortDescending = !_masterSortDescending;
		else
		{
			_masterSortColumn = column.Name;
			_masterSortDescending = false;
		}

		_masterPage = 1;
		await RefreshMasterAsync();
	}

	Task OnMasterColumnQuickFiltersChangedAsync(IReadOnlyDictionary<string, string> filters)
	{
		return DebouncedMasterQuickFiltersChangedAsync(filters);
	}

	async Task DebouncedMasterQuickFiltersChangedAsync(IReadOnlyDictionary<string, string> filters)
	{
		if (_detailDialogOpen)
			return;

		_masterQuickFilterDebounceCts?.Cancel();
		_masterQuickFilterDebounceCts?.Dispose();
		_masterQuickFilterDebounceCts = new CancellationTokenSource();
		var token = _masterQuickFilterDebounceCts.Token;
		try
		{
			// Filters are replaced before the delay, so a cancelled call still leaves the newest
			// set in place for the refresh that follows.
			foreach (var k in _masterColumnQuickFilters.Keys.ToArray())
				_masterColumnQuickFilters.Remove(k);
			foreach (var kv in filters)
			{
				if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
					_masterColumnQuickFilters[kv.Key.Trim()] = kv.Value.Trim();
			}
			await Task.Delay(320, token);
			_masterPage = 1;
			await RefreshMasterAsync();
		}
		catch (OperationCanceledException)
		{
		}
	}

	async Task OnMasterGridColumnsChangedAsync()
	{
		if (_masterSchema == null)
			return;
		// Columns are rebuilt before the reload so the new page matches the new column set.
		await RebuildMasterListColumnsFromSettingsAsync();
		await RefreshMasterAsync();
		await InvokeAsync(StateHasChanged);
	}

	async Task ExportCurrentMasterPageCsv()
	{
		if (_masterSchema == null)
			return;
		try
		{
			var sb = new StringBuilder();
			// Only the rows on the current page are written, in `_masterListColumns` order, with
			// column names as the header row.
			for (var i = 0; i < _masterListColumns.Count; i++)
			{
				AppendCsvCell(sb, _masterListColumns[i].Name);
				if (i < _masterListColumns.Count - 1)
					sb.Append(',');
			}
			sb.AppendLine();
			foreach (var row in _masterRows)
			{
				for (var i = 0; i < _masterListColumns.Count; i++)
				{
					AppendCsvCell(sb, row.GetValue(_masterListColumns[i].Name, ""));
					if (i < _masterListColumns.Count - 1)
						sb.Append(',');
				}
				sb.AppendLine();
			}
			var fileName = $"{_masterSchema.EntityKey}_p{_masterPage}.csv";
			await JS.InvokeVoidAsync("sydaraDownloadTextFile", fileName, "text/csv;charset=utf-8", sb.ToString());
		}
		catch (Exception ex)
		{
			// Failures go to `_error` instead of throwing.
			_error = ex.Message;
		}
	}

	async Task ExportMasterReportTemplateXlsxAsync()
	{
		// The busy flag stops a second export from starting while one is running.
		if (_reportExportBusy || _masterSchema == null)
			return;
		_reportExportBusy = true;
		_excelProgressPercent = 0;
		_excelProgressText = L["EntityList_Progress_FetchingDataChunks"];
		await InvokeAsync(StateHasChanged);
		try
		{
			// Used only in the downloaded file name.
			var reportKey = _masterSchema.EntityKey.Trim();
			// List-page Excel export is fixed to a single SysReport key.
			var templateLookupKey = SysReportListTemplateKey;
			_excelProgressPercent = 8;
			_excelProgressText = L["EntityList_Progress_FetchingDataChunks"];
			await SeedListTemplateAsync();
			var resolve = await ResolveListExportTemplateBytesAsync(templateLookupKey);
			// A cancelled template choice ends the export with no message.
			if (resolve.UserCancelled)
				return;
			var templateBytes = resolve.Bytes;
			if (templateBytes == null || templateBytes.Length == 0)
			{
				Snackbar.Add(L["MasterDetailEdit_TemplateFileNotFound", templateLookupKey + ".xlsx"], Severity.Error);
				return;
			}
			var all = new List<EntityRow>();
			var page = 1;
			int? totalCount = null;
			// Pages of 200 rows are fetched until a page comes back empty or the collected count
			// reaches that page's TotalCount.
			while (true)
			{
				var result = await Repository.ListPagedAsync(BuildMasterExportListRequest(page, 200));
				if (result.Items.Count == 0)
					break;
				all.AddRange(result.Items);
				totalCount ??= result.TotalCount;
				if (totalCount > 0)
				{
					// Fetching fills 10–80% of the bar: 400 of 1,000 rows gives 10 + 0.4 × 70 =
					// 38%.
					var ratio = Math.Clamp((double)all.Count / totalCount.Value, 0, 1);
					_excelProgressPercent = 10 + ratio * 70;
					_excelProgressText = L["EntityList_Progress_FetchedRows", all.Count.ToString("N0"), totalCount.Value.ToString("N0")];
					await InvokeAsync(StateHasChanged);
				}
				if (all.Count >= result.TotalCount)
					break;
				page++;
			}
			// An empty result only shows an info message, and no file is built.
			if (all.Count == 0)
			{
				Snackbar.Add(L["Shared_NoData"], Severity.Info);
				return;
			}
			byte[] bytes;
			try
			{
				_excelProgressPercent = 86;
				_excelProgressText = L["EntityList_Progress_BuildingXlsx"];
				bytes = EntityXlsxExport.BuildFromTemplateXlsx(_masterSchema, all, templateBytes,
					PdfImagePathResolver);
			}
			catch (InvalidOperationException ex) when (ex.Message.Contains("worksheet named 'Data'", StringComparison.OrdinalIgnoreCase))
			{
				// No Data sheet of any kind: export using Sydara default format.
				bytes = EntityXlsxExport.BuildFormGridXlsx(_masterSchema, all);
				Snackbar.Add("Template has no 'Data' sheet, exported with default grid format.", Severity.Warning);
			}
			// The name is the entity key plus the local time to the second.
			var fileName = $"{reportKey}-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx";
			_excelProgressPercent = 96;
			_excelProgressText = L["EntityList_Progress_StartingBrowserDownload"];
			await JS.InvokeVoidAsync("sydaraDownloadBase64File", fileName, XlsxMime, Convert.ToBase64String(bytes));
			_excelProgressPercent = 100;
			_excelProgressText = L["EntityList_Progress_DownloadStarted"];
			Snackbar.Add(L["Shared_ExportExcel_Done", fileName], Severity.Success);
		}
		catch (Exception ex)
		{
			Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
		}
		finally
		{
			// Progress and the busy flag are reset on every exit path, including early returns and
			// cancellation.
			_reportExportBusy = false;
			_excelProgressPercent = 0;
			_excelProgressText = "";
			await InvokeAsync(StateHasChanged);
		}
	}

	sealed record ListExportTemplateResolve(byte[]? Bytes, bool UserCancelled);

	async Task<ListExportTemplateResolve> ResolveListExportTemplateBytesAsync(string templateLookupKey)
	{
		// If no rows are registered, fall back to the database or embedded template.
		var excelRows = (await ExcelTemplateReportService.ListExcelRowsAsync(templateLookupKey)).ToList();
		// With no registered rows, the database template is tried first and the embedded one
		// second; both may return null.
		if (excelRows.Count == 0)
		{
			var templateBytes = await ExcelTemplateReportService.TryGetEntityXlsxTemplateFromDatabaseAsync(templateLookupKey);
			templateBytes ??= await ExcelTemplateReportService.TryLoadEmbeddedEntityXlsxTemplateAsync(templateLookupKey);
			return new ListExportTemplateResolve(templateBytes, UserCancelled: false);
		}
		// A single registered row is used directly, without asking.
		if (excelRows.Count == 1)
		{
			var bytes = await ExcelTemplateReportService.TryGetXlsxTemplateBytesBySysReportIdAsync(templateLookupKey, excelRows[0].ID);
			return new ListExportTemplateResolve(bytes, UserCancelled: false);
		}
		// A render runs first so the progress state is on screen before the picker opens.
		await InvokeAsync(StateHasChanged);
		var dlgParams = new DialogParameters<ExcelTemplatePickDialog>();
		dlgParams.Add(x => x.Options, excelRows);
		var opts = new DialogOptions { CloseButton = true, CloseOnEscapeKey = true, MaxWidth = MaxWidth.Large, FullWidth = true };
		var dlg = await DialogService.ShowAsync<ExcelTemplatePickDialog>(L["ExcelExport_SelectTemplateTitle"], dlgParams, opts);
		var result = await dlg.Result;
		if (result == null || result.Canceled)
			return new ListExportTemplateResolve(null, UserCancelled: true);
		// Only a positive long ID counts as a choice; anything else is treated like a cancel.
		long id = result.Data is long lid && lid > 0 ? lid : 0L;
		if (id <= 0)
			return new ListExportTemplateResolve(null, UserCancelled: true);
		var bytesPicked = await ExcelTemplateReportService.TryGetXlsxTemplateBytesBySysReportIdAsync(templateLookupKey, id);
		return new ListExportTemplateResolve(bytesPicked, UserCancelled: false);
	}
}
