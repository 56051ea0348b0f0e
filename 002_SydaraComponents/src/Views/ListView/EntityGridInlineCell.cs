using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Sydara.Schema;

namespace Sydara.Components.Views.ListView;

/// <summary>
/// One grid cell: shows <see cref="ChildContent"/>, and while <see cref="Grid"/> edits this cell,
/// an editor (switch, number or text) whose changes go through the grid's inline handlers.
/// </summary>
public sealed class EntityGridInlineCell : ComponentBase
{
    [Parameter] public EntityGrid Grid { get; set; } = default!;
    [Parameter] public EntityRow Row { get; set; } = default!;
    [Parameter] public EntityColumn Column { get; set; } = default!;
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // In display mode, a double-click or touch end only reports to the grid, which decides
        // whether this cell starts editing.
        if (!Grid.IsEditing(Row, Column))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Grid.CellDisplayClass(Column));
            // Callbacks created with Grid as receiver re-render the grid after the handler. The
            // number and text ValueChanged callbacks below use this cell instead.
            builder.AddAttribute(2, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(Grid, () => Grid.OnDisplayCellDoubleClick(Row, Column)));
            builder.AddAttribute(3, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(Grid, e => Grid.OnDisplayCellTouch(e, Row, Column)));
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
            return;
        }

        // Only the number and text editors get blur. The switch commits each change through
        // OnInlineBoolChangedAsync.
        var blur = EventCallback.Factory.Create<FocusEventArgs>(Grid, () => Grid.OnInlineCellBlurAsync(Row, Column));
        if (EntityFormColumns.IsBoolColumn(Column))
        {
            // Each editor has its own sequence range (10, 20, 30), so changing editor type
            // replaces the component instead of matching it by position.
            builder.OpenComponent<MudSwitch<bool>>(10);
            builder.AddComponentParameter(11, "Value", Row.GetBool(Column.Name));
            builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<bool>(Grid, v => Grid.OnInlineBoolChangedAsync(Row, Column, v)));
            builder.AddComponentParameter(13, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (EntityGrid.IsNumberEditor(Column))
        {
            builder.OpenComponent<MudNumericField<decimal?>>(20);
            builder.AddComponentParameter(21, "Value", Row.GetDecimal(Column.Name));
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => Grid.OnInlineNumberChanged(Row, Column, v)));
            builder.AddComponentParameter(23, "OnBlur", blur);
            // The field takes focus as soon as the cell enters edit mode, so typing starts at once
            // and the blur callback fires when the user leaves.
            builder.AddComponentParameter(24, "AutoFocus", true);
            builder.AddComponentParameter(25, "Margin", Margin.Dense);
            builder.AddComponentParameter(26, "HideSpinButtons", true);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(30);
            builder.AddComponentParameter(31, "Value", Row.GetValue(Column.Name, ""));
            builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Grid.OnInlineTextChanged(Row, Column, v)));
            builder.AddComponentParameter(33, "OnBlur", blur);
            builder.AddComponentParameter(34, "AutoFocus", true);
            builder.AddComponentParameter(35, "Margin", Margin.Dense);
            // Immediate sends each keystroke to OnInlineTextChanged instead of only on blur.
            builder.AddComponentParameter(36, "Immediate", true);
            builder.CloseComponent();
        }
    }
}
