/*
 * An authorized settings page where users view, filter, add, edit, delete and import built-in
 * formula rows stored through CongThucFormulasPageRepository on the injected AppDatabase.
 * LoadAsync fills _rows, and FilteredRows filters and orders them by _filterEntityKey to feed the
 * table. _form is an edit buffer in which Id 0 means a new row; Save, Delete and Import each set
 * _busy, call the repository, report through the snackbar and then reload. The whole UI is built
 * by hand with RenderTreeBuilder in BuildRenderTree and its helper methods, and _busy disables the
 * inputs while a write is in progress.
 */
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Initialize;
using Sydara.Resources;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.Pages.Settings
{
    /// <summary>
    /// ASP.NET Core authorization applies to this route, so only authorized users reach
    /// /settings/cong-thuc-formulas.
    /// </summary>
    [Authorize]
    [Route("/settings/cong-thuc-formulas")]
    public class CongThucFormulasPage : ComponentBase
    {
        /// <summary>
        /// These keys become the options of the entity filter, in this order, after the
        /// all-entities entry. The filter value can only come from this select, so only these keys
        /// ever reach ImportBuiltInAsync and ClearForm from this page.
        /// </summary>
        internal static readonly string[] KnownEntityKeys =
        [
            "HoaDonBan",
            "HoaDonLe",
            "TraHangBan",
            "DonHangBan",
            "HoaDonMua",
            "DonHangMua",
            "TraHangMua",
            "XuatKho",
            "NhapKho",
            "ChuyenKho"
        ];

        /// <summary>
        /// SVG inner markup passed as the Icon or StartIcon parameter of the header and buttons
        /// below.
        /// </summary>
        private const string HeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7z\"/>";
        private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string ImportIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g/><g><path d=\"M17,19.22H5V7h7V5H5C3.9,5,3,5.9,3,7v12c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-7h-2V19.22z\"/><path d=\"M19,2h-2v3h-3c0.01,0.01,0,2,0,2h3v2.99c0.01,0.01,2,0,2,0V7h3V5h-3V2z\"/><rect height=\"2\" width=\"8\" x=\"7\" y=\"9\"/><polygon points=\"7,12 7,14 15,14 15,12 12,12\"/><rect height=\"2\" width=\"8\" x=\"7\" y=\"15\"/></g></g>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9zm7.5-5l-1-1h-5l-1 1H5v2h14V4z\"/>";

        [Inject]
        private AppDatabase AppDb { get; set; } = default!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = default!;

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render shows the progress bar, not an empty table, until
        /// OnInitializedAsync's load finishes.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// True while a save, delete or import is awaited. It disables the fields and buttons and
        /// shows the secondary progress bar. LoadAsync on its own does not set it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// An empty string means no filter. It is also the value of the all-entities select option.
        /// </summary>
        private string _filterEntityKey = "";
        private List<CongThucFormulasPageRepository.CongThucFormulaRow> _rows = new();
        /// <summary>
        /// Working copy of the row being edited. Id 0 sends SaveAsync down the insert path and any
        /// other Id down the update path.
        /// </summary>
        private CongThucFormulaForm _form = new();

        /// <summary>
        /// With no filter, rows are grouped by EntityKey (case-insensitive), then ordered by
        /// SortOrder, then Id. With a filter, rows with a blank EntityKey are kept next to the
        /// matching ones, so they appear under every entity. Example: filter "XuatKho" on rows
        /// (XuatKho, 2), (null, 1), (NhapKho, 0) yields (null, 1) then (XuatKho, 2).
        /// </summary>
        private IEnumerable<CongThucFormulasPageRepository.CongThucFormulaRow> FilteredRows
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_filterEntityKey))
                {
                    return _rows
                        .OrderBy(r => r.EntityKey, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(r => r.SortOrder)
                        .ThenBy(r => r.Id);
                }

                return _rows
                    .Where(r => string.IsNullOrWhiteSpace(r.EntityKey)
                                || string.Equals(r.EntityKey, _filterEntityKey, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(r => r.SortOrder)
                    .ThenBy(r => r.Id);
            }
        }

        /// <summary>
        /// The first load runs from initialization. Its exceptions are handled inside LoadAsync, so
        /// they do not reach the framework.
        /// </summary>
        protected override Task OnInitializedAsync() => LoadAsync();

        /// <summary>
        /// Replaces _rows with a fresh result. On any failure _rows is emptied, so rows from an
        /// earlier load are not left on screen. A missing table only gives a warning, while other
        /// errors give an error with the message. The finally block clears _loading on every path.
        /// </summary>
        private async Task LoadAsync()
        {
            _loading = true;
            try
            {
                var list = await CongThucFormulasPageRepository.LoadAsync(AppDb);
                // ToList copies the result into a list that FilteredRows can enumerate on every
                // render.
                _rows = list.ToList();
            }
            catch (Exception ex) when (CongThucFormulasPageRepository.IsMissingTableException(ex))
            {
                _rows = new List<CongThucFormulasPageRepository.CongThucFormulaRow>();
                Snackbar.Add(L["CongThucSettings_TableMissing"], Severity.Warning);
            }
            catch (Exception ex)
            {
                _rows = new List<CongThucFormulasPageRepository.CongThucFormulaRow>();
                Snackbar.Add(L["CongThucSettings_LoadFailed", ex.Message], Severity.Error);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Copies the row into a new form object, so edits in the fields do not change the row
        /// shown in the table until a save and reload.
        /// </summary>
        private void EditRow(CongThucFormulasPageRepository.CongThucFormulaRow row)
        {
            _form = new CongThucFormulaForm
            {
                Id = row.Id,
                EntityKey = row.EntityKey,
                SortOrder = row.SortOrder,
                Title = row.Title,
                Expression = row.Expression
            };
        }

        /// <summary>
        /// A new-row form takes the current filter as its EntityKey, so a row added while filtering
        /// lands in that entity. Id stays 0, which selects insert on the next save.
        /// </summary>
        private void ClearForm()
        {
            _form = new CongThucFormulaForm
            {
                EntityKey = string.IsNullOrWhiteSpace(_filterEntityKey) ? "" : _filterEntityKey,
                SortOrder = 0
            };
        }

        /// <summary>
        /// Validates, normalizes and then inserts or updates. Title and Expression are trimmed and
        /// must be non-blank; otherwise a warning is shown and nothing is sent. After a success the
        /// form is reset and the list reloaded. After a failure the form keeps its contents so the
        /// user can retry.
        /// </summary>
        private async Task SaveAsync()
        {
            var title = (_form.Title ?? "").Trim();
            var expr = (_form.Expression ?? "").Trim();
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(expr))
            {
                Snackbar.Add(L["CongThucSettings_Validation"], Severity.Warning);
                return;
            }

            var ek = (_form.EntityKey ?? "").Trim();
            // A blank entity key is stored as null, not as an empty string. FilteredRows treats
            // such rows as shared by every entity.
            var entityKey = string.IsNullOrWhiteSpace(ek) ? (string?)null : ek;

            _busy = true;
            try
            {
                if (_form.Id == 0)
                {
                    await CongThucFormulasPageRepository.InsertAsync(AppDb, title, expr, _form.SortOrder, entityKey);
                }
                else
                {
                    await CongThucFormulasPageRepository.UpdateAsync(AppDb, _form.Id, title, expr, _form.SortOrder, entityKey);
                }

                Snackbar.Add(L["CongThucSettings_Saved"], Severity.Success);
                // Resetting the form before the reload means a successful save always leaves a
                // new-row form.
                ClearForm();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add(L["CongThucSettings_SaveFailed", ex.Message], Severity.Error);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Deletes by Id with no further prompt in this method, then reloads.
        /// </summary>
        private async Task DeleteAsync(CongThucFormulasPageRepository.CongThucFormulaRow row)
        {
            _busy = true;
            try
            {
                await CongThucFormulasPageRepository.DeleteAsync(AppDb, row.Id);
                Snackbar.Add(L["CongThucSettings_Deleted"], Severity.Info);
                // If the deleted row is open in the form, the form is cleared. Otherwise it would
                // keep that Id, and a later save would call UpdateAsync for a removed row.
                if (_form.Id == row.Id)
                    ClearForm();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add(L["CongThucSettings_DeleteFailed", ex.Message], Severity.Error);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Imports the catalog's built-in options for the selected entity. It needs a filter value;
        /// the import button is also disabled without one.
        /// </summary>
        private async Task ImportBuiltInAsync()
        {
            var ek = (_filterEntityKey ?? "").Trim();
            if (string.IsNullOrWhiteSpace(ek))
                return;

            _busy = true;
            try
            {
                // An empty catalog result ends the import with a warning. That return is inside
                // the try, so the finally block still clears _busy.
                var builtIn = CongThucFormulaCatalog.GetBuiltInOptions(ek);
                if (builtIn.Count == 0)
                {
                    Snackbar.Add(L["CongThucSettings_NoBuiltInForEntity"], Severity.Warning);
                    return;
                }

                // Each option is passed as a (Display, Key) tuple in catalog order. How the pair
                // maps to stored columns is decided in the repository.
                var pairs = builtIn.Select(o => (o.Display, o.Key)).ToList();
                await CongThucFormulasPageRepository.ImportBuiltInAsync(AppDb, ek, pairs);
                Snackbar.Add(L["CongThucSettings_Imported", ek], Severity.Success);
                await LoadAsync();
                // A new-row form is aimed at the imported entity. A row being edited keeps its own
                // key.
                if (_form.Id == 0)
                    _form.EntityKey = ek;
            }
            catch (Exception ex)
            {
                Snackbar.Add(L["CongThucSettings_ImportFailed", ex.Message], Severity.Error);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// The sequence numbers are fixed literals, not counters, so Blazor's diffing can match
        /// frames between renders. The browser title reads "&lt;page title&gt; - &lt;app
        /// title&gt;".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var pageTitle = L["Menu.settings.cong-thuc-formulas"].Value;

            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, pageTitle);
                title.AddContent(3, " - ");
                title.AddContent(4, L["AppTitle"].Value);
            }));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(10);
            builder.AddComponentParameter(11, "Title", pageTitle);
            builder.AddComponentParameter(12, "Icon", HeaderIcon);
            builder.CloseComponent();

            builder.OpenComponent<MudPaper>(20);
            builder.AddComponentParameter(21, "Class", "pa-4");
            builder.AddComponentParameter(22, "Elevation", 1);
            builder.AddAttribute(23, "ChildContent", (RenderFragment)RenderPaperContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// While loading, only the intro text and the progress bar are emitted. The early return
        /// hides the toolbar, the form and the table until LoadAsync finishes.
        /// </summary>
        private void RenderPaperContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body2);
            builder.AddComponentParameter(2, "Class", "mb-3");
            builder.AddAttribute(3, "ChildContent", TextFragment(L["CongThucSettings_Intro"].Value));
            builder.CloseComponent();

            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(10);
                builder.AddComponentParameter(11, "Indeterminate", true);
                builder.AddComponentParameter(12, "Color", Color.Primary);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<MudGrid>(20);
            builder.AddComponentParameter(21, "Spacing", 2);
            builder.AddComponentParameter(22, "Class", "mb-4");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)RenderToolbar);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(30);
            builder.AddComponentParameter(31, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(32, "Class", "mb-2");
            builder.AddAttribute(33, "ChildContent", TextFragment(L["CongThucSettings_FormTitle"].Value));
            builder.CloseComponent();

            builder.OpenComponent<MudGrid>(40);
            builder.AddComponentParameter(41, "Spacing", 2);
            builder.AddComponentParameter(42, "Class", "mb-4");
            builder.AddAttribute(43, "ChildContent", (RenderFragment)RenderForm);
            builder.CloseComponent();

            // The secondary bar sits above the table and appears only during save, delete or
            // import.
            if (_busy)
            {
                builder.OpenComponent<MudProgressLinear>(50);
                builder.AddComponentParameter(51, "Indeterminate", true);
                builder.AddComponentParameter(52, "Color", Color.Secondary);
                builder.AddComponentParameter(53, "Class", "mb-2");
                builder.CloseComponent();
            }

            RenderTable(builder);
        }

        /// <summary>
        /// AddGridItem uses sequences from its start up to start + 4, so starts 0 and 10 keep the
        /// two items from overlapping.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            AddGridItem(builder, 0, 4, RenderEntityFilter);
            AddGridItem(builder, 10, 8, RenderToolbarButtons, "d-flex align-center flex-wrap gap-2");
        }

        private void RenderEntityFilter(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudSelect<string>>(0);
            builder.AddComponentParameter(1, "Label", L["CongThucSettings_FilterEntity"].Value);
            builder.AddComponentParameter(2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(3, "Margin", Margin.Dense);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddComponentParameter(5, "Class", "mud-width-full");
            builder.AddComponentParameter(6, "Value", _filterEntityKey);
            // An EventCallback created with this re-renders the page after the value is set.
            // FilteredRows is then evaluated again with the new filter; nothing is reloaded.
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _filterEntityKey = value));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderEntityOptions);
            builder.CloseComponent();
        }

        private void RenderEntityOptions(RenderTreeBuilder builder)
        {
            // The empty-value option comes first and clears the filter.
            AddSelectItem(builder, 0, "", L["CongThucSettings_AllEntities"].Value);
            foreach (var key in KnownEntityKeys)
                AddSelectItem(builder, 10, key, key);
        }

        private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
        {
            builder.OpenComponent<MudSelectItem<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddAttribute(sequence + 2, "ChildContent", TextFragment(text));
            builder.CloseComponent();
        }

        private void RenderToolbarButtons(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Filled);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "StartIcon", RefreshIcon);
            // Refresh calls LoadAsync directly. It is disabled while _busy is set, but it does not
            // set _busy itself.
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddComponentParameter(5, "Disabled", _busy);
            builder.AddAttribute(6, "ChildContent", TextFragment(L["Shared_Button_Refresh"].Value));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(10);
            builder.AddComponentParameter(11, "Variant", Variant.Outlined);
            builder.AddComponentParameter(12, "Color", Color.Secondary);
            builder.AddComponentParameter(13, "StartIcon", ImportIcon);
            builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportBuiltInAsync));
            // Disabled without a filter, matching the early return in ImportBuiltInAsync.
            builder.AddComponentParameter(15, "Disabled", _busy || string.IsNullOrWhiteSpace(_filterEntityKey));
            builder.AddAttribute(16, "ChildContent", TextFragment(L["CongThucSettings_ImportBuiltIn"].Value));
            builder.CloseComponent();
        }

        private void RenderForm(RenderTreeBuilder builder)
        {
            // Grid widths on medium screens: entity key 6 and sort order 3 share a row, and title
            // takes 12. Expression and the buttons pass a null md, so only xs 12 applies and they
            // span the full width.
            AddGridItem(builder, 0, 6, b => AddTextField(b, L["CongThucSettings_EntityKey"].Value, _form.EntityKey,
                value => _form.EntityKey = value, helperText: L["CongThucSettings_EntityKeyHint"].Value));

            AddGridItem(builder, 10, 3, b =>
            {
                // The numeric field binds SortOrder as an int, so the value is always a number
                // when SaveAsync reads it.
                b.OpenComponent<MudNumericField<int>>(0);
                b.AddComponentParameter(1, "Label", L["CongThucSettings_SortOrder"].Value);
                b.AddComponentParameter(2, "Variant", Variant.Outlined);
                b.AddComponentParameter(3, "Margin", Margin.Dense);
                b.AddComponentParameter(4, "Disabled", _busy);
                b.AddComponentParameter(5, "Value", _form.SortOrder);
                b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _form.SortOrder = value));
                b.CloseComponent();
            });

            AddGridItem(builder, 20, 12, b => AddTextField(b, L["CongThucSettings_Title"].Value, _form.Title,
                value => _form.Title = value));

            AddGridItem(builder, 30, null, b => AddTextField(b, L["CongThucSettings_Expression"].Value, _form.Expression,
                value => _form.Expression = value, lines: 6));

            AddGridItem(builder, 40, null, b =>
            {
                b.OpenComponent<MudStack>(0);
                b.AddComponentParameter(1, "Row", true);
                b.AddComponentParameter(2, "Spacing", 2);
                b.AddAttribute(3, "ChildContent", (RenderFragment)RenderFormButtons);
                b.CloseComponent();
            });
        }

        /// <summary>
        /// New row calls ClearForm, which drops any edit in progress without saving.
        /// </summary>
        private void RenderFormButtons(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Filled);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddComponentParameter(4, "Disabled", _busy);
            builder.AddAttribute(5, "ChildContent", TextFragment(L["Shared_Button_Save"].Value));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(10);
            builder.AddComponentParameter(11, "Variant", Variant.Text);
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearForm));
            builder.AddComponentParameter(13, "Disabled", _busy);
            builder.AddAttribute(14, "ChildContent", TextFragment(L["CongThucSettings_NewRow"].Value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Optional parameters are skipped, not sent as null. Sequences 1 and 6 are simply missing
        /// when unused, so the other parameters keep stable sequence numbers.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, string label, string value, Action<string> setValue,
            int lines = 0, string? helperText = null)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            if (lines > 0)
                builder.AddComponentParameter(1, "Lines", lines);
            builder.AddComponentParameter(2, "Label", label);
            builder.AddComponentParameter(3, "Variant", Variant.Outlined);
            builder.AddComponentParameter(4, "Margin", Margin.Dense);
            builder.AddComponentParameter(5, "Disabled", _busy);
            if (helperText != null)
                builder.AddComponentParameter(6, "HelperText", helperText);
            builder.AddComponentParameter(7, "Value", value);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.CloseComponent();
        }

        /// <summary>
        /// Every item is full width at xs. md is added only when given, and the CSS class only when
        /// non-null.
        /// </summary>
        private static void AddGridItem(RenderTreeBuilder builder, int sequence, int? md, RenderFragment content, string? cssClass = null)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "xs", 12);
            if (md.HasValue)
                builder.AddComponentParameter(sequence + 2, "md", md.Value);
            if (cssClass != null)
                builder.AddComponentParameter(sequence + 3, "Class", cssClass);
            builder.AddAttribute(sequence + 4, "ChildContent", content);
            builder.CloseComponent();
        }

        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTable<CongThucFormulasPageRepository.CongThucFormulaRow>>(100);
            // FilteredRows is a deferred query evaluated on each render, so the table follows
            // filter changes and _rows replacements without any extra wiring.
            builder.AddComponentParameter(101, "Items", FilteredRows);
            builder.AddComponentParameter(102, "Dense", true);
            builder.AddComponentParameter(103, "Hover", true);
            builder.AddComponentParameter(104, "Striped", true);
            builder.AddComponentParameter(105, "Bordered", true);
            builder.AddComponentParameter(106, "Breakpoint", Breakpoint.Sm);
            builder.AddComponentParameter(107, "HeaderContent", (RenderFragment)RenderTableHeader);
            // The RowTemplate closure takes each row object, so the edit and delete buttons act on
            // that row.
            builder.AddComponentParameter(108, "RowTemplate",
                (RenderFragment<CongThucFormulasPageRepository.CongThucFormulaRow>)(row => b => RenderTableRow(b, row)));
            builder.AddComponentParameter(109, "NoRecordsContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(0);
                b.AddAttribute(1, "ChildContent", TextFragment(L["Shared_NoData"].Value));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderTableHeader(RenderTreeBuilder builder)
        {
            AddHeaderCell(builder, 0, L["CongThucSettings_EntityKey"].Value);
            AddHeaderCell(builder, 10, L["CongThucSettings_SortOrder"].Value);
            AddHeaderCell(builder, 20, L["CongThucSettings_Title"].Value);
            AddHeaderCell(builder, 30, L["CongThucSettings_Expression"].Value);

            // Empty header cell above the column that holds the edit and delete buttons.
            builder.OpenComponent<MudTh>(40);
            builder.CloseComponent();
        }

        private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenComponent<MudTh>(sequence);
            builder.AddAttribute(sequence + 1, "ChildContent", TextFragment(text));
            builder.CloseComponent();
        }

        /// <summary>
        /// The DataLabel literals label the cells when MudTable switches to its stacked layout
        /// below the Sm breakpoint. They are not localized.
        /// </summary>
        private void RenderTableRow(RenderTreeBuilder builder, CongThucFormulasPageRepository.CongThucFormulaRow row)
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "DataLabel", "EntityKey");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, row.EntityKey)));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(10);
            builder.AddComponentParameter(11, "DataLabel", "Sort");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(0, row.SortOrder)));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(20);
            builder.AddComponentParameter(21, "DataLabel", "Title");
            builder.AddComponentParameter(22, "Style", "max-width:220px;");
            builder.AddComponentParameter(23, "Class", "text-ellipsis");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, row.Title)));
            builder.CloseComponent();

            // The expression cell uses a width cap and inline nowrap/ellipsis styles, so a long
            // expression stays on one line and is cut off.
            builder.OpenComponent<MudTd>(30);
            builder.AddComponentParameter(31, "DataLabel", "Expr");
            builder.AddComponentParameter(32, "Style", "max-width:420px;");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudText>(0);
                b.AddComponentParameter(1, "Typo", Typo.caption);
                b.AddComponentParameter(2, "Class", "text-ellipsis");
                b.AddComponentParameter(3, "Style", "white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
                b.AddAttribute(4, "ChildContent", TextFragment(row.Expression));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTd>(40);
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudIconButton>(0);
                b.AddComponentParameter(1, "Icon", EditIcon);
                b.AddAttribute(2, "aria-label", "edit");
                // The edit button only fills the form; nothing is saved until Save is pressed.
                b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditRow(row)));
                b.AddComponentParameter(4, "Disabled", _busy);
                b.CloseComponent();

                b.OpenComponent<MudIconButton>(10);
                b.AddComponentParameter(11, "Icon", DeleteIcon);
                b.AddAttribute(12, "aria-label", "delete");
                b.AddComponentParameter(13, "Color", Color.Error);
                // The row object is captured per button, so DeleteAsync receives the row from that
                // line of the table.
                b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(row)));
                b.AddComponentParameter(15, "Disabled", _busy);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps plain text as a RenderFragment for ChildContent. A null text is passed to
        /// AddContent unchanged.
        /// </summary>
        private static RenderFragment TextFragment(string? text) => b => b.AddContent(0, text);

        /// <summary>
        /// Edit buffer bound by the form fields. The string properties start empty, so fields never
        /// receive null on a fresh form.
        /// </summary>
        public sealed class CongThucFormulaForm
        {
            public long Id { get; set; }
            public string EntityKey { get; set; } = "";
            public int SortOrder { get; set; }
            public string Title { get; set; } = "";
            public string Expression { get; set; } = "";
        }
    }
}
