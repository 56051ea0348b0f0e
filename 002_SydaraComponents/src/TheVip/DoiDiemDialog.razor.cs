/*
 * Shows a dialog where a VIP card's points are turned into a money amount and, on confirmation,
 * records that amount in the database. OnInitializedAsync works out the total points and the rate
 * from the parameters. It takes the points to convert from a parameter or from a system-setting
 * query, caps them at the total and calls RecalcDerivedValues; until it finishes, the content area
 * shows only a progress bar. Each edit of the points field reruns RecalcDerivedValues, and the
 * render methods read the private fields it sets. ConfirmAsync inserts a return slip, then runs a
 * stored procedure for the card, and closes the dialog only when both calls succeed.
 */
using Sydara.Initialize;
using Sydara.Resources;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.TheVip;

/// <summary>
/// Dialog that turns a VIP card's points into money. The total is default plus earned points less
/// the points already used, and the amount is points times the money rate, rounded to whole units. Confirming writes one
/// customer return slip for that amount.
/// </summary>
public class DoiDiemDialog : ComponentBase
{
    private const string StarsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zm4.24 16L12 15.45 7.77 18l1.12-4.81-3.73-3.23 4.92-.42L12 5l1.92 4.53 4.92.42-3.73 3.23L16.23 18z\"/>";
    private const string CardIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    /// <summary>
    /// Cascaded by the MudBlazor dialog host; Cancel and a successful ConfirmAsync use it to end
    /// the dialog, the latter passing an Ok(true) result back to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;

    /// <summary>
    /// Set by the caller when opening the dialog. MaThe is displayed, written into the slip's ID
    /// and MaTheVip column, and passed to the stored procedure; a blank MaThe makes ConfirmAsync
    /// return without doing anything.
    /// </summary>
    [Parameter] public string MaThe { get; set; } = "";
    /// <summary>
    /// Shown after a dash beside the card code only when it is not blank.
    /// </summary>
    [Parameter] public string TenThe { get; set; } = "";
    /// <summary>
    /// The three point counts below are read only once, in OnInitializedAsync, to form _tongDiem;
    /// changing them after the dialog has initialised does not update the total.
    /// </summary>
    [Parameter] public double SoDiemMacDinh { get; set; }
    [Parameter] public double DiemTichLuy { get; set; }
    [Parameter] public double DiemDaSuDung { get; set; }
    /// <summary>
    /// Used only as the fallback rate when HeSoQuyDoiTien is zero or negative.
    /// </summary>
    [Parameter] public double HeSoQuyDoiDiem { get; set; }
    [Parameter] public double HeSoQuyDoiTien { get; set; }
    /// <summary>
    /// A positive value is used as the starting points to convert and skips the database lookup;
    /// zero or less triggers LoadDiemQuyDoiMacDinhAsync.
    /// </summary>
    [Parameter] public double DiemQuyDoiMD { get; set; }

    /// <summary>
    /// Starts true so the first render, which runs before OnInitializedAsync's await completes,
    /// shows the progress bar instead of fields holding unset zeros.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while ConfirmAsync is writing; it disables both buttons and puts a spinner in the
    /// confirm button.
    /// </summary>
    private bool _saveBusy;
    /// <summary>
    /// Holds the message of the last exception from loading or saving; BuildContent shows it above
    /// the rest of the content, and ConfirmAsync clears it before each attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Default plus earned minus used points, fixed after initialisation; it is the upper bound for
    /// the points to convert and the basis for the remaining points.
    /// </summary>
    private double _tongDiem;
    private double _heSoQuyDoiTien;
    /// <summary>
    /// Points the user wants to convert, bound two-way to the numeric field; the field's Max is
    /// _tongDiem, but the code still checks for a larger value before showing the warning, enabling
    /// confirm or saving.
    /// </summary>
    private double _diemQuyDoi;
    private double _diemConLai;
    /// <summary>
    /// Already rounded to whole units by RecalcDerivedValues; ConfirmAsync writes this exact value
    /// as both TienHang and TongTien.
    /// </summary>
    private double _soTienQuyDoi;

    /// <summary>
    /// Builds the dialog by hand instead of from Razor markup, passing the three methods below as
    /// the MudDialog title, content and action fragments so each one rerenders from the current
    /// field values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)BuildTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(5);
            stack.AddComponentParameter(6, "Icon", StarsIcon);
            stack.AddComponentParameter(7, "Color", Color.Warning);
            stack.CloseComponent();

            stack.OpenComponent<MudText>(8);
            stack.AddComponentParameter(9, "Typo", Typo.h6);
            stack.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, L["TheVip_DoiDiem_Title"].Value)));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // The error alert is emitted before the loading check, so an error raised during a save or
        // a load appears together with whatever else is rendered.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Error);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddComponentParameter(3, "Class", "mb-3");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert => alert.AddContent(5, _error)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(6);
            builder.AddComponentParameter(7, "Indeterminate", true);
            builder.AddComponentParameter(8, "Color", Color.Primary);
            builder.AddComponentParameter(9, "Class", "mb-3");
            builder.CloseComponent();
            // Returning here means the grid and its fields are not built at all while loading.
            return;
        }

        builder.OpenComponent<MudGrid>(10);
        builder.AddComponentParameter(11, "Spacing", 2);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildFields);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(3);
            item.AddComponentParameter(4, "Outlined", true);
            item.AddComponentParameter(5, "Class", "pa-3");
            item.AddComponentParameter(6, "Elevation", 0);
            item.AddAttribute(7, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(8);
                paper.AddComponentParameter(9, "Spacing", 1);
                paper.AddAttribute(10, "ChildContent", (RenderFragment)BuildCardInfo);
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(11);
        builder.AddComponentParameter(12, "xs", 12);
        builder.AddComponentParameter(13, "sm", 6);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudNumericField<double>>(15);
            item.AddComponentParameter(16, "Label", L["TheVip_DoiDiem_DiemQuyDoi"].Value);
            item.AddComponentParameter(17, "Variant", Variant.Outlined);
            item.AddComponentParameter(18, "Margin", Margin.Dense);
            item.AddComponentParameter(19, "Min", 0d);
            // Bounds the field to 0 through the total points; with a total of 400 the user cannot
            // step above 400.
            item.AddComponentParameter(20, "Max", _tongDiem);
            item.AddComponentParameter(21, "Format", "N0");
            item.AddComponentParameter(22, "HelperText", L["TheVip_DoiDiem_DiemQuyDoi_Helper"].Value);
            item.AddComponentParameter(23, "Value", _diemQuyDoi);
            // Writes the new value into the field before recalculating, so the remaining points
            // and money amount shown on the next render match what was typed.
            item.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<double>(this, (double value) =>
            {
                _diemQuyDoi = value;
                OnDiemQuyDoiChanged();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(25);
        builder.AddComponentParameter(26, "xs", 12);
        builder.AddComponentParameter(27, "sm", 6);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudNumericField<double>>(29);
            // Read-only display of the remaining points; it has no ValueChanged, so it only
            // reflects what RecalcDerivedValues last computed.
            item.AddComponentParameter(30, "Value", _diemConLai);
            item.AddComponentParameter(31, "Label", L["TheVip_DoiDiem_DiemConLai"].Value);
            item.AddComponentParameter(32, "Variant", Variant.Outlined);
            item.AddComponentParameter(33, "Margin", Margin.Dense);
            item.AddComponentParameter(34, "ReadOnly", true);
            item.AddComponentParameter(35, "Format", "N0");
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(36);
        builder.AddComponentParameter(37, "xs", 12);
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(39);
            item.AddComponentParameter(40, "Outlined", true);
            item.AddComponentParameter(41, "Class", "pa-3");
            item.AddComponentParameter(42, "Elevation", 0);
            item.AddAttribute(43, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(44);
                paper.AddComponentParameter(45, "Row", true);
                paper.AddComponentParameter(46, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(47, "Justify", Justify.SpaceBetween);
                paper.AddAttribute(48, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(49);
                    stack.AddComponentParameter(50, "Typo", Typo.subtitle2);
                    stack.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, L["TheVip_DoiDiem_SoTienQuyDoi"].Value)));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(53);
                    stack.AddComponentParameter(54, "Typo", Typo.h6);
                    stack.AddComponentParameter(55, "Color", Color.Success);
                    stack.AddAttribute(56, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenElement(57, "strong");
                        // Shown with the N0 format, which groups thousands and shows no decimals,
                        // matching the whole-unit rounding done in RecalcDerivedValues.
                        text.AddContent(58, _soTienQuyDoi.ToString("N0"));
                        text.AddMarkupContent(59, " ₫");
                        text.CloseElement();
                    }));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // The warning appears only when a positive amount exceeds the total; a zero amount
        // disables confirm without any warning.
        if (_tongDiem < _diemQuyDoi && _diemQuyDoi > 0)
        {
            builder.OpenComponent<MudItem>(60);
            builder.AddComponentParameter(61, "xs", 12);
            builder.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAlert>(63);
                item.AddComponentParameter(64, "Severity", Severity.Warning);
                item.AddComponentParameter(65, "Dense", true);
                item.AddAttribute(66, "ChildContent", (RenderFragment)(alert => alert.AddContent(67, L["TheVip_DoiDiem_KhongDuDiem"].Value)));
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private void BuildCardInfo(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 1);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(5);
            stack.AddComponentParameter(6, "Icon", CardIcon);
            stack.AddComponentParameter(7, "Size", Size.Small);
            stack.AddComponentParameter(8, "Color", Color.Primary);
            stack.CloseComponent();

            stack.OpenComponent<MudText>(9);
            stack.AddComponentParameter(10, "Typo", Typo.subtitle2);
            stack.AddComponentParameter(11, "Color", Color.Primary);
            stack.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, MaThe)));
            stack.CloseComponent();

            // A blank card name drops the whole dash-and-name text rather than leaving a dangling
            // dash.
            if (!string.IsNullOrWhiteSpace(TenThe))
            {
                stack.OpenComponent<MudText>(14);
                stack.AddComponentParameter(15, "Typo", Typo.body2);
                stack.AddComponentParameter(16, "Color", Color.Secondary);
                stack.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(18, "– ");
                    text.AddContent(19, TenThe);
                }));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(20);
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(21);
        builder.AddComponentParameter(22, "Spacing", 1);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(24);
            grid.AddComponentParameter(25, "xs", 6);
            grid.AddAttribute(26, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(27);
                item.AddComponentParameter(28, "Typo", Typo.button);
                item.AddComponentParameter(29, "Color", Color.Secondary);
                item.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, L["TheVip_DoiDiem_TongDiem"].Value)));
                item.CloseComponent();

                item.OpenComponent<MudText>(32);
                item.AddComponentParameter(33, "Typo", Typo.subtitle1);
                item.AddAttribute(34, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(35, "strong");
                    text.AddContent(36, _tongDiem.ToString("N0"));
                    text.CloseElement();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(37);
            grid.AddComponentParameter(38, "xs", 6);
            grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(40);
                item.AddComponentParameter(41, "Typo", Typo.button);
                item.AddComponentParameter(42, "Color", Color.Secondary);
                item.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddContent(44, L["TheVip_DoiDiem_HeSoQuyDoiTien"].Value)));
                item.CloseComponent();

                item.OpenComponent<MudText>(45);
                item.AddComponentParameter(46, "Typo", Typo.subtitle1);
                item.AddAttribute(47, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(48, "strong");
                    // Shown with four decimals, because the rate can be fractional even though the
                    // resulting money amount is rounded to whole units.
                    text.AddContent(49, _heSoQuyDoiTien.ToString("N4"));
                    text.CloseElement();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        // Cancel is disabled during a save so the dialog cannot be dismissed while the insert and
        // procedure call are still running.
        builder.AddComponentParameter(3, "Disabled", _saveBusy);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(5, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(6);
        builder.AddComponentParameter(7, "Variant", Variant.Filled);
        builder.AddComponentParameter(8, "Color", Color.Primary);
        builder.AddComponentParameter(9, "StartIcon", CheckIcon);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        // The same rule ConfirmAsync checks, plus the busy and loading flags. For example, with
        // 400 total points, 0 or 450 points to convert leaves confirm disabled, while 250 enables
        // it.
        builder.AddComponentParameter(11, "Disabled", _saveBusy || _loading || _tongDiem < _diemQuyDoi || _diemQuyDoi <= 0);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(button =>
        {
            if (_saveBusy)
            {
                button.OpenComponent<MudProgressCircular>(13);
                button.AddComponentParameter(14, "Size", Size.Small);
                button.AddComponentParameter(15, "Indeterminate", true);
                button.AddComponentParameter(16, "Class", "mr-2");
                button.CloseComponent();
            }
            button.AddContent(17, L["TheVip_DoiDiem_Confirm"].Value);
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // For example, 100 default plus 500 earned minus 200 used gives 400; the result can be
            // negative if used points exceed the other two, in which case every positive amount is
            // over the total.
            _tongDiem = SoDiemMacDinh + DiemTichLuy - DiemDaSuDung;
            // The money rate prefers HeSoQuyDoiTien and falls back to HeSoQuyDoiDiem only when
            // that is zero or negative.
            _heSoQuyDoiTien = HeSoQuyDoiTien > 0 ? HeSoQuyDoiTien : HeSoQuyDoiDiem;
            _diemQuyDoi = DiemQuyDoiMD > 0
                ? DiemQuyDoiMD
                : await LoadDiemQuyDoiMacDinhAsync();

            // Caps the starting amount at the total. With 400 total points and a default of 500,
            // the field starts at 400 and the remaining points start at 0.
            if (_diemQuyDoi > _tongDiem)
                _diemQuyDoi = _tongDiem;

            // Must run after the amount has been capped so the remaining points and money amount
            // shown first are based on the final starting value.
            RecalcDerivedValues();
        }
        catch (Exception ex)
        {
            // A failed lookup leaves _diemQuyDoi at its default of zero, so the form still renders
            // after the error but confirm stays disabled.
            _error = ex.Message;
        }
        finally
        {
            // Cleared in finally so the progress bar goes away whether initialisation succeeded or
            // threw.
            _loading = false;
        }
    }

    private async Task<double> LoadDiemQuyDoiMacDinhAsync()
    {
        // Opens its own connection for this single query and disposes of it when the method
        // returns.
        await using var conn = AppDb.CreateConnection("theVipDoiDiemLoadMD");
        await conn.OpenAsync();

        // TRY_CAST yields NULL for a stored value that is not numeric, and
        // QueryFirstOrDefaultAsync yields null when no row matches; both cases then fall back to
        // 200.
        var effect = await conn.QueryFirstOrDefaultAsync<double?>(
            "SELECT TRY_CAST(GiaTri AS FLOAT) FROM dbo.S00T_HeThong WHERE MaTS = 'DiemQuyDoi'");
        return effect ?? 200;
    }

    private void OnDiemQuyDoiChanged()
    {
        RecalcDerivedValues();
    }

    private void RecalcDerivedValues()
    {
        // Never below zero. For example, 400 total and 250 converted leaves 150; a typed 450 would
        // show 0 rather than -50.
        _diemConLai = Math.Max(0, _tongDiem - _diemQuyDoi);
        // The money amount is zero whenever the points to convert are not positive or exceed the
        // total, so an over-limit entry never shows a payable amount.
        var soTienQuyDoi = (_tongDiem >= _diemQuyDoi && _diemQuyDoi > 0)
            ? _diemQuyDoi * _heSoQuyDoiTien
            : 0;
        // Rounds half away from zero to whole units. For example, 250 points at a rate of 0.125
        // gives 31.25, which becomes 31; 100 points at 0.125 gives 12.5, which becomes 13.
        _soTienQuyDoi = Math.Round(soTienQuyDoi, 0, MidpointRounding.AwayFromZero);
    }

    private async Task ConfirmAsync()
    {
        // Repeats the confirm button's rule and also rejects a blank card code, so calling this
        // method outside the enabled button state writes nothing.
        if (string.IsNullOrWhiteSpace(MaThe) || _tongDiem < _diemQuyDoi || _diemQuyDoi <= 0)
            return;

        _saveBusy = true;
        // Clears any earlier message before trying again, so a failure that has since been
        // resolved does not stay on screen.
        _error = null;

        try
        {
            // The slip ID is "DoiDiem", then the card code, a dash and the local time down to the
            // second; the same value is written as both ID1 and ID2.
            var id = $"DoiDiem{MaThe}-{DateTime.Now:yyMMddHHmmss}";
            var ngay = DateTime.Now;
            // Captures the amount shown on screen, which RecalcDerivedValues has already rounded.
            var soTien = _soTienQuyDoi;

            // Uses a connection separate from the load query's, opened only for the two statements
            // below and disposed of when the try block exits.
            await using var conn = AppDb.CreateConnection("theVipDoiDiem");
            await conn.OpenAsync();

            // Tạo phiếu trả hàng khách dương (hình thức đổi điểm → tiền).
            await conn.ExecuteAsync("""
                INSERT INTO dbo.S04T_PhieuTraHangKH_INFO
                    (ID1, ID2, NgayLap, NgayHT, MaKH, TienThue, CK, TienCK, TienHang, TongTien, Huy, MaTheVip, KhoaSo)
                VALUES
                    (@id, @id, @ngay, @ngay, 'KhachLe', 0, 0, 0, @soTien, @soTien, 0, @maThe, 0)
                """,
                new { id, ngay, soTien, maThe = MaThe });
            // The card's used and remaining points take in the slip.
            await conn.ExecuteAsync("EXEC dbo.S07S_TinhDiemTheVip @maThe", new { maThe = MaThe });

            // Reached only after both the insert and the procedure call succeed, and the dialog is
            // closed only here.
            Snackbar.Add(L["TheVip_DoiDiem_Success"], Severity.Success);
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            // On failure the message is shown and the dialog stays open; because the finally
            // clears _saveBusy, the user can retry or cancel.
            _error = ex.Message;
        }
        finally
        {
            _saveBusy = false;
        }
    }

    /// <summary>
    /// Closes the dialog with a canceled result, so the caller can tell it apart from the Ok(true)
    /// returned after a save.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
