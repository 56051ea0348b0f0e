/*
 * Wraps the generic master-detail edit form for sales invoices and adds an order import, a receipt
 * shortcut, a promotion action and a create-time prior-balance lookup. BuildRenderTree hosts one
 * EntityDetailsEdit, passes it the menu action lists built once in OnInitialized, wires the
 * interaction, export and after-save callbacks, and captures the instance in _editForm, which the
 * menu handlers need. The import and promotion actions open MudBlazor dialogs and push their
 * results back into the form's draft through _editForm. On master interactions of a new record,
 * OnMasterInteractionAsync reads the prior balance from the database into NoCu, serialising
 * lookups with a gate flag and one pending context.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using Sydara.BanHang;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Sydara.Components.Shared;
using Sydara.Components.ThuChi;
using Sydara.Components.Views.MasterView;
using Sydara.Email;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Components.HoaDonBan;

/// <summary>
/// Master edit view for HoaDonBan. Adds menu actions nhập đơn hàng bán, tạo phiếu thu và áp chương trình
/// khuyến mãi vào bản nháp; khi tạo mới thì tự lấy nợ cũ theo khách hiện tại.
/// </summary>
public class HoaDonBanEditView : MasterEditViewBase
{
    /// <summary>
    /// Same key is handed to EntityDetailsEdit and to MasterExportFieldEnricher, so the form and
    /// the export enrichment work on the same entity.
    /// </summary>
    public const string EntityKey = "HoaDonBan";

    /// <summary>
    /// Used both as the fallback date parser and for output formatting, so the cut-off date and the
    /// NoCu text do not vary with the user's culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    [Inject]
    private IHoaDonBanPromotionService HoaDonBanPromotionService { get; set; } = default!;

    [Inject]
    private ILogger<HoaDonBanEditView> Logger { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    [Inject]
    private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

    [Inject]
    private AppDatabase AppDb { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture during rendering and null before the first render, which is why
    /// each menu handler returns early when it is missing.
    /// </summary>
    private EntityDetailsEdit? _editForm;
    /// <summary>
    /// Both lists start as the shared empty array so the form never receives null; OnInitialized
    /// replaces them before the first render. Static fields initialise before any instance, so
    /// EmptyMenuActions being declared further down is fine.
    /// </summary>
    private IReadOnlyList<EntityMenuAction> _newMenuActions = EmptyMenuActions;
    private IReadOnlyList<EntityMenuAction> _extraMenuActions = EmptyMenuActions;

    /// <summary>
    /// True while a NoCu lookup is running; it is checked and set with no await in between, so a
    /// second interaction cannot start a parallel lookup.
    /// </summary>
    private bool _noCuHydrateGate;
    /// <summary>
    /// Latest context that arrived during a running lookup; a newer one overwrites an older one, so
    /// only the last is replayed when the lookup finishes.
    /// </summary>
    private EntityEditContext? _noCuPendingCtx;
    /// <summary>
    /// One token source built from this span covers opening the connection and both reader calls
    /// together, not each step separately.
    /// </summary>
    private static readonly TimeSpan NoCuLookupTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Column name pairs handed to ApplyCreateImportMergeAsync when sales-order lines are merged
    /// into the invoice; the comparer makes keys case-insensitive, so "giaban" finds the GiaBan
    /// entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DonHangBanToHoaDonBanDetailAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["GiaBan"] = "DonGia",
            ["SoLuong"] = "SoLuongCG",
            ["IDItemReft"] = "ID"
        };

    private static readonly IReadOnlyList<EntityMenuAction> EmptyMenuActions =
        Array.Empty<EntityMenuAction>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are constants so the renderer can diff successive renders; they must
        // stay unique within this method.
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<EntityDetailsEdit>(4);
            content.AddComponentParameter(5, "EntityKey", EntityKey);
            content.AddComponentParameter(6, "MenuId", MenuId);
            content.AddComponentParameter(7, "PrimaryKey", PrimaryKey);
            content.AddComponentParameter(8, "NewMenuActions", _newMenuActions);
            content.AddComponentParameter(9, "ExtraMenuActions", _extraMenuActions);
            content.AddComponentParameter(10, "OnMasterInteractionAsync",
                EventCallback.Factory.Create<EntityEditContext>(this, OnMasterInteractionAsync));
            content.AddComponentParameter(11, "OnMasterExportAsync",
                EventCallback.Factory.Create<MasterExportContext>(this, OnMasterExportAsync));
            content.AddComponentParameter(12, "OnAfterSaveAsync",
                EventCallback.Factory.Create<MasterEntitySaveContext>(this, OnAfterSaveAsync));
            // Keeps the rendered form instance so menu handlers can read its draft values and
            // apply imports and promotions to it.
            content.AddComponentReferenceCapture(13, value => _editForm = (EntityDetailsEdit)value);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Menu texts are resolved from the localizer once here, so they reflect the UI culture at
        // initialisation, not later culture changes.
        _newMenuActions = new[]
        {
            new EntityMenuAction
            {
                Text = L["DonHangBanImport_MenuAction"].Value,
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 3.01H3c-1.1 0-2 .9-2 2V9h2V4.99h18v14.03H3V15H1v4.01c0 1.1.9 1.98 2 1.98h18c1.1 0 2-.88 2-1.98v-14c0-1.11-.9-2-2-2zM11 16l4-4-4-4v3H1v2h10v3z\"/>",
                OnClick = EventCallback.Factory.Create(this, OpenDonHangBanImportAsync)
            }
        };

        _extraMenuActions = new[]
        {
            new EntityMenuAction
            {
                Text = L["HoaDonBan_Edit_Button_TaoPhieuThu"].Value,
                Icon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>",
                OnClick = EventCallback.Factory.Create(this, OpenThuChungTuQuickCreateAsync)
            },
            new EntityMenuAction
            {
                Text = L["HoaDonBan_Edit_Button_CTKM"].Value,
                Icon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"m21.41 11.58-9-9C12.05 2.22 11.55 2 11 2H4c-1.1 0-2 .9-2 2v7c0 .55.22 1.05.59 1.42l9 9c.36.36.86.58 1.41.58.55 0 1.05-.22 1.41-.59l7-7c.37-.36.59-.86.59-1.41 0-.55-.23-1.06-.59-1.42zM5.5 7C4.67 7 4 6.33 4 5.5S4.67 4 5.5 4 7 4.67 7 5.5 6.33 7 5.5 7z\"/>",
                OnClick = EventCallback.Factory.Create(this, OpenChuongTrinhKhuyenMaiAsync)
            }
        };
    }

    private async Task OpenChuongTrinhKhuyenMaiAsync()
    {
        if (_editForm == null)
        {
            return;
        }

        // Reads unsaved draft values, so programs are filtered by the customer and invoice date as
        // currently typed, even before saving.
        var ma = _editForm.GetDraftMasterValue("MaKH");
        var nl = HoaDonBanChuongTrinhKmPickUi.ResolveNgayLapDocument(_editForm.GetDraftMasterValue("NgayLap"));
        var pick = await HoaDonBanChuongTrinhKmPickUi.PickProgramAsync(DialogService, L, ma, nl);
        // A null pick means no program was chosen, and the draft is left unchanged.
        if (pick == null)
        {
            return;
        }

        try
        {
            // The form supplies the draft context and cancellation token to this callback; the
            // service edits that draft with PatchMoneyAfterQtyChange set to true and the GiaBan
            // column name.
            await _editForm.ApplyPromotionDraftAsync(async (ctx, ct) =>
            {
                await HoaDonBanPromotionService.ApplyProgramAsync(
                    pick,
                    ctx,
                    new HoaDonBanPromotionOptions(PatchMoneyAfterQtyChange: true, "GiaBan"),
                    ct);
            });
            Snackbar.Add(L["HoaDonBan_CTKM_Applied"], Severity.Success);
        }
        catch (Exception ex)
        {
            // Any failure from the form or the service is logged and shown as an error toast
            // instead of propagating to the renderer.
            Logger.LogWarning(ex, "Applying CTKM to HoaDonBan draft failed.");
            Snackbar.Add(L["Shared_Msg_Error", ex.Message], Severity.Error);
        }
    }

    /// <summary>
    /// Mở dialog <see cref="DonHangBanImportDialog"/> với mã khách đang nhập, rồi merge kết quả
    /// (Master và Details) vào <b>HĐ đang nhập</b>.
    /// </summary>
    private async Task OpenDonHangBanImportAsync()
    {
        if (_editForm == null)
        {
            return;
        }

        // Pre-fills the dialog with the customer code on the form; it may be blank.
        var initialMaKh = _editForm.GetCreateMasterColumnValue("MaKH");
        var parameters = new DialogParameters<DonHangBanImportDialog>
        {
            { x => x.InitialMaKh, initialMaKh }
        };

        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<DonHangBanImportDialog>(
            L["DonHangBanImport_Title"],
            parameters,
            options);

        // Completes when the dialog closes; a null or cancelled result leaves the form untouched.
        var result = await dialog.Result;
        if (result == null || result.Canceled)
        {
            return;
        }

        // Prefers the object carried in Data and falls back to GetReturnValueAsync when Data is
        // not an outcome.
        var outcome = result.Data as DonHangBanImportOutcome
            ?? await dialog.GetReturnValueAsync<DonHangBanImportOutcome>();
        if (outcome == null)
        {
            return;
        }

        await ApplyDonHangBanImportOutcomeAsync(outcome);
    }

    private async Task ApplyDonHangBanImportOutcomeAsync(DonHangBanImportOutcome outcome)
    {
        if (_editForm == null)
        {
            return;
        }

        // Merges the imported master values and source detail rows into the draft, using the alias
        // map to match detail columns between the two entities.
        await _editForm.ApplyCreateImportMergeAsync(
            outcome.MergeMasterFull,
            outcome.SourceDetailRows,
            DonHangBanToHoaDonBanDetailAliases);
        Snackbar.Add(L["DonHangBanImport_Applied"], Severity.Success);
    }

    private async Task OpenThuChungTuQuickCreateAsync()
    {
        // A non-blank primary key is required, so this action does nothing on a form without one.
        if (_editForm == null || string.IsNullOrWhiteSpace(PrimaryKey))
        {
            return;
        }

        // Falls back to an empty row so the dialog always receives a non-null InitialHoaDonBanRow.
        var row = _editForm.GetDraftMasterRow() ?? new Sydara.Schema.EntityRow();

        var parameters = new DialogParameters<ThuChungTuQuickCreateDialog>
        {
            { x => x.InitialHoaDonBanRow, row }
        };

        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        // The returned dialog reference is not awaited for a result, so nothing on this form
        // changes when it closes.
        await DialogService.ShowAsync<ThuChungTuQuickCreateDialog>(
            L["ThuChungTu_QuickCreate_Title"],
            parameters,
            options);
    }

    private async Task OnMasterInteractionAsync(EntityEditContext ctx)
    {
        // Only new records get NoCu filled; editing an existing invoice keeps its stored value.
        if (!ctx.IsCreate)
        {
            return;
        }

        // Schemas without a NoCu column are skipped, so the later write never targets a column the
        // form lacks.
        if (!ctx.MasterSchema.Columns.Any(c =>
                c.Name.Equals("NoCu", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var maKh = ctx.Model.GetValue("MaKH", "").Trim();
        if (string.IsNullOrWhiteSpace(maKh))
        {
            return;
        }

        // A lookup is already running: remember this context and let the running call replay it
        // from its finally block.
        if (_noCuHydrateGate)
        {
            _noCuPendingCtx = ctx;
            return;
        }

        // Set before the first await so interactions arriving during the lookup see the gate and
        // queue instead.
        _noCuHydrateGate = true;
        try
        {
            using var conn = AppDb.CreateConnection("hoadonbanNoCu");
            using var lookupCts = new CancellationTokenSource(NoCuLookupTimeout);
            await conn.OpenAsync(lookupCts.Token);

            // Returns quietly when the setting is off; the finally block still clears the gate and
            // replays any pending context.
            if (!await HoaDonBanNoCuReader.IsCongNoHdsEnabledAsync(conn, lookupCts.Token))
            {
                return;
            }

            // Cut-off comes from the form's NgayLap, so a back-dated invoice gets the balance as
            // of its own date.
            var denNgay = ResolveDenNgayForNoCu(ctx.Model);
            var id1 = ctx.Model.GetValue("ID1", "").Trim();
            // An empty employee id is passed when the authentication state yields none.
            var empId = await AuthStateProvider.GetEmpIdAsync() ?? "";

            var du = await HoaDonBanNoCuReader.TryReadDuDKAsync(conn, denNgay, maKh, id1, empId, lookupCts.Token);
            // MaKH is read again after the awaits; if the customer changed meanwhile, the stale
            // balance is dropped and the pending replay fetches the new one.
            if (du.HasValue
                && string.Equals(ctx.Model.GetValue("MaKH", "").Trim(), maKh, StringComparison.Ordinal))
            {
                // Written with the invariant culture, so a balance of 1234.5 is stored as "1234.5"
                // whatever decimal separator the UI culture uses.
                ctx.Model["NoCu"] = du.Value.ToString(Invariant);
            }
        }
        catch (OperationCanceledException)
        {
            // Raised by the token source after NoCuLookupTimeout; NoCu keeps its previous value.
            Logger.LogWarning("HoaDonBan NoCu refresh timed out after {TimeoutMs}ms", NoCuLookupTimeout.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // Other failures are only logged, so a failed lookup never blocks editing.
            Logger.LogWarning(ex, "HoaDonBan NoCu refresh failed");
        }
        finally
        {
            // The gate is cleared before the replay so the recursive call can take it; contexts
            // queued during the replay are handled the same way in turn.
            _noCuHydrateGate = false;
            var pendingCtx = _noCuPendingCtx;
            _noCuPendingCtx = null;
            if (pendingCtx != null)
            {
                await OnMasterInteractionAsync(pendingCtx);
            }
        }
    }

    /// <summary>Ngày cuối kỳ nợ cũ — theo <c>NgayLap</c> trên form, không gọi <c>GETDATE()</c> SQL Server.</summary>
    private static string ResolveDenNgayForNoCu(EntityRow model)
    {
        // Tries the current culture first, then the invariant format, so "2024-03-05" and
        // locale-formatted dates both parse; blank or unparseable input uses today.
        var raw = model.GetValue("NgayLap", "").Trim();
        DateTime d;
        if (string.IsNullOrWhiteSpace(raw))
        {
            d = DateTime.Now;
        }
        else if (!DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out d)
                 && !DateTime.TryParse(raw, Invariant, DateTimeStyles.AssumeLocal, out d))
        {
            d = DateTime.Now;
        }

        // The time part is dropped, so the reader always gets a culture-independent yyyy-MM-dd
        // cut-off day.
        return d.ToString("yyyy-MM-dd", Invariant);
    }

    private Task OnMasterExportAsync(MasterExportContext ctx)
    {
        // Enrichment runs synchronously on the export row, so a completed task is returned to fit
        // the callback signature.
        MasterExportFieldEnricher.Apply(EntityKey, ctx.MasterRow, AppDb);
        return Task.CompletedTask;
    }
}
