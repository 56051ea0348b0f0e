/*
 * Code-behind for an editable grid of sale-invoice detail lines: it tracks one focused row and at
 * most one cell in edit mode, and passes edits and deletions to the parent through event callbacks
 * instead of changing Items itself. OnParametersSet clears focus or edit state whose row has left
 * Items and focuses a newly requested ScrollToRow. OnAfterRenderAsync then scrolls that row into
 * view through JS interop once per request and raises OnScrollToRowComplete. Focus and editing
 * compare rows by reference.
 */
namespace Sydara.Components.HoaDonLe
{
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;
  using Sydara.Components.Views.MasterView;
  using Sydara.Resources;
  using Sydara.Schema;
  using Microsoft.AspNetCore.Components;
  using Microsoft.AspNetCore.Components.Web;
  using Microsoft.Extensions.Localization;
  using Microsoft.JSInterop;
  using MudBlazor;

  public partial class HoaDonLeGridEditor
  {
    /// <summary>
    /// Owned by the parent; nothing here adds, removes or replaces entries.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IList<HoaDonBanDetailRow> Items { get; set; } = new List<HoaDonBanDetailRow>();

    [Parameter]
    public EventCallback<HoaDonBanDetailRow> OnRemoveRow { get; set; }

    [Parameter]
    public EventCallback<HoaDonLeDetailValueChanged> OnSoLuongChanged { get; set; }

    [Parameter]
    public EventCallback<HoaDonLeDetailValueChanged> OnGiaBanChanged { get; set; }

    [Parameter]
    public EventCallback<HoaDonLeDetailTextChanged> OnTenHang2Changed { get; set; }

    [Parameter]
    public EntitySchema? MasterSchema { get; set; }

    [Parameter]
    public EntityRow? MasterRow { get; set; }

    [Parameter]
    public bool IsLoading { get; set; }

    /// <summary>
    /// Each new instance passed here is focused and scrolled to once; _lastScrolledRow records
    /// which request was handled.
    /// </summary>
    [Parameter]
    public HoaDonBanDetailRow? ScrollToRow { get; set; }

    [Parameter]
    public EventCallback OnScrollToRowComplete { get; set; }

    /// <summary>
    /// Part of the scroll container's DOM id, so instances with different keys get different ids.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string ComponentKey { get; set; } = "";

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    private ElementReference _scrollContainer;
    private HoaDonBanDetailRow? _focusedRow;
    /// <summary>
    /// Stops the scroll from repeating on every render while the parent keeps passing the same
    /// ScrollToRow.
    /// </summary>
    private HoaDonBanDetailRow? _lastScrolledRow;

    private const string FieldQty = "qty";
    private const string FieldGiaBan = "giaBan";
    private const string FieldTenHang2 = "tenHang2";

    /// <summary>
    /// Together with _editingRow, identifies the one cell in edit mode; both are null when no cell
    /// is being edited.
    /// </summary>
    private string? _editingField;
    private HoaDonBanDetailRow? _editingRow;

    private string ScrollContainerId => $"hoadonle-detail-scroll-{ComponentKey}";

    /// <summary>
    /// Used by FormatMoney: with N0, 1234567 becomes "1.234.567 đ".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Vi =
      System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Builds a new EntityRow on each read; null when no row is focused.
    /// </summary>
    private EntityRow? FocusedStockDetailRow =>
      _focusedRow is null ? null : ToStockEntityRow(_focusedRow);

    protected override void OnParametersSet()
    {
      // The parent may have removed the row, so focus and edit state pointing at it are dropped.
      if (_focusedRow is not null && !Items.Contains(_focusedRow))
        _focusedRow = null;

      if (_editingRow is not null && !Items.Contains(_editingRow))
        EndCellEdit();

      // Resetting here lets the same row instance, requested again later, be scrolled to again.
      if (ScrollToRow is null)
      {
        _lastScrolledRow = null;
        return;
      }

      // Only a new request moves focus, so a repeated parameter set does not undo the user's later
      // focus changes.
      if (!ReferenceEquals(ScrollToRow, _lastScrolledRow))
      {
        _focusedRow = ScrollToRow;
      }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if (ScrollToRow is null || ReferenceEquals(ScrollToRow, _lastScrolledRow))
        return;

      int index = Items.IndexOf(ScrollToRow);
      // _lastScrolledRow stays unset, so the scroll is tried again after a later render if the row
      // appears in Items.
      if (index < 0)
        return;

      // Recorded before the interop call, so a failed call is not retried.
      _lastScrolledRow = ScrollToRow;

      try
      {
        // With Items.Count 5 and index 4, isLast is true.
        var isLast = index == Items.Count - 1;
        await Js.InvokeVoidAsync(
          "sydaraScrollDataGridRowIntoView",
          ScrollContainerId,
          index,
          isLast);
      }
      catch
      {
        // ignore
      }

      // Raised even when the script call threw, because the exception is swallowed above.
      if (OnScrollToRowComplete.HasDelegate)
        await OnScrollToRowComplete.InvokeAsync();
    }

    /// <summary>
    /// Matches only the same row instance and the same field string, compared ordinally.
    /// </summary>
    private bool IsEditing(HoaDonBanDetailRow row, string field) =>
      ReferenceEquals(_editingRow, row) &&
      string.Equals(_editingField, field, StringComparison.Ordinal);

    private void BeginCellEdit(HoaDonBanDetailRow row, string field)
    {
      _focusedRow = row;
      _editingRow = row;
      _editingField = field;
    }

    private void EndCellEdit()
    {
      _editingRow = null;
      _editingField = null;
    }

    private void OnDisplayCellClick(HoaDonBanDetailRow row, string field)
    {
      _focusedRow = row;
      BeginCellEdit(row, field);
    }

    /// <summary>
    /// Touch takes the same path as a click.
    /// </summary>
    private void OnDisplayCellTouch(TouchEventArgs _, HoaDonBanDetailRow row, string field) =>
      OnDisplayCellClick(row, field);

    /// <summary>
    /// Any focus change ends the current cell edit.
    /// </summary>
    private void OnFocusedRowChanged(HoaDonBanDetailRow? row)
    {
      _focusedRow = row;
      EndCellEdit();
    }

    private string RowClassFunc(HoaDonBanDetailRow row, int _)
    {
      if (ReferenceEquals(row, _focusedRow))
        return "pos-grid-row-focused";
      return string.Empty;
    }

    private async Task ConfirmDeleteFocusedRowAsync()
    {
      if (_focusedRow is null)
        return;

      var label = FormatRowLabel(_focusedRow);
      // The label is the line's name or, failing that, its code; when both are blank, a generic
      // message is shown.
      var body = string.IsNullOrWhiteSpace(label)
        ? L["Shared_Msg_ConfirmDeleteOnly"].Value
        : L["HoaDonLe_Edit_Confirm_DeleteLine", label].Value;

      var confirmed = await DialogService.ShowMessageBoxAsync(
        L["Shared_Msg_ConfirmDelete"].Value,
        body,
        L["Shared_Button_Delete"].Value,
        null,
        L["Shared_Button_Cancel"].Value);

      // Only an explicit true from the message box goes on; null or false leaves the row
      // untouched.
      if (confirmed != true)
        return;

      // Captured before focus is cleared, so the callback still receives the row.
      var row = _focusedRow;
      _focusedRow = null;
      EndCellEdit();
      await OnRemoveRow.InvokeAsync(row);
    }

    private static string FormatRowLabel(HoaDonBanDetailRow row)
    {
      var name = (row.TenHang2 ?? "").Trim();
      if (!string.IsNullOrEmpty(name))
        return name;
      return (row.MaBienThe ?? "").Trim();
    }

    /// <summary>
    /// Wraps the row and the new value for the parent; the row itself is not updated here.
    /// </summary>
    private Task OnSoLuongChangedWhileEditingAsync(HoaDonBanDetailRow row, decimal value)
    {
      return OnSoLuongChanged.InvokeAsync(new HoaDonLeDetailValueChanged(row, value));
    }

    private Task OnGiaBanChangedWhileEditingAsync(HoaDonBanDetailRow row, decimal value)
    {
      return OnGiaBanChanged.InvokeAsync(new HoaDonLeDetailValueChanged(row, value));
    }

    private Task OnTenHang2ChangedWhileEditingAsync(HoaDonBanDetailRow row, string? value)
    {
      return OnTenHang2Changed.InvokeAsync(new HoaDonLeDetailTextChanged(row, value));
    }

    private static string FormatMoney(decimal v) =>
      v.ToString("N0", Vi) + " đ";

    /// <summary>
    /// Only the two stock identifiers are copied.
    /// </summary>
    private static EntityRow ToStockEntityRow(HoaDonBanDetailRow line) =>
      new()
      {
        ["MaBienThe"] = line.MaBienThe,
        ["MaHang"] = line.MaHang,
      };
  }
}
