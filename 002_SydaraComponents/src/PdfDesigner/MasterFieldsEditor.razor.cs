/*
 * Edits a PdfTemplateSection's layout and its left and right field lists, passing each list to a
 * FieldBindingListEditor. A layout select chooses between TwoColumn and Single, and the right list
 * is shown only for TwoColumn. Field choices come from DesignerExportFieldCatalog for the master
 * schema. Every change from the layout select or either child editor is reported through this
 * component's OnChanged.
 */
using Sydara.Components.Shared;
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public class MasterFieldsEditor
    : ComponentBase
{
    [Parameter, EditorRequired] public PdfTemplateSection Section { get; set; }
    [Parameter] public EntitySchema? MasterSchema { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Creates and stores an empty list on the section when none exists, so fields added by the
    /// child editor land in Section itself rather than in a throwaway list.
    /// </summary>
    private List<PdfFieldBinding> LeftFields
        => Section.LeftFields ??= [];

    /// <summary>
    /// Only evaluated when the right list renders, so a single-column section can keep a null
    /// RightFields.
    /// </summary>
    private List<PdfFieldBinding> RightFields
        => Section.RightFields ??= [];

    /// <summary>
    /// Recomputed on each access, once per rendered field list; a null MasterSchema is handed to
    /// the catalog as is.
    /// </summary>
    private IReadOnlyList<string> AvailableColumns
        => DesignerExportFieldCatalog.GetMasterSelectableFields(MasterSchema, null);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(3);
        builder.AddComponentParameter(4, "Label", "Layout");
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Value", Section.Layout);
        // Changing the layout raises OnChanged, as field-level changes do.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { Section.Layout = value; await OnChanged.InvokeAsync(); }));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, "TwoColumn", "Two Column");
            AddSelectItem(items, "Single", "Single Column");
        }));
        builder.CloseComponent();

        AddFieldList(builder, "Left Fields", LeftFields);

        // The comparison ignores case, so "twocolumn" also shows the right list; switching to
        // Single hides the right fields without clearing them.
        if (string.Equals(Section.Layout, "TwoColumn", StringComparison.OrdinalIgnoreCase))
        {
            AddFieldList(builder, "Right Fields", RightFields);
        }
    }

    private void AddFieldList(RenderTreeBuilder builder, string title, List<PdfFieldBinding> fields)
    {
        builder.OpenComponent<MudText>(19);
        builder.AddComponentParameter(20, "Typo", Typo.subtitle2);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, title)));
        builder.CloseComponent();

        builder.OpenComponent<FieldBindingListEditor>(24);
        builder.AddComponentParameter(25, "Fields", fields);
        builder.AddComponentParameter(26, "AvailableColumns", AvailableColumns);
        // Wraps the parent's callback so that child edits reach the parent as this component's own
        // OnChanged.
        builder.AddComponentParameter(27, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.CloseComponent();
    }

    private static void AddSelectItem(RenderTreeBuilder builder, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(9);
        builder.AddComponentParameter(10, "Value", value);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, text)));
        builder.CloseComponent();
    }
}
