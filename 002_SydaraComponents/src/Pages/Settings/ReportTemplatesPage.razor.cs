/*
 * Renders a settings page with one table row per schema entity, listing that entity's saved PDF
 * templates (stored as JSON) and its Excel templates, with buttons to add, edit or delete them.
 * RefreshAsync loads entity keys from SchemaProvider and builds every row concurrently through
 * BuildRowAsync, which resolves a display title and lists both kinds of files. The markup is
 * written by hand in C#: BuildRenderTree wraps BuildPageContent, which shows a progress bar while
 * loading, the table when rows exist, and otherwise an info alert. Two flags are shared by
 * rendering and handlers: _loading hides the table and disables Refresh, and _busy disables delete
 * and add buttons while a change is running. Each change handler asks for confirmation (deletes
 * only), calls a service, shows a snackbar, then either reloads the list or navigates to an
 * editor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Prints;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.Settings;

/// <summary>
/// The page has no markup file, so every element below comes from BuildRenderTree.
/// </summary>
[Route("/settings/report-templates")]
public class ReportTemplatesPage : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;

    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private SysReportExcelTemplateService ExcelTemplateService { get; set; } = null!;

    [Inject] private PdfTemplateProvider PdfTemplateProvider { get; set; } = null!;

    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;

    [Inject] private SchemaProvider SchemaProvider { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render shows the progress bar before OnInitializedAsync finishes
    /// the first load.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by the delete and add handlers for the length of their service calls, and read by the
    /// buttons that must not fire twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Bound to the switch. When true, only keys in the "masterDetails" folder are loaded, falling
    /// back to all keys if that folder is empty.
    /// </summary>
    private bool _masterDetailsOnly = true;
    /// <summary>
    /// Replaced as a whole on each refresh and set to empty when loading fails.
    /// </summary>
    private List<ReportTemplateHubRow> _rows = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers restart at 0 inside each nested fragment lambda, because each fragment
        // is built by its own builder call.
        builder.OpenComponent<MudContainer>(0);
        builder.AddAttribute(1, "MaxWidth", MaxWidth.ExtraExtraLarge);
        builder.AddAttribute(2, "Class", "py-4 px-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildPageContent);
        builder.CloseComponent();
    }

    private void BuildPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddAttribute(1, "Row", true);
        builder.AddAttribute(2, "Justify", Justify.SpaceBetween);
        builder.AddAttribute(3, "AlignItems", AlignItems.Center);
        builder.AddAttribute(4, "Class", "mb-3");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddAttribute(1, "Typo", Typo.h5);
            header.AddAttribute(2, "ChildContent", TextFragment(L["ReportTemplates_Title"]));
            header.CloseComponent();

            header.OpenComponent<MudButton>(3);
            header.AddAttribute(4, "Variant", Variant.Outlined);
            header.AddAttribute(5, "StartIcon", Icons.Material.Filled.Refresh);
            // The button is disabled while loading or busy, so a second refresh cannot overlap a
            // running load or change.
            header.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            header.AddAttribute(7, "Disabled", _loading || _busy);
            header.AddAttribute(8, "ChildContent", TextFragment(L["ReportTemplates_Btn_Refresh"]));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(10);
        builder.AddAttribute(11, "Typo", Typo.body2);
        builder.AddAttribute(12, "Color", Color.Secondary);
        builder.AddAttribute(13, "Class", "mb-3");
        builder.AddAttribute(14, "ChildContent", TextFragment(L["ReportTemplates_Hint"]));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(20);
        builder.AddAttribute(21, "Row", true);
        builder.AddAttribute(22, "Spacing", 2);
        builder.AddAttribute(23, "AlignItems", AlignItems.Center);
        builder.AddAttribute(24, "Class", "mb-3");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(filter =>
        {
            filter.OpenComponent<MudText>(0);
            filter.AddAttribute(1, "Typo", Typo.body2);
            filter.AddAttribute(2, "ChildContent", TextFragment(L["ReportTemplates_Filter_All"]));
            filter.CloseComponent();

            // Changing the switch calls OnFilterChanged, which stores the new value and reloads
            // the rows with the new key set.
            filter.OpenComponent<MudSwitch<bool>>(3);
            filter.AddAttribute(4, "Value", _masterDetailsOnly);
            filter.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnFilterChanged));
            filter.AddAttribute(6, "Color", Color.Primary);
            // The LocalizedString is cast to string because the Label parameter takes a plain
            // string.
            filter.AddAttribute(7, "Label", (string)L["ReportTemplates_Filter_MasterDetails"]);
            filter.CloseComponent();
        }));
        builder.CloseComponent();

        // The early return means neither the table nor the empty alert shows while a load is
        // running.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(30);
            builder.AddAttribute(31, "Indeterminate", true);
            builder.AddAttribute(32, "Class", "my-4");
            builder.CloseComponent();
            return;
        }

        if (_rows != null && _rows.Count > 0)
        {
            builder.OpenComponent<MudTable<ReportTemplateHubRow>>(40);
            builder.AddAttribute(41, "Items", _rows);
            builder.AddAttribute(42, "Hover", true);
            builder.AddAttribute(43, "Dense", true);
            builder.AddAttribute(44, "Striped", true);
            builder.AddAttribute(45, "Bordered", true);
            builder.AddAttribute(46, "HeaderContent", (RenderFragment)BuildTableHeader);
            // The method group becomes a RenderFragment<ReportTemplateHubRow>, so MudTable calls
            // BuildTableRow once for each item.
            builder.AddAttribute(47, "RowTemplate", (RenderFragment<ReportTemplateHubRow>)BuildTableRow);
            builder.CloseComponent();
            return;
        }

        // Also shown after a failed load, because RefreshAsync empties _rows when an error occurs.
        builder.OpenComponent<MudAlert>(50);
        builder.AddAttribute(51, "Severity", Severity.Info);
        builder.AddAttribute(52, "ChildContent", TextFragment(L["ReportTemplates_Empty"]));
        builder.CloseComponent();
    }

    /// <summary>
    /// Column order here must match the cell order in BuildTableRow, which reuses the same label
    /// keys.
    /// </summary>
    private void BuildTableHeader(RenderTreeBuilder builder)
    {
        BuildHeaderCell(builder, "ReportTemplates_Col_Entity");
        BuildHeaderCell(builder, "ReportTemplates_Col_Title");
        BuildHeaderCell(builder, "ReportTemplates_Col_Pdf");
        BuildHeaderCell(builder, "ReportTemplates_Col_Excel");
        BuildHeaderCell(builder, "ReportTemplates_Col_Actions");
    }

    private void BuildHeaderCell(RenderTreeBuilder builder, string labelKey)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", TextFragment(L[labelKey]));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each cell gets the header's label key as its DataLabel, so MudTable can label cells when it
    /// stacks columns on narrow screens.
    /// </summary>
    private RenderFragment BuildTableRow(ReportTemplateHubRow context) => builder =>
    {
        BuildCell(builder, "ReportTemplates_Col_Entity", null, cell =>
        {
            cell.OpenElement(0, "strong");
            cell.AddContent(1, context.EntityKey);
            cell.CloseElement();
        });
        BuildCell(builder, "ReportTemplates_Col_Title", null, cell => cell.AddContent(0, context.Title));
        // The width limits keep long file names from widening the column. Inside the cell the
        // names are truncated and their full text is shown on hover.
        BuildCell(builder, "ReportTemplates_Col_Pdf", "min-width:200px; max-width:320px;",
            cell => BuildFileList(cell, context.EntityKey, context.PdfJsonRows, ReportFileKind.PdfJson));
        BuildCell(builder, "ReportTemplates_Col_Excel", "min-width:200px; max-width:320px;",
            cell => BuildFileList(cell, context.EntityKey, context.ExcelRows, ReportFileKind.Excel));
        BuildCell(builder, "ReportTemplates_Col_Actions", null, cell =>
        {
            cell.OpenComponent<MudStack>(0);
            cell.AddAttribute(1, "Row", true);
            cell.AddAttribute(2, "Spacing", 1);
            cell.AddAttribute(3, "Wrap", Wrap.Wrap);
            cell.AddAttribute(4, "ChildContent", (RenderFragment)(actions => BuildActions(actions, context)));
            cell.CloseComponent();
        });
    };

    private void BuildCell(RenderTreeBuilder builder, string labelKey, string? style, RenderFragment content)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddAttribute(1, "DataLabel", (string)L[labelKey]);
        // When no style is given, sequence 2 is simply skipped. Sequence numbers only need to
        // increase, not to be contiguous.
        if (style != null)
            builder.AddAttribute(2, "Style", style);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows a secondary "none" text when the list is empty. Otherwise it shows one line per file,
    /// with a truncated name and a delete button bound to that file.
    /// </summary>
    private void BuildFileList(RenderTreeBuilder builder, string entityKey, IReadOnlyList<SysReportSummary> files, ReportFileKind kind)
    {
        if (files.Count == 0)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Typo", Typo.body2);
            builder.AddAttribute(2, "Color", Color.Secondary);
            builder.AddAttribute(3, "ChildContent", TextFragment(L["ReportTemplates_Count_None"]));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(10);
        builder.AddAttribute(11, "Spacing", 0);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var f in files)
            {
                list.OpenComponent<MudStack>(0);
                list.AddAttribute(1, "Row", true);
                list.AddAttribute(2, "AlignItems", AlignItems.Center);
                list.AddAttribute(3, "Spacing", 0);
                list.AddAttribute(4, "Class", "py-1");
                list.AddAttribute(5, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(0);
                    item.AddAttribute(1, "Typo", Typo.body2);
                    item.AddAttribute(2, "Class", "flex-grow-1 mud-text-truncate");
                    // The lowercase "title" is passed through to the HTML element as a native
                    // tooltip, so the full name stays readable even when the visible text is
                    // truncated.
                    item.AddAttribute(3, "title", FileTooltip(f));
                    item.AddAttribute(4, "ChildContent", TextFragment(FileDisplay(f)));
                    item.CloseComponent();

                    item.OpenComponent<MudTooltip>(5);
                    item.AddAttribute(6, "Text", (string)L["ReportTemplates_Btn_DeleteOneFile"]);
                    item.AddAttribute(7, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudIconButton>(0);
                        tip.AddAttribute(1, "Icon", Icons.Material.Outlined.Delete);
                        tip.AddAttribute(2, "Color", Color.Error);
                        tip.AddAttribute(3, "Size", Size.Small);
                        tip.AddAttribute(4, "Disabled", _busy);
                        // Each loop iteration has its own f, so each button deletes the file on
                        // its own line, with that file's entity key and kind.
                        tip.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSingleReportAsync(entityKey, f, kind)));
                        tip.AddAttribute(6, "aria-label", (string)L["ReportTemplates_Btn_DeleteOneFile"]);
                        tip.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The PDF side shows Edit and Remove when at least one JSON template exists, and Add
    /// otherwise. The Excel side shows Edit when any file exists, and Add otherwise. Edit buttons
    /// pass false because they only navigate.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder, ReportTemplateHubRow context)
    {
        if (context.PdfJsonCount > 0)
        {
            BuildActionButton(builder, Color.Primary, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(PdfHref(context.EntityKey))),
                "ReportTemplates_Btn_EditPdf");
            BuildActionButton(builder, Color.Error, true,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePdfAsync(context.EntityKey)),
                "ReportTemplates_Btn_RemovePdf");
        }
        else
        {
            BuildActionButton(builder, Color.Primary, true,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPdfAsync(context.EntityKey)),
                "ReportTemplates_Btn_AddPdf");
        }

        if (context.ExcelCount > 0)
        {
            BuildActionButton(builder, Color.Secondary, false,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(ExcelHref(context.EntityKey))),
                "ReportTemplates_Btn_EditExcel");
            return;
        }

        BuildActionButton(builder, Color.Secondary, true,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => AddExcelAsync(context.EntityKey)),
            "ReportTemplates_Btn_AddExcel");
    }

    /// <summary>
    /// When disableWhenBusy is false, no Disabled attribute is added, so the button stays clickable
    /// while _busy is set.
    /// </summary>
    private void BuildActionButton(RenderTreeBuilder builder, Color color, bool disableWhenBusy, EventCallback<MouseEventArgs> onClick, string textKey)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "Size", Size.Small);
        builder.AddAttribute(2, "Variant", Variant.Text);
        builder.AddAttribute(3, "Color", color);
        builder.AddAttribute(4, "OnClick", onClick);
        if (disableWhenBusy)
            builder.AddAttribute(5, "Disabled", _busy);
        builder.AddAttribute(6, "ChildContent", TextFragment(L[textKey]));
        builder.CloseComponent();
    }

    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// The first load runs here. _loading is already true, so the first render shows the progress
    /// bar.
    /// </summary>
    protected override Task OnInitializedAsync() => RefreshAsync();

    private Task OnFilterChanged(bool value)
    {
        _masterDetailsOnly = value;
        return RefreshAsync();
    }

    /// <summary>
    /// Only rows whose FileReport ends in ".json", in any letter case, count as PDF templates. For
    /// example "Sales.JSON" counts, while "Sales.pdf" or a null FileReport does not.
    /// </summary>
    private static bool IsPdfJsonRow(SysReportSummary r)
    {
        return !string.IsNullOrEmpty(r.FileReport) && r.FileReport.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// EscapeDataString keeps the key as a single path segment. For example "a b/c" becomes
    /// "a%20b%2Fc".
    /// </summary>
    private static string PdfHref(string entityKey) =>
        "/settings/pdf-template/" + System.Uri.EscapeDataString(entityKey);

    private static string ExcelHref(string entityKey) =>
        "/settings/excel-template/" + System.Uri.EscapeDataString(entityKey);

    /// <summary>
    /// Prefers the trimmed TenReport_V, then FileReport as it is, then "ID " plus the ID.
    /// </summary>
    private static string FileDisplay(SysReportSummary r)
    {
        if (!string.IsNullOrWhiteSpace(r.TenReport_V))
            return r.TenReport_V.Trim();
        return r.FileReport ?? $"ID {r.ID}";
    }

    /// <summary>
    /// Combines name and file for the tooltip and delete prompt. For example, "Sales" with "sales"
    /// gives "Sales" because they match ignoring case. "Sales" with "s.json" gives "Sales
    /// (s.json)". Both empty with ID 7 gives "ID 7".
    /// </summary>
    private static string FileTooltip(SysReportSummary r)
    {
        var t = (r.TenReport_V ?? "").Trim();
        var f = (r.FileReport ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return !string.IsNullOrEmpty(f) ? f : $"ID {r.ID}";
        if (string.IsNullOrEmpty(f) || string.Equals(t, f, System.StringComparison.OrdinalIgnoreCase))
            return t;
        return t + " (" + f + ")";
    }

    /// <summary>
    /// Returns the "none" text for 0, the "one" text for 1, and otherwise the "many" text formatted
    /// with n.
    /// </summary>
    private string FormatCount(int n)
    {
        return n switch
        {
            0 => L["ReportTemplates_Count_None"],
            1 => L["ReportTemplates_Count_One"],
            _ => L["ReportTemplates_Count_Many", n],
        };
    }

    /// <summary>
    /// Called on init, on filter change, from the Refresh button, and after successful deletes. A
    /// thrown error leaves an empty table and shows an error snackbar.
    /// </summary>
    private async Task RefreshAsync()
    {
        _loading = true;
        try
        {
            await SchemaProvider.EnsureInitializedAsync();
            var keys = _masterDetailsOnly
                ? SchemaProvider.GetEntityKeysInFolder("masterDetails")
                : SchemaProvider.GetAllEntityKeys();
            // An empty masterDetails folder falls back to every entity key, so the page never
            // shows an empty table for that reason alone.
            if (keys.Count == 0 && _masterDetailsOnly)
                keys = SchemaProvider.GetAllEntityKeys();

            // All rows are built concurrently. A title lookup failure is absorbed inside
            // BuildRowAsync, but a failure while listing files faults the whole batch and lands in
            // the catch.
            var built = await Task.WhenAll(keys.Select(BuildRowAsync));
            // Rows are sorted by key using ordinal, case-insensitive comparison, so the order does
            // not depend on the order the provider returns keys.
            _rows = built.OrderBy(r => r.EntityKey, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (System.Exception ex)
        {
            _rows = new();
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Runs on both success and failure, so the progress bar never stays up after an error.
            _loading = false;
        }
    }

    /// <summary>
    /// Builds one row: the schema title, or the key if the title is blank or the lookup throws,
    /// plus the entity's JSON PDF rows and Excel rows.
    /// </summary>
    private async Task<ReportTemplateHubRow> BuildRowAsync(string entityKey)
    {
        var title = entityKey;
        try
        {
            var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(entityKey);
            if (!string.IsNullOrWhiteSpace(schema.Title))
                title = schema.Title;
        }
        catch
        {
            /* pode falhar; mantém a chave */
        }

        var allPdf = await PdfTemplateProvider.ListSavedAsync(entityKey);
        // PDF listings are filtered to JSON rows here, so the counts and the delete buttons cover
        // only those files.
        var pdfJson = allPdf.Where(IsPdfJsonRow).ToList();
        var excel = (await ExcelTemplateService.ListExcelRowsAsync(entityKey)).ToList();
        return new ReportTemplateHubRow(entityKey, title, pdfJson, excel);
    }

    /// <summary>
    /// Counts are read from the lists, so they always match what BuildFileList shows.
    /// </summary>
    private sealed record ReportTemplateHubRow(
        string EntityKey,
        string Title,
        IReadOnlyList<SysReportSummary> PdfJsonRows,
        IReadOnlyList<SysReportSummary> ExcelRows)
    {
        public int PdfJsonCount => PdfJsonRows.Count;

        public int ExcelCount => ExcelRows.Count;
    }

    /// <summary>
    /// Tells DeleteSingleReportAsync whether to pass the entity key as the second argument to
    /// DeleteByIdAsync.
    /// </summary>
    private enum ReportFileKind
    {
        PdfJson,
        Excel,
    }

    private async Task DeleteSingleReportAsync(string entityKey, SysReportSummary row, ReportFileKind kind)
    {
        // Blank keys and non-positive IDs return before any dialog is shown.
        if (string.IsNullOrWhiteSpace(entityKey) || row.ID <= 0)
            return;

        var key = entityKey.Trim();
        var display = FileTooltip(row);
        var confirm = await DialogService.ShowMessageBoxAsync(
            L["ReportTemplates_Confirm_DeleteOneFile_Title"],
            L["ReportTemplates_Confirm_DeleteOneFile_Message", display, key],
            yesText: L["Shared_Button_Delete"],
            cancelText: L["Shared_Button_Cancel"]);
        // ShowMessageBoxAsync returns a nullable bool, and closing the dialog without choosing
        // gives null. Anything other than true cancels.
        if (confirm != true)
            return;

        _busy = true;
        try
        {
            // PDF deletes pass the trimmed key as the match value, while Excel deletes pass null.
            var mustMatch = kind == ReportFileKind.PdfJson ? key : null;
            var ok = await PdfTemplateProvider.DeleteByIdAsync(row.ID, mustMatch);
            // A false result shows a warning and skips the refresh, leaving the list as it was.
            if (!ok)
            {
                Snackbar.Add(L["ReportTemplates_Msg_OneFileDeleteFailed"], Severity.Warning);
                return;
            }

            Snackbar.Add(L["ReportTemplates_Msg_OneFileDeleted"], Severity.Success);
            await RefreshAsync();
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Cleared only after the refresh has finished, so buttons stay disabled until the new
            // rows are in place.
            _busy = false;
        }
    }

    /// <summary>
    /// Deletes every JSON PDF row for the entity after confirmation, then reports how many were
    /// removed.
    /// </summary>
    private async Task RemovePdfAsync(string entityKey)
    {
        if (string.IsNullOrWhiteSpace(entityKey))
            return;
        var key = entityKey.Trim();
        var confirm = await DialogService.ShowMessageBoxAsync(
            L["ReportTemplates_Confirm_RemovePdf_Title"],
            L["ReportTemplates_Confirm_RemovePdf_Message", key],
            yesText: L["Shared_Button_Delete"],
            cancelText: L["Shared_Button_Cancel"]);
        if (confirm != true)
            return;

        _busy = true;
        try
        {
            var n = await PdfTemplateProvider.DeleteAllPdfJsonRowsAsync(key, key);
            // A count of zero or less is shown as an info message, not an error, and no refresh
            // runs.
            if (n <= 0)
            {
                Snackbar.Add(L["ReportTemplates_Msg_PdfRemoveNone"], Severity.Info);
                return;
            }

            Snackbar.Add(L["ReportTemplates_Msg_PdfRemoved", n], Severity.Success);
            await RefreshAsync();
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Creates a PDF template for the entity, recording the signed-in user's name (possibly null),
    /// then opens the PDF editor. On a false result it shows a warning and stays on this page.
    /// </summary>
    private async Task AddPdfAsync(string entityKey)
    {
        if (string.IsNullOrWhiteSpace(entityKey))
            return;
        _busy = true;
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var mail = authState.User.Identity?.Name;
            var ok = await PdfTemplateProvider.CreateFromClonedSysReportAsync(entityKey.Trim(), entityKey.Trim(), null, null, mail);
            if (!ok)
            {
                Snackbar.Add(L["ReportTemplates_Msg_PdfAddFailed"], Severity.Warning);
                return;
            }

            Nav.NavigateTo(PdfHref(entityKey));
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Creates the Excel template for the entity if needed, recording the trimmed user name (or ""
    /// when there is none), then opens the Excel editor. Any exception is shown in the
    /// Excel-specific failure message.
    /// </summary>
    private async Task AddExcelAsync(string entityKey)
    {
        if (string.IsNullOrWhiteSpace(entityKey))
            return;
        _busy = true;
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var mail = authState.User.Identity?.Name?.Trim() ?? "";
            await ExcelTemplateService.GetOrSeedEntityXlsxTemplateAsync(entityKey.Trim(), mail);
            Nav.NavigateTo(ExcelHref(entityKey));
        }
        catch (System.Exception ex)
        {
            Snackbar.Add(L["ReportTemplates_Msg_ExcelAddFailed", ex.Message], Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }
}
