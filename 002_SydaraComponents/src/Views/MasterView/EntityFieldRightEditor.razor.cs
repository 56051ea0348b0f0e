/*
 * Renders an entity header form in two stacked parts, but only once both Schema and Model are set.
 * The first part is a responsive grid of field editors for RightColumns. The second is an outlined
 * panel that holds another grid for BottomColumns when that list has entries. Every editor shares
 * the same Model and Schema, gets a label resolved through FormI18n, and is disabled according to
 * IsColumnEditable, which ties the CK and TienCKMaster columns to ApTheoTyLeCkMaster. Field
 * changes are routed through OnEditorChangedAsync to FormChanged. Dropdown selections go directly
 * to the parent's DropdownOptionChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
/// Renders the document header: a grid of editors followed by an outlined panel with the bottom columns.
/// </summary>
public class EntityFieldRightEditor : ComponentBase
{
    /// <summary>
    /// Sequence numbers are fixed literals for each call site and repeat inside the loops. This
    /// lets the renderer match each repeated MudItem frame between renders, so keep them constant
    /// and don't compute them.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Nothing renders until Schema and Model are both non-null. The guard also means
        // IsColumnEditable never reads Columns from a null Schema in this component.
        if (Schema is not null && Model is not null)
        {
            __builder.OpenComponent<MudGrid>(0);
            __builder.AddComponentParameter(1, "Spacing", 2);
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                // Null entries are skipped. Each iteration gets a fresh col variable, so each
                // deferred child-content fragment keeps its own column even though it runs after
                // the loop has moved on.
                foreach (var col in RightColumns.Where(c => c is not null))
                {
                    var label = EntityFormColumns.ResolveFormFieldLabel(col, FormI18n);
                    // The xs value of 12 makes every field full width on small screens. From md
                    // upward the span comes from the column's layout; for example, 6 fits two
                    // fields per row in MudGrid's 12-unit grid.
                    var mdSpan = EntityFormLayout.GetMdSpan(col);
                    gridBuilder.OpenComponent<MudItem>(3);
                    gridBuilder.AddComponentParameter(4, "xs", 12);
                    gridBuilder.AddComponentParameter(5, "md", mdSpan);
                    gridBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.OpenComponent<EntityFieldEditor>(7);
                        itemBuilder.AddComponentParameter(8, "Column", col);
                        itemBuilder.AddComponentParameter(9, "Model", Model);
                        itemBuilder.AddComponentParameter(10, "Schema", Schema);
                        itemBuilder.AddComponentParameter(11, "Label", label);
                        itemBuilder.AddComponentParameter(12, "IsCreateMode", IsCreateMode);
                        // Disabled is the inverse of IsColumnEditable, so a column whose Editable
                        // flag is false is always disabled, whatever its name.
                        itemBuilder.AddComponentParameter(13, "Disabled", !IsColumnEditable(col));
                        itemBuilder.AddComponentParameter(14, "Required", col.Required);
                        itemBuilder.AddComponentParameter(15, "DropdownOptionChanged",
                            EventCallback.Factory.Create<(string, DropdownEditorOption)>(this, DropdownOptionChanged));
                        // The callback is created with this component as its receiver, so after
                        // OnEditorChangedAsync finishes, ComponentBase also re-renders this
                        // component.
                        itemBuilder.AddComponentParameter(16, "FieldChanged",
                            EventCallback.Factory.Create<string>(this, OnEditorChangedAsync));
                        itemBuilder.CloseComponent();
                    }));
                    gridBuilder.CloseComponent();
                }
            }));
            __builder.CloseComponent();

            // The outlined panel renders even when BottomColumns is empty. Only its inner grid is
            // conditional, so an empty bordered box still appears below the upper grid.
            __builder.OpenComponent<MudPaper>(17);
            __builder.AddComponentParameter(18, "Outlined", true);
            __builder.AddComponentParameter(19, "Class", "pa-3");
            __builder.AddAttribute(20, "ChildContent", (RenderFragment)(paperBuilder =>
            {
                if (BottomColumns.Count > 0)
                {
                    paperBuilder.OpenComponent<MudGrid>(21);
                    paperBuilder.AddComponentParameter(22, "Spacing", 2);
                    paperBuilder.AddAttribute(23, "ChildContent", (RenderFragment)(gridBuilder =>
                    {
                        foreach (var col in BottomColumns.Where(c => c is not null))
                        {
                            var mdSpan = EntityFormLayout.GetMdSpan(col);
                            gridBuilder.OpenComponent<MudItem>(24);
                            gridBuilder.AddComponentParameter(25, "xs", 12);
                            gridBuilder.AddComponentParameter(26, "md", mdSpan);
                            gridBuilder.AddAttribute(27, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                // Each bottom column shows either a full editor or a read-only
                                // caption with its value. The choice comes from
                                // ShouldRenderBottomAsEditor.
                                if (ShouldRenderBottomAsEditor(col))
                                {
                                    var label = EntityFormColumns.ResolveFormFieldLabel(col, FormI18n);
                                    itemBuilder.OpenComponent<EntityFieldEditor>(28);
                                    itemBuilder.AddComponentParameter(29, "Column", col);
                                    itemBuilder.AddComponentParameter(30, "Model", Model);
                                    itemBuilder.AddComponentParameter(31, "Schema", Schema);
                                    itemBuilder.AddComponentParameter(32, "Label", label);
                                    itemBuilder.AddComponentParameter(33, "IsCreateMode", IsCreateMode);
                                    itemBuilder.AddComponentParameter(34, "Disabled", !IsColumnEditable(col));
                                    itemBuilder.AddComponentParameter(35, "Required", col.Required);
                                    itemBuilder.AddComponentParameter(36, "DropdownOptionChanged",
                                        EventCallback.Factory.Create<(string, DropdownEditorOption)>(this, DropdownOptionChanged));
                                    itemBuilder.AddComponentParameter(37, "FieldChanged",
                                        EventCallback.Factory.Create<string>(this, OnEditorChangedAsync));
                                    itemBuilder.CloseComponent();
                                }
                                else
                                {
                                    // In the read-only form, the resolved label is a secondary
                                    // caption and the formatted value from GetDisplay appears
                                    // below it in body text.
                                    itemBuilder.OpenComponent<MudText>(38);
                                    itemBuilder.AddComponentParameter(39, "Typo", Typo.caption);
                                    itemBuilder.AddComponentParameter(40, "Class", "text-secondary");
                                    itemBuilder.AddAttribute(41, "ChildContent", (RenderFragment)(textBuilder =>
                                        textBuilder.AddContent(42, EntityFormColumns.ResolveFormFieldLabel(col, FormI18n))));
                                    itemBuilder.CloseComponent();

                                    itemBuilder.OpenComponent<MudText>(44);
                                    itemBuilder.AddComponentParameter(45, "Typo", Typo.body2);
                                    itemBuilder.AddAttribute(46, "ChildContent", (RenderFragment)(textBuilder =>
                                        textBuilder.AddContent(47, GetDisplay(col))));
                                    itemBuilder.CloseComponent();
                                }
                            }));
                            gridBuilder.CloseComponent();
                        }
                    }));
                    paperBuilder.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    ///     Header columns rendered in the upper grid.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<EntityColumn> RightColumns { get; set; } = [];

    /// <summary>
    ///     Header columns rendered in the outlined bottom panel.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<EntityColumn> BottomColumns { get; set; } = [];

    [Parameter]
    [EditorRequired]
    public EntitySchema Schema { get; set; }

    [Parameter]
    [EditorRequired]
    public EntityRow Model { get; set; } = new();

    [Parameter]
    public bool? ApTheoTyLeCkMaster { get; set; }

    [Parameter]
    public bool IsCreateMode { get; set; }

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
    /// Every embedded editor's change goes through this method. It forwards the changed column name
    /// to FormChanged without altering it.
    /// </summary>
    private Task OnEditorChangedAsync(string columnName) => NotifyFormChangedAsync(columnName);

    private Task NotifyFormChangedAsync(string columnName)
    {
        // When no parent handler is bound, a completed task is returned, so the editor's awaited
        // callback still completes.
        return FormChanged.HasDelegate ? FormChanged.InvokeAsync(columnName) : Task.CompletedTask;
    }

    /// <summary>
    /// The checks run in order. A column with Editable false gives false, and a schema without
    /// TienCKMaster gives true. CK gives true only when ApTheoTyLeCkMaster is exactly true;
    /// TienCKMaster gives the opposite; any other column gives true. For example, a null flag
    /// disables CK and enables TienCKMaster. Names are compared ignoring case.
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

    /// <summary>
    /// This returns true for every non-null column, so each bottom column that reaches it is
    /// rendered as an editor.
    /// </summary>
    private static bool ShouldRenderBottomAsEditor(EntityColumn column)
    {
        return column is not null;
    }

    /// <summary>
    /// The result is "-" when the column or Model is missing, or when the stored value is empty or
    /// whitespace. Otherwise the raw string is formatted with the column's Format and the current
    /// thread culture.
    /// </summary>
    private string GetDisplay(EntityColumn column)
    {
        if (column is null || Model is null)
        {
            return "-";
        }

        var raw = Model.GetValue(column.Name, "");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "-";
        }

        return Settings.EntityColumnFormat.FormatDisplay(raw, column, column.Format, CultureInfo.CurrentCulture);
    }
}
