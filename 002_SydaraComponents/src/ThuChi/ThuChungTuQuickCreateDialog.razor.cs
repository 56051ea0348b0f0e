/*
 * Builds a quick-create dialog for a receipt voucher (entity key ThuChungTu) opened from an
 * invoice, rendering one master form plus a single detail row through EntityQuickEditDialog. At
 * initialization it resolves the schema, makes a blank master, looks up the invoice's receivable
 * row by customer and invoice code, and fills master and detail from the passed invoice row and
 * that lookup. Edits to the master customer or to the detail invoice dropdown re-query the
 * receivable row and refresh amounts, then rerun detail rules and master totals. Saving runs in
 * steps: validation, master insert, detail persist, optional GhiSo posting, then audit, with flags
 * so a retry skips steps that already succeeded.
 */
using Sydara.Audit;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Data;
using System.Globalization;

namespace Sydara.Components.ThuChi;

/// <summary>
/// Thêm mới phiếu thu ngay trên trang hóa đơn: menu cố định ThuChungTu; chi tiết mặc định từ dòng hóa đơn truyền vào.
/// Khi MaKH hoặc MaHD đổi, hydrate MaDA, MaHopDong và các cột tiền HĐ từ S10T_CongNoCT_PhaiThu.
/// </summary>
public class ThuChungTuQuickCreateDialog : ComponentBase
{
    private const string EntityKey = "ThuChungTu";
    /// <summary>
    /// Caps the form body at the viewport height minus 220px and scrolls the rest, so the action
    /// buttons stay visible on long schemas.
    /// </summary>
    private const string QuickCreateBodyScrollStyle = "max-height:calc(100vh - 220px); overflow-y:auto; padding-right:4px;";

    /// <summary>
    /// Full resolved schema; the master schema is this same object, and the detail schema is taken
    /// from its Detail property.
    /// </summary>
    private EntitySchema? _schema;
    private EntitySchema? _masterSchema;
    private EntityRow? _masterModel;
    private EntitySchema? _detailSchema;
    private EntityRow? _detailModel;
    private bool _loading = true;
    private string? _error;
    private bool _saveBusy;
    /// <summary>
    /// These three flags record which save steps finished, so a retry after a later failure does
    /// not insert the master or detail twice or post twice.
    /// </summary>
    private bool _masterInserted;
    private bool _detailPersisted;
    private bool _ghiSoDone;
    /// <summary>
    /// Case-insensitive column-to-value map passed to the edit form as CreatePrefill and also
    /// written straight into the master model; only non-blank values for columns present in the
    /// master schema get in.
    /// </summary>
    private readonly Dictionary<string, string> _masterCreatePrefill = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Receivable row fetched once at init for the invoice's customer and code; null when either
    /// key is blank, nothing matches, or the lookup failed.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _initialHoaDonCongNoRow;
    /// <summary>
    /// Customer code last used to refresh the detail, so repeated master edits that leave MaKH
    /// unchanged skip the database lookup.
    /// </summary>
    private string? _lastHandledMasterMaKh;

    /// <summary>
    /// Dòng S10T_HoaDon_NET truyền từ trang thêm HĐ bán — prefill master.
    /// </summary>
    [Parameter] public EntityRow? InitialHoaDonBanRow { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private ILogger<ThuChungTuQuickCreateDialog> Logger { get; set; } = null!;
    [Inject] private IAuditLogWriter AuditLogWriter { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;
    [Inject] private IEntityRepository Repository { get; set; } = null!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = null!;

    /// <summary>
    /// Save stays disabled and the form is not rendered until both master schema and master model
    /// exist.
    /// </summary>
    private bool IsReady => _masterSchema != null && _masterModel != null;

    /// <summary>
    /// Trimmed master MaKH, or an empty string when the master model is missing; used as the
    /// customer key for detail lookups.
    /// </summary>
    private string DetailMaKH => _masterModel?.GetValue("MaKH", "").Trim() ?? "";

    /// <summary>
    /// Renders by hand with fixed sequence numbers; an error alert appears above the content, and
    /// while loading only a progress bar is shown because of the early return.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            if (!string.IsNullOrWhiteSpace(_error))
            {
                content.OpenComponent<MudAlert>(2);
                content.AddComponentParameter(3, "Severity", Severity.Error);
                content.AddComponentParameter(4, "Dense", true);
                content.AddComponentParameter(5, "Class", "mb-2");
                content.AddAttribute(6, "ChildContent", (RenderFragment)(alert => alert.AddContent(7, _error)));
                content.CloseComponent();
            }

            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(8);
                content.AddComponentParameter(9, "Indeterminate", true);
                content.AddComponentParameter(10, "Class", "mb-2");
                content.CloseComponent();
                return;
            }

            if (IsReady)
            {
                content.OpenComponent<EntityQuickEditDialog>(11);
                content.AddComponentParameter(12, "Open", true);
                content.AddComponentParameter(13, "InlineContentOnly", true);
                content.AddComponentParameter(14, "Schema", _masterSchema);
                content.AddComponentParameter(15, "Model", _masterModel);
                content.AddComponentParameter(16, "IsCreate", true);
                content.AddComponentParameter(17, "CreatePrefill", (IReadOnlyDictionary<string, string>)_masterCreatePrefill);
                // The flags below make the embedded editor run create-time hydration, filter to
                // quick-create columns and hide the master-only hint; the three callbacks route
                // detail and master edits back into this dialog.
                content.AddComponentParameter(18, "ApplyCreateHydration", true);
                content.AddComponentParameter(19, "ApplyQuickCreateColumnFilter", true);
                content.AddComponentParameter(20, "SuppressMasterOnlyHint", true);
                content.AddComponentParameter(21, "DetailSchema", _detailSchema);
                content.AddComponentParameter(22, "DetailModel", _detailModel);
                content.AddComponentParameter(23, "DetailSectionTitle", L["ThuChungTu_QuickCreate_DetailSection"].Value);
                content.AddComponentParameter(24, "DetailDropdownOptionChanged",
                    EventCallback.Factory.Create<(string ColumnName, DropdownEditorOption? Option)>(this, OnDetailDropdownChangedAsync));
                content.AddComponentParameter(25, "DetailFormChanged", EventCallback.Factory.Create(this, OnDetailFormChangedAsync));
                content.AddComponentParameter(26, "BodyScrollStyle", QuickCreateBodyScrollStyle);
                content.AddComponentParameter(27, "OnModelEdited", EventCallback.Factory.Create(this, OnMasterModelEditedAsync));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(28, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(29);
            actions.AddComponentParameter(30, "Variant", Variant.Text);
            actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            actions.AddComponentParameter(32, "Disabled", _saveBusy);
            actions.AddAttribute(33, "ChildContent", (RenderFragment)(cancel => cancel.AddContent(34, L["Shared_Button_Cancel"].Value)));
            actions.CloseComponent();
            actions.AddMarkupContent(35, "\r\n        ");
            actions.OpenComponent<MudButton>(36);
            actions.AddComponentParameter(37, "Color", Color.Primary);
            actions.AddComponentParameter(38, "Variant", Variant.Filled);
            // Save is blocked during initial load, while a save is running, and when the master
            // model is not ready.
            actions.AddComponentParameter(39, "Disabled", !IsReady || _saveBusy || _loading);
            actions.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(41, "ChildContent", (RenderFragment)(save =>
            {
                if (_saveBusy)
                {
                    save.OpenComponent<MudProgressCircular>(42);
                    save.AddComponentParameter(43, "Size", Size.Small);
                    save.AddComponentParameter(44, "Indeterminate", true);
                    save.AddComponentParameter(45, "Class", "mr-2");
                    save.CloseComponent();
                }

                save.AddContent(46, L["Shared_Button_Save"].Value);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Order matters: the receivable row must load before the prefill is built because it wins for
    /// MaDA and MaHopDong, and the prefill must be applied before the detail is made because the
    /// detail copies MaKH from the master model.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _error = null;
        _loading = true;
        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            if (_schema == null)
            {
                // A missing schema leaves the error set and _loading cleared in finally, so only
                // the alert renders and Save stays disabled.
                _error = L["MasterDetailEdit_MasterSchemaMissing"];
                return;
            }

            _masterSchema = _schema;
            _detailSchema = _schema.Detail;
            if (_masterSchema == null)
            {
                _error = L["MasterDetailEdit_MasterSchemaMissing"];
                return;
            }

            _masterModel = EntityQuickEditDialog.CreateBlankCreateModel(_masterSchema);
            _initialHoaDonCongNoRow = await LoadInitialHoaDonCongNoRowAsync();
            RebuildMasterCreatePrefill();
            ApplyMasterPrefillToModel();

            if (_detailSchema != null)
                await EnsureBlankDetailAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "ThuChungTu quick create init failed");
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Rebuilt from scratch each call, so stale keys from an earlier invoice never stay behind.
    /// </summary>
    private void RebuildMasterCreatePrefill()
    {
        _masterCreatePrefill.Clear();
        if (_masterSchema == null)
            return;

        var id1 = GetHoaDonModelValue("ID1");
        var id2 = GetHoaDonModelValue("ID2");

        PutMaster("MaKH", GetHoaDonModelValue("MaKH"));
        // LyDo is only put when the invoice has an ID2, which fills the localized reason template;
        // otherwise the column is left blank.
        PutMaster("LyDo", BuildHoaDonLyDo(id2));
        PutMaster("ID1Ref", id1);
        PutMaster("ID2Ref", id2);
        PutMaster("DiaChi", GetHoaDonModelValue("DiaChi"));
        PutMaster("DienThoai", GetHoaDonModelValue("DienThoai"));
        PutMaster("HinhThuc", GetHoaDonModelValue("HinhThuc"));
        // The receivable row takes precedence over the invoice row; for example a blank MaDA in
        // the invoice row and "DA01" in the receivable row gives "DA01".
        PutMaster("MaDA", FirstNonBlank(GetHoaDonCongNoValue("MaDA"), GetHoaDonModelValue("MaDA")));
        PutMaster("MaHopDong", FirstNonBlank(GetHoaDonCongNoValue("MaHopDong"), GetHoaDonModelValue("MaHopDong")));
        PutMaster("MaTien", GetHoaDonModelValue("MaTien"));
        PutMaster("MaXe", GetHoaDonModelValue("MaXe"));
        PutMaster("NguoiLienHe", GetHoaDonModelValue("NguoiLienHe"));
        // The payer falls back to the customer name when the invoice has no contact person.
        PutMaster("NguoiNop", FirstNonBlank(GetHoaDonModelValue("NguoiLienHe"), GetHoaDonModelValue("TenKH")));
        // The invoice's MaNVKD column feeds the master's NVKD column.
        PutMaster("NVKD", GetHoaDonModelValue("MaNVKD"));
        PutMaster("ThueSuat", GetHoaDonModelValue("ThueSuat"));
        PutMaster("TyGia", GetHoaDonModelValue("TyGia"));
    }

    /// <summary>
    /// Blank values and columns absent from the master schema are ignored, so the prefill never
    /// adds fields the form cannot show; the stored value is trimmed.
    /// </summary>
    private void PutMaster(string columnName, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        if (!_masterSchema!.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
            return;

        _masterCreatePrefill[columnName] = value.Trim();
    }

    private void ApplyMasterPrefillToModel()
    {
        EntityQuickEditDialog.ApplyCreatePrefillToModel(_masterSchema!, _masterModel!, _masterCreatePrefill);
    }

    /// <summary>
    /// Builds the single detail row: first the customer from the master, then invoice keys, then
    /// receivable amounts, which may overwrite MaDA and MaHopDong with the receivable row's values.
    /// </summary>
    private async Task EnsureBlankDetailAsync()
    {
        if (_detailSchema == null)
            return;

        _detailModel = EntityQuickEditDialog.CreateBlankDetailModel(_detailSchema);
        SyncDetailMaKhFromMaster();
        ApplyDetailHoaDonBanKeysFromInvoice();
        // clearWhenMissing is false here so a missing receivable row leaves the fresh blank
        // amounts untouched rather than clearing them.
        ApplyHoaDonBanRowToDetail(_initialHoaDonCongNoRow, clearWhenMissing: false);

        // Marks the current customer as handled, so the first master edit does not re-fetch unless
        // MaKH actually changed.
        _lastHandledMasterMaKh = DetailMaKH;
        ApplyDetailCalculatedRules();
        await RecalculateMasterTotalsLocalAsync();
    }

    private void ApplyDetailHoaDonBanKeysFromInvoice()
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        // The invoice's ID1 becomes the detail's MaHD, the same code later used as the receivable
        // lookup key.
        PutDetail("MaHD", GetHoaDonModelValue("ID1"));
        PutDetail("LoaiCT", GetHoaDonModelValue("LoaiCT"));
        PutDetail("SoHoaDon", GetHoaDonModelValue("SoHoaDon"));
        PutDetail("NgayHoaDon", GetHoaDonModelValue("NgayHoaDon"));
        PutDetail("MaDA", FirstNonBlank(GetHoaDonCongNoValue("MaDA"), GetHoaDonModelValue("MaDA")));
        PutDetail("MaHopDong", FirstNonBlank(GetHoaDonCongNoValue("MaHopDong"), GetHoaDonModelValue("MaHopDong")));
    }

    /// <summary>
    /// Same skip rules as PutMaster, but writes straight into the detail model instead of a prefill
    /// map.
    /// </summary>
    private void PutDetail(string columnName, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        if (!_detailSchema!.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
            return;

        _detailModel![columnName] = value.Trim();
    }

    private void SyncDetailMaKhFromMaster()
    {
        if (_detailModel == null)
            return;

        _detailModel["MaKH"] = DetailMaKH ?? "";
    }

    /// <summary>
    /// Returns the first non-blank argument trimmed, or null; for example ("", " A1 ", "B2") gives
    /// "A1".
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private string? BuildHoaDonLyDo(string? id2)
    {
        if (!string.IsNullOrWhiteSpace(id2))
            return L["HoaDonBan_PhieuThu_LyDoTemplate", id2.Trim()].Value;
        return null;
    }

    /// <summary>
    /// Tries each column name in order against the invoice row and returns the first non-blank
    /// value trimmed; null when no invoice row was passed or all candidates are blank.
    /// </summary>
    private string? GetHoaDonModelValue(params string[] columnNames)
    {
        if (InitialHoaDonBanRow == null)
            return null;
        foreach (var key in columnNames)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;
            var v = InitialHoaDonBanRow.GetValue(key.Trim(), "");
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    /// <summary>
    /// Same first-non-blank lookup against the receivable row loaded at init.
    /// </summary>
    private string? GetHoaDonCongNoValue(params string[] columnNames)
    {
        if (_initialHoaDonCongNoRow == null)
            return null;
        foreach (var key in columnNames)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;
            if (_initialHoaDonCongNoRow.TryGetValue(key.Trim(), out var v)
                && !string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    /// <summary>
    /// Needs both the invoice's MaKH and ID1; lookup errors are logged and turned into null so init
    /// goes on without receivable data.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>?> LoadInitialHoaDonCongNoRowAsync()
    {
        var maKh = (GetHoaDonModelValue("MaKH") ?? "").Trim();
        var code = (GetHoaDonModelValue("ID1") ?? "").Trim();
        if (maKh.Length == 0 || code.Length == 0)
            return null;

        try
        {
            return await ThuChungTuRepository.TryGetHoaDonCongNoRowAsync(AppDb, maKh, code);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "ThuChungTu quick create: initial hydrate from S10T_CongNoCT_PhaiThu failed");
            return null;
        }
    }

    /// <summary>
    /// Used after the customer or selected invoice changes; empty keys skip the lookup entirely,
    /// and a failed lookup is logged while the detail keeps its current values.
    /// </summary>
    private async Task ApplyHoaDonBanCongNoRowAsync(string? maKh, string? code, bool clearWhenMissing)
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        maKh = (maKh ?? "").Trim();
        code = (code ?? "").Trim();
        if (maKh.Length == 0 || code.Length == 0)
            return;

        try
        {
            var row = await ThuChungTuRepository.TryGetHoaDonCongNoRowAsync(AppDb, maKh, code);
            ApplyHoaDonBanRowToDetail(row, clearWhenMissing);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "ThuChungTu quick create: optional hydrate from S10T_CongNoCT_PhaiThu failed");
        }
    }

    private void ApplyHoaDonBanRowToDetail(
        IReadOnlyDictionary<string, string>? row,
        bool clearWhenMissing)
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        // With no row, amounts are cleared only on request; for user-driven changes this keeps
        // stale amounts from a previous invoice from staying.
        if (row == null)
        {
            if (clearWhenMissing)
                ClearDetailHoaDonAmounts();
            return;
        }

        // Copies the first non-blank row value among the candidate keys into the column, if the
        // detail schema has it; otherwise the column keeps its value.
        void PutColFromRow(string columnName, params string[] rowKeys)
        {
            if (!_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                return;

            foreach (var candidateRowKey in rowKeys)
            {
                if (row.TryGetValue(candidateRowKey, out var hit) && !string.IsNullOrWhiteSpace(hit))
                {
                    _detailModel[columnName] = hit.Trim();
                    return;
                }
            }
        }

        // Picks the first non-blank candidate and stores it as an invariant-culture decimal
        // string; unparseable text leaves the column unchanged.
        void PutDecFromRow(string columnName, params string[] rowKeys)
        {
            if (!_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                return;

            var raw = rowKeys
                .Select(key => row.TryGetValue(key, out var hit) ? hit : null)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?.Trim();
            if (string.IsNullOrWhiteSpace(raw) || !TryParseDecimalInvariant(raw, out var amount))
                return;

            _detailModel[columnName] = amount.ToString(CultureInfo.InvariantCulture);
        }

        // Falls back to TongThanhToan for the invoice amount and TienConNo for the outstanding
        // amount when the preferred keys are blank.
        PutDecFromRow("TienHD", "TienHD", "TongThanhToan");
        PutDecFromRow("TienCL", "TienCL", "TienConNo");
        // The amount to collect defaults to the outstanding balance; it reads TienCL from the
        // model, so a value already there is copied even when this row had none.
        if (_detailModel.GetDecimal("TienCL") is { } tienClCopy &&
            _detailSchema.Columns.Any(c => c.Name.Equals("TienTT", StringComparison.OrdinalIgnoreCase)))
        {
            _detailModel["TienTT"] = tienClCopy.ToString(CultureInfo.InvariantCulture);
        }
        PutColFromRow("MaDA", "MaDA");
        PutColFromRow("MaHopDong", "MaHopDong");
    }

    /// <summary>
    /// Applies a picked invoice option; a cleared selection (null option) wipes all invoice fields
    /// and amounts.
    /// </summary>
    private void ApplySelectedHoaDonOptionToDetail(DropdownEditorOption? option)
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        if (option == null)
        {
            ClearSelectedHoaDonDetailFields();
            return;
        }

        // Unlike PutDetail, this writes an empty string when every value is blank, so fields from
        // a previously picked invoice are overwritten.
        void PutCol(string columnName, params string?[] values)
        {
            if (!_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                return;

            var value = values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
            _detailModel[columnName] = value;
        }

        PutCol("MaHD", option.Key);
        PutCol("SoHoaDon", option.GetField("SoHoaDon"));
        PutCol("NgayHoaDon", option.GetField("NgayHoaDon"));
        PutCol("MaDA", option.GetField("MaDA"));
        PutCol("MaHopDong", option.GetField("MaHopDong"));
    }

    /// <summary>
    /// Blanks only the amount columns the detail schema actually has.
    /// </summary>
    private void ClearDetailHoaDonAmounts()
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        foreach (var columnName in new[] { "TienHD", "TienCL", "TienTT" })
        {
            if (_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                _detailModel[columnName] = "";
        }
    }

    private void ClearSelectedHoaDonDetailFields()
    {
        if (_detailModel == null || _detailSchema == null)
            return;

        foreach (var columnName in new[] { "MaHD", "SoHoaDon", "NgayHoaDon", "MaDA", "MaHopDong" })
        {
            if (_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                _detailModel[columnName] = "";
        }

        ClearDetailHoaDonAmounts();
    }

    /// <summary>
    /// Invariant culture is tried first, so "1,234" parses as 1234 even when the current culture
    /// uses a comma as decimal separator; current culture is only the fallback.
    /// </summary>
    private static bool TryParseDecimalInvariant(string raw, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        return decimal.TryParse(raw.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out amount)
               || decimal.TryParse(raw.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out amount);
    }

    private Task CancelAsync()
    {
        MudDialog.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runtime column values are loaded only when no inline master form type resolves for the
    /// schema, keeping values already entered; then the detail customer sync runs.
    /// </summary>
    private async Task OnMasterModelEditedAsync()
    {
        if (Views.MasterView.MasterFormTypeResolver.TryResolveInlineMasterFormType(_masterSchema!) == null
            && _masterModel != null
            && _masterSchema != null)
        {
            await RuntimeColumnValueLoader.ApplyAllAsync(_masterSchema, _masterModel, preserveExistingValues: true, AppDb, Logger);
        }

        await InvokeHoaDonStoreAfterMaKhChangedAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Always copies the master customer into the detail, but only re-queries when MaKH differs
    /// case-insensitively from the last handled value.
    /// </summary>
    private async Task InvokeHoaDonStoreAfterMaKhChangedAsync()
    {
        if (_detailModel == null)
            return;

        var normalized = DetailMaKH;
        SyncDetailMaKhFromMaster();
        if (string.Equals(_lastHandledMasterMaKh, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        _lastHandledMasterMaKh = normalized;

        // A cleared customer wipes amounts and returns without rerunning detail rules or master
        // totals.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ClearDetailHoaDonAmounts();
            return;
        }
        else
        {
            // With no invoice selected yet there is nothing to look up, so the method returns
            // early, likewise skipping the recalculation.
            var code = _detailModel.GetValue("MaHD", "").Trim();
            if (code.Length == 0)
                return;

            await ApplyHoaDonBanCongNoRowAsync(normalized, code, clearWhenMissing: true);
        }

        ApplyDetailCalculatedRules();
        await RecalculateMasterTotalsLocalAsync();
    }

    /// <summary>
    /// Any detail field edit reruns detail rules and then master totals, in that order, since
    /// totals depend on the calculated detail values.
    /// </summary>
    private async Task OnDetailFormChangedAsync()
    {
        if (_detailModel != null)
        {
            ApplyDetailCalculatedRules();
            await RecalculateMasterTotalsLocalAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only a change to the MaHD dropdown triggers the invoice refresh; other dropdown changes just
    /// rerun the rules and totals below.
    /// </summary>
    private async Task OnDetailDropdownChangedAsync((string ColumnName, DropdownEditorOption? Option) args)
    {
        if (_detailModel != null
            && string.Equals(args.ColumnName, "MaHD", StringComparison.OrdinalIgnoreCase))
        {
            ApplySelectedHoaDonOptionToDetail(args.Option);
            var maKh = DetailMaKH;
            var code = _detailModel.GetValue("MaHD", "").Trim();
            // A customer is needed for the lookup; with a code but no customer, the option fields
            // are applied but amounts are not refreshed or cleared.
            if (!string.IsNullOrWhiteSpace(maKh) && !string.IsNullOrWhiteSpace(code))
            {
                await ApplyHoaDonBanCongNoRowAsync(maKh, code, clearWhenMissing: true);
            }
            else if (string.IsNullOrWhiteSpace(code))
            {
                ClearDetailHoaDonAmounts();
            }

            // After any invoice change, TienTT is reset to match TienCL, or blanked when TienCL is
            // empty, overriding a hand-entered amount.
            if (_detailSchema?.Columns.Any(c => c.Name.Equals("TienTT", StringComparison.OrdinalIgnoreCase)) == true)
            {
                var tienCl = _detailModel.GetDecimal("TienCL");
                _detailModel["TienTT"] = tienCl.HasValue
                    ? tienCl.Value.ToString(CultureInfo.InvariantCulture)
                    : "";
            }
        }

        ApplyDetailCalculatedRules();
        await RecalculateMasterTotalsLocalAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The _saveBusy check stops a second click from starting a parallel save while one is running.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saveBusy || _masterSchema == null || _masterModel == null)
            return;

        _saveBusy = true;
        _error = null;
        await InvokeAsync(StateHasChanged);

        try
        {
            // Creator and branch come from the signed-in user and are only written when the schema
            // has the column and a value is found.
            if (_masterSchema.Columns.Any(c => c.Name.Equals("MaNVLap", StringComparison.OrdinalIgnoreCase)))
            {
                var empId = await AuthStateProvider.GetEmpIdAsync();
                if (!string.IsNullOrWhiteSpace(empId))
                    _masterModel["MaNVLap"] = empId;
            }

            if (_masterSchema.Columns.Any(c => c.Name.Equals("MaCNBP", StringComparison.OrdinalIgnoreCase)))
            {
                var maCnbp = await AuthStateProvider.GetMaCNBPAsync();
                if (!string.IsNullOrWhiteSpace(maCnbp))
                    _masterModel["MaCNBP"] = maCnbp;
            }

            // Detail rules and totals are recomputed before validation so checks see current
            // values; failing checks set the alert and return before anything is written.
            if (_detailSchema != null && _detailModel != null)
            {
                ApplyDetailCalculatedRules();
                await RecalculateMasterTotalsLocalAsync();
                if (DetailTienClIsZeroOrMissing(_detailSchema, _detailModel))
                {
                    _error = L["ThuChungTu_QuickCreate_TienCLZeroNotAllowed"];
                    return;
                }

                if (!EntityQuickEditDialog.DetailRowMeetsRequiredForPersist(_detailSchema, _detailModel))
                {
                    _error = L["ThuChungTu_QuickCreate_DetailIncomplete"];
                    return;
                }
            }

            // Each write step runs once: if detail persistence throws after the master insert, a
            // retry skips the insert and resumes at the detail.
            if (!_masterInserted)
            {
                await Repository.InsertAsync(_masterSchema, _masterModel);
                _masterInserted = true;
            }

            if (_detailSchema != null && _detailModel != null && _schema != null && !_detailPersisted)
            {
                await EntityQuickEditDialog.PersistSingleDetailAsync(
                    _masterSchema,
                    _schema,
                    _detailSchema,
                    _masterModel,
                    _detailModel,
                    Repository,
                    AppDb,
                    "ThuChungTuQuickCreate");
                _detailPersisted = true;
            }

            // Posting runs only when the schema allows GhiSo; a blank primary key is passed as
            // null.
            if ((_masterSchema.GhiSo?.Allow ?? false) && !_ghiSoDone)
            {
                var pk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
                await Repository.InvokeGhiSoAsync(_masterSchema, _masterModel, string.IsNullOrWhiteSpace(pk) ? null : pk);
                _ghiSoDone = true;
            }

            // Audit is written only when a detail row exists, as a master-detail insert holding
            // that single row.
            if (_detailSchema != null && _detailModel != null)
            {
                await EntitySaveAudit.WriteMasterDetailAsync(
                    EntityKey,
                    _masterSchema,
                    _detailSchema,
                    _masterModel,
                    new[] { new EntityRow(_detailModel) },
                    "insert",
                    AuditLogWriter,
                    CancellationToken.None);
            }

            Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-right";
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            var pkAfterMasterOnlyInsert = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
            // The dialog closes with the master primary key as its result, or null when the key is
            // blank.
            MudDialog.Close(DialogResult.Ok(string.IsNullOrWhiteSpace(pkAfterMasterOnlyInsert) ? null : pkAfterMasterOnlyInsert));
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "ThuChungTu quick create save failed");
            _error = ex.Message;
        }
        finally
        {
            _saveBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Skipped when schema, master or detail is missing; the totals work itself is delegated to
    /// EntityQuickEditDialog.
    /// </summary>
    private async Task RecalculateMasterTotalsLocalAsync()
    {
        if (_masterModel == null || _schema == null || _detailModel == null)
            return;

        await EntityQuickEditDialog.RecalculateMasterTotalsForSingleDetailAsync(
            _schema,
            _masterModel,
            _detailModel,
            AppDb,
            "ThuChungTuQuickCreate");
    }

    private void ApplyDetailCalculatedRules()
    {
        if (_schema == null || _detailModel == null)
            return;

        EntityQuickEditDialog.ApplySingleDetailCalculatedRules(_schema, _detailModel);
    }

    /// <summary>
    /// Schemas without a TienCL column pass this check; otherwise an empty or unparsed value, or 0,
    /// blocks saving, so "0" is rejected while "150000" is allowed.
    /// </summary>
    private static bool DetailTienClIsZeroOrMissing(EntitySchema detailSchema, EntityRow row)
    {
        if (!detailSchema.Columns.Any(c => c.Name.Equals("TienCL", StringComparison.OrdinalIgnoreCase)))
            return false;

        var v = row.GetDecimal("TienCL");
        return !v.HasValue || v.Value == 0m;
    }
}
