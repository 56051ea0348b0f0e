/*
 * Renders the editor for a PDF totals section: pickers for layout and alignment, then one or two
 * labeled field lists depending on the layout. Picker changes are assigned straight onto the
 * Section instance and followed by OnChanged. Each list is handed to FieldBindingListEditor
 * together with the master schema's selectable fields and the same OnChanged callback. A layout of
 * TwoColumn, matched without regard to case, shows separate left and right lists; any other value,
 * null included, shows one list.
 */
using System;
using System.Collections.Generic;

using Sydara.Components.Shared;
using Sydara.Prints;
using Sydara.Schema;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public class TotalsEditor : ComponentBase
{
    [Parameter, EditorRequired] public PdfTemplateSection Section { get; set; } = null!;
    [Parameter] public EntitySchema? MasterSchema { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Reading this property creates and stores an empty list on Section when LeftFields is null,
    /// so merely rendering the two-column layout turns a null into an empty list on the model.
    /// </summary>
    private List<PdfFieldBinding> LeftTotalFields => Section.LeftFields ??= new List<PdfFieldBinding>();
    /// <summary>
    /// The right-hand list is Section.Fields, the same list the single-column layout edits; like
    /// the left list, it is created empty on first read if null.
    /// </summary>
    private List<PdfFieldBinding> RightTotalFields => Section.Fields ??= new List<PdfFieldBinding>();
    /// <summary>
    /// Recomputed from MasterSchema on every read, including once per field list, and MasterSchema
    /// may be null; the second argument is always null here.
    /// </summary>
    private IReadOnlyList<string> AvailableColumns => DesignerExportFieldCatalog.GetMasterSelectableFields(MasterSchema, null);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudStack>(0);
        __builder.AddComponentParameter(1, "Spacing", 2);
        __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderFields);
        __builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", "Layout");
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Value", Section.Layout);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { Section.Layout = value; await OnChanged.InvokeAsync(); }));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, "TwoColumn", "Two Column");
            AddSelectItem(items, "Single", "Single Column");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<string>>(6);
        builder.AddComponentParameter(7, "Label", "Alignment");
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Value", Section.Align);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { Section.Align = value; await OnChanged.InvokeAsync(); }));
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(items =>
        {
            AddSelectItem(items, "Left", "Left");
            AddSelectItem(items, "Center", "Center");
            AddSelectItem(items, "Right", "Right");
        }));
        builder.CloseComponent();

        if (string.Equals(Section.Layout, "TwoColumn", StringComparison.OrdinalIgnoreCase))
        {
            AddFieldList(builder, "Left Total Fields", LeftTotalFields);
            AddFieldList(builder, "Right Total Fields", RightTotalFields);
        }
        else
        {
            // Switching from TwoColumn to any other layout never clears LeftFields; those bindings
            // stay on the section but are no longer shown, while the right-hand fields remain
            // editable here.
            AddFieldList(builder, "Total Fields", RightTotalFields);
        }
    }

    /// <summary>
    /// Passes the list instance stored on Section rather than a copy, so any change the child makes
    /// to the list lands on the section model.
    /// </summary>
    private void AddFieldList(RenderTreeBuilder builder, string title, List<PdfFieldBinding> fields)
    {
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(content => content.AddContent(23, title)));
        builder.CloseComponent();

        builder.OpenComponent<FieldBindingListEditor>(24);
        builder.AddComponentParameter(25, "Fields", fields);
        builder.AddComponentParameter(26, "AvailableColumns", AvailableColumns);
        // Wraps this component's own OnChanged, so a change reported by the list editor reaches
        // the same parent callback that the pickers raise.
        builder.AddComponentParameter(27, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
        builder.CloseComponent();
    }

    private static void AddSelectItem(RenderTreeBuilder builder, string value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
        builder.CloseComponent();
    }
}
