/*
 * Renders a MudBlazor dialog by hand that lets the user pick one report template from Options and
 * returns its ID to whoever opened it. OnParametersSet preselects the first option when nothing is
 * chosen yet. The dropdown's ValueChanged callback writes back into _selectedId, which also
 * decides on each render whether the OK button is enabled. Cancel dismisses the dialog as
 * canceled, while Ok closes it with the chosen long ID as the result data. All visible text comes
 * from the injected localizer.
 */
using Sydara.Prints;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared.Dialogs;

public class ExcelTemplatePickDialog : ComponentBase
{
    /// <summary>Current dialog instance.</summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>Display rows for the dropdown.</summary>
    [Parameter]
    public IReadOnlyList<SysReportSummary> Options { get; set; } = Array.Empty<SysReportSummary>();

    /// <summary>
    /// The ID of the chosen template, where zero or less means nothing is chosen. It starts at 0
    /// and stays there when Options is empty.
    /// </summary>
    private long _selectedId;

    /// <summary>
    /// Sequence numbers are constants tied to code position, so the loop below reuses 17 to 20 for
    /// every row. This is the form Blazor's diffing expects inside loops.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddAttribute(3, "Typo", Typo.body2);
            content.AddAttribute(4, "Class", "mb-3");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                text.AddContent(6, L["ExcelExport_SelectTemplateHint"].Value)));
            content.CloseComponent();

            content.OpenComponent<MudSelect<long>>(8);
            content.AddAttribute(9, "Label", L["ExcelExport_SelectTemplateLabel"].Value);
            content.AddAttribute(10, "Variant", Variant.Outlined);
            content.AddAttribute(11, "AnchorOrigin", Origin.BottomCenter);
            content.AddAttribute(12, "Dense", true);
            content.AddAttribute(13, "Class", "mud-width-full");
            content.AddAttribute(14, "Value", _selectedId);
            // Creating the callback with this as receiver makes the component re-render after the
            // assignment, so the OK button's Disabled value is recomputed from the new selection.
            content.AddAttribute(15, "ValueChanged",
                EventCallback.Factory.Create<long>(this, value => _selectedId = value));
            content.AddAttribute(16, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var r in Options)
                {
                    items.OpenComponent<MudSelectItem<long>>(17);
                    items.AddAttribute(18, "Value", r.ID);
                    items.AddAttribute(19, "ChildContent", (RenderFragment)(item =>
                        item.AddContent(20, FormatRow(r))));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(21, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(22);
            actions.AddAttribute(23, "Variant", Variant.Text);
            actions.AddAttribute(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
                text.AddContent(26, L["Shared_Button_Cancel"].Value)));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(28);
            actions.AddAttribute(29, "Variant", Variant.Filled);
            actions.AddAttribute(30, "Color", Color.Primary);
            actions.AddAttribute(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ok));
            // OK stays disabled while no positive ID is chosen, for example when Options is empty
            // and _selectedId is still 0.
            actions.AddAttribute(32, "Disabled", _selectedId <= 0);
            actions.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
                text.AddContent(34, L["Shared_Button_OK"].Value)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // This only assigns while nothing is chosen, so a user's pick survives later parameter
        // updates. With Options holding IDs 7 and 9, the first render selects 7.
        if (_selectedId <= 0 && Options is { Count: > 0 })
        {
            _selectedId = Options[0].ID;
        }
    }

    /// <summary>
    /// Picks a label by fallback: title "Sales" with file "sales.xlsx" gives "Sales — sales.xlsx",
    /// a blank title gives "sales.xlsx", and both blank gives "#42" for ID 42.
    /// </summary>
    private static string FormatRow(SysReportSummary r)
    {
        var title = (r.TenReport_V ?? "").Trim();
        var file = (r.FileReport ?? "").Trim();
        if (title.Length > 0 && file.Length > 0)
        {
            return $"{title} — {file}";
        }

        if (title.Length > 0)
        {
            return title;
        }

        if (file.Length > 0)
        {
            return file;
        }

        return $"#{r.ID}";
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// The caller receives the selected long ID as the data of an Ok dialog result.
    /// </summary>
    private void Ok() => MudDialog.Close(DialogResult.Ok(_selectedId));
}
