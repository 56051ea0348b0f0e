/*
 * Edits the column settings of one grid, chosen by the SelectedGroup parameter, which must parse
 * to a positive ID. When that parameter changes, the columns are loaded through SysGridRepository
 * into private mutable rows, renumbered, and copied into a snapshot keyed by ID. The render tree
 * is built by hand: a prompt when no group is set, a progress bar while loading, and otherwise a
 * toolbar and a MudDataGrid whose edit templates write straight into the rows. Save sends only the
 * rows that differ from the snapshot, then retakes the snapshot and asks the host to refresh.
 * Delete removes a row and sends the renumbered remainder.
 */
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sydara.Resources;
using Sydara.Services;
using Sydara.Components.Shared;

namespace Sydara.Components.Pages.Admin;

#pragma warning disable CA1416 // Validate platform compatibility

public class SysGridColumnsEditor : ComponentBase
{
    /// <summary>
    /// Bit flags combined in each row's Mask. For example, a Mask of 5 is visible and required but
    /// not editable, and 7 sets all three.
    /// </summary>
    private const int VisibleBit = 1;
    private const int EditableBit = 2;
    private const int RequiredBit = 4;

    /// <summary>
    /// Rows shown and edited by the grid. Edit templates change these objects in place, so unsaved
    /// edits live only here until SaveAsync.
    /// </summary>
    private readonly List<SysGridColumnRow> _items = [];
    /// <summary>
    /// Normalized values as last loaded or saved, keyed by column ID. IsRowChanged compares against
    /// them to decide which rows SaveAsync sends.
    /// </summary>
    private readonly Dictionary<long, SysGridColumnSnapshot> _originalById = [];
    /// <summary>
    /// Group value of the last load, compared ordinally so that a re-render with the same group
    /// does not reload and discard unsaved edits.
    /// </summary>
    private string _lastSelectedGroup = null!;
    private bool _loading;
    private bool _saving;
    /// <summary>
    /// ID of the row whose delete is in progress, used to disable that row's delete button; null
    /// when no delete is running.
    /// </summary>
    private long? _deletingId;
    /// <summary>
    /// Used as the grid's render key. Bumping it makes Blazor drop and rebuild the grid component,
    /// which clears any open edit form and other grid-held state.
    /// </summary>
    private int _renderRevision;


    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private AppDatabase AppDb { get; set; } = null!;

    [Parameter]
    public bool EditMode { get; set; } = true;

    [Parameter]
    public string SelectedGroup { get; set; } = null!;

    /// <summary>
    /// Awaited after a successful save, when it is set.
    /// </summary>
    [Parameter]
    public Func<Task> OnHostRefreshRequested { get; set; } = null!;

    /// <summary>
    /// Chooses between three views: a prompt when no group is given, a caption with an
    /// indeterminate bar while _loading is set, and otherwise the editor stack.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrWhiteSpace(SelectedGroup))
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body2);
            builder.AddComponentParameter(2, "Color", Color.Secondary);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text =>
                text.AddContent(4, "Select a grid on the left to edit its columns.")));
            builder.CloseComponent();
            return;
        }

        // _loading is true only across the repository await in LoadColumnsAsync, so this view
        // shows while that call runs.
        if (_loading)
        {
            builder.OpenComponent<MudStack>(5);
            builder.AddComponentParameter(6, "Spacing", 1);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(8);
                stack.AddComponentParameter(9, "Typo", Typo.caption);
                stack.AddComponentParameter(10, "Color", Color.Secondary);
                stack.AddComponentParameter(11, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(12, L["Shared_Loading"].Value)));
                stack.CloseComponent();

                stack.OpenComponent<MudProgressLinear>(13);
                stack.AddComponentParameter(14, "Indeterminate", true);
                stack.AddComponentParameter(15, "Color", Color.Primary);
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(16);
        builder.AddComponentParameter(17, "Spacing", 2);
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)BuildEditorContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the toolbar with Refresh and Save, then a bar while saving, and then either an
    /// empty-list message or the grid.
    /// </summary>
    private void BuildEditorContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(4, "Class", "flex-wrap");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudText>(6);
            toolbar.AddComponentParameter(7, "Typo", Typo.subtitle1);
            toolbar.AddComponentParameter(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, "Columns")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudStack>(10);
            toolbar.AddComponentParameter(11, "Row", true);
            toolbar.AddComponentParameter(12, "Spacing", 1);
            toolbar.AddComponentParameter(13, "AlignItems", (AlignItems?)AlignItems.Center);
            toolbar.AddComponentParameter(14, "Class", "flex-wrap");
            toolbar.AddComponentParameter(15, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(16);
                buttons.AddComponentParameter(17, "Variant", Variant.Outlined);
                buttons.AddComponentParameter(18, "StartIcon", Icons.Material.Filled.Refresh);
                // Refresh is disabled only by a running save, not by EditMode. A reload during a
                // save would clear _items.
                buttons.AddComponentParameter(19, "Disabled", _saving);
                buttons.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
                buttons.AddComponentParameter(21, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(22, L["Shared_Button_Refresh"].Value)));
                buttons.CloseComponent();

                buttons.OpenComponent<MudButton>(23);
                buttons.AddComponentParameter(24, "Variant", Variant.Filled);
                buttons.AddComponentParameter(25, "Color", Color.Primary);
                buttons.AddComponentParameter(26, "StartIcon", Icons.Material.Filled.Save);
                // Save needs edit mode, no save in progress and at least one row.
                buttons.AddComponentParameter(27, "Disabled", !EditMode || _saving || _items.Count == 0);
                buttons.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                buttons.AddComponentParameter(29, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(30, L["Shared_Button_Save"].Value)));
                buttons.CloseComponent();
            }));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        if (_saving)
        {
            builder.OpenComponent<MudProgressLinear>(31);
            builder.AddComponentParameter(32, "Indeterminate", true);
            builder.AddComponentParameter(33, "Color", Color.Primary);
            builder.CloseComponent();
        }

        // Returns before the grid, so with no rows the grid and its key are not rendered at all.
        if (_items.Count == 0)
        {
            builder.OpenComponent<MudText>(34);
            builder.AddComponentParameter(35, "Typo", Typo.body2);
            builder.AddComponentParameter(36, "Color", Color.Secondary);
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(text =>
                text.AddContent(38, L["EntityList_NoRecords"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudDataGrid<SysGridColumnRow>>(39);
        builder.AddComponentParameter(40, "Items", (IEnumerable<SysGridColumnRow>)_items);
        builder.AddComponentParameter(41, "Dense", true);
        builder.AddComponentParameter(42, "Hover", true);
        builder.AddComponentParameter(43, "Bordered", true);
        // The grid is read-only while saving, so edits cannot change rows while they are being
        // copied and sent.
        builder.AddComponentParameter(44, "ReadOnly", !EditMode || _saving);
        builder.AddComponentParameter(45, "EditMode", (DataGridEditMode?)DataGridEditMode.Form);
        // A row click opens its edit form (caption, order, width, format, colour and flags).
        builder.AddComponentParameter(46, "EditTrigger", DataGridEditTrigger.OnRowClick);
        // Sorting is off, so the grid keeps the list order set by NormalizeDisplayIndexes.
        builder.AddComponentParameter(46, "SortMode", SortMode.None);
        builder.AddComponentParameter(47, "Filterable", false);
        builder.AddComponentParameter(48, "Groupable", false);
        builder.AddComponentParameter(49, "Columns", (RenderFragment)BuildColumns);
        // Keying the grid by _renderRevision rebuilds it whenever LoadColumnsAsync or a successful
        // DeleteAsync bumps the revision.
        builder.SetKey(_renderRevision);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds these columns: Order, the read-only column name, Caption, Width, Format, Cell Color,
    /// the three flag columns and a delete button. Each edit template binds to context.Item, so
    /// ValueChanged writes directly into the row held in _items.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyColumn<SysGridColumnRow, int>>(0);
        builder.AddComponentParameter(1, "Property", (Expression<Func<SysGridColumnRow, int>>)(x => x.DisplayIndex));
        builder.AddComponentParameter(2, "Title", "Order");
        builder.AddComponentParameter(3, "Editable", EditMode);
        builder.AddComponentParameter(4, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(context => field =>
        {
            field.OpenComponent<MudNumericField<int>>(5);
            field.AddComponentParameter(6, "Value", context.Item.DisplayIndex);
            // The typed order stays as entered until the next renumbering, which happens on save,
            // on delete or on a Visible change.
            field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, v => context.Item.DisplayIndex = v));
            field.AddComponentParameter(8, "Margin", Margin.Dense);
            field.AddComponentParameter(9, "Variant", Variant.Outlined);
            field.AddComponentParameter(10, "HideSpinButtons", true);
            field.AddComponentParameter(11, "Disabled", !EditMode || _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<SysGridColumnRow, string>>(12);
        builder.AddComponentParameter(13, "Property", (Expression<Func<SysGridColumnRow, string>>)(x => x.ColName));
        builder.AddComponentParameter(14, "Title", "Column");
        builder.AddComponentParameter(15, "Editable", false);
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<SysGridColumnRow, string>>(16);
        builder.AddComponentParameter(17, "Property", (Expression<Func<SysGridColumnRow, string>>)(x => x.I18nCaption));
        builder.AddComponentParameter(18, "Title", "Caption");
        builder.AddComponentParameter(19, "Editable", EditMode);
        builder.AddComponentParameter(20, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(context => field =>
        {
            field.OpenComponent<MudTextField<string>>(21);
            field.AddComponentParameter(22, "Value", context.Item.I18nCaption);
            // A null from the text field becomes empty, because the caption property is non-null.
            field.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, v => context.Item.I18nCaption = v ?? string.Empty));
            field.AddComponentParameter(24, "Margin", Margin.Dense);
            field.AddComponentParameter(25, "Variant", Variant.Outlined);
            field.AddComponentParameter(26, "Disabled", !EditMode || _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<SysGridColumnRow, int?>>(27);
        builder.AddComponentParameter(28, "Property", (Expression<Func<SysGridColumnRow, int?>>)(x => x.ColSize));
        builder.AddComponentParameter(29, "Title", "Width");
        builder.AddComponentParameter(30, "Editable", EditMode);
        builder.AddComponentParameter(31, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(context => field =>
        {
            field.OpenComponent<MudNumericField<int?>>(32);
            field.AddComponentParameter(33, "Value", context.Item.ColSize);
            // A null width is kept as null, so no size is stored for the column.
            field.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => context.Item.ColSize = v));
            field.AddComponentParameter(35, "Margin", Margin.Dense);
            field.AddComponentParameter(36, "Variant", Variant.Outlined);
            field.AddComponentParameter(37, "HideSpinButtons", true);
            field.AddComponentParameter(38, "Disabled", !EditMode || _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<SysGridColumnRow, string?>>(39);
        builder.AddComponentParameter(40, "Property", (Expression<Func<SysGridColumnRow, string?>>)(x => x.Format));
        builder.AddComponentParameter(41, "Title", "Format");
        builder.AddComponentParameter(42, "Editable", EditMode);
        builder.AddComponentParameter(43, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(rowCtx => field =>
        {
            field.OpenComponent<FormatEditor>(44);
            field.AddComponentParameter(45, "Value", rowCtx.Item.Format);
            // A null from the editor is stored as empty. Empty normalizes back to null in the
            // comparison, so clearing an already null format does not count as a change.
            field.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, v => rowCtx.Item.Format = v ?? string.Empty));
            field.AddComponentParameter(47, "Disabled", !EditMode || _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<SysGridColumnRow, string?>>(48);
        builder.AddComponentParameter(49, "Property", (Expression<Func<SysGridColumnRow, string?>>)(x => x.CellColor));
        builder.AddComponentParameter(50, "Title", "Cell Color");
        builder.AddComponentParameter(51, "Editable", EditMode);
        builder.AddComponentParameter(52, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(rowCtx => field =>
        {
            field.OpenComponent<ColorEditor>(53);
            field.AddComponentParameter(54, "Value", rowCtx.Item.CellColor);
            field.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, v => rowCtx.Item.CellColor = v ?? string.Empty));
            field.AddComponentParameter(56, "Disabled", !EditMode || _saving);
            field.CloseComponent();
        }));
        builder.CloseComponent();

        // Each flag column gets its own region because BuildMaskColumn reuses sequence numbers 0
        // to 15. The regions keep those numbers from clashing with this method's numbers and with
        // each other.
        builder.OpenRegion(57);
        BuildMaskColumn(builder, "Visible", VisibleBit);
        builder.CloseRegion();

        builder.OpenRegion(58);
        BuildMaskColumn(builder, "Editable", EditableBit);
        builder.CloseRegion();

        builder.OpenRegion(59);
        BuildMaskColumn(builder, "Required", RequiredBit);
        builder.CloseRegion();

        builder.OpenComponent<TemplateColumn<SysGridColumnRow>>(60);
        builder.AddComponentParameter(61, "Title", "");
        builder.AddComponentParameter(62, "CellTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(context => cell =>
        {
            cell.OpenComponent<MudIconButton>(63);
            cell.AddComponentParameter(64, "Icon", Icons.Material.Filled.Delete);
            cell.AddComponentParameter(65, "Color", Color.Error);
            cell.AddComponentParameter(66, "Size", Size.Small);
            // The button is disabled in read-only mode, while saving, or for the row whose delete
            // is running.
            cell.AddComponentParameter(67, "Disabled", !EditMode || _saving || _deletingId == context.Item.ID);
            // Captures this cell's row and passes it to DeleteAsync.
            cell.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await DeleteAsync(context.Item)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one flag column for the given bit. The tri-state header box sets or clears the bit on
    /// every row, and the per-row box in the edit form toggles it on one row.
    /// </summary>
    private void BuildMaskColumn(RenderTreeBuilder builder, string title, int bit)
    {
        builder.OpenComponent<TemplateColumn<SysGridColumnRow>>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "HeaderTemplate", (RenderFragment<HeaderContext<SysGridColumnRow>>)(_ => header =>
        {
            header.OpenComponent<MudCheckBox<bool?>>(3);
            header.AddComponentParameter(4, "TriState", true);
            // The header state comes from GetMaskHeaderState: checked when all rows have the bit,
            // unchecked when none do, and indeterminate when they are mixed.
            header.AddComponentParameter(5, "Value", GetMaskHeaderState(bit));
            header.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool?>(this, v => OnMaskHeaderChanged(bit, v)));
            header.AddComponentParameter(7, "Dense", true);
            header.AddComponentParameter(8, "Disabled", !EditMode || _saving || _items.Count == 0);
            header.CloseComponent();
        }));
        builder.AddComponentParameter(9, "EditTemplate", (RenderFragment<CellContext<SysGridColumnRow>>)(context => cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(10);
            cell.AddComponentParameter(11, "Dense", true);
            cell.AddComponentParameter(12, "Value", HasMask(context.Item, bit));
            cell.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => OnMaskChanged(context.Item, bit, v)));
            cell.AddEventStopPropagationAttribute(14, "onclick", true);
            cell.AddComponentParameter(15, "Disabled", !EditMode || _saving);
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads only when SelectedGroup differs ordinally from the last load. For example, "12"
    /// followed by "12" skips the load, while "12" followed by "13" reloads. Two nulls compare
    /// equal, so nothing loads.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        if (string.Equals(_lastSelectedGroup, SelectedGroup, StringComparison.Ordinal))
            return;

        // The group is recorded before loading, so an unparsable or failing group is not retried
        // on every parameter update.
        _lastSelectedGroup = SelectedGroup;
        await LoadColumnsAsync();
    }

    /// <summary>
    /// Reloads the same group and discards unsaved edits, since LoadColumnsAsync clears _items
    /// first.
    /// </summary>
    private async Task ReloadAsync() => await LoadColumnsAsync();

    /// <summary>
    /// Clears the rows and bumps the render key before checking the group, so an unparsable group
    /// leaves an empty editor. The snapshot is taken after renumbering, so a load that turns stored
    /// orders 3, 7, 10 into 0, 1, 2 does not mark those rows as changed.
    /// </summary>
    private async Task LoadColumnsAsync()
    {
        _items.Clear();
        _renderRevision++;
        if (!TryGetSelectedGroupId(out var gridId))
            return;

        _loading = true;
        try
        {
            var loaded = await SysGridRepository.LoadColumnsAsync(AppDb, gridId);
            _items.AddRange(loaded.Select(r => new SysGridColumnRow
            {
                ID = r.ID,
                GridID = r.GridID,
                ColName = r.ColName,
                I18nCaption = r.I18nCaption,
                DisplayIndex = r.DisplayIndex,
                ColSize = r.ColSize,
                Format = r.Format,
                CellColor = r.CellColor,
                Mask = r.Mask
            }));
            NormalizeDisplayIndexes();
            CaptureOriginalSnapshot();
        }
        catch (Exception ex)
        {
            // If the repository call throws, the list stays empty, because rows are only added
            // after that call returns.
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Renumbers first, so order changes from typing or from visibility show up as a changed
    /// DisplayIndex, then sends only the changed rows. The snapshot is retaken only after the
    /// repository call returns, so after a failure the same rows still count as changed on the next
    /// save.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!TryGetSelectedGroupId(out var gridId) || _items.Count == 0) return;

        _saving = true;
        try
        {
            NormalizeDisplayIndexes();
            var changed = _items
                .Where(IsRowChanged)
                .Select(r => new SysGridRepository.SysGridColumnRow
                {
                    ID = r.ID,
                    GridID = r.GridID,
                    ColName = r.ColName,
                    I18nCaption = r.I18nCaption,
                    DisplayIndex = r.DisplayIndex,
                    ColSize = r.ColSize,
                    Format = r.Format,
                    CellColor = r.CellColor,
                    Mask = r.Mask
                })
                .ToList();

            // When nothing was edited, changed is empty and the call is still made with an empty
            // list.
            await SysGridRepository.SaveColumnsAsync(AppDb, gridId, changed);
            CaptureOriginalSnapshot();

            Snackbar.Add("Grid columns saved.", Severity.Success);
            // The host callback runs only after a successful save. An exception from it lands in
            // the catch below and shows an error snackbar after the success one.
            if (OnHostRefreshRequested is not null)
                await OnHostRefreshRequested();
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Removes the row from _items and renumbers before calling the repository. It passes the full
    /// deleted row plus the ID, name and new order of each remaining row, with GridID set to the
    /// selected group. _originalById is not updated here, so remaining rows whose order shifted are
    /// sent on the next save.
    /// </summary>
    private async Task DeleteAsync(SysGridColumnRow row)
    {
        if (!TryGetSelectedGroupId(out var gridId)) return;

        _deletingId = row.ID;
        try
        {
            _items.RemoveAll(x => x.ID == row.ID);
            NormalizeDisplayIndexes();
            await SysGridRepository.DeleteColumnAsync(
                AppDb,
                gridId,
                new SysGridRepository.SysGridColumnRow
                {
                    ID = row.ID,
                    GridID = row.GridID,
                    ColName = row.ColName,
                    I18nCaption = row.I18nCaption,
                    DisplayIndex = row.DisplayIndex,
                    ColSize = row.ColSize,
                    Format = row.Format,
                    CellColor = row.CellColor,
                    Mask = row.Mask
                },
                _items.Select(item => new SysGridRepository.SysGridColumnRow
                {
                    ID = item.ID,
                    GridID = gridId,
                    ColName = item.ColName,
                    DisplayIndex = item.DisplayIndex
                }).ToList());
            // Bumped only on success, so the grid is rebuilt without the deleted row.
            _renderRevision++;
            Snackbar.Add("Column deleted.", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
        finally
        {
            // Cleared in every case, so the delete buttons become enabled again.
            _deletingId = null;
        }
    }

    /// <summary>
    /// Sorts the rows and then assigns 0 to n-1, so visible rows always get lower numbers than
    /// hidden ones. For example, A (visible, 5), B (hidden, 1) and C (visible, 5) sort to A, C, B
    /// and become A=0, C=1, B=2.
    /// </summary>
    private void NormalizeDisplayIndexes()
    {
        SortByVisibility();
        for (var i = 0; i < _items.Count; i++)
            _items[i].DisplayIndex = i;
    }

    /// <summary>
    /// Rebuilds the snapshot from the current rows. Strings are stored normalized, so
    /// whitespace-only values and surrounding spaces do not count as differences.
    /// </summary>
    private void CaptureOriginalSnapshot()
    {
        _originalById.Clear();
        foreach (var item in _items)
        {
            _originalById[item.ID] = new SysGridColumnSnapshot(
                item.DisplayIndex,
                item.ColSize,
                NormalizeDbString(item.Format),
                NormalizeDbString(item.CellColor),
                item.Mask,
                NormalizeCaptionForCompare(item.I18nCaption));
        }
    }

    /// <summary>
    /// A row whose ID is not in the snapshot counts as changed. Otherwise each editable field is
    /// compared after normalizing. For example, an original format "N2" against a current "N2 " is
    /// unchanged, and captions null and "  " both become empty.
    /// </summary>
    private bool IsRowChanged(SysGridColumnRow row)
    {
        if (!_originalById.TryGetValue(row.ID, out var original))
            return true;

        return original.DisplayIndex != row.DisplayIndex ||
               original.ColSize != row.ColSize ||
               !string.Equals(original.Format, NormalizeDbString(row.Format), StringComparison.Ordinal) ||
               !string.Equals(original.CellColor, NormalizeDbString(row.CellColor), StringComparison.Ordinal) ||
               original.Mask != row.Mask ||
               !string.Equals(original.I18nCaption, NormalizeCaptionForCompare(row.I18nCaption), StringComparison.Ordinal);
    }

    /// <summary>
    /// Orders visible rows before hidden ones, then by DisplayIndex, then by ColName ignoring case.
    /// List.Sort is not stable, so the name tie-breaker fixes the order of rows with the same flag
    /// and index.
    /// </summary>
    private void SortByVisibility()
    {
        _items.Sort((a, b) =>
        {
            var aVisible = HasMask(a, VisibleBit);
            var bVisible = HasMask(b, VisibleBit);
            if (aVisible != bVisible)
                return aVisible ? -1 : 1;

            var orderCmp = a.DisplayIndex.CompareTo(b.DisplayIndex);
            if (orderCmp != 0)
                return orderCmp;

            return string.Compare(a.ColName, b.ColName, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// True only when every bit of bit is set; with the single-bit constants this tests one flag.
    /// </summary>
    private bool HasMask(SysGridColumnRow row, int bit) => (row.Mask & bit) == bit;

    private void SetMask(SysGridColumnRow row, int bit, bool enabled)
    {
        // For example, clearing VisibleBit from Mask 5 gives 5 & ~1 = 4, and then setting
        // EditableBit gives 4 | 2 = 6.
        row.Mask = enabled ? (row.Mask | bit) : (row.Mask & ~bit);
    }

    /// <summary>
    /// Toggling Visible renumbers at once so that visible rows stay before hidden ones.
    /// StateHasChanged refreshes the header's tri-state box.
    /// </summary>
    private Task OnMaskChanged(SysGridColumnRow row, int bit, bool enabled)
    {
        SetMask(row, bit, enabled);
        if (bit == VisibleBit)
            NormalizeDisplayIndexes();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when there are no rows or no row has the bit, true when all rows have it, and
    /// null when they are mixed. For example, 2 of 5 rows visible gives null.
    /// </summary>
    private bool? GetMaskHeaderState(int bit)
    {
        if (_items.Count == 0)
            return false;

        var count = _items.Count(x => HasMask(x, bit));
        if (count == 0) return false;
        if (count == _items.Count) return true;
        return null;
    }

    private Task OnMaskHeaderChanged(int bit, bool? enabled)
    {
        // Anything but true, including null from the tri-state box, clears the bit on every row.
        var value = enabled == true;
        foreach (var row in _items)
            SetMask(row, bit, value);

        if (bit == VisibleBit)
            NormalizeDisplayIndexes();

        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts only positive integers parsed in the invariant culture. NumberStyles.Integer allows
    /// surrounding whitespace and a sign, so " 12 " gives 12, while "0", "-3" and non-numeric text
    /// fail.
    /// </summary>
    private bool TryGetSelectedGroupId(out long gridId)
        => long.TryParse(
            SelectedGroup,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out gridId) && gridId > 0;

    /// <summary>
    /// Null or whitespace-only becomes null, and other text is trimmed: "  " becomes null, and "
    /// #f00 " becomes "#f00".
    /// </summary>
    private static string? NormalizeDbString(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Same rule as NormalizeDbString, but blank becomes empty rather than null, because the
    /// snapshot caption is non-null.
    /// </summary>
    private static string NormalizeCaptionForCompare(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    /// <summary>
    /// Copy of a column row that the grid edits in place, filled field by field from the
    /// repository's row type and copied back when saving.
    /// </summary>
    private sealed class SysGridColumnRow
    {
        public long ID { get; set; }
        public long GridID { get; set; }
        public string ColName { get; set; } = string.Empty;
        public string I18nCaption { get; set; } = string.Empty;
        public int DisplayIndex { get; set; }
        public int? ColSize { get; set; }
        public string? Format { get; set; }
        public string? CellColor { get; set; }
        public int Mask { get; set; }
    }

    /// <summary>
    /// Per-row values captured at load or save. The strings are held already normalized, so
    /// IsRowChanged only normalizes the current side.
    /// </summary>
    private sealed record SysGridColumnSnapshot(
        int DisplayIndex,
        int? ColSize,
        string? Format,
        string? CellColor,
        int Mask,
        string I18nCaption);
}
