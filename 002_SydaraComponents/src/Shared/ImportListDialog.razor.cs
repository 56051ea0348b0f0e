/*
 * Runs a three-step wizard that imports rows from an uploaded .xlsx workbook. Selecting a file
 * keeps its bytes in memory, lists the worksheets, picks a sheet, finds its header row, maps each
 * sheet column to an entity column and previews up to ten data rows. Every later action opens a
 * fresh workbook from those same bytes: a sheet change, a header-row edit or the import. The row
 * and column bounds found during preview also set which rows the import reads. The import turns
 * each data row into an EntityRow and hands the rows to the parent through OnRowsImported in
 * chunks. It adds up the Inserted and Updated counts the parent writes back on each batch. When
 * the parent sets Open to false, the next parameter pass clears everything.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using Sydara.Schema;
using Sydara.Resources;

namespace Sydara.Components.Shared;

/// <summary>
/// Builds all of its UI in BuildRenderTree instead of markup. It is shown or hidden only through
/// the Open parameter, so the parent must bind OpenChanged for the Close and Done buttons to hide
/// it.
/// </summary>
public class ImportListDialog : ComponentBase
{
	/// <summary>
	/// Whenever parameters arrive with this false, the wizard state is wiped, so reopening always
	/// starts from an empty upload step.
	/// </summary>
	[Parameter] public bool Open { get; set; }
	/// <summary>
	/// CloseAsync raises this with false; without a bound delegate the Close and Done buttons
	/// change nothing.
	/// </summary>
	[Parameter] public EventCallback<bool> OpenChanged { get; set; }
	/// <summary>
	/// Its form columns are read again on every parameter pass to build the list of mapping
	/// targets.
	/// </summary>
	[Parameter, EditorRequired] public EntitySchema Schema { get; set; } = null!;
	/// <summary>Emits validated rows per chunk: set <see cref="ImportRowsBatch.Inserted"/> / <see cref="ImportRowsBatch.Updated"/> on the batch.</summary>
	[Parameter] public EventCallback<ImportRowsBatch> OnRowsImported { get; set; }
	/// <summary>Optional callback after a successful import job completes (e.g. refresh page data).</summary>
	[Parameter] public EventCallback OnImportCompleted { get; set; }
	/// <summary>
	/// Trimmed and compared case-insensitively with the worksheet names; if nothing matches, the
	/// first worksheet is used.
	/// </summary>
	[Parameter] public string? InitialSheetName { get; set; }
	/// <summary>
	/// When set, the header row is the first row in the data range that contains every listed name,
	/// after bracket stripping and alias resolution; null or empty means the first row of the
	/// range.
	/// </summary>
	[Parameter] public IReadOnlyList<string>? HeaderDetectionRequiredColumns { get; set; }
	/// <summary>
	/// Keys are sheet header texts, compared case-insensitively after bracket stripping; values are
	/// entity column names. The first matching key wins.
	/// </summary>
	[Parameter] public IReadOnlyDictionary<string, string>? HeaderAliases { get; set; }
	/// <summary>
	/// Null, zero or negative values fall back to DefaultImportChunkSize (500).
	/// </summary>
	[Parameter] public int? ChunkSize { get; set; }
	/// <summary>Optional row guard (e.g. skip rows not relevant to the selected subset).</summary>
	[Parameter] public Func<EntityRow, bool>? ShouldIncludeRow { get; set; }
	/// <summary>Optional row transform applied before import request.</summary>
	[Parameter] public Func<EntityRow, EntityRow>? TransformRow { get; set; }
	/// <summary>Optional extra controls rendered in the Upload step (below file picker).</summary>
	[Parameter] public RenderFragment? UploadStepExtraContent { get; set; }
	/// <summary>Optional callback before import starts; return a non-empty error to abort.</summary>
	[Parameter] public Func<Task<string?>>? BeforeImportAsync { get; set; }
	/// <summary>
	/// Maps sheet header text to extra row keys that bypass schema columns. Lookup tries the exact
	/// header first, then a case-insensitive match of bracket-stripped forms.
	/// </summary>
	[Parameter] public IReadOnlyDictionary<string, string>? PassThroughHeaderMap { get; set; }
	/// <summary>Optional whitelist of entity columns that map cells may target. Null or empty means all schema form columns.</summary>
	[Parameter] public IReadOnlyList<string>? AllowedTargetColumns { get; set; }

	[Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
	[Inject] private ISnackbar Snackbar { get; set; } = null!;

	/// <summary>
	/// Names of every worksheet in workbook order; the sheet picker appears only while this list is
	/// non-empty.
	/// </summary>
	private readonly List<string> _availableSheets = [];
	/// <summary>
	/// Name of the sheet the current preview came from, with the workbook's own casing; empty
	/// whenever no preview exists, which hides the header-row controls.
	/// </summary>
	private string _sheetName = "";
	/// <summary>
	/// Mapping targets after the AllowedTargetColumns filter; both the autocomplete search and the
	/// import's column lookup use this list.
	/// </summary>
	private readonly List<EntityColumn> _entityColumns = [];
	/// <summary>
	/// One entry per column of the data range, in column order; position i here matches Cells[i] of
	/// every PreviewRow.
	/// </summary>
	private readonly List<SourceColumnMapping> _sourceColumns = [];
	private readonly List<PreviewRow> _previewRows = [];
	/// <summary>
	/// The raw upload. No workbook object is kept between calls, so each step parses these bytes
	/// again.
	/// </summary>
	private byte[]? _uploadedBytes;
	private string? _selectedSheetName;
	/// <summary>
	/// The header row and the data start are 1-based worksheet row numbers; _dataStartRow is always
	/// _headerRow + 1.
	/// </summary>
	private int _headerRow;
	private int _dataStartRow;
	/// <summary>
	/// Bounds of the first Excel table on the sheet, or of the used range when the sheet has no
	/// table; the import reads rows _dataStartRow through _rangeLastRow.
	/// </summary>
	private int _rangeFirstRow;
	private int _rangeLastRow;
	private int _rangeFirstCol;
	private int _rangeLastCol;

	private bool _isImporting;
	/// <summary>
	/// Stepper index, with 0 for upload, 1 for preview and 2 for import; the stepper writes it back
	/// through ActiveIndexChanged.
	/// </summary>
	private int _activeStep;
	private bool _importDone;
	private int _totalInserted;
	private int _totalUpdated;
	/// <summary>
	/// Share of rows processed, from 0 to 100; updated only when a full chunk has been dispatched.
	/// </summary>
	private double _importProgressPercent;
	private string? _error;
	private string _importProgressText = "";
	private const int DefaultImportChunkSize = 500;
	/// <summary>
	/// 200 MiB, which is 209,715,200 bytes; a larger file makes OpenReadStream throw, and
	/// OnFileSelectedAsync catches and reports it.
	/// </summary>
	private const long MaxUploadBytes = 200L * 1024 * 1024;

	/// <summary>
	/// SVG path markup handed to the stepper steps and buttons as their icon parameter.
	/// </summary>
	private const string UploadStepIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";
	private const string PreviewStepIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,3H5C3.89,3,3,3.9,3,5v14c0,1.1,0.89,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.11,3,19,3z M19,19H5V7h14V19z M13.5,13 c0,0.83-0.67,1.5-1.5,1.5s-1.5-0.67-1.5-1.5c0-0.83,0.67-1.5,1.5-1.5S13.5,12.17,13.5,13z M12,9c-2.73,0-5.06,1.66-6,4 c0.94,2.34,3.27,4,6,4s5.06-1.66,6-4C17.06,10.66,14.73,9,12,9z M12,15.5c-1.38,0-2.5-1.12-2.5-2.5c0-1.38,1.12-2.5,2.5-2.5 c1.38,0,2.5,1.12,2.5,2.5C14.5,14.38,13.38,15.5,12,15.5z\"/></g>";
	private const string ImportStepIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM10 17l-3.5-3.5 1.41-1.41L10 14.17 15.18 9l1.41 1.41L10 17z\"/>";
	private const string StartImportIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
	private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
	private const string NextIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";
	private const string DoneIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

	/// <summary>
	/// ColumnIndex is the 1-based sheet column number. Header is the trimmed header text, or a
	/// column-letter label when that cell is blank. TargetColumnName is null while the column is
	/// unmapped.
	/// </summary>
	private sealed class SourceColumnMapping
	{
		public int ColumnIndex { get; init; }
		public string Header { get; init; } = "";
		public string? TargetColumnName { get; set; }
	}

	/// <summary>One validated slice of parsed sheet rows plus INSERT/UPDATE counts set by the handler.</summary>
	public sealed class ImportRowsBatch
	{
		/// <summary>
		/// Rows is the very list the import loop filled. The loop then starts a new list instead of
		/// clearing this one, so a handler may keep the reference.
		/// </summary>
		public ImportRowsBatch(IReadOnlyList<EntityRow> rows) => Rows = rows;
		public IReadOnlyList<EntityRow> Rows { get; }
		/// <summary>
		/// Read back right after the awaited handler returns and added to the run totals; they stay
		/// 0 if the handler leaves them unset.
		/// </summary>
		public int Inserted { get; set; }
		public int Updated { get; set; }
	}

	/// <summary>
	/// Preview text for one sheet row, one string per source column in _sourceColumns order.
	/// </summary>
	private sealed class PreviewRow
	{
		public PreviewRow(List<string> cells) => Cells = cells;
		public List<string> Cells { get; }
	}

	/// <summary>
	/// Next is enabled on the upload and preview steps only once the sheet produced at least one
	/// source column; the import step has no Next.
	/// </summary>
	private bool CanAdvanceFromCurrentStep => _activeStep switch
	{
		0 => _sourceColumns.Count > 0,
		1 => _sourceColumns.Count > 0,
		_ => false,
	};

	/// <summary>
	/// Nests the layout as overlay, paper, stack, then title and stepper. Each step's body comes
	/// from its own render method, and the action bar comes from RenderActions. Sequence numbers
	/// restart at 0 inside each RenderFragment lambda because every fragment has its own sequence
	/// space.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudOverlay>(0);
		builder.AddComponentParameter(1, "Visible", Open);
		builder.AddComponentParameter(2, "DarkBackground", true);
		builder.AddComponentParameter(3, "Absolute", false);
		builder.AddComponentParameter(4, "ZIndex", 1500);
		builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(overlay =>
		{
			overlay.OpenComponent<MudPaper>(0);
			overlay.AddComponentParameter(1, "Class", "pa-6 mt-8 mx-auto");
			overlay.AddComponentParameter(2, "Style", "max-width:980px; min-height:420px;");
			overlay.AddComponentParameter(3, "Elevation", 6);
			// Stops clicks inside the paper from bubbling up to the overlay behind it.
			overlay.AddEventStopPropagationAttribute(4, "onclick", true);
			overlay.AddComponentParameter(5, "ChildContent", (RenderFragment)(paper =>
			{
				paper.OpenComponent<MudStack>(0);
				paper.AddComponentParameter(1, "Spacing", 0);
				paper.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
				{
					stack.OpenComponent<MudText>(0);
					stack.AddComponentParameter(1, "Typo", Typo.h6);
					stack.AddComponentParameter(2, "Class", "mb-4");
					stack.AddComponentParameter(3, "ChildContent", (RenderFragment)(title => title.AddContent(0, L["ImportList_Title"].Value)));
					stack.CloseComponent();

					stack.OpenComponent<MudStepper>(4);
					stack.AddComponentParameter(5, "color", "Color.Primary");
					stack.AddComponentParameter(6, "linear", "true");
					stack.AddComponentParameter(7, "Class", "mud-width-full");
					stack.AddComponentParameter(8, "ActiveIndex", _activeStep);
					// Keeps _activeStep in step with the stepper, so RenderActions and
					// CanAdvanceFromCurrentStep act on the step actually shown.
					stack.AddComponentParameter(9, "ActiveIndexChanged", EventCallback.Factory.Create<int>(this, value => { _activeStep = value; }));
					stack.AddComponentParameter(10, "ChildContent", (RenderFragment)(steps =>
					{
						steps.OpenComponent<MudStep>(0);
						steps.AddComponentParameter(1, "Title", L["ImportList_Step_Upload"].Value);
						steps.AddComponentParameter(2, "icon", UploadStepIcon);
						steps.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderUploadStep);
						steps.CloseComponent();

						steps.OpenComponent<MudStep>(4);
						steps.AddComponentParameter(5, "Title", L["ImportList_Step_Preview"].Value);
						steps.AddComponentParameter(6, "icon", PreviewStepIcon);
						steps.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderPreviewStep);
						steps.CloseComponent();

						steps.OpenComponent<MudStep>(8);
						steps.AddComponentParameter(9, "Title", L["ImportList_Step_Import"].Value);
						steps.AddComponentParameter(10, "icon", ImportStepIcon);
						steps.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderImportStep);
						steps.CloseComponent();
					}));
					// The stepper passes itself in, so the Back and Next buttons can call its
					// PreviousStepAsync and NextStepAsync.
					stack.AddComponentParameter(11, "ActionContent", (RenderFragment<MudStepper>)(stepper => actions => RenderActions(actions, stepper)));
					stack.CloseComponent();
				}));
				paper.CloseComponent();
			}));
			overlay.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Always shows the hint and the file picker. The sheet selector appears once sheets are known,
	/// and the header-row editor once a sheet has been resolved.
	/// </summary>
	private void RenderUploadStep(RenderTreeBuilder step)
	{
		step.OpenComponent<MudStack>(0);
		step.AddComponentParameter(1, "Spacing", 2);
		step.AddComponentParameter(2, "Class", "pa-2");
		step.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenComponent<MudText>(0);
			content.AddComponentParameter(1, "Typo", Typo.body2);
			content.AddComponentParameter(2, "Color", Color.Secondary);
			content.AddComponentParameter(3, "ChildContent", (RenderFragment)(hint => hint.AddContent(0, L["ImportList_UploadSelectSheetHint"].Value)));
			content.CloseComponent();

			content.OpenComponent<InputFile>(4);
			// Each selected file replaces all earlier workbook state through
			// ProcessUploadedWorkbook.
			content.AddComponentParameter(5, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelectedAsync));
			content.AddComponentParameter(6, "accept", ".xlsx,application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
			content.AddComponentParameter(7, "class", "mud-width-full");
			content.CloseComponent();

			if (_availableSheets.Count > 0)
			{
				content.OpenComponent<MudSelect<string>>(8);
				content.AddComponentParameter(9, "Label", L["ImportList_SelectSheet"].Value);
				content.AddComponentParameter(10, "Value", _selectedSheetName);
				content.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSheetSelectedAsync));
				content.AddComponentParameter(12, "Variant", Variant.Outlined);
				content.AddComponentParameter(13, "Margin", Margin.Dense);
				content.AddComponentParameter(14, "Class", "mud-width-full");
				content.AddComponentParameter(15, "AnchorOrigin", Origin.BottomCenter);
				content.AddComponentParameter(16, "ChildContent", (RenderFragment)(items =>
				{
					foreach (var sheet in _availableSheets)
					{
						items.OpenComponent<MudSelectItem<string>>(0);
						items.AddComponentParameter(1, "Value", sheet);
						items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, sheet)));
						items.CloseComponent();
					}
				}));
				content.CloseComponent();
			}

			if (_uploadedBytes != null && !string.IsNullOrWhiteSpace(_sheetName))
			{
				content.OpenComponent<MudStack>(17);
				content.AddComponentParameter(18, "Row", true);
				content.AddComponentParameter(19, "AlignItems", AlignItems.Center);
				content.AddComponentParameter(20, "Spacing", 2);
				content.AddComponentParameter(21, "Class", "flex-wrap");
				content.AddComponentParameter(22, "ChildContent", (RenderFragment)(header =>
				{
					header.OpenComponent<MudText>(0);
					header.AddComponentParameter(1, "Typo", Typo.caption);
					header.AddComponentParameter(2, "Class", "mud-text-secondary");
					header.AddComponentParameter(3, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["ImportList_HeaderRow"].Value)));
					header.CloseComponent();

					// Only the lower bound of 1 is enforced here. BuildPreviewFromHeaderRow later
					// clamps the value into the data range, so entering 1 on a range that starts
					// at row 3 yields header row 3.
					header.OpenComponent<MudNumericField<int>>(4);
					header.AddComponentParameter(5, "Min", 1);
					header.AddComponentParameter(6, "Value", _headerRow);
					header.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, OnHeaderRowChangedAsync));
					header.AddComponentParameter(8, "Variant", Variant.Outlined);
					header.AddComponentParameter(9, "Margin", Margin.Dense);
					header.AddComponentParameter(10, "Style", "max-width:120px;");
					header.CloseComponent();

					header.OpenComponent<MudText>(11);
					header.AddComponentParameter(12, "Typo", Typo.caption);
					header.AddComponentParameter(13, "Class", "mud-text-secondary");
					// Shows the first and last sheet rows the import will read.
					header.AddComponentParameter(14, "ChildContent", (RenderFragment)(range => range.AddContent(0, L["ImportList_RowsRange", _dataStartRow, _rangeLastRow].Value)));
					header.CloseComponent();
				}));
				content.CloseComponent();
			}

			// Parent-supplied controls go last, below the picker and the header-row editor.
			if (UploadStepExtraContent != null)
				content.AddContent(23, UploadStepExtraContent);
		}));
		step.CloseComponent();
	}

	/// <summary>
	/// Shows the mapping table with at most ten rows while source columns exist; otherwise it shows
	/// a warning alert in its place.
	/// </summary>
	private void RenderPreviewStep(RenderTreeBuilder step)
	{
		step.OpenComponent<MudStack>(0);
		step.AddComponentParameter(1, "Spacing", 2);
		step.AddComponentParameter(2, "Class", "pa-2");
		step.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
		{
			if (_sourceColumns.Count > 0)
			{
				content.OpenComponent<MudText>(0);
				content.AddComponentParameter(1, "Typo", Typo.subtitle2);
				content.AddComponentParameter(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, L["ImportList_HeaderMapping"].Value)));
				content.CloseComponent();

				content.OpenComponent<MudTable<PreviewRow>>(3);
				content.AddComponentParameter(4, "Dense", true);
				content.AddComponentParameter(5, "Hover", true);
				content.AddComponentParameter(6, "Elevation", 0);
				content.AddComponentParameter(7, "Items", _previewRows);
				content.AddComponentParameter(8, "HeaderContent", (RenderFragment)RenderPreviewHeader);
				content.AddComponentParameter(8, "CustomHeader", true);
				// Each row gets a label cell followed by one cell per source column.
				content.AddComponentParameter(9, "RowTemplate", (RenderFragment<PreviewRow>)(context => row =>
				{
					row.OpenComponent<MudTd>(0);
					row.AddComponentParameter(1, "DataLabel", L["ImportList_Row"].Value);
					row.AddComponentParameter(2, "ChildContent", (RenderFragment)(cell =>
					{
						cell.AddContent(0, L["ImportList_Row"].Value);
						cell.AddContent(1, " ");
						// Converts the preview index to a sheet row number: with the header on row
						// 4, data starts at row 5, and the third preview row (index 2) shows 7.
						// IndexOf finds the row by reference with a linear search.
						cell.AddContent(2, _dataStartRow + _previewRows.IndexOf(context));
					}));
					row.CloseComponent();
					for (var i = 0; i < _sourceColumns.Count; i++)
					{
						// Copies the loop counter into a local so each cell lambda captures its
						// own column index, not the counter's final value.
						var index = i;
						row.OpenComponent<MudTd>(3);
						row.AddComponentParameter(4, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, GetPreviewCell(context, index))));
						row.CloseComponent();
					}
				}));
				content.CloseComponent();

				content.OpenComponent<MudText>(10);
				content.AddComponentParameter(11, "Typo", Typo.caption);
				content.AddComponentParameter(12, "Class", "mud-text-secondary");
				content.AddComponentParameter(13, "ChildContent", (RenderFragment)(note => note.AddContent(0, L["ImportList_PreviewFirstRows"].Value)));
				content.CloseComponent();
				// Returning here keeps the no-data alert below out of the render.
				return;
			}

			content.OpenComponent<MudAlert>(14);
			content.AddComponentParameter(15, "Severity", Severity.Warning);
			content.AddComponentParameter(16, "Dense", true);
			content.AddComponentParameter(17, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, L["ImportList_NoDataRows"].Value)));
			content.CloseComponent();
		}));
		step.CloseComponent();
	}

	/// <summary>
	/// Renders two header rows. The first holds an autocomplete per sheet column for choosing its
	/// target entity column; the second shows the sheet's own header text.
	/// </summary>
	private void RenderPreviewHeader(RenderTreeBuilder header)
	{
		header.OpenComponent<MudTr>(0);
		header.AddComponentParameter(1, "ChildContent", (RenderFragment)(mappingRow =>
		{
			mappingRow.OpenComponent<MudTh>(0);
			mappingRow.AddComponentParameter(1, "Style", "min-width:90px;");
			mappingRow.AddComponentParameter(2, "ChildContent", (RenderFragment)(th => th.AddContent(0, L["ImportList_MapToField"].Value)));
			mappingRow.CloseComponent();
			foreach (var c in _sourceColumns)
			{
				mappingRow.OpenComponent<MudTh>(3);
				mappingRow.AddComponentParameter(4, "Style", "min-width:180px;");
				mappingRow.AddComponentParameter(5, "ChildContent", (RenderFragment)(th =>
				{
					th.OpenComponent<MudAutocomplete<string>>(0);
					th.AddComponentParameter(1, "Dense", true);
					th.AddComponentParameter(2, "Margin", Margin.Dense);
					th.AddComponentParameter(3, "Variant", Variant.Outlined);
					th.AddComponentParameter(4, "Value", c.TargetColumnName);
					// Changes the mapping object in place. A cleared or blank choice is stored as
					// null, which the import treats as unmapped.
					th.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { c.TargetColumnName = string.IsNullOrWhiteSpace(v) ? null : v; }));
					th.AddComponentParameter(6, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(SearchEntityColumnsAsync));
					th.AddComponentParameter(7, "CoerceText", true);
					// Together with Clearable, emptying the text clears the value, which then
					// reaches the null branch above.
					th.AddComponentParameter(8, "ResetValueOnEmptyText", true);
					th.AddComponentParameter(9, "Clearable", true);
					th.AddComponentParameter(10, "Placeholder", L["ImportList_MapColumnPlaceholder"].Value);
					th.CloseComponent();
				}));
				mappingRow.CloseComponent();
			}
		}));
		header.CloseComponent();

		header.OpenComponent<MudTr>(2);
		header.AddComponentParameter(3, "ChildContent", (RenderFragment)(headerRow =>
		{
			headerRow.OpenComponent<MudTh>(0);
			headerRow.AddComponentParameter(1, "ChildContent", (RenderFragment)(th => th.AddContent(0, L["ImportList_SheetColumn"].Value)));
			headerRow.CloseComponent();
			foreach (var c in _sourceColumns)
			{
				headerRow.OpenComponent<MudTh>(2);
				headerRow.AddComponentParameter(3, "ChildContent", (RenderFragment)(th => th.AddContent(0, c.Header)));
				headerRow.CloseComponent();
			}
		}));
		header.CloseComponent();
	}

	/// <summary>
	/// Shows up to three states, driven by _importDone and _isImporting: ready (info and start
	/// button), running (progress) and finished (result counts). Any error message is added below
	/// whichever state is showing.
	/// </summary>
	private void RenderImportStep(RenderTreeBuilder step)
	{
		step.OpenComponent<MudStack>(0);
		step.AddComponentParameter(1, "Spacing", 3);
		step.AddComponentParameter(2, "Class", "pa-2");
		step.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
		{
			if (!_importDone && !_isImporting)
			{
				content.OpenComponent<MudAlert>(0);
				content.AddComponentParameter(1, "Severity", Severity.Info);
				content.AddComponentParameter(2, "Dense", true);
				content.AddComponentParameter(3, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, L["ImportList_ReadyToImport", _sheetName].Value)));
				content.CloseComponent();

				content.OpenComponent<MudButton>(4);
				content.AddComponentParameter(5, "Variant", Variant.Filled);
				content.AddComponentParameter(6, "Color", Color.Primary);
				content.AddComponentParameter(7, "StartIcon", StartImportIcon);
				// The start button stays disabled until the sheet has produced at least one source
				// column.
				content.AddComponentParameter(8, "Disabled", !_sourceColumns.Any());
				content.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAllRowsAsync));
				content.AddComponentParameter(10, "Class", "align-self-start");
				content.AddComponentParameter(11, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["ImportList_Button_StartImport"].Value)));
				content.CloseComponent();
			}

			if (_isImporting)
			{
				content.OpenComponent<MudPaper>(12);
				content.AddComponentParameter(13, "Outlined", true);
				content.AddComponentParameter(14, "Elevation", 0);
				content.AddComponentParameter(15, "Class", "pa-2");
				content.AddComponentParameter(16, "ChildContent", (RenderFragment)(progressPaper =>
				{
					progressPaper.OpenComponent<MudStack>(0);
					progressPaper.AddComponentParameter(1, "Spacing", 1);
					progressPaper.AddComponentParameter(2, "ChildContent", (RenderFragment)(progress =>
					{
						progress.OpenComponent<MudStack>(0);
						progress.AddComponentParameter(1, "Row", true);
						progress.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
						progress.AddComponentParameter(3, "AlignItems", AlignItems.Center);
						progress.AddComponentParameter(4, "ChildContent", (RenderFragment)(texts =>
						{
							texts.OpenComponent<MudText>(0);
							texts.AddComponentParameter(1, "Typo", Typo.caption);
							texts.AddComponentParameter(2, "Class", "mud-text-secondary");
							texts.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, _importProgressText)));
							texts.CloseComponent();

							texts.OpenComponent<MudText>(4);
							texts.AddComponentParameter(5, "Typo", Typo.caption);
							texts.AddComponentParameter(6, "Class", "mud-text-secondary");
							// Clamps the value and rounds it to a whole number, so 42.6 is shown
							// as "43%".
							texts.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, $"{Math.Clamp(_importProgressPercent, 0d, 100d):0}%")));
							texts.CloseComponent();
						}));
						progress.CloseComponent();

						progress.OpenComponent<MudProgressLinear>(5);
						progress.AddComponentParameter(6, "Value", _importProgressPercent);
						progress.AddComponentParameter(7, "Color", Color.Primary);
						progress.AddComponentParameter(8, "Rounded", true);
						progress.CloseComponent();
					}));
					progressPaper.CloseComponent();
				}));
				content.CloseComponent();
			}

			if (_importDone)
			{
				content.OpenComponent<MudAlert>(17);
				content.AddComponentParameter(18, "Severity", Severity.Success);
				content.AddComponentParameter(19, "Dense", true);
				content.AddComponentParameter(20, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, L["ImportList_ImportResult", _totalInserted, _totalUpdated].Value)));
				content.CloseComponent();
			}

			if (!string.IsNullOrWhiteSpace(_error))
			{
				content.OpenComponent<MudAlert>(21);
				content.AddComponentParameter(22, "Severity", Severity.Error);
				content.AddComponentParameter(23, "Dense", true);
				content.AddComponentParameter(24, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _error)));
				content.CloseComponent();
			}
		}));
		step.CloseComponent();
	}

	/// <summary>
	/// Close is always present. Back appears on steps 1 and 2 until an import succeeds, Next on
	/// steps 0 and 1, and Done after a successful import. Close and Back are disabled while rows
	/// are being dispatched.
	/// </summary>
	private void RenderActions(RenderTreeBuilder actions, MudStepper stepper)
	{
		actions.OpenComponent<MudButton>(0);
		actions.AddComponentParameter(1, "Variant", Variant.Text);
		actions.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
		actions.AddComponentParameter(3, "Disabled", _isImporting);
		actions.AddComponentParameter(4, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Shared_Button_Close"].Value)));
		actions.CloseComponent();

		actions.OpenComponent<MudSpacer>(5);
		actions.CloseComponent();

		if (_activeStep > 0 && !_importDone)
		{
			actions.OpenComponent<MudButton>(6);
			actions.AddComponentParameter(7, "Variant", Variant.Outlined);
			actions.AddComponentParameter(8, "StartIcon", BackIcon);
			actions.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => stepper.PreviousStepAsync()));
			actions.AddComponentParameter(10, "Disabled", _isImporting);
			actions.AddComponentParameter(11, "Class", "mr-2");
			actions.AddComponentParameter(12, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Shared_Button_Back"].Value)));
			actions.CloseComponent();
		}

		if (_activeStep < 2)
		{
			actions.OpenComponent<MudButton>(13);
			actions.AddComponentParameter(14, "Variant", Variant.Filled);
			actions.AddComponentParameter(15, "Color", Color.Primary);
			actions.AddComponentParameter(16, "EndIcon", NextIcon);
			actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => stepper.NextStepAsync()));
			// Uses the same rule for both steps: at least one source column must exist.
			actions.AddComponentParameter(18, "Disabled", !CanAdvanceFromCurrentStep);
			actions.AddComponentParameter(19, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Shared_Button_Next"].Value)));
			actions.CloseComponent();
		}

		if (_importDone)
		{
			actions.OpenComponent<MudButton>(20);
			actions.AddComponentParameter(21, "Variant", Variant.Filled);
			actions.AddComponentParameter(22, "Color", Color.Primary);
			actions.AddComponentParameter(23, "StartIcon", DoneIcon);
			actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
			actions.AddComponentParameter(25, "ChildContent", (RenderFragment)(button => button.AddContent(0, L["Shared_Button_Done"].Value)));
			actions.CloseComponent();
		}
	}

	/// <summary>
	/// Rebuilds the target list on every parameter pass, keeping the schema's form-column order.
	/// Whitelist entries that are blank are dropped, and matching ignores case, so ["name"] keeps a
	/// form column called "Name". If no entry matches, the list is empty and no sheet column can be
	/// mapped.
	/// </summary>
	protected override void OnParametersSet()
	{
		_entityColumns.Clear();
		var formCols = Schema.GetFormColumns();
		if (AllowedTargetColumns == null || AllowedTargetColumns.Count == 0)
		{
			_entityColumns.AddRange(formCols);
		}
		else
		{
			var allowed = new HashSet<string>(
				AllowedTargetColumns.Where(c => !string.IsNullOrWhiteSpace(c)),
				StringComparer.OrdinalIgnoreCase);
			_entityColumns.AddRange(formCols.Where(c => allowed.Contains(c.Name)));
		}
		// Runs on every parameter pass while the dialog is closed, so nothing from an earlier
		// session survives a reopen.
		if (!Open) ResetWorkbookState();
	}

	/// <summary>
	/// Returns the wizard to its initial state, including the step, workbook data, preview,
	/// progress and error. The entity column list is kept, because OnParametersSet rebuilds it
	/// separately.
	/// </summary>
	private void ResetWorkbookState()
	{
		_activeStep = 0;
		_uploadedBytes = null;
		_availableSheets.Clear();
		_selectedSheetName = null;
		_sheetName = "";
		_sourceColumns.Clear();
		_previewRows.Clear();
		_isImporting = false;
		_importDone = false;
		_totalInserted = _totalUpdated = 0;
		_importProgressPercent = 0;
		_importProgressText = "";
		_error = null;
	}

	/// <summary>
	/// Copies the whole upload into memory and parses it. The size limit or an unreadable workbook
	/// throws into the catch, which sets _error and shows a snackbar.
	/// </summary>
	private async Task OnFileSelectedAsync(InputFileChangeEventArgs e)
	{
		var file = e.File;
		try
		{
			await using var read = file.OpenReadStream(maxAllowedSize: MaxUploadBytes);
			await using var ms = new MemoryStream();
			await read.CopyToAsync(ms);
			var bytes = ms.ToArray();
			// The result is the number of preview rows, at most ten, not the total number of data
			// rows in the sheet.
			var count = ProcessUploadedWorkbook(bytes);
			_importDone = false;
			_error = null;
			Snackbar.Add(count == 0 ? L["ImportList_NoDataRows"] : L["ImportList_PreviewLoaded", count],
				count == 0 ? Severity.Warning : Severity.Info);
			// Triggers a re-render so the sheet list and the preview appear after the async read.
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception ex)
		{
			_error = ex.Message;
			Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
		}
	}

	/// <summary>
	/// Resets the sheet and preview state, then records the sheet names and picks the starting
	/// sheet. It returns the preview row count, or 0 when the workbook has no worksheets.
	/// </summary>
	private int ProcessUploadedWorkbook(byte[] bytes)
	{
		_uploadedBytes = bytes;
		_availableSheets.Clear();
		_selectedSheetName = null;
		_sheetName = "";
		_sourceColumns.Clear();
		_previewRows.Clear();

		using var stream = new MemoryStream(bytes);
		using var wb = new XLWorkbook(stream);

		foreach (var ws in wb.Worksheets)
		{
			_availableSheets.Add(ws.Name);
		}

		if (_availableSheets.Count == 0) return 0;

		// An InitialSheetName that is null or whitespace skips matching and goes straight to the
		// first-sheet fallback.
		var hint = InitialSheetName?.Trim();
		if (!string.IsNullOrWhiteSpace(hint))
		{
			var match = _availableSheets.FirstOrDefault(s =>
				string.Equals(s, hint, StringComparison.OrdinalIgnoreCase));
			if (match != null) _selectedSheetName = match;
		}

		// Falls back to the first worksheet when no hint was given or none matched.
		_selectedSheetName ??= _availableSheets[0];
		return RebuildPreviewForSelectedSheet();
	}

	/// <summary>
	/// Ignores blank selections and selections made before any file was loaded; otherwise it
	/// rebuilds the preview for the chosen sheet.
	/// </summary>
	private async Task OnSheetSelectedAsync(string sheetName)
	{
		if (string.IsNullOrWhiteSpace(sheetName) || _uploadedBytes == null) return;
		_selectedSheetName = sheetName;
		RebuildPreviewForSelectedSheet();
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Opens the workbook from the stored bytes, finds the sheet by case-insensitive name and
	/// adopts the workbook's own spelling of it. It then sets the range bounds, detects the header
	/// row and builds the preview. An empty sheet or a missing sheet leaves the columns empty and
	/// returns 0.
	/// </summary>
	private int RebuildPreviewForSelectedSheet()
	{
		_sourceColumns.Clear();
		_previewRows.Clear();
		_sheetName = "";

		if (_uploadedBytes == null || string.IsNullOrWhiteSpace(_selectedSheetName))
			return 0;

		using var stream = new MemoryStream(_uploadedBytes);
		using var wb = new XLWorkbook(stream);
		var ws = wb.Worksheets.FirstOrDefault(w =>
			string.Equals(w.Name, _selectedSheetName, StringComparison.OrdinalIgnoreCase));
		if (ws == null) return 0;

		_sheetName = ws.Name;
		_selectedSheetName = ws.Name;

		var firstTable = ws.Tables.FirstOrDefault();
		// A defined table takes priority, so the bounds cover only that table even when other
		// cells on the sheet hold values.
		var usedRange = firstTable is not null ? firstTable.AsRange() : ws.RangeUsed();
		// Returns 0 when the sheet has no used cells and no table.
		if (usedRange == null) return 0;

		_rangeFirstRow = usedRange.FirstRow().RowNumber();
		_rangeLastRow = usedRange.LastRow().RowNumber();
		_rangeFirstCol = usedRange.FirstColumn().ColumnNumber();
		_rangeLastCol = usedRange.LastColumn().ColumnNumber();

		// Range bounds must be set before this call; DetectHeaderRow searches within them, and
		// BuildPreviewFromHeaderRow clamps to them.
		_headerRow = DetectHeaderRow(ws, _rangeFirstRow, _rangeLastRow, _rangeFirstCol, _rangeLastCol);
		return BuildPreviewFromHeaderRow(ws, _headerRow);
	}

	/// <summary>
	/// Rebuilds the column mappings from the given header row, then reads up to ten data rows below
	/// it. For a range of rows 1 to 100 with the header on row 1, data starts at row 2 and the
	/// preview covers rows 2 through 11.
	/// </summary>
	private int BuildPreviewFromHeaderRow(IXLWorksheet ws, int headerRow)
	{
		_sourceColumns.Clear();
		_previewRows.Clear();

		_headerRow = Math.Clamp(headerRow, _rangeFirstRow, _rangeLastRow);
		_dataStartRow = _headerRow + 1;

		for (int c = _rangeFirstCol; c <= _rangeLastCol; c++)
		{
			var raw = ws.Cell(_headerRow, c).GetString().Trim();
			// A blank header cell is shown with its column letter, but it is mapped from the empty
			// raw text, so ResolveMappedColumnName returns null and the column stays unmapped.
			var header = raw.Length == 0 ? L["ImportList_ColumnLetter", XLHelper.GetColumnLetterFromNumber(c)] : raw;
			var normalized = NormalizeHeader(raw);
			var mappedName = ResolveMappedColumnName(normalized);
			// The alias target or the header itself must name one of the current entity columns,
			// ignoring case; the stored target takes that column's own casing.
			EntityColumn? col = mappedName == null
				? null
				: _entityColumns.FirstOrDefault(ec => ec.Name.Equals(mappedName, StringComparison.OrdinalIgnoreCase));
			_sourceColumns.Add(new SourceColumnMapping
			{
				Header = header,
				ColumnIndex = c,
				TargetColumnName = col?.Name,
			});
		}

		// A header on the last row of the range leaves no data rows. The result is 0, but the
		// columns remain, so Next stays enabled.
		if (_sourceColumns.Count == 0 || _dataStartRow > _rangeLastRow)
			return 0;

		var end = Math.Min(_rangeLastRow, _dataStartRow + 9);
		for (int r = _dataStartRow; r <= end; r++)
		{
			var values = new List<string>(_sourceColumns.Count);
			foreach (var mapping in _sourceColumns)
				values.Add(CellToPreviewString(ws.Cell(r, mapping.ColumnIndex)));
			_previewRows.Add(new PreviewRow(values));
		}

		return _previewRows.Count;
	}

	/// <summary>
	/// Applies a header row the user typed. Because the mappings are rebuilt from the new row, any
	/// manual mapping choices made earlier are replaced by the automatic ones.
	/// </summary>
	private async Task OnHeaderRowChangedAsync(int rowIndex)
	{
		if (_uploadedBytes == null || string.IsNullOrWhiteSpace(_selectedSheetName)) return;
		using var stream = new MemoryStream(_uploadedBytes);
		using var wb = new XLWorkbook(stream);
		var ws = wb.Worksheets.FirstOrDefault(w =>
			string.Equals(w.Name, _selectedSheetName, StringComparison.OrdinalIgnoreCase));
		if (ws == null) return;
		BuildPreviewFromHeaderRow(ws, rowIndex);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Runs the optional guard, then walks every sheet row from _dataStartRow to _rangeLastRow.
	/// Each row is built from the mapped and pass-through cells, transformed, filtered, and then
	/// collected into chunks for OnRowsImported. Totals are kept only if at least one row was
	/// dispatched. The finally block always clears the running state.
	/// </summary>
	private async Task ImportAllRowsAsync()
	{
		if (_uploadedBytes == null || !_sourceColumns.Any()) return;
		// The guard runs before _isImporting is set. A non-blank message cancels the import and is
		// shown as both the error text and a warning.
		if (BeforeImportAsync != null)
		{
			var guardError = await BeforeImportAsync();
			if (!string.IsNullOrWhiteSpace(guardError))
			{
				_error = guardError;
				Snackbar.Add(guardError, Severity.Warning);
				return;
			}
		}

		try
		{
			_isImporting = true;
			_importProgressPercent = 0;
			_importProgressText = L["ImportList_PreparingImport"];
			// Renders the "preparing" state before the synchronous workbook parse below.
			await InvokeAsync(StateHasChanged);

			using var stream = new MemoryStream(_uploadedBytes);
			using var wb = new XLWorkbook(stream);
			var ws = wb.Worksheets.FirstOrDefault(w =>
				string.Equals(w.Name, _selectedSheetName, StringComparison.OrdinalIgnoreCase));
			// Returning here still goes through the finally block, which clears the progress
			// state.
			if (ws == null)
			{
				Snackbar.Add(L["ImportList_NoDataRows"], Severity.Warning);
				return;
			}

			// Entity column names are unique only up to case; two names that differ only in case
			// make ToDictionary throw, and the catch below reports it.
			var byName = _entityColumns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
			var chunkSize = ChunkSize is > 0 ? ChunkSize.Value : DefaultImportChunkSize;
			var chunk = new List<EntityRow>(chunkSize);
			var totalImported = 0;
			var totalInserted = 0;
			var totalUpdated = 0;
			// Counts every row in the data span, for example rows 2 to 101 give 100. Max keeps the
			// value at 0 when the header is the last row.
			var totalRows = Math.Max(0, _rangeLastRow - _dataStartRow + 1);
			var processed = 0;

			for (var r = _dataStartRow; r <= _rangeLastRow; r++)
			{
				// Counted before any skip, so the percentage follows the position in the sheet,
				// not the number of rows kept.
				processed++;
				var row = new EntityRow();
				var isSelectedModelRow = false;
				foreach (var mapping in _sourceColumns)
				{
					// Skips columns that are unmapped or whose target no longer exists among the
					// entity columns.
					if (string.IsNullOrWhiteSpace(mapping.TargetColumnName) ||
						!byName.TryGetValue(mapping.TargetColumnName!, out var col)) continue;
					var cell = ws.Cell(r, mapping.ColumnIndex);
					var value = CellToModelString(cell, col);
					// An empty cell leaves the key out of the row instead of setting a blank
					// value.
					if (value is null) continue;
					row[col.Name] = value;
					isSelectedModelRow = true;
				}

				// Pass-through values are written after the mapped ones, so a pass-through key
				// equal to a mapped column name overwrites that value.
				if (PassThroughHeaderMap is { Count: > 0 })
				{
					foreach (var mapping in _sourceColumns)
					{
						// Tries a direct dictionary lookup first, using the map's own comparer.
						// Otherwise it scans the map for a key whose bracket-stripped form equals
						// the header, ignoring case. The header can be the column-letter label of
						// a blank header cell.
						if (!PassThroughHeaderMap.TryGetValue(mapping.Header, out var passThroughKey))
						{
							var normalizedHeader = NormalizeHeader(mapping.Header);
							var normalizedMatch = PassThroughHeaderMap.FirstOrDefault(kv =>
								string.Equals(NormalizeHeader(kv.Key), normalizedHeader, StringComparison.OrdinalIgnoreCase));
							// When nothing matches, FirstOrDefault yields a default pair whose key
							// is null, which ends up here.
							if (string.IsNullOrWhiteSpace(normalizedMatch.Key)) continue;
							passThroughKey = normalizedMatch.Value;
						}

						if (string.IsNullOrWhiteSpace(passThroughKey)) continue;
						var cell = ws.Cell(r, mapping.ColumnIndex);
						var value = CellToPassThroughString(cell);
						if (value is null) continue;
						row[passThroughKey.Trim()] = value;
						isSelectedModelRow = true;
					}
				}

				// Drops rows that produced no value, such as blank lines; they never reach
				// TransformRow or the row count.
				if (!isSelectedModelRow) continue;
				// The filter sees the transformed row, so ShouldIncludeRow can test keys that
				// TransformRow added.
				if (TransformRow != null)
					row = TransformRow(row);
				if (ShouldIncludeRow != null && !ShouldIncludeRow(row))
					continue;
				chunk.Add(row);

				// Counts are added only when a handler is bound, while totalImported grows in
				// either case. With no handler, the import still finishes as a success with 0
				// inserted and 0 updated.
				if (chunk.Count >= chunkSize)
				{
					if (OnRowsImported.HasDelegate)
					{
						var batch = new ImportRowsBatch(chunk);
						await OnRowsImported.InvokeAsync(batch);
						totalInserted += batch.Inserted;
						totalUpdated += batch.Updated;
					}
					totalImported += chunk.Count;
					_importProgressText = L["ImportList_ImportedRowsProgress", totalImported.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)];
					// For example, 500 of 1,000 rows processed gives 50; a zero row total reports
					// 100.
					_importProgressPercent = totalRows == 0 ? 100 : Math.Clamp((processed / (double)totalRows) * 100d, 0d, 100d);
					await InvokeAsync(StateHasChanged);
					// Starts a fresh list so the batch already handed to the handler is never
					// changed afterwards.
					chunk = [];
				}
			}

			// Sends the final partial chunk. Progress is not refreshed for it because the finally
			// block resets the progress display right after.
			if (chunk.Count > 0)
			{
				if (OnRowsImported.HasDelegate)
				{
					var batch = new ImportRowsBatch(chunk);
					await OnRowsImported.InvokeAsync(batch);
					totalInserted += batch.Inserted;
					totalUpdated += batch.Updated;
				}
				totalImported += chunk.Count;
			}

			// If no row survived the filters, a warning is shown and _importDone stays false, so
			// the start button remains available.
			if (totalImported == 0)
			{
				Snackbar.Add(L["ImportList_NoMappedValues"], Severity.Warning);
				return;
			}

			_totalInserted = totalInserted;
			_totalUpdated = totalUpdated;
			_importDone = true;
			Snackbar.Add(L["ImportList_ImportSummary", totalInserted, totalUpdated], Severity.Success);
			// Raised only after a successful run, once all batches have been dispatched.
			if (OnImportCompleted.HasDelegate)
				await OnImportCompleted.InvokeAsync();
		}
		catch (Exception ex)
		{
			_error = ex.Message;
			Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
		}
		finally
		{
			_isImporting = false;
			_importProgressPercent = 0;
			_importProgressText = "";
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Only notifies the parent. State is cleared later, when the parent passes Open as false and
	/// OnParametersSet resets it.
	/// </summary>
	private async Task CloseAsync()
	{
		if (OpenChanged.HasDelegate)
			await OpenChanged.InvokeAsync(false);
	}

	/// <summary>
	/// An empty or whitespace query returns every entity column name; otherwise it returns names
	/// that contain the trimmed query, ignoring case.
	/// </summary>
	private Task<IEnumerable<string>> SearchEntityColumnsAsync(string? value, CancellationToken ct)
	{
		IEnumerable<string> source = _entityColumns.Select(c => c.Name);
		if (string.IsNullOrWhiteSpace(value))
			return Task.FromResult(source);
		var q = value.Trim();
		return Task.FromResult(source.Where(n => n.Contains(q, StringComparison.OrdinalIgnoreCase)));
	}

	/// <summary>
	/// Returns an empty string for an out-of-range index, so a row shorter than the column list
	/// still renders.
	/// </summary>
	private static string GetPreviewCell(PreviewRow row, int index)
	{
		if (index < 0 || index >= row.Cells.Count) return "";
		return row.Cells[index];
	}

	/// <summary>
	/// Prefers the text as Excel would display it. It falls back to the typed value, numbers in
	/// invariant culture and dates as yyyy-MM-dd HH:mm:ss, only when the formatted text is blank.
	/// </summary>
	private static string CellToPreviewString(IXLCell cell)
	{
		if (cell.IsEmpty()) return "";
		var formatted = cell.GetFormattedString().Trim();
		if (formatted.Length > 0) return formatted;
		if (cell.DataType == XLDataType.Number)
			return cell.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (cell.DataType == XLDataType.DateTime)
			return cell.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		if (cell.DataType == XLDataType.Boolean)
			return cell.GetBoolean() ? "true" : "false";
		return cell.GetString().Trim();
	}

	/// <summary>
	/// Trims the text and removes one pair of enclosing square brackets: " [ Code ] " becomes
	/// "Code" and "[]" becomes empty, while "[Code" is left unchanged.
	/// </summary>
	private static string NormalizeHeader(string raw)
	{
		var s = raw.Trim();
		if (s.Length >= 2 && s[0] == '[' && s[^1] == ']')
			return s[1..^1].Trim();
		return s;
	}

	/// <summary>
	/// Turns a normalized sheet header into a candidate entity column name. With aliases {"Qty":
	/// "Quantity"}, the header "[qty]" normalizes to "qty", matches the alias key, and yields
	/// "Quantity". Without a match, the header itself is returned; blank input returns null.
	/// </summary>
	private string? ResolveMappedColumnName(string normalizedHeader)
	{
		if (string.IsNullOrWhiteSpace(normalizedHeader)) return null;
		if (HeaderAliases is not null)
		{
			foreach (var pair in HeaderAliases)
			{
				var alias = NormalizeHeader(pair.Key);
				if (!string.Equals(alias, normalizedHeader, StringComparison.OrdinalIgnoreCase))
					continue;
				return pair.Value.Trim();
			}
		}
		return normalizedHeader;
	}

	/// <summary>
	/// Scans rows top to bottom and collects, for each row, its non-blank normalized headers plus
	/// their alias targets. The first row holding every required name wins. With required
	/// ["Code","Name"] and a title on row 1, row 3 wins if it holds "Code", "Name" and "Qty". If no
	/// row qualifies, the first row is used.
	/// </summary>
	private int DetectHeaderRow(IXLWorksheet ws, int firstRow, int lastRow, int firstCol, int lastCol)
	{
		if (HeaderDetectionRequiredColumns is null || HeaderDetectionRequiredColumns.Count == 0)
			return firstRow;
		var required = HeaderDetectionRequiredColumns
			.Where(h => !string.IsNullOrWhiteSpace(h))
			.Select(NormalizeHeader)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
		if (required.Count == 0)
			return firstRow;

		for (int r = firstRow; r <= lastRow; r++)
		{
			var headers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (int c = firstCol; c <= lastCol; c++)
			{
				var raw = ws.Cell(r, c).GetString().Trim();
				if (raw.Length == 0) continue;
				var normalized = NormalizeHeader(raw);
				headers.Add(normalized);
				var mapped = ResolveMappedColumnName(normalized);
				if (!string.IsNullOrWhiteSpace(mapped))
					headers.Add(NormalizeHeader(mapped));
			}

			if (required.All(h => headers.Contains(h)))
				return r;
		}

		return firstRow;
	}

	/// <summary>
	/// Converts a cell to the string stored for an entity column, chosen by the column's DataType
	/// name after trimming and lowercasing. An empty cell gives null, so the key is left out of the
	/// row.
	/// </summary>
	private static string? CellToModelString(IXLCell cell, EntityColumn col)
	{
		if (cell.IsEmpty()) return null;

		var dt = col.DataType.Trim().ToLowerInvariant();
		// Sheet booleans become "true" or "false". Text is matched exactly and case-sensitively
		// against the fixed token lists, so "YES" falls through and is returned as typed.
		var isBoolLike = dt is "bool" or "boolean" or "toggle" or "onoff" or "switch";
		if (isBoolLike)
		{
			if (cell.DataType == XLDataType.Boolean)
				return cell.GetBoolean() ? "true" : "false";
			var raw = cell.GetString().Trim();
			if (raw.Length == 0) return null;
			if (raw is "1" or "yes" or "y" or "có" or "true" or "x")
				return "true";
			if (raw is "0" or "no" or "n" or "không" or "false")
				return "false";
			return raw;
		}

		// Typed numbers are written in invariant culture from the stored value, not from the
		// display format. A cell shown as "1,234.50" yields "1234.5". Text cells are passed
		// through trimmed.
		var isNumeric = dt is "int" or "smallint" or "tinyint" or "decimal" or "numeric" or "long" or "real" or "bigint" or "double" or "float" or "money" or "smallmoney";
		if (isNumeric)
		{
			if (cell.DataType == XLDataType.Number)
				return cell.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
			var raw = cell.GetString().Trim();
			return raw.Length == 0 ? null : raw;
		}

		// Typed dates use the fixed pattern yyyy-MM-dd HH:mm:ss; date text entered as plain text
		// is passed through trimmed.
		var isDateLike = dt is "datetime" or "date" or "time";
		if (isDateLike)
		{
			if (cell.DataType == XLDataType.DateTime)
				return cell.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
			var raw = cell.GetString().Trim();
			return raw.Length == 0 ? null : raw;
		}

		// Any other column type takes the displayed text; an empty result gives null.
		var formatted = cell.GetFormattedString().Trim();
		return formatted.Length == 0 ? null : formatted;
	}

	/// <summary>
	/// Unlike the preview conversion, this checks the typed value first. Numbers, dates and
	/// booleans keep their stored form whatever their display format, and only text falls back to
	/// the formatted string.
	/// </summary>
	private static string? CellToPassThroughString(IXLCell cell)
	{
		if (cell.IsEmpty()) return null;
		if (cell.DataType == XLDataType.Number)
			return cell.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
		if (cell.DataType == XLDataType.DateTime)
			return cell.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		if (cell.DataType == XLDataType.Boolean)
			return cell.GetBoolean() ? "true" : "false";
		var formatted = cell.GetFormattedString().Trim();
		return formatted.Length == 0 ? null : formatted;
	}
}
