/*
 * A MudBlazor dialog, built in code rather than markup, that creates a customer record quickly. On
 * initialization it fetches a generated walk-in customer code and shows a progress bar until that
 * finishes. The four text fields write into private fields through ValueChanged callbacks. Save
 * checks the name, regenerates the code if it is blank, resolves the "khachhang" schema, inserts
 * an EntityRow, and closes the dialog with a KhachHangQuickCreateResult. Any exception's message
 * appears in an alert above the form, and the _loading and _saveBusy flags disable the buttons
 * while work is running.
 */
using Sydara.Components.HoaDonLe;
using Sydara.Initialize;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components.Web;
using Sydara.Components.Shared.Charts;

namespace Sydara.Components.Shared.Dialogs;

public class KhachHangQuickCreateDialog : ComponentBase
{
    private const string EntityKey = "khachhang";

    /// <summary>
    /// Cascaded from the surrounding dialog; Cancel and Close on it end the dialog and pass the
    /// outcome back to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
    [Inject] private IEntityRepository Repository { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    private string _maKh = "";
    private string _tenKhV = "";
    private string _diaChi = "";
    private string _dienThoai = "";
    /// <summary>
    /// Starts true so the first render shows a progress bar instead of the fields; the finally
    /// block in OnInitializedAsync clears it whether code generation succeeded or failed.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// When not blank, this is shown as an error alert above the form; SaveAsync clears it at the
    /// start of each attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True only while the insert runs; it disables both buttons and shows a spinner in Save, so a
    /// second click cannot start a second insert.
    /// </summary>
    private bool _saveBusy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", MudBlazor.Severity.Error);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddComponentParameter(3, "Class", "mb-2");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, _error)));
            builder.CloseComponent();
        }

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(5);
            builder.AddComponentParameter(6, "Indeterminate", true);
            builder.AddComponentParameter(7, "Class", "mb-2");
            builder.CloseComponent();
            // Returning here hides the input fields until the generated code has loaded.
            return;
        }

        RenderTextField(builder, 8, L["KhachHang_QuickCreate_MaKH"].Value, _maKh, value => _maKh = value);
        RenderTextField(builder, 9, L["KhachHang_QuickCreate_TenKH_V"].Value, _tenKhV, value => _tenKhV = value);
        RenderTextField(builder, 10, L["KhachHang_QuickCreate_DiaChi"].Value, _diaChi, value => _diaChi = value);
        RenderTextField(builder, 11, L["KhachHang_QuickCreate_DienThoai"].Value, _dienThoai, value => _dienThoai = value);
    }

    /// <summary>
    /// The region gives each call its own sequence space, so every field can reuse the inner
    /// numbers 0–6 without confusing Blazor's diffing.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Class", "mb-2");
        builder.AddComponentParameter(5, "Value", value);
        // Creating the callback with this as receiver makes the component re-render after each
        // edit, while setValue stores the typed text.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(3, "Disabled", _saveBusy);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Shared_Button_Cancel"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        builder.AddComponentParameter(7, "Color", Color.Primary);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Save also stays disabled while loading, so it cannot run before the generated code
        // arrives.
        builder.AddComponentParameter(9, "Disabled", _saveBusy || _loading);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            if (_saveBusy)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Size", Size.Small);
                content.AddComponentParameter(2, "Indeterminate", true);
                content.AddComponentParameter(3, "Class", "mr-2");
                content.CloseComponent();
            }
            content.AddContent(4, L["Shared_Button_Save"].Value);
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _maKh = await HoaDonLeRepository.GenerateWalkInMaKhAsync(AppDb);
        }
        catch (Exception ex)
        {
            // If generation fails, the fields still render with an empty code, which SaveAsync
            // then tries to generate again.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private void Cancel() => MudDialog.Cancel();

    private async Task SaveAsync()
    {
        _error = null;
        var ten = _tenKhV.Trim();
        if (string.IsNullOrWhiteSpace(ten))
        {
            _error = L["KhachHang_QuickCreate_TenRequired"];
            return;
        }

        var maKh = _maKh.Trim();
        // A code that is blank here, because it was cleared or never generated, is replaced with a
        // fresh one; if that fails, the save stops before anything is inserted.
        if (string.IsNullOrWhiteSpace(maKh))
        {
            try
            {
                maKh = await HoaDonLeRepository.GenerateWalkInMaKhAsync(AppDb);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return;
            }
        }

        // This is set only after validation passes, so a validation error never shows the spinner.
        _saveBusy = true;
        try
        {
            var schema = await SchemaMenuRepository.ResolveEntitySchemaAsync(EntityKey);
            // The same trimmed name fills both TenKH_V and TenKH_E, and the flags are stored as
            // the strings "true" and "false".
            var row = new EntityRow
            {
                ["MaKH"] = maKh,
                ["TenKH_V"] = ten,
                ["TenKH_E"] = ten,
                ["DiaChi"] = _diaChi.Trim(),
                ["DienThoai"] = _dienThoai.Trim(),
                ["SuDung"] = "true",
                ["Huy"] = "false",
                ["IsKH"] = "true",
            };

            await Repository.InsertAsync(schema, row);
            // The result is built only after InsertAsync returns, so the caller receives values
            // only for a row that was actually inserted.
            var result = new KhachHangQuickCreateResult
            {
                MaKH = maKh,
                TenKH_V = ten,
                DiaChi = _diaChi.Trim(),
                DienThoai = _dienThoai.Trim(),
            };
            Snackbar.Add(L["HoaDonLe_CustomerCreated"], MudBlazor.Severity.Success);
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (Exception ex)
        {
            // If the schema lookup or the insert fails, the dialog stays open with the message
            // shown and the entered values kept, so the user can retry.
            _error = ex.Message;
        }
        finally
        {
            // This also runs after Close, and it re-enables the buttons when the dialog stays open
            // after an error.
            _saveBusy = false;
        }
    }
}
