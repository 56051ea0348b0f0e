/*
 * Builds the entity list screen by hand with RenderTreeBuilder instead of Razor markup. A flat
 * card holds one of several states: a spinner, a warning, or the master list. The master list has
 * a header and toolbar, an optional left sidebar with a tree and parameter filters, a desktop grid
 * or mobile cards, and a footer with page size and pagination. The quick-edit dialog, the
 * delete-confirmation overlay and the optional import dialog are rendered as siblings after the
 * card. Every value shown is read from fields of the partial class at render time, and every event
 * goes back through EventCallback.Factory bound to this, so each handler is followed by a
 * re-render. While _detailDialogOpen is set, most toolbar and footer controls are disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Shared.Filters;
using Sydara.Components.Views.ReportView;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.Views.ListView;

public partial class EntityList : ComponentBase, IDisposable
{
    /// <summary>
    /// Emits up to four top-level siblings in a fixed order: the list card, the quick-edit dialog,
    /// the delete overlay, and the import dialog when it is open. The dialog and the overlay always
    /// stay in the tree and are shown or hidden through their Open and Visible parameters, so
    /// Blazor keeps the same component instances across openings. The import dialog is only added
    /// while it is open.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer passed to each builder call is a sequence number that Blazor's diff uses to
        // match frames between renders. Each number must stay tied to its own source location, so
        // reusing one for a different call, or computing one at runtime, would make the diff pair
        // up unrelated frames.
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "entity-datatable-card pa-1 mb-1");
        // The ChildContent lambdas run when the child component renders its content. They read the
        // component's fields at that moment, not when BuildRenderTree ran.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(4);
            paper.AddComponentParameter(5, "Spacing", 3);
            paper.AddAttribute(6, "ChildContent", (RenderFragment)RenderMasterBody);
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // Cascades a null IMudDialogInstance to the inline EntityQuickEditDialog. Any descendant
        // that takes that cascading parameter therefore receives null, rather than an instance
        // from an enclosing MudBlazor dialog. IsFixed tells Blazor the value never changes, so no
        // change subscription is kept.
        builder.OpenComponent<CascadingValue<IMudDialogInstance?>>(457);
        builder.AddComponentParameter(458, "Value", null);
        builder.AddComponentParameter(459, "IsFixed", true);
        builder.AddAttribute(460, "ChildContent", (RenderFragment)(cascade =>
        {
            cascade.OpenComponent<EntityQuickEditDialog>(461);
            // Schema, model and create-vs-edit flag come from the _detail fields. Those fields
            // must be set before _detailDialogOpen becomes true, or the dialog opens with stale
            // values.
            cascade.AddComponentParameter(462, "Schema", _detailSchema);
            cascade.AddComponentParameter(463, "Model", _detailEditModel);
            cascade.AddComponentParameter(464, "IsCreate", _detailIsCreate);
            cascade.AddComponentParameter(465, "OnSave", EventCallback.Factory.Create(this, SaveDetailAsync));
            cascade.AddComponentParameter(466, "OnCancel", EventCallback.Factory.Create(this, CloseDetailDialogAsync));
            // Open and OpenChanged form a two-way binding. The lambda only stores the new flag.
            // Because the callback's receiver is this, the list re-renders afterwards, and toolbar
            // controls keyed on _detailDialogOpen become enabled or disabled again.
            cascade.AddComponentParameter(467, "Open", _detailDialogOpen);
            cascade.AddComponentParameter(468, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _detailDialogOpen = value));
            cascade.CloseComponent();
        }));
        builder.CloseComponent();

        // Confirmation overlay for deletes, shown only while _confirmDeleteOpen is true. Its
        // message comes from _deleteMessage, and its two buttons go to CancelDeleteConfirm and
        // ExecuteDeleteAsync.
        builder.OpenComponent<MudOverlay>(470);
        builder.AddComponentParameter(471, "Visible", _confirmDeleteOpen);
        builder.AddComponentParameter(472, "DarkBackground", true);
        builder.AddComponentParameter(473, "Absolute", false);
        builder.AddComponentParameter(474, "ZIndex", 1400);
        builder.AddAttribute(475, "ChildContent", (RenderFragment)(overlay =>
        {
            overlay.OpenComponent<MudPaper>(476);
            overlay.AddComponentParameter(477, "Class", "pa-6 mt-12 mx-auto");
            overlay.AddComponentParameter(478, "Style", "max-width:420px;");
            overlay.AddComponentParameter(479, "Elevation", 4);
            // Stops click propagation at the paper, so clicks inside the confirmation box are not
            // delivered to the overlay behind it.
            overlay.AddEventStopPropagationAttribute(480, "onclick", true);
            overlay.AddAttribute(481, "ChildContent", (RenderFragment)(confirm =>
            {
                confirm.OpenComponent<MudText>(482);
                confirm.AddComponentParameter(483, "Class", "mb-4");
                // Shows _deleteMessage as encoded text. The field is filled elsewhere before the
                // overlay becomes visible.
                confirm.AddAttribute(484, "ChildContent", (RenderFragment)(text => text.AddContent(485, _deleteMessage)));
                confirm.CloseComponent();

                confirm.OpenComponent<MudStack>(487);
                confirm.AddComponentParameter(488, "Row", true);
                confirm.AddComponentParameter(489, "Justify", Justify.FlexEnd);
                confirm.AddComponentParameter(490, "Spacing", 2);
                confirm.AddAttribute(491, "ChildContent", (RenderFragment)(buttons =>
                {
                    // The text-variant Cancel button calls CancelDeleteConfirm and performs no
                    // delete.
                    buttons.OpenComponent<MudButton>(492);
                    buttons.AddComponentParameter(493, "Variant", Variant.Text);
                    buttons.AddComponentParameter(494, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteConfirm));
                    buttons.AddAttribute(495, "ChildContent", (RenderFragment)(text => text.AddContent(496, (string)L["Shared_Button_Cancel"])));
                    buttons.CloseComponent();

                    // The filled, error-coloured Delete button is the only path from this overlay
                    // to ExecuteDeleteAsync.
                    buttons.OpenComponent<MudButton>(498);
                    buttons.AddComponentParameter(499, "Color", Color.Error);
                    buttons.AddComponentParameter(500, "Variant", Variant.Filled);
                    buttons.AddComponentParameter(501, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteDeleteAsync));
                    buttons.AddAttribute(502, "ChildContent", (RenderFragment)(text => text.AddContent(503, (string)L["Shared_Button_Delete"])));
                    buttons.CloseComponent();
                }));
                confirm.CloseComponent();
            }));
            overlay.CloseComponent();
        }));
        builder.CloseComponent();

        // The import dialog exists in the tree only while _importOpen is true and a master schema
        // is loaded. Closing it therefore removes the component, and reopening creates a fresh
        // instance with no leftover state.
        if (_importOpen && _masterSchema is not null)
        {
            // An entity's own import dialog (schema.ImportDialogType, e.g. ImportHangHoaDialog) writes its rows itself and reports OnImportCompleted.
            var importDialogType = _masterSchema.ImportDialogType ?? typeof(ImportListDialog);
            // OpenComponent with a runtime Type lets each schema swap in its own dialog. When
            // ImportDialogType is null, ImportListDialog is used.
            builder.OpenComponent(504, importDialogType);
            // Any custom dialog type must declare Open, OpenChanged, Schema and InitialSheetName
            // parameters, plus the completion callback chosen below. Blazor rejects parameters
            // that a component does not declare, unless that component captures unmatched values.
            builder.AddComponentParameter(505, "Open", _importOpen);
            builder.AddComponentParameter(506, "OpenChanged", EventCallback.Factory.Create<bool>(this, OnImportOpenChanged));
            builder.AddComponentParameter(507, "Schema", _masterSchema);
            // The sheet name to preselect is the entity key itself.
            builder.AddComponentParameter(508, "InitialSheetName", _masterSchema.EntityKey);
            // Only the generic ImportListDialog hands rows back, as ImportRowsBatch values passed
            // to OnImportRowsAsync, so that the list performs the writes. Any other dialog type
            // receives OnImportCompleted wired to RefreshMasterAsync, so the list only reloads
            // after the dialog finishes.
            if (importDialogType == typeof(ImportListDialog))
                builder.AddComponentParameter(509, "OnRowsImported", EventCallback.Factory.Create<ImportListDialog.ImportRowsBatch>(this, OnImportRowsAsync));
            else
                builder.AddComponentParameter(510, "OnImportCompleted", EventCallback.Factory.Create(this, RefreshMasterAsync));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Chooses what the card shows, in priority order. With no config and no error it shows a
    /// spinner. A non-blank _error always shows as a warning, even if config has loaded. Otherwise
    /// it shows the master content. For example, when _config is null and _error is "timeout", the
    /// second branch renders the alert.
    /// </summary>
    private void RenderMasterBody(RenderTreeBuilder builder)
    {
        if (_config is null && string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudProgressCircular>(7);
            builder.AddComponentParameter(8, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(9);
            builder.AddComponentParameter(10, "Severity", Severity.Warning);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(alert => alert.AddContent(12, _error)));
            builder.CloseComponent();
            return;
        }

        // At this point _config is already non-null, so only a missing _masterSchema leaves the
        // card empty without any message.
        if (_config is null || _masterSchema is null)
            return;

        builder.OpenComponent<MudStack>(13);
        builder.AddComponentParameter(14, "Spacing", 2);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderMasterContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the header row, then one of two layouts. With a left sidebar, a MudGrid holds an
    /// optional sidebar column and a content column, and the footer sits inside the content column.
    /// Without a sidebar, the grid and the mobile cards are stacked directly and the footer follows
    /// them.
    /// </summary>
    private void RenderMasterContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(16);
        builder.AddComponentParameter(17, "Row", true);
        builder.AddComponentParameter(18, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(19, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(20, "Class", "flex-wrap gap-3");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)RenderMasterHeader);
        builder.CloseComponent();

        // HasMasterLeftSidebar decides the layout on every render, and it must agree with the
        // check on the footer further down so that the footer appears exactly once.
        if (HasMasterLeftSidebar)
        {
            builder.OpenComponent<MudGrid>(130);
            builder.AddComponentParameter(131, "Spacing", 2);
            builder.AddAttribute(132, "ChildContent", (RenderFragment)(grid =>
            {
                // When the sidebar is hidden, only the sidebar column is left out. The content
                // column keeps using MasterContentMd, whose width is computed elsewhere.
                if (_masterSidebarVisible)
                {
                    grid.OpenComponent<MudItem>(133);
                    // xs 12 gives the sidebar the full row width on small screens. On medium and
                    // large screens it takes MasterSidebarMd of MudGrid's twelve columns.
                    grid.AddComponentParameter(134, "xs", 12);
                    grid.AddComponentParameter(135, "md", MasterSidebarMd);
                    grid.AddComponentParameter(136, "lg", MasterSidebarMd);
                    grid.AddAttribute(137, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudStack>(138);
                        item.AddComponentParameter(139, "Spacing", 1);
                        item.AddAttribute(140, "ChildContent", (RenderFragment)RenderMasterSidebar);
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }

                grid.OpenComponent<MudItem>(172);
                grid.AddComponentParameter(173, "xs", 12);
                grid.AddComponentParameter(174, "md", MasterContentMd);
                grid.AddComponentParameter(175, "lg", MasterContentMd);
                grid.AddAttribute(176, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudStack>(177);
                    item.AddComponentParameter(178, "Spacing", 2);
                    item.AddAttribute(179, "ChildContent", (RenderFragment)(stack =>
                    {
                        // SmAndDown hides the desktop grid on small screens, while the MdAndUp
                        // block below hides the cards on larger screens. At any width only one of
                        // the pair is visible.
                        stack.OpenComponent<MudHidden>(180);
                        stack.AddComponentParameter(181, "Breakpoint", Breakpoint.SmAndDown);
                        stack.AddAttribute(182, "ChildContent", (RenderFragment)RenderMasterGrid);
                        stack.CloseComponent();

                        stack.OpenComponent<MudHidden>(206);
                        stack.AddComponentParameter(207, "Breakpoint", Breakpoint.MdAndUp);
                        stack.AddAttribute(208, "ChildContent", (RenderFragment)RenderMasterMobileCards);
                        stack.CloseComponent();

                        // The footer is rendered inside the content column here, so it lines up
                        // under the grid rather than spanning the sidebar.
                        RenderMasterFooter(stack);
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudHidden>(318);
            builder.AddComponentParameter(319, "Breakpoint", Breakpoint.SmAndDown);
            builder.AddAttribute(320, "ChildContent", (RenderFragment)(hidden =>
            {
                // Without a sidebar, the desktop grid is wrapped in a div carrying the
                // entity-master-grid-wrap class, which the sidebar layout does not add.
                hidden.OpenElement(321, "div");
                hidden.AddAttribute(322, "class", "entity-master-grid-wrap");
                RenderMasterGrid(hidden);
                hidden.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudHidden>(345);
            builder.AddComponentParameter(346, "Breakpoint", Breakpoint.MdAndUp);
            builder.AddAttribute(347, "ChildContent", (RenderFragment)RenderMasterMobileCards);
            builder.CloseComponent();
        }

        // Mirrors the layout check above. The sidebar layout has already placed the footer inside
        // its column, so it is added here only for the plain layout.
        if (!HasMasterLeftSidebar)
            RenderMasterFooter(builder);
    }

    /// <summary>
    /// Produces two children for the SpaceBetween row. The first is a block with the heading and
    /// the database name; the second is the toolbar row.
    /// </summary>
    private void RenderMasterHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.OpenComponent<MudText>(23);
        builder.AddComponentParameter(24, "Typo", Typo.h6);
        builder.AddComponentParameter(25, "Class", "mb-0");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, MasterListHeading)));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(29);
        builder.AddComponentParameter(30, "Spacing", 1);
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(32);
            stack.AddComponentParameter(33, "Typo", Typo.button);
            stack.AddComponentParameter(34, "Color", Color.Secondary);
            stack.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
            {
                // The fixed prefix goes in as markup, while _databaseDisplayName is added as text
                // content, so Blazor encodes it.
                text.AddMarkupContent(36, "Database: ");
                text.AddContent(37, _databaseDisplayName);
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudStack>(39);
        builder.AddComponentParameter(40, "Row", true);
        builder.AddComponentParameter(41, "Spacing", 2);
        builder.AddComponentParameter(42, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(43, "Class", "entity-datatable-toolbar flex-wrap");
        builder.AddAttribute(44, "ChildContent", (RenderFragment)RenderMasterToolbar);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the toolbar controls left to right: search, active-only switch, optional date
    /// range, optional sidebar toggle, add button, Excel actions, the PDF viewer block and the
    /// optional import button. Most of them are disabled while the detail dialog is open.
    /// </summary>
    private void RenderMasterToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(45);
        builder.AddComponentParameter(46, "Row", true);
        builder.AddComponentParameter(47, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(48, "Spacing", 1);
        builder.AddComponentParameter(49, "Class", "entity-toolbar-search");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(search =>
        {
            search.OpenComponent<MudTextField<string>>(51);
            search.AddComponentParameter(52, "Placeholder", (string)L["Shared_Placeholder_Search"]);
            search.AddComponentParameter(53, "Margin", Margin.Dense);
            search.AddComponentParameter(54, "Variant", Variant.Outlined);
            search.AddComponentParameter(55, "Adornment", Adornment.End);
            search.AddComponentParameter(56, "AdornmentIcon", Icons.Material.Filled.Search);
            // With Immediate set, ValueChanged fires as the user types, not only when the field
            // loses focus.
            search.AddComponentParameter(57, "Immediate", true);
            search.AddComponentParameter(58, "Disabled", _detailDialogOpen);
            search.AddComponentParameter(59, "Style", "width:min(280px, 42vw); min-width:160px;");
            search.AddComponentParameter(60, "Value", _masterSearch);
            // The new text is stored in _masterSearch before OnMasterSearchAfterBind is awaited,
            // so the field already holds it while that handler runs.
            search.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, async (string value) =>
            {
                _masterSearch = value;
                await OnMasterSearchAfterBind();
            }));
            search.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(63);
        // The label follows the current switch value, picking one of two localized texts. The
        // switch is disabled when the entity has no soft delete or while the detail dialog is
        // open.
        builder.AddComponentParameter(64, "Label", _masterListActiveOnly ? (string)L["EntityList_FilterActive"] : (string)L["EntityList_FilterAll"]);
        builder.AddComponentParameter(65, "Value", _masterListActiveOnly);
        builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnMasterListActiveOnlyChanged));
        builder.AddComponentParameter(67, "Disabled", !_masterHasSoftDelete || _detailDialogOpen);
        builder.AddComponentParameter(68, "Color", Color.Primary);
        builder.CloseComponent();

        // The date range filter appears only when HasMasterNgayLapDateRangeFilter is true. Its
        // Disabled value is a fixed false, so unlike its neighbours it stays usable while the
        // detail dialog is open.
        if (HasMasterNgayLapDateRangeFilter)
        {
            builder.OpenComponent<DateRangeFilter>(69);
            builder.AddComponentParameter(70, "Label", MasterNgayLapDateRangeLabel);
            builder.AddComponentParameter(71, "Value", _masterNgayLapRange);
            builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<DateRange>(this, OnMasterNgayLapRangeChanged));
            builder.AddComponentParameter(73, "Disabled", false);
            builder.CloseComponent();
        }

        // The sidebar toggle appears only with the sidebar layout. Its chevron points left while
        // the sidebar is visible and right while it is hidden, and clicking it calls
        // ToggleMasterSidebar.
        if (HasMasterLeftSidebar)
        {
            builder.OpenComponent<MudButton>(74);
            builder.AddComponentParameter(75, "Variant", Variant.Outlined);
            builder.AddComponentParameter(76, "StartIcon", _masterSidebarVisible ? Icons.Material.Filled.ChevronLeft : Icons.Material.Filled.ChevronRight);
            builder.AddComponentParameter(77, "Disabled", _detailDialogOpen);
            builder.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMasterSidebar));
            builder.AddAttribute(79, "ChildContent", (RenderFragment)(text => text.AddContent(80, "Lọc")));
            builder.CloseComponent();
        }

        // The add button goes to CreateNewMaster and, like the other editing controls, is disabled
        // while the detail dialog is open.
        builder.OpenComponent<MudButton>(81);
        builder.AddComponentParameter(82, "Variant", Variant.Filled);
        builder.AddComponentParameter(83, "Color", Color.Primary);
        builder.AddComponentParameter(84, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(85, "Disabled", _detailDialogOpen);
        builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewMaster));
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(text => text.AddContent(88, (string)L["Shared_Button_AddNew"])));
        builder.CloseComponent();

        builder.OpenComponent<ExcelExportActions>(90);
        // Export actions are disabled while the detail dialog is open or while _reportExportBusy
        // is set, so a second export cannot be started from here until the running one clears the
        // flag.
        builder.AddComponentParameter(91, "Disabled", _detailDialogOpen || _reportExportBusy);
        builder.AddComponentParameter(92, "ShowReportTemplateActions", true);
        // Template-filled export is disabled when HasTemplateExportTarget is false. The other
        // template actions, the blank download, template generation and the designer, are wired
        // either way.
        builder.AddComponentParameter(93, "ReportTemplateExportDisabled", !HasTemplateExportTarget);
        builder.AddComponentParameter(94, "OnReportTemplateFilledExport", EventCallback.Factory.Create(this, ExportMasterReportTemplateXlsxAsync));
        builder.AddComponentParameter(95, "OnReportTemplateBlankDownload", EventCallback.Factory.Create(this, DownloadBlankMasterReportTemplateXlsxAsync));
        builder.AddComponentParameter(96, "OnReportTemplateGenerateTemplate", EventCallback.Factory.Create(this, GenerateListTemplateFromEmbeddedSeedAsync));
        builder.AddComponentParameter(97, "OnReportTemplateDesignExcel", EventCallback.Factory.Create(this, NavigateToCategoryExcelTemplateDesigner));
        // Progress display is driven by _reportExportBusy, _excelProgressPercent and
        // _excelProgressText, which the export handlers update between renders.
        builder.AddComponentParameter(98, "ShowProgress", _reportExportBusy);
        builder.AddComponentParameter(99, "ProgressPercent", _excelProgressPercent);
        builder.AddComponentParameter(100, "ProgressText", _excelProgressText);
        builder.AddComponentParameter(101, "OnExportCurrentCsv", EventCallback.Factory.Create(this, ExportCurrentMasterPageCsv));
        builder.CloseComponent();

        if (_masterSchema is not null)
        {
            builder.OpenComponent<MudStack>(102);
            builder.AddComponentParameter(103, "Row", true);
            builder.AddComponentParameter(104, "Spacing", 1);
            builder.AddComponentParameter(105, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(106, "Class", "flex-wrap");
            builder.AddAttribute(107, "ChildContent", (RenderFragment)(report =>
            {
                // Adds a small indeterminate spinner with a tooltip next to the PDF viewer while
                // an export is running.
                if (_reportExportBusy)
                {
                    report.OpenComponent<MudTooltip>(108);
                    report.AddComponentParameter(109, "Text", (string)L["Shared_ExportExcel_Progress"]);
                    report.AddAttribute(110, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudProgressCircular>(111);
                        tooltip.AddComponentParameter(112, "Color", Color.Primary);
                        tooltip.AddComponentParameter(113, "Indeterminate", true);
                        tooltip.AddComponentParameter(114, "Size", Size.Small);
                        tooltip.CloseComponent();
                    }));
                    report.CloseComponent();
                }

                // The PDF viewer is always visible once a schema exists. It prints the row whose
                // key is in _selectedMasterPk. Rows, company values and the logo are passed as
                // delegates, so the viewer fetches them only when it needs them.
                report.OpenComponent<MasterDetailPdfViewer>(115);
                report.AddComponentParameter(116, "Visible", true);
                // The null-forgiving operator is needed because this lambda reads the field later,
                // at child render time. The compiler cannot carry the earlier null check into it.
                report.AddComponentParameter(117, "Title", _masterSchema!.Title);
                report.AddComponentParameter(118, "EntityKey", _masterSchema.EntityKey);
                // The same EntityKey is passed both as EntityKey and as LoaiBaoCao, together with
                // the fixed route prefix dm.
                report.AddComponentParameter(119, "LoaiBaoCao", _masterSchema.EntityKey);
                report.AddComponentParameter(120, "MasterDetailRoutePrefix", "dm");
                report.AddComponentParameter(121, "DocumentPrimaryKey", _selectedMasterPk);
                report.AddComponentParameter(122, "OutputFileName", GetMasterPdfFileName());
                report.AddComponentParameter(123, "LoadRowsAsync", new Func<Task<(EntityRow, IReadOnlyList<EntityRow>)>>(LoadMasterReportRowsAsync));
                report.AddComponentParameter(124, "LoadCompanyValuesAsync", new Func<Task<IReadOnlyDictionary<string, string>>>(LoadMasterReportCompanyValuesAsync));
                report.AddComponentParameter(125, "LoadCompanyLogoAsync", new Func<Task<byte[]?>>(LoadMasterReportCompanyLogoAsync));
                report.AddComponentParameter(126, "Schema", _masterSchema);
                report.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Clicking this button calls OpenImport. The dialog itself is rendered at the end of
        // BuildRenderTree while _importOpen is set and a schema is loaded.
        if (ShowImportButton)
        {
            builder.OpenComponent<ImportActions>(126);
            builder.AddComponentParameter(127, "Disabled", _detailDialogOpen || _reportExportBusy);
            builder.AddComponentParameter(128, "ButtonText", (string)L["Shared_Button_Import"]);
            builder.AddComponentParameter(129, "OnImport", EventCallback.Factory.Create(this, OpenImport));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Fills the sidebar column with up to two panels: the tree panel when _listTreeDef is set, and
    /// the filter panel when HasMasterParameterFilters is true. If neither applies, the column is
    /// empty.
    /// </summary>
    private void RenderMasterSidebar(RenderTreeBuilder builder)
    {
        if (_listTreeDef is not null)
        {
            builder.OpenComponent<EntityListTreePanel>(141);
            builder.AddComponentParameter(142, "Title", ListTreePanelTitle);
            builder.AddComponentParameter(143, "Disabled", _detailDialogOpen);
            // The tree is given the tree definition and _masterFixedListFilters. Its selection is
            // bound two-way: _selectedNode goes in, changes go to OnParentSelectedAsync, and the
            // clear button goes to ClearParentFilterAsync.
            builder.AddComponentParameter(144, "TreeDefinition", _listTreeDef);
            builder.AddComponentParameter(145, "FixedFilter", _masterFixedListFilters);
            builder.AddComponentParameter(146, "SelectedValue", _selectedNode);
            builder.AddComponentParameter(147, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnParentSelectedAsync));
            builder.AddComponentParameter(148, "OnClearClicked", EventCallback.Factory.Create(this, ClearParentFilterAsync));
            builder.CloseComponent();
        }

        if (HasMasterParameterFilters)
        {
            builder.OpenComponent<MudPaper>(149);
            builder.AddComponentParameter(150, "Class", "pa-1 mud-theme-surface");
            builder.AddComponentParameter(151, "Elevation", 0);
            builder.AddComponentParameter(152, "Outlined", true);
            builder.AddAttribute(153, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(154);
                paper.AddComponentParameter(155, "Spacing", 1);
                paper.AddAttribute(156, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(157);
                    stack.AddComponentParameter(158, "Typo", Typo.button);
                    stack.AddComponentParameter(159, "Color", Color.Secondary);
                    stack.AddComponentParameter(160, "Class", "px-1 pt-1");
                    stack.AddAttribute(161, "ChildContent", (RenderFragment)(text => text.AddContent(162, (string)L["Shared_Button_Filter"])));
                    stack.CloseComponent();

                    // FilterToolbar runs in compact sidebar mode against _masterListSchema. When
                    // that schema is null, ListDefinition is null as well.
                    stack.OpenComponent<FilterToolbar>(164);
                    stack.AddComponentParameter(165, "Sidebar", true);
                    stack.AddComponentParameter(166, "Compact", true);
                    stack.AddComponentParameter(167, "Schema", _masterListSchema);
                    stack.AddComponentParameter(168, "ListDefinition", _masterListSchema?.List);
                    // Current values come from _masterParameterFilters and changes go to
                    // OnMasterFilterToolbarValuesChangedAsync. The toolbar is disabled while
                    // loading or while the detail dialog is open, so filters cannot change during
                    // a load.
                    stack.AddComponentParameter(169, "CustomValues", _masterParameterFilters);
                    stack.AddComponentParameter(170, "CustomValuesChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, string>>(this, OnMasterFilterToolbarValuesChangedAsync));
                    stack.AddComponentParameter(171, "Disabled", _loading || _detailDialogOpen);
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Binds the desktop grid to the current page of _masterRows and to the sort state. Sort header
    /// clicks, column changes, inline cell commits, edit and delete are all routed back to handlers
    /// here.
    /// </summary>
    private void RenderMasterGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityGrid>(323);
        // The key is "master:" plus EntityKey, and SetKey below uses the same value. When
        // EntityKey changes, Blazor therefore disposes the old grid and creates a new one instead
        // of reusing it with state left from the previous entity.
        builder.AddComponentParameter(324, "Key", "master:" + EntityKey);
        builder.AddComponentParameter(325, "Items", _masterRows);
        // The list schema is used for display when present, with the full master schema as
        // fallback. Column setup always uses the full master schema.
        builder.AddComponentParameter(326, "Schema", _masterListSchema ?? _masterSchema);
        builder.AddComponentParameter(327, "ColumnSetupSchema", _masterSchema);
        builder.AddComponentParameter(328, "Loading", _loading);
        builder.AddComponentParameter(329, "LoadingText", (string)L["Shared_Loading"]);
        builder.AddComponentParameter(330, "SortColumn", _masterSortColumn);
        builder.AddComponentParameter(331, "SortDescending", _masterSortDescending);
        builder.AddComponentParameter(332, "OnSortHeaderClick", EventCallback.Factory.Create<EntityColumn>(this, OnMasterSortHeaderClickAsync));
        // Both column filter modes are turned off, although the quick-filter change callback is
        // still wired.
        builder.AddComponentParameter(333, "EnableColumnFilter", false);
        builder.AddComponentParameter(334, "EnableColumnQuickFilter", false);
        builder.AddComponentParameter(335, "OnColumnQuickFiltersChanged", EventCallback.Factory.Create<IReadOnlyDictionary<string, string>>(this, OnMasterColumnQuickFiltersChangedAsync));
        builder.AddComponentParameter(336, "OnColumnsChanged", EventCallback.Factory.Create(this, OnMasterGridColumnsChangedAsync));
        builder.AddComponentParameter(337, "OnInlineCellCommitted", EventCallback.Factory.Create<EntityGridInlineCellCommittedEventArgs>(this, OnMasterGridInlineCellCommittedAsync));
        builder.AddComponentParameter(338, "OnEdit", EventCallback.Factory.Create<EntityRow>(this, StartEditMasterAsync));
        // The delete callback goes to OnGridDelete, and edit goes to StartEditMasterAsync, the
        // same method the first field of a mobile card calls.
        builder.AddComponentParameter(339, "OnDelete", EventCallback.Factory.Create<EntityRow>(this, OnGridDelete));
        builder.AddAttribute(340, "RowActions", (RenderFragment<EntityRow>)RenderMasterRowActions);
        // A clicked row becomes the selected master row that the PDF viewer prints.
        builder.AddComponentParameter(700, "OnRowClick", EventCallback.Factory.Create<EntityRow>(this, row => _selectedMasterPk = row.GetPrimaryKeyValue(_masterSchema)));
        // SelectedKey passes _selectedMasterPk back to the grid, so the grid's parameter always
        // matches the key the PDF viewer uses.
        builder.AddComponentParameter(701, "SelectedKey", _selectedMasterPk);
        builder.SetKey("master:" + EntityKey);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the actions fragment for one grid row. A custom actions component, when
    /// _customRowActionsType is set, is rendered first, followed by whatever the RowActions
    /// parameter produces for the same row. A null RowActions adds nothing, so with neither source
    /// set the cell stays empty.
    /// </summary>
    private RenderFragment RenderMasterRowActions(EntityRow context) => builder =>
    {
        if (_customRowActionsType is not null)
        {
            builder.OpenComponent<DynamicComponent>(341);
            builder.AddComponentParameter(342, "Type", _customRowActionsType);
            // DynamicComponent passes these dictionary entries as parameters. The custom type must
            // therefore declare Row and OnRefreshNeeded, and OnRefreshNeeded lets it trigger
            // RefreshMasterAsync after changing data.
            builder.AddComponentParameter(343, "Parameters", new Dictionary<string, object>
            {
                { "Row", context },
                { "OnRefreshNeeded", EventCallback.Factory.Create(this, RefreshMasterAsync) }
            });
            builder.CloseComponent();
        }

        builder.AddContent(344, RowActions?.Invoke(context));
    };

    /// <summary>
    /// Small-screen view with three outcomes: a loading panel while _loading is set, a centred
    /// no-rows message for an empty page, or one outlined card per row in _masterRows. Unlike the
    /// grid, the cards replace all rows with the loading panel.
    /// </summary>
    private void RenderMasterMobileCards(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenComponent<MudPaper>(348);
            builder.AddComponentParameter(349, "Outlined", true);
            builder.AddComponentParameter(350, "Elevation", 0);
            builder.AddComponentParameter(351, "Class", "pa-4");
            builder.AddAttribute(352, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(353);
                paper.AddComponentParameter(354, "Spacing", 1);
                paper.AddAttribute(355, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(356);
                    stack.AddComponentParameter(357, "Typo", Typo.button);
                    stack.AddComponentParameter(358, "Class", "mud-text-secondary");
                    stack.AddAttribute(359, "ChildContent", (RenderFragment)(text => text.AddContent(360, (string)L["Shared_Loading"])));
                    stack.CloseComponent();

                    stack.OpenComponent<MudProgressLinear>(362);
                    stack.AddComponentParameter(363, "Indeterminate", true);
                    stack.AddComponentParameter(364, "Color", Color.Primary);
                    stack.AddComponentParameter(365, "Rounded", true);
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        if (_masterRows.Count == 0)
        {
            builder.OpenComponent<MudText>(366);
            builder.AddComponentParameter(367, "Class", "pa-4");
            builder.AddComponentParameter(368, "Align", Align.Center);
            builder.AddComponentParameter(369, "Color", Color.Secondary);
            builder.AddAttribute(370, "ChildContent", (RenderFragment)(text => text.AddContent(371, (string)L["MasterEntityList_NoMasterRows"])));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(372);
        builder.AddComponentParameter(373, "Spacing", 2);
        builder.AddAttribute(374, "ChildContent", (RenderFragment)(cards =>
        {
            // Cards carry no key, so Blazor matches them by position when _masterRows changes.
            // Each iteration has its own row variable, so every card's closures refer to that
            // card's row.
            foreach (EntityRow row in _masterRows)
            {
                cards.OpenComponent<MudPaper>(375);
                cards.AddComponentParameter(376, "Outlined", true);
                cards.AddComponentParameter(377, "Class", "pa-3 entity-mobile-card");
                cards.AddAttribute(378, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudStack>(379);
                    card.AddComponentParameter(380, "Spacing", 1);
                    card.AddAttribute(381, "ChildContent", (RenderFragment)(fields =>
                    {
                        // Renders one label and value pair per display column. Bool columns become
                        // Yes or No chips, the value at index 0 becomes a text button that opens
                        // the editor, and other columns become plain text. For columns [Code,
                        // Name, Active], Code is a button, Name is text and Active is a chip. If
                        // column 0 is a bool column, that card has no edit button.
                        for (int index = 0; index < MasterDisplayColumns.Count; index++)
                        {
                            EntityColumn column = MasterDisplayColumns[index];
                            // The display text uses the column's own format and the current UI
                            // culture. It is computed for every column, including the bool columns
                            // that show a chip instead.
                            string rawText = row.FormatDisplay(column, column.Format, CultureInfo.CurrentCulture);

                            fields.OpenElement(382, "div");
                            fields.AddAttribute(383, "class", "entity-mobile-card__row");
                            fields.OpenElement(384, "div");
                            fields.AddAttribute(385, "class", "entity-mobile-card__label");
                            fields.AddContent(386, GetMasterHeaderText(column));
                            fields.CloseElement();
                            fields.OpenElement(388, "div");
                            fields.AddAttribute(389, "class", "entity-mobile-card__value");

                            if (EntityFormColumns.IsBoolColumn(column))
                            {
                                // A missing value reads as false through GetBool's fallback
                                // argument, so the chip shows No in the default colour.
                                bool on = row.GetBool(column.Name, false);
                                fields.OpenComponent<MudChip<string>>(390);
                                fields.AddComponentParameter(391, "Size", Size.Small);
                                fields.AddComponentParameter(392, "Color", on ? Color.Success : Color.Default);
                                fields.AddComponentParameter(393, "Variant", Variant.Filled);
                                fields.AddAttribute(394, "ChildContent", (RenderFragment)(chip =>
                                    chip.AddContent(395, on ? (string)L["Shared_Label_Yes"] : (string)L["Shared_Label_No"])));
                                fields.CloseComponent();
                            }
                            else if (index == 0)
                            {
                                fields.OpenComponent<MudButton>(396);
                                fields.AddComponentParameter(397, "Variant", Variant.Text);
                                fields.AddComponentParameter(398, "Color", Color.Primary);
                                fields.AddComponentParameter(399, "Style", "padding:0; min-width:0; text-transform:none;");
                                // The button awaits StartEditMasterAsync for this card's row, the
                                // same entry point as the grid's edit callback.
                                fields.AddComponentParameter(400, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await StartEditMasterAsync(row))));
                                fields.AddAttribute(401, "ChildContent", (RenderFragment)(text => text.AddContent(402, rawText)));
                                fields.CloseComponent();
                            }
                            else
                            {
                                fields.OpenComponent<MudText>(403);
                                fields.AddComponentParameter(404, "Typo", Typo.body2);
                                fields.AddAttribute(405, "ChildContent", (RenderFragment)(text => text.AddContent(406, rawText)));
                                fields.CloseComponent();
                            }

                            fields.CloseElement();
                            fields.CloseElement();
                        }
                    }));
                    card.CloseComponent();
                }));
                cards.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The footer has a left group and a right group. The left group holds the showing label, the
    /// page size select, an empty text element and the "from-to/total" counter. The right group
    /// holds the pagination control.
    /// </summary>
    private void RenderMasterFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(407, "div");
        builder.AddAttribute(408, "class", "entity-table-footer");

        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "entity-table-footer__left");

        builder.OpenComponent<MudText>(411);
        builder.AddComponentParameter(412, "Typo", Typo.body2);
        builder.AddAttribute(413, "ChildContent", (RenderFragment)(text => text.AddContent(414, (string)L["Shared_Label_Showing"])));
        builder.CloseComponent();

        // Page size options come from _pageSizeOptions, and changes go to OnMasterPageSizeChanged.
        // The select is disabled while the detail dialog is open.
        builder.OpenComponent<MudSelect<int>>(416);
        builder.AddComponentParameter(417, "Value", _masterPageSize);
        builder.AddComponentParameter(418, "ValueChanged", EventCallback.Factory.Create<int>(this, OnMasterPageSizeChanged));
        builder.AddComponentParameter(419, "Dense", true);
        builder.AddComponentParameter(420, "Margin", Margin.Dense);
        builder.AddComponentParameter(421, "Class", "entity-footer-page-size");
        builder.AddComponentParameter(422, "Variant", Variant.Outlined);
        builder.AddComponentParameter(423, "Disabled", _detailDialogOpen);
        builder.AddAttribute(424, "ChildContent", (RenderFragment)(select =>
        {
            foreach (int size in _pageSizeOptions)
            {
                select.OpenComponent<MudSelectItem<int>>(425);
                select.AddComponentParameter(426, "Value", size);
                select.AddAttribute(427, "ChildContent", (RenderFragment)(option => option.AddContent(428, size)));
                select.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(430);
        builder.AddComponentParameter(431, "Typo", Typo.body2);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(433);
        builder.AddComponentParameter(434, "Typo", Typo.body2);
        builder.AddComponentParameter(435, "Class", "entity-showing-text");
        builder.AddAttribute(436, "ChildContent", (RenderFragment)(text =>
        {
            // The counter joins three values computed elsewhere. For example, MasterFromEntry 21,
            // MasterToEntry 40 and _masterTotalCount 95 render as 21-40/95.
            text.AddContent(437, MasterFromEntry);
            text.AddContent(438, "-");
            text.AddContent(439, MasterToEntry);
            text.AddContent(440, "/");
            text.AddContent(441, _masterTotalCount);
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(443, "div");
        builder.AddAttribute(444, "class", "entity-table-footer__right");
        // Pagination reads _masterPageCount and _masterPage, and page changes go to
        // OnMasterPageChangedAsync. BoundaryCount 1 and MiddleCount 2 set how many page buttons
        // appear at each end and around the current page. Unlike the size select, it is not
        // disabled while the dialog is open.
        builder.OpenComponent<MudPagination>(445);
        builder.AddComponentParameter(446, "Count", _masterPageCount);
        builder.AddComponentParameter(447, "Selected", _masterPage);
        builder.AddComponentParameter(448, "SelectedChanged", EventCallback.Factory.Create<int>(this, OnMasterPageChangedAsync));
        builder.AddComponentParameter(449, "BoundaryCount", 1);
        builder.AddComponentParameter(450, "MiddleCount", 2);
        builder.AddComponentParameter(451, "ShowFirstButton", true);
        builder.AddComponentParameter(452, "ShowLastButton", true);
        builder.AddComponentParameter(453, "ShowPreviousButton", true);
        builder.AddComponentParameter(454, "ShowNextButton", true);
        builder.AddComponentParameter(455, "Class", "entity-footer-pagination");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
