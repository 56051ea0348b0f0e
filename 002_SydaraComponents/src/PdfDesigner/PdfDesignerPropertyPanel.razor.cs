/*
 * Shows the editor for the selected PDF template section, chosen by the section's Type string,
 * under a heading with the type's display name. Each editor gets the section, the master or detail
 * schema where it needs one, and a change callback forwarded to the parent. With no section
 * selected, only a hint is shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Prints;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Components.PdfDesigner;

public class PdfDesignerPropertyPanel : ComponentBase
{
    [Parameter]
    public PdfTemplateSection? Section { get; set; }

    [Parameter]
    public EntitySchema? MasterSchema { get; set; }

    [Parameter]
    public EntitySchema? DetailSchema { get; set; }

    /// <summary>
    /// Raised when a hosted editor reports a change. This panel keeps no section state of its own.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-3");
        builder.AddComponentParameter(3, "Style", "min-height:400px");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // With nothing selected only the hint is drawn, and the early return keeps the heading and
        // the editor out.
        if (Section is null)
        {
            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Typo", Typo.body2);
            builder.AddComponentParameter(7, "Color", Color.Secondary);
            builder.AddComponentParameter(8, "ChildContent",
                (RenderFragment)(hint => hint.AddContent(9, L["PdfDesigner_PropertyPanel_SelectSection"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(12, "Class", "mb-2");
        builder.AddComponentParameter(13, "ChildContent",
            (RenderFragment)(title => title.AddContent(14, PdfSectionTypes.DisplayName(Section.Type))));
        builder.CloseComponent();

        // Types not listed here render only the heading. Title and Text share one editor, and
        // Title, Text, Separator and CurrentTime pass no schema. Start sequences step by four
        // because RenderEditor uses sequence through sequence + 3; for example, CompanyHeader
        // takes 15 to 18, so Title starts at 19.
        switch (Section.Type)
        {
            case "CompanyHeader":
                RenderEditor<CompanyHeaderEditor>(builder, 15, "MasterSchema", MasterSchema);
                break;
            case "Title":
                RenderEditor<TextSectionEditor>(builder, 19);
                break;
            case "MasterFields":
                RenderEditor<MasterFieldsEditor>(builder, 23, "MasterSchema", MasterSchema);
                break;
            case "DetailTable":
                RenderEditor<DetailTableEditor>(builder, 27, "DetailSchema", DetailSchema);
                break;
            case "Totals":
                RenderEditor<TotalsEditor>(builder, 31, "MasterSchema", MasterSchema);
                break;
            case "Signatures":
                RenderEditor<SignaturesEditor>(builder, 35, "MasterSchema", MasterSchema);
                break;
            case "Text":
                RenderEditor<TextSectionEditor>(builder, 39);
                break;
            case "Separator":
                RenderEditor<SeparatorEditor>(builder, 43);
                break;
            case "CurrentTime":
                RenderEditor<CurrentTimeEditor>(builder, 47);
                break;
        }
    }

    /// <summary>
    /// Emits one editor with Section and OnChanged, and adds a schema parameter under the given
    /// name only when a name is passed. Without one, sequence + 2 is left unused, which is allowed
    /// because sequence numbers only need to increase.
    /// </summary>
    private void RenderEditor<TEditor>(RenderTreeBuilder builder, int sequence, string? schemaParameter = null, EntitySchema? schema = null)
        where TEditor : IComponent
    {
        builder.OpenComponent<TEditor>(sequence);
        builder.AddComponentParameter(sequence + 1, "Section", Section);
        if (schemaParameter is not null)
            builder.AddComponentParameter(sequence + 2, schemaParameter, schema);
        builder.AddComponentParameter(sequence + 3, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.CloseComponent();
    }
}
