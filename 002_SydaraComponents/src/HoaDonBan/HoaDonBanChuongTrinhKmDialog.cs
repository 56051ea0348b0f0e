/*
 * Dialog that lists the promotion programs available for a customer and invoice date and returns
 * the one the user clicks. OnInitializedAsync fetches the list once from the promotion service,
 * using the given date or now and a language code taken from the current UI culture, and keeps
 * either the items or an error message. The render methods branch on _loading, _error and _items
 * to show a progress bar, an alert, an empty notice or one button per program. Clicking a button
 * closes the dialog with that program as an Ok result; the Cancel button closes it as cancelled.
 */
using Sydara.BanHang;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HoaDonBan;

/// <summary>
/// Pick chương trình khuyến mãi với điều kiện ngày / mã khách — truyền ngày lập và mã KH từ form sửa master.
/// </summary>
public class HoaDonBanChuongTrinhKmDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host; Pick and Cancel close the dialog through it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Passed unchanged to FetchProgramsAsync and may be null or blank.
    /// </summary>
    [Parameter]
    public string? MaKh { get; set; }

    /// <summary>Ngày lập HĐ trên form (mặc định là ngày hiện tại).</summary>
    [Parameter]
    public DateTime? NgayLap { get; set; }

    [Inject]
    private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;

    [Inject]
    private IHoaDonBanPromotionService PromotionService { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before the fetch completes, shows the
    /// progress bar.
    /// </summary>
    private bool _loading = true;
    private string? _error;
    private List<ChuongTrinhKhuyenMaiPick> _items = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Content and actions are built by separate methods that MudDialog renders in its own
        // sections.
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddComponentParameter(40, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        // While loading, _items is still empty but the empty-notice check requires loading to be
        // over, so the code falls through and renders an empty list under the progress bar.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Class", "mb-2");
            builder.CloseComponent();
        }

        // An error ends rendering here, so neither the empty notice nor the list appears alongside
        // it.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddComponentParameter(6, "Severity", Severity.Error);
            builder.AddComponentParameter(7, "Dense", true);
            builder.AddComponentParameter(8, "Class", "mb-2");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(alert => alert.AddContent(10, _error)));
            builder.CloseComponent();
            return;
        }

        // The empty notice appears only once loading has finished with no programs.
        if (!_loading && _items.Count == 0)
        {
            builder.OpenComponent<MudText>(11);
            builder.AddComponentParameter(12, "Typo", Typo.body2);
            builder.AddComponentParameter(13, "ChildContent",
                (RenderFragment)(text => text.AddContent(14, L["HoaDonBan_CTKM_Empty"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(15);
        builder.AddComponentParameter(16, "Spacing", 1);
        builder.AddComponentParameter(17, "Class", "overflow-auto");
        // The max height combined with overflow-auto keeps long lists scrolling inside the dialog.
        builder.AddComponentParameter(18, "Style", "max-height:360px;");
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)BuildProgramList);
        builder.CloseComponent();
    }

    private void BuildProgramList(RenderTreeBuilder builder)
    {
        foreach (var item in _items)
        {
            // Each button's click lambda captures this local, so every button picks its own
            // program.
            var pick = item;
            // Label falls back to Id1 when TenKmV is blank.
            var label = !string.IsNullOrWhiteSpace(pick.TenKmV) ? pick.TenKmV : pick.Id1;
            // Joins only non-blank parts: Id2 "A" with LoaiKMai "B" gives "A · B", "A" with a
            // blank LoaiKMai gives "A", and two blanks give an empty string, which skips the
            // caption below.
            var sub = string.Join(" · ",
                new[] { pick.Id2, pick.LoaiKMai }.Where(s => !string.IsNullOrWhiteSpace(s)));

            builder.OpenComponent<MudButton>(20);
            builder.AddComponentParameter(21, "Variant", Variant.Outlined);
            builder.AddComponentParameter(22, "Color", Color.Primary);
            builder.AddComponentParameter(23, "FullWidth", true);
            builder.AddComponentParameter(24, "Class", "justify-start text-start");
            builder.AddComponentParameter(25, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(pick)));
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<MudStack>(27);
                button.AddComponentParameter(28, "Spacing", 0);
                button.AddComponentParameter(29, "AlignItems", (AlignItems?)AlignItems.Start);
                button.AddComponentParameter(30, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(31);
                    stack.AddComponentParameter(32, "Typo", Typo.subtitle2);
                    stack.AddComponentParameter(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, label)));
                    stack.CloseComponent();

                    if (!string.IsNullOrWhiteSpace(sub))
                    {
                        stack.OpenComponent<MudText>(35);
                        stack.AddComponentParameter(36, "Typo", Typo.caption);
                        stack.AddComponentParameter(37, "Color", Color.Secondary);
                        stack.AddComponentParameter(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, sub)));
                        stack.CloseComponent();
                    }
                }));
                button.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(41);
        builder.AddComponentParameter(42, "Variant", Variant.Text);
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(44, "ChildContent",
            (RenderFragment)(text => text.AddContent(45, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Without a NgayLap parameter the current local time is used.
            var nl = NgayLap ?? DateTime.Now;
            var ui = UiLang();
            var rows = await PromotionService.FetchProgramsAsync(nl, MaKh, ui);
            // Copied into a List so the render code can read Count.
            _items = rows.ToList();
        }
        catch (Exception ex)
        {
            // Only the message is kept for the alert; the list stays empty.
            _error = ex.Message;
        }
        finally
        {
            // Cleared after both success and failure, so the progress bar never stays once the
            // fetch ends.
            _loading = false;
        }
    }

    /// <summary>
    /// Any culture whose name starts with "vi" maps to "v"; others pass their two-letter ISO code,
    /// so en-US gives "en".
    /// </summary>
    private static string UiLang() =>
        System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("vi", StringComparison.OrdinalIgnoreCase)
            ? "v"
            : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "v";

    /// <summary>
    /// The chosen program becomes the Ok result's data.
    /// </summary>
    private void Pick(ChuongTrinhKhuyenMaiPick pick) => MudDialog.Close(DialogResult.Ok(pick));

    /// <summary>
    /// Closes the dialog as cancelled, with no program chosen.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
