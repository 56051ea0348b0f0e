using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Resources;

namespace Sydara.Components.Views.ListView;

/// <summary>
/// "Export" menu of a list: CSV of the current page and, when enabled, the Excel template
/// actions (filled export, blank template, template from the embedded seed, template designer),
/// with the progress of a running export.
/// </summary>
public sealed class ExcelExportActions : ComponentBase
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ShowReportTemplateActions { get; set; }
    [Parameter] public bool ReportTemplateExportDisabled { get; set; }
    [Parameter] public EventCallback OnReportTemplateFilledExport { get; set; }
    [Parameter] public EventCallback OnReportTemplateBlankDownload { get; set; }
    [Parameter] public EventCallback OnReportTemplateGenerateTemplate { get; set; }
    [Parameter] public EventCallback OnReportTemplateDesignExcel { get; set; }
    [Parameter] public EventCallback OnExportCurrentCsv { get; set; }
    [Parameter] public bool ShowProgress { get; set; }
    [Parameter] public double ProgressPercent { get; set; }
    [Parameter] public string? ProgressText { get; set; }

    /// <summary>
    /// An item whose callback has no handler is shown but disabled. Each call reuses sequence
    /// numbers 0–4, so calls must sit inside a region.
    /// </summary>
    private void Item(RenderTreeBuilder b, string text, string icon, EventCallback callback, bool disabled = false)
    {
        b.OpenComponent<MudMenuItem>(0);
        b.AddComponentParameter(1, "Icon", icon);
        b.AddComponentParameter(2, "Disabled", disabled || !callback.HasDelegate);
        // This wraps the untyped callback into the MouseEventArgs callback that OnClick expects.
        // With this component as receiver, the component re-renders after the handler runs.
        b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => callback.InvokeAsync()));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudMenu>(0);
        builder.AddComponentParameter(1, "Label", (string)L["Shared_Button_Export"]);
        builder.AddComponentParameter(2, "StartIcon", Icons.Material.Filled.FileDownload);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        // The whole menu is locked while an export shows progress, so a second export cannot start
        // over a running one.
        builder.AddComponentParameter(4, "Disabled", Disabled || ShowProgress);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(m =>
        {
            // The region gives the items their own sequence scope, so adding or dropping the
            // template items does not clash with the CSV item.
            m.OpenRegion(0);
            Item(m, L["ExcelExport_Menu_Csv"], Icons.Material.Filled.TableView, OnExportCurrentCsv);
            if (ShowReportTemplateActions)
            {
                // Only the filled export also obeys ReportTemplateExportDisabled; the other
                // template actions are disabled only when unbound.
                Item(m, L["ExcelExport_Menu_FilledExcel"], Icons.Material.Filled.GridOn, OnReportTemplateFilledExport, ReportTemplateExportDisabled);
                Item(m, L["ExcelExport_Menu_BlankTemplate"], Icons.Material.Filled.Description, OnReportTemplateBlankDownload);
                Item(m, L["ExcelExport_Menu_GenerateTemplate"], Icons.Material.Filled.AutoFixHigh, OnReportTemplateGenerateTemplate);
                Item(m, L["ExcelExport_Menu_TemplateDesigner"], Icons.Material.Filled.DesignServices, OnReportTemplateDesignExcel);
            }
            m.CloseRegion();
        }));
        builder.CloseComponent();

        // Sequence numbers continue from 6, after the menu's 0–5, because the progress block is
        // rendered conditionally at this level.
        if (!ShowProgress) return;
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "min-width:180px");
        builder.OpenComponent<MudProgressLinear>(8);
        builder.AddComponentParameter(9, "Value", ProgressPercent);
        // A percent of zero or less shows a moving indeterminate bar instead of an empty one.
        builder.AddComponentParameter(10, "Indeterminate", ProgressPercent <= 0);
        builder.AddComponentParameter(11, "Color", Color.Primary);
        builder.CloseComponent();
        builder.OpenComponent<MudText>(12);
        builder.AddComponentParameter(13, "Typo", Typo.caption);
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(c => c.AddContent(0, ProgressText)));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
