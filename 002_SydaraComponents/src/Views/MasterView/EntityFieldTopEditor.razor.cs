/*
 * Renders editors for the header columns in Columns, either as one grid or as one grid per form
 * section, and renders nothing when the list is null or empty. Section grouping comes from
 * EntityFormLayout.GroupFormColumns, and a heading appears only for sections with a name. Each
 * editor is bound to the shared Model and Schema, is labelled through FormI18n, and is disabled
 * according to IsColumnEditable, which ties the CK and TienCKMaster columns to ApTheoTyLeCkMaster.
 * Field changes return through OnEditorChangedAsync to FormChanged, while dropdown selections go
 * straight to DropdownOptionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Schema;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;

/// <summary>
///     Renders editable header columns in a grid, optionally grouped by form section,
///     and fires callbacks when any editor changes.
/// </summary>
public class EntityFieldTopEditor : ComponentBase
{
    /// <summary>
    /// Only Columns is checked here. IsColumnEditable reads Schema.Columns for every rendered
    /// column, so Schema must be set whenever Columns has entries.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Columns is { Count: > 0 })
        {
            if (GroupByFormGroup)
            {
                // Each block gets an optional heading and its own grid. Sections therefore stack
                // vertically in the order that GroupFormColumns returns them.
                foreach (var block in GetGroupedColumns())
                {
                    // A section whose name is blank or whitespace gets no heading, but its columns
                    // still render in their own grid.
                    if (!string.IsNullOrWhiteSpace(block.Section))
                    {
                        __builder.OpenComponent<MudText>(0);
                        __builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
                        __builder.AddComponentParameter(2, "Class", "mb-2 mt-2 mud-text-secondary");
                        __builder.AddAttribute(3, "ChildContent", (RenderFragment)(textBuilder =>
                            textBuilder.AddContent(4, block.Section)));
                        __builder.CloseComponent();
                    }

                    __builder.OpenComponent<MudGrid>(5);
                    __builder.AddComponentParameter(6, "Spacing", 2);
                    __builder.AddComponentParameter(7, "Class", "mb-2");
                    __builder.AddAttribute(8, "ChildContent", (RenderFragment)(gridBuilder =>
                    {
                        // Each iteration gets a fresh col variable, so the fragment rendered later
                        // for this item still sees the matching column.
                        foreach (var col in block.Columns)
                        {
                            var label = EntityFormColumns.ResolveFormFieldLabel(col, FormI18n);
                            gridBuilder.OpenComponent<MudItem>(9);
                            // This layout is fixed for every column: full width below sm, then two
                            // fields per row from sm upward (6 of 12 units). No per-column span is
                            // used here.
                            gridBuilder.AddComponentParameter(10, "xs", 12);
                            gridBuilder.AddComponentParameter(11, "sm", 6);
                            gridBuilder.AddComponentParameter(12, "md", 6);
                            gridBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                itemBuilder.OpenComponent<EntityFieldEditor>(14);
                                itemBuilder.AddComponentParameter(15, "Column", col);
                                itemBuilder.AddComponentParameter(16, "Model", Model);
                                itemBuilder.AddComponentParameter(17, "Schema", Schema);
                                itemBuilder.AddComponentParameter(18, "Label", label);
                                itemBuilder.AddComponentParameter(19, "IsCreateMode", IsCreateMode);
                                itemBuilder.AddComponentParameter(20, "Disabled", !IsColumnEditable(col));
                                itemBuilder.AddComponentParameter(21, "Required", col.Required);
                                itemBuilder.AddComponentParameter(22, "DropdownOptionChanged",
                                    EventCallback.Factory.Create<(string, DropdownEditorOption)>(this, DropdownOptionChanged));
                                // Because this component is the receiver, ComponentBase re-renders
                                // it after OnEditorChangedAsync runs. FormChanged then tells the
                                // parent which column changed.
                                itemBuilder.AddComponentParameter(23, "FieldChanged",
                                    EventCallback.Factory.Create<string>(this, OnEditorChangedAsync));
                                itemBuilder.CloseComponent();
                            }));
                            gridBuilder.CloseComponent();
                        }
                    }));
                    __builder.CloseComponent();
                }
            }
            else
            {
                // The ungrouped path builds one grid with the same cell sizes and editor
                // parameters as the grouped path. A change to the editor parameters has to be made
                // in both places.
                __builder.OpenComponent<MudGrid>(24);
                __builder.AddComponentParameter(25, "Spacing", 2);
                __builder.AddAttribute(26, "ChildContent", (RenderFragment)(gridBuilder =>
                {
                    foreach (var col in Columns)
                    {
                        var label = EntityFormColumns.ResolveFormFieldLabel(col, FormI18n);
                        gridBuilder.OpenComponent<MudItem>(27);
                        gridBuilder.AddComponentParameter(28, "xs", 12);
                        gridBuilder.AddComponentParameter(29, "sm", 6);
                        gridBuilder.AddComponentParameter(30, "md", 6);
                        gridBuilder.AddAttribute(31, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenComponent<EntityFieldEditor>(32);
                            itemBuilder.AddComponentParameter(33, "Column", col);
                            itemBuilder.AddComponentParameter(34, "Model", Model);
                            itemBuilder.AddComponentParameter(35, "Schema", Schema);
                            itemBuilder.AddComponentParameter(36, "Label", label);
                            itemBuilder.AddComponentParameter(37, "IsCreateMode", IsCreateMode);
                            itemBuilder.AddComponentParameter(38, "Disabled", !IsColumnEditable(col));
                            itemBuilder.AddComponentParameter(39, "Required", col.Required);
                            itemBuilder.AddComponentParameter(40, "DropdownOptionChanged",
                                EventCallback.Factory.Create<(string, DropdownEditorOption)>(this, DropdownOptionChanged));
                            itemBuilder.AddComponentParameter(41, "FieldChanged",
                                EventCallback.Factory.Create<string>(this, OnEditorChangedAsync));
                            itemBuilder.CloseComponent();
                        }));
                        gridBuilder.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }
        }
    }

    [Parameter]
    [EditorRequired]
    public EntitySchema Schema { get; set; }

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<EntityColumn> Columns { get; set; } = [];

    [Parameter]
    [EditorRequired]
    public EntityRow Model { get; set; } = new();

    [Parameter]
    public bool? ApTheoTyLeCkMaster { get; set; }

    [Parameter]
    public bool IsCreateMode { get; set; }

    [Parameter]
    public bool GroupByFormGroup { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, ColumnDisplayMetadata> FormI18n { get; set; } =
        new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    [Parameter]
    public EventCallback<(string EditorField, DropdownEditorOption Option)> DropdownOptionChanged { get; set; }

    [Parameter]
    public EventCallback<DropdownEditRequest> DropdownEditRequested { get; set; }

    /// <summary>
    ///     Fires when any embedded FormField changes. Use the argument to refresh derived UI.
    /// </summary>
    [Parameter]
    public EventCallback<string> FormChanged { get; set; }

    /// <summary>
    /// Every editor's change goes through this method to FormChanged, passing along the changed
    /// column name.
    /// </summary>
    private Task OnEditorChangedAsync(string columnName) => NotifyFormChangedAsync(columnName);

    /// <summary>
    /// The grouping is fully delegated to GroupFormColumns. This method runs once per render
    /// whenever GroupByFormGroup is true.
    /// </summary>
    private IReadOnlyList<(string Section, List<EntityColumn> Columns)> GetGroupedColumns()
    {
        return EntityFormLayout.GroupFormColumns(Columns);
    }

    private Task NotifyFormChangedAsync(string columnName)
    {
        // With no handler bound, this returns a completed task so that the editor's awaited
        // callback can still finish.
        return FormChanged.HasDelegate ? FormChanged.InvokeAsync(columnName) : Task.CompletedTask;
    }

    /// <summary>
    /// A column with Editable false gives false. If the schema lacks TienCKMaster, the result is
    /// true. CK is editable only when ApTheoTyLeCkMaster is exactly true, and TienCKMaster only
    /// when it is not true. For example, a flag of false or null enables TienCKMaster and disables
    /// CK.
    /// </summary>
    private bool IsColumnEditable(EntityColumn column)
    {
        if (!column.Editable)
        {
            return false;
        }

        // When the schema has a master discount amount, only one of the percentage/amount pair is editable.
        if (!Schema.Columns.Any(c => c.Name.Equals("TienCKMaster", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (column.Name.Equals("CK", StringComparison.OrdinalIgnoreCase))
        {
            return ApTheoTyLeCkMaster == true;
        }

        return column.Name.Equals("TienCKMaster", StringComparison.OrdinalIgnoreCase)
            ? ApTheoTyLeCkMaster != true
            : true;
    }
}
