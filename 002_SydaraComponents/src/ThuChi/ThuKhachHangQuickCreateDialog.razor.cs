/*
 * A Blazor dialog that builds a new customer receipt, one master row plus one detail row,
 * prefilled from a sales order row passed in as a parameter, and then saves it. Initialization
 * resolves the ThuKhachHang schema and its Detail schema, creates blank models, and copies order
 * values into a master prefill dictionary and into detail fields. It then runs the detail
 * calculation rules and the master total recalculation. The render tree shows an error alert, a
 * progress bar while loading, and, once every schema and model is set, an inline
 * EntityQuickEditDialog whose edit callbacks rerun the MaKH sync and the totals. Saving inserts
 * the master once, updates the first detail row found for the new key, optionally posts, writes an
 * audit and closes with the key.
 */
using Sydara.Audit;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Components.Views.MasterView;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Globalization;

namespace Sydara.Components.ThuChi;

/// <summary>
/// Popup nhanh tạo mới phiếu thu khách hàng đã điền sẵn thông tin từ ĐHB, đồng thời tạo 1 dòng chi tiết theo TongTien/TienCoc.
/// </summary>
public class ThuKhachHangQuickCreateDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; used to cancel, or to close with the saved
    /// master key as the result.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Source order row; when null every order lookup returns null, so only the fixed LaThuCoc
    /// values get prefilled.
    /// </summary>
    [Parameter] public EntityRow? InitialDonHangBanRow { get; set; }

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private ILogger<ThuKhachHangQuickCreateDialog> Logger { get; set; } = default!;
    [Inject] private IAuditLogWriter AuditLogWriter { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;

    /// <summary>
    /// _schema and _masterSchema end up referring to the same resolved schema; _detailSchema is its
    /// Detail.
    /// </summary>
    private EntitySchema? _schema;
    private EntitySchema? _masterSchema;
    private EntityRow? _masterModel;
    private EntitySchema? _detailSchema;
    private EntityRow? _detailModel;

    /// <summary>
    /// Maps a column name to its prefill text for the master; keys are case-insensitive, so "makh"
    /// and "MaKH" share one entry. RebuildMasterCreatePrefill rebuilds it from scratch.
    /// </summary>
    private readonly Dictionary<string, string> _masterCreatePrefill = new(StringComparer.OrdinalIgnoreCase);
    private string? _error;
    /// <summary>
    /// Starts true so the first render shows the progress bar before OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;
    private bool _saveBusy;
    /// <summary>
    /// Set after a successful master insert and never reset, so a later retry in the same dialog
    /// goes through UpdateAsync instead of inserting a second receipt.
    /// </summary>
    private bool _masterInserted;

    private const string EntityKey = "ThuKhachHang";
    private const string QuickCreateBodyScrollStyle = "max-height:calc(100vh - 220px); overflow-y:auto; padding-right:4px;";

    /// <summary>
    /// The inline editor and the Save button both depend on this; any schema or model left null by
    /// a failed init keeps the form hidden and Save disabled.
    /// </summary>
    private bool IsReady => _schema is not null && _masterSchema is not null && _masterModel is not null && _detailSchema is not null && _detailModel is not null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // The alert is emitted before the loading check, so it shows whether or not loading
            // has finished.
            if (!string.IsNullOrWhiteSpace(_error))
            {
                content.OpenComponent<MudAlert>(2);
                content.AddAttribute(3, "Severity", Severity.Error);
                content.AddAttribute(4, "Dense", true);
                content.AddAttribute(5, "Class", "mb-2");
                content.AddAttribute(6, "ChildContent", (RenderFragment)(alert => alert.AddContent(7, _error)));
                content.CloseComponent();
            }

            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(8);
                content.AddAttribute(9, "Indeterminate", true);
                content.AddAttribute(10, "Class", "mb-2");
                content.CloseComponent();
                // Returning here hides the editor until initialization completes.
                return;
            }

            if (IsReady)
            {
                content.OpenComponent<EntityQuickEditDialog>(11);
                content.AddAttribute(12, "Open", true);
                content.AddAttribute(13, "InlineContentOnly", true);
                content.AddAttribute(14, "Schema", _masterSchema);
                content.AddAttribute(15, "Model", _masterModel);
                content.AddAttribute(16, "IsCreate", true);
                content.AddAttribute(17, "CreatePrefill", (IReadOnlyDictionary<string, string>)_masterCreatePrefill);
                content.AddAttribute(18, "ApplyCreateHydration", true);
                content.AddAttribute(19, "ApplyQuickCreateColumnFilter", true);
                content.AddAttribute(20, "SuppressMasterOnlyHint", true);
                content.AddAttribute(21, "DetailSchema", _detailSchema);
                content.AddAttribute(22, "DetailModel", _detailModel);
                content.AddAttribute(23, "DetailSectionTitle", L["ThuKhachHang_QuickCreate_DetailSection"].Value);
                // Both edit callbacks route back into this component, so the detail rules, the
                // MaKH sync and the totals rerun after each change.
                content.AddAttribute(24, "DetailFormChanged", EventCallback.Factory.Create(this, OnDetailFormChangedAsync));
                content.AddAttribute(25, "BodyScrollStyle", QuickCreateBodyScrollStyle);
                content.AddAttribute(26, "OnModelEdited", EventCallback.Factory.Create(this, OnMasterModelEditedAsync));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(27, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(28);
            actions.AddAttribute(29, "Variant", Variant.Text);
            actions.AddAttribute(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            // Cancel is blocked while saving so the dialog cannot be dismissed mid-save.
            actions.AddAttribute(31, "Disabled", _saveBusy);
            actions.AddAttribute(32, "ChildContent", (RenderFragment)(cancel => cancel.AddContent(33, L["Shared_Button_Cancel"].Value)));
            actions.CloseComponent();
            actions.AddMarkupContent(34, "\r\n        ");
            actions.OpenComponent<MudButton>(35);
            actions.AddAttribute(36, "Color", Color.Primary);
            actions.AddAttribute(37, "Variant", Variant.Filled);
            // Save stays disabled until the schemas and models are ready, while loading, and while
            // a save is running.
            actions.AddAttribute(38, "Disabled", !IsReady || _saveBusy || _loading);
            actions.AddAttribute(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(40, "ChildContent", (RenderFragment)(save =>
            {
                if (_saveBusy)
                {
                    save.OpenComponent<MudProgressCircular>(41);
                    save.AddAttribute(42, "Size", Size.Small);
                    save.AddAttribute(43, "Indeterminate", true);
                    save.AddAttribute(44, "Class", "mr-2");
                    save.CloseComponent();
                }

                save.AddContent(45, L["Shared_Button_Save"].Value);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _error = null;
        _loading = true;
        try
        {
            _schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            // A missing schema and a missing detail schema report the same localized message; the
            // finally block still clears the loading flag.
            if (_schema is null)
            {
                _error = L["MasterDetailEdit_MasterSchemaMissing"];
                return;
            }

            _masterSchema = _schema;
            _detailSchema = _schema.Detail;
            if (_detailSchema is null)
            {
                _error = L["MasterDetailEdit_MasterSchemaMissing"];
                return;
            }

            _masterModel = EntityQuickEditDialog.CreateBlankCreateModel(_masterSchema);
            _detailModel = EntityQuickEditDialog.CreateBlankDetailModel(_detailSchema);

            // Order matters: the prefill is built and applied to the master before
            // SyncDetailMaKhFromMaster reads MaKH from it, and the detail rules run before the
            // recalculation is given the detail model.
            RebuildMasterCreatePrefill();
            EntityQuickEditDialog.ApplyCreatePrefillToModel(_masterSchema, _masterModel, _masterCreatePrefill);
            ApplyInitialDetailPrefill();
            SyncDetailMaKhFromMaster();
            ApplyDetailCalculatedRules();
            await RecalculateMasterTotalsLocalAsync();
        }
        catch (Exception ex)
        {
            // Any init failure is logged and its message is shown in place of the form.
            Logger.LogWarning(ex, "ThuKhachHang quick create init failed");
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private void RebuildMasterCreatePrefill()
    {
        // Clearing first lets this run repeatedly; only columns that exist in the master schema
        // and have non-blank order values end up in the dictionary.
        _masterCreatePrefill.Clear();
        if (_masterSchema is null)
        {
            return;
        }

        SetMasterPrefillIfColumnExists("MaKH", GetDonHangModelValue("MaKH"));
        SetMasterPrefillIfColumnExists("DiaChi", GetDonHangModelValue("DiaChi"));
        SetMasterPrefillIfColumnExists("DienThoai", GetDonHangModelValue("DienThoai"));
        // Falls back to the customer name when the order has no contact person; if both are blank,
        // NguoiNop is not prefilled.
        SetMasterPrefillIfColumnExists("NguoiNop", FirstNonBlank(GetDonHangModelValue("NguoiLienHe"), GetDonHangModelValue("TenKH")));
        SetMasterPrefillIfColumnExists("LyDo", BuildDonHangLyDo(GetDonHangModelValue("ID2")));
        SetMasterPrefillIfColumnExists("ID1Ref", GetDonHangModelValue("ID1"));
        SetMasterPrefillIfColumnExists("ID2Ref", GetDonHangModelValue("ID2"));
        SetMasterPrefillIfColumnExists("NVKD", FirstNonBlank(GetDonHangModelValue("MaNVKD"), GetDonHangModelValue("NVKD")));
        SetMasterPrefillIfColumnExists("MaDA", GetDonHangModelValue("MaDA"));
        SetMasterPrefillIfColumnExists("MaHopDong", GetDonHangModelValue("MaHopDong"));
        SetMasterPrefillIfColumnExists("NguoiLienHe", GetDonHangModelValue("NguoiLienHe"));
        SetMasterPrefillIfColumnExists("MaXe", GetDonHangModelValue("MaXe"));
        SetMasterPrefillIfColumnExists("MaTien", GetDonHangModelValue("MaTien"));
        SetMasterPrefillIfColumnExists("TyGia", GetDonHangModelValue("TyGia"));
        SetMasterPrefillIfColumnExists("ThueSuat", GetDonHangModelValue("ThueSuat"));
        // LaThuCoc is always prefilled as true, independent of the order row.
        SetMasterPrefillIfColumnExists("LaThuCoc", bool.TrueString);
    }

    private void ApplyInitialDetailPrefill()
    {
        if (_detailModel is null || _detailSchema is null)
        {
            return;
        }

        SetDetailIfColumnExists("LaThuCoc", bool.TrueString);
        // The deposit amount becomes the detail TongTien in invariant form; e.g. TienCoc "1,500"
        // parses to 1500 and is stored as "1500". An unparseable amount leaves TongTien unset.
        SetDetailIfColumnExists("TongTien", NormalizeMoney(GetDonHangModelValue("TienCoc")));
        SetDetailIfColumnExists("GhiChu", GetDonHangModelValue("GhiChu"));
    }

    private void SetDetailIfColumnExists(string columnName, string? value)
    {
        if (_detailModel is null || _detailSchema is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Column names match case-insensitively, but the model key is written with the casing
        // passed in.
        if (!_detailSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _detailModel[columnName] = value.Trim();
    }

    private static string? NormalizeMoney(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Invariant formatting keeps the stored string independent of the current culture's
        // decimal separator.
        return TryParseDecimal(raw.Trim(), out var amount)
            ? amount.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    private string BuildDonHangLyDo(string? id2)
    {
        // A blank order number yields null, which SetMasterPrefillIfColumnExists skips, leaving
        // LyDo unprefilled; otherwise the localized template is formatted with the trimmed number.
        return string.IsNullOrWhiteSpace(id2)
            ? null!
            : L["DonHangBan_ThuKhachHang_LyDoTemplate", id2.Trim()].Value;
    }

    /// <summary>
    /// Tries the named columns in order and returns the first non-blank value, trimmed; returns
    /// null when there is no order row or none of the columns has a value.
    /// </summary>
    private string? GetDonHangModelValue(params string[] columnNames)
    {
        if (InitialDonHangBanRow is null)
        {
            return null;
        }

        foreach (var columnName in columnNames)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                continue;
            }

            var value = InitialDonHangBanRow.GetValue(columnName.Trim(), "");
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Only the chosen value is trimmed; e.g. (" ", " A1 ") yields "A1", and all-blank input yields
    /// null.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private void SyncDetailMaKhFromMaster()
    {
        if (_detailModel is null || _masterModel is null || _detailSchema is null)
        {
            return;
        }

        if (!_detailSchema.Columns.Any(c => c.Name.Equals("MaKH", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Unlike the prefill helpers, this overwrites even with an empty string, so clearing the
        // customer on the master also clears it on the detail.
        _detailModel["MaKH"] = _masterModel.GetValue("MaKH", "")?.Trim() ?? "";
    }

    private Task CancelAsync()
    {
        MudDialog.Cancel();
        return Task.CompletedTask;
    }

    private async Task OnMasterModelEditedAsync()
    {
        // Runtime column values are reloaded from the database only when no inline master form
        // type resolves for the schema.
        if (_masterSchema is not null &&
            _masterModel is not null &&
            MasterFormTypeResolver.TryResolveInlineMasterFormType(_masterSchema) is null)
        {
            await RuntimeColumnValueLoader.ApplyAllAsync(
                _masterSchema,
                _masterModel,
                true,
                AppDb,
                Logger);
        }

        SyncDetailMaKhFromMaster();
        await RecalculateMasterTotalsLocalAsync();
        // Re-renders once, after the MaKH sync and the totals, so the form shows the recalculated
        // values.
        await InvokeAsync(StateHasChanged);
    }

    private async Task OnDetailFormChangedAsync()
    {
        ApplyDetailCalculatedRules();
        await RecalculateMasterTotalsLocalAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task SaveAsync()
    {
        // The busy flag stops a second click from starting an overlapping save.
        if (_saveBusy || !IsReady || _masterSchema is null || _masterModel is null || _detailSchema is null || _detailModel is null)
        {
            return;
        }

        _saveBusy = true;
        _error = null;
        // Rendering before the first awaited save step shows the spinner and disables both buttons
        // for the duration.
        await InvokeAsync(StateHasChanged);
        try
        {
            SyncDetailMaKhFromMaster();
            // LaThuCoc is forced true on both rows here, regardless of edits in the form.
            _masterModel["LaThuCoc"] = bool.TrueString;
            _detailModel["LaThuCoc"] = bool.TrueString;

            ApplyDetailCalculatedRules();
            await RecalculateMasterTotalsLocalAsync();

            // Checked after recalculation; a missing, zero or negative TongTien (e.g. TienCoc "0",
            // prefilled as "0") stops the save before anything is written, and finally still
            // clears the busy flag.
            var detailTongTien = _detailModel.GetDecimal("TongTien");
            if (!detailTongTien.HasValue || detailTongTien.Value <= 0)
            {
                _error = L["ThuKhachHang_QuickCreate_TongTienRequired"];
                return;
            }

            if (!_masterInserted)
            {
                await Repository.InsertAsync(_masterSchema, _masterModel);
                _masterInserted = true;
            }
            else
            {
                // A retry after a failed save updates the receipt that the first attempt inserted.
                await Repository.UpdateAsync(_masterSchema, _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim() ?? "", _masterModel);
            }

            // The key is read from the model after the insert or update; when it is blank, the
            // detail update is skipped, posting gets a null key and the dialog closes with that
            // blank value.
            var masterPk = _masterModel.GetPrimaryKeyValue(_masterSchema)?.Trim();
            if (!string.IsNullOrWhiteSpace(masterPk))
            {
                await UpdateAutoCreatedDetailAsync(masterPk);
            }

            // Posting runs only when the master schema allows it.
            if (_masterSchema.GhiSo?.Allow == true)
            {
                await Repository.InvokeGhiSoAsync(
                    _masterSchema,
                    _masterModel,
                    string.IsNullOrWhiteSpace(masterPk) ? null : masterPk);
            }

            await TryWriteAuditAsync();
            Snackbar.Configuration.PositionClass = Defaults.Classes.Position.BottomRight;
            Snackbar.Add(L["Shared_Msg_SavedSuccessfully"], Severity.Success);
            MudDialog.Close(DialogResult.Ok(masterPk));
        }
        catch (Exception ex)
        {
            // Errors keep the dialog open with the message shown, so the user can edit and press
            // Save again.
            Logger.LogWarning(ex, "ThuKhachHang quick create save failed");
            _error = ex.Message;
        }
        finally
        {
            _saveBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task UpdateAutoCreatedDetailAsync(string masterPk)
    {
        if (_detailSchema is null || _detailModel is null)
        {
            return;
        }

        // Loads detail rows linked to the new master key and edits only the first; no detail row
        // is inserted here, so if none is returned the form's detail values are not written.
        var rows = await Repository.LoadDetailRowsBySqlParamAsync(
            _detailSchema,
            "masterPk",
            masterPk,
            5,
            null,
            CancellationToken.None);
        var detailRow = rows.FirstOrDefault();
        if (detailRow is null)
        {
            return;
        }

        foreach (var col in _detailSchema.Columns)
        {
            // Key, reference and read-only columns keep the loaded row's values; other columns
            // take the form value only when the detail model holds that column.
            if (col.Primary || col.Reference || !col.Editable)
            {
                continue;
            }

            if (_detailModel.TryGetValue(col.Name, out var value))
            {
                detailRow[col.Name] = value;
            }
        }

        // Applied after the copy loop, so these two values win over whatever the loop or the
        // stored row held.
        detailRow["LaThuCoc"] = bool.TrueString;
        detailRow["MaKH"] = _masterModel?.GetValue("MaKH", "")?.Trim() ?? "";

        var detailId = detailRow.GetPrimaryKeyValue(_detailSchema)?.Trim();
        // Without a detail key there is no row to target, so the update is skipped quietly.
        if (string.IsNullOrWhiteSpace(detailId))
        {
            return;
        }

        await Repository.UpdateAsync(_detailSchema, detailId, detailRow);
    }

    private async Task RecalculateMasterTotalsLocalAsync()
    {
        if (_masterSchema is null || _masterModel is null || _detailModel is null)
        {
            return;
        }

        await EntityQuickEditDialog.RecalculateMasterTotalsForSingleDetailAsync(
            _masterSchema,
            _masterModel,
            _detailModel,
            AppDb,
            "ThuKhachHangQuickCreate");
    }

    private void ApplyDetailCalculatedRules()
    {
        if (_schema is null || _detailModel is null)
        {
            return;
        }

        // Passes the full schema, not the detail schema, together with the single detail model.
        EntityQuickEditDialog.ApplySingleDetailCalculatedRules(_schema, _detailModel);
    }

    private async Task TryWriteAuditAsync()
    {
        if (_masterSchema is null || _masterModel is null || _detailSchema is null || _detailModel is null)
        {
            return;
        }

        // Passes a one-element detail array built from the detail model and records the action as
        // "insert".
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

    private static bool TryParseDecimal(string raw, out decimal amount)
    {
        amount = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Invariant culture is tried first and the current culture only if that fails;
        // NumberStyles.Any also admits thousands separators and currency symbols, so "1,500.5"
        // gives 1500.5.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out amount)
               || decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out amount);
    }

    private void SetMasterPrefillIfColumnExists(string columnName, string? value)
    {
        // Blank values and columns absent from the master schema are ignored rather than stored as
        // empty prefill entries.
        if (string.IsNullOrWhiteSpace(value) ||
            _masterSchema is null ||
            !_masterSchema.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _masterCreatePrefill[columnName] = value.Trim();
    }
}
