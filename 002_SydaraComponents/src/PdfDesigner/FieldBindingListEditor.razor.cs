/*
 * Renders an editable list of PdfFieldBinding entries, building MudBlazor components in code. Each
 * binding gets two rows: one with label, field and format inputs and a delete button, and one with
 * bold, italic and QR switches; an Add Field button follows the list. Every edit writes directly
 * into the binding objects inside the caller's Fields list and then raises OnChanged, so the
 * parent owns the data and learns of changes only through that callback. When AvailableColumns is
 * empty, the field name is typed freely instead of chosen from a list.
 */
using Sydara.Prints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public class FieldBindingListEditor
    : ComponentBase
{
    /// <summary>
    /// Held by reference, so adding, removing and editing here change the parent's list itself; the
    /// component keeps no copy of its own.
    /// </summary>
    [Parameter, EditorRequired] public List<PdfFieldBinding> Fields { get; set; } = [];
    /// <summary>
    /// Raised with no arguments after each mutation, so the parent must read Fields again to see
    /// what changed.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public IReadOnlyList<string> AvailableColumns { get; set; } = [];

    private async Task AddField()
    {
        // The new binding starts with PdfFieldBinding's defaults and is appended at the end, so
        // earlier indices captured by delete buttons still point at the same entries.
        Fields.Add(new PdfFieldBinding());
        await OnChanged.InvokeAsync();
    }

    private async Task RemoveField(int index)
    {
        // An out-of-range index is ignored and raises no OnChanged; for example, index 3 when only
        // 3 fields remain removes nothing.
        if (index >= 0 && index < Fields.Count)
        {
            Fields.RemoveAt(index);
            await OnChanged.InvokeAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 1);
        // The rows are emitted by a separate method so that the whole list renders as the
        // MudStack's child content.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderFields);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        for (var i = 0; i < Fields.Count; i++)
        {
            // Copies the loop counter because a for-loop variable is shared across iterations;
            // without the copy, every delete button would capture the final i, equal to
            // Fields.Count, and RemoveField would ignore it.
            var index = i;
            var binding = Fields[index];

            // The same sequence numbers repeat on every iteration, as Blazor's diffing expects for
            // code inside a loop.
            builder.OpenComponent<MudStack>(3);
            builder.AddComponentParameter(4, "Row", true);
            builder.AddComponentParameter(5, "Spacing", 1);
            builder.AddComponentParameter(6, "AlignItems", (AlignItems?)AlignItems.Center);
            // The fragment runs later, when the MudStack renders its content, so it relies on the
            // per-iteration binding and index captured here.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(row => RenderFieldRow(row, binding, index)));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(74);
            builder.AddComponentParameter(75, "Row", true);
            builder.AddComponentParameter(76, "Spacing", 1);
            builder.AddComponentParameter(77, "Class", "mb-2");
            builder.AddAttribute(78, "ChildContent", (RenderFragment)(row => RenderFieldOptions(row, binding)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(96);
        builder.AddComponentParameter(97, "Variant", Variant.Text);
        builder.AddComponentParameter(98, "Size", Size.Small);
        builder.AddComponentParameter(99, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddField));
        builder.AddAttribute(101, "ChildContent", (RenderFragment)(content => content.AddContent(102, "Add Field")));
        builder.CloseComponent();
    }

    private void RenderFieldRow(RenderTreeBuilder builder, PdfFieldBinding binding, int index)
    {
        builder.OpenComponent<MudTextField<string>>(8);
        builder.AddComponentParameter(9, "Label", "Label");
        builder.AddComponentParameter(10, "Variant", Variant.Outlined);
        builder.AddComponentParameter(11, "dense", "true");
        builder.AddComponentParameter(12, "Style", "flex:1");
        builder.AddComponentParameter(13, "Value", binding.Label);
        // Text, column and format edits update the binding and then notify the parent, as adding,
        // removing or toggling a switch does.
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { binding.Label = value; await OnChanged.InvokeAsync(); }));
        builder.CloseComponent();

        // When columns are known, the field is picked from them, with each column used as both
        // value and display text; otherwise the user types the name.
        if (AvailableColumns.Count > 0)
        {
            builder.OpenComponent<MudSelect<string>>(15);
            builder.AddComponentParameter(16, "Label", "Field");
            builder.AddComponentParameter(17, "Variant", Variant.Outlined);
            builder.AddComponentParameter(18, "Dense", true);
            builder.AddComponentParameter(19, "Style", "flex:1");
            builder.AddComponentParameter(20, "Value", binding.Field);
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { binding.Field = value; await OnChanged.InvokeAsync(); }));
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var column in AvailableColumns)
                {
                    AddSelectItem(items, column, column);
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTextField<string>>(27);
            builder.AddComponentParameter(28, "Label", "Field");
            builder.AddComponentParameter(29, "Variant", Variant.Outlined);
            builder.AddComponentParameter(30, "dense", "true");
            builder.AddComponentParameter(31, "Style", "flex:1");
            builder.AddComponentParameter(32, "Value", binding.Field);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { binding.Field = value; await OnChanged.InvokeAsync(); }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSelect<string>>(34);
        builder.AddComponentParameter(35, "Label", "Format");
        builder.AddComponentParameter(36, "Variant", Variant.Outlined);
        builder.AddComponentParameter(37, "Dense", true);
        builder.AddComponentParameter(38, "Clearable", true);
        builder.AddComponentParameter(39, "Style", "flex:0.6");
        builder.AddComponentParameter(40, "Value", binding.Format);
        builder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<string>(this, async value => { binding.Format = value; await OnChanged.InvokeAsync(); }));
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(items =>
        {
            // None carries a null value, so choosing it removes any format from the binding.
            AddSelectItem(items, null, "None");
            AddSelectItem(items, "date", "Date");
            AddSelectItem(items, "money", "Money");
            AddSelectItem(items, "N0", "N0");
            AddSelectItem(items, "N2", "N2");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(68);
        builder.AddComponentParameter(69, "Icon", Icons.Material.Filled.Delete);
        builder.AddComponentParameter(70, "Size", Size.Small);
        builder.AddComponentParameter(71, "Color", Color.Error);
        // Removal is by position in Fields, using the index captured for this row rather than the
        // binding object.
        builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveField(index)));
        builder.CloseComponent();
    }

    private void RenderFieldOptions(RenderTreeBuilder builder, PdfFieldBinding binding)
    {
        // Nullable flags show as off when null, and flipping a switch always stores a concrete
        // true or false.
        AddSwitch(builder, "Bold", binding.Bold ?? false, value => binding.Bold = value);
        AddSwitch(builder, "Italic", binding.Italic ?? false, value => binding.Italic = value);
        AddSwitch(builder, "Render as QR", binding.RenderAsQr ?? false, value => binding.RenderAsQr = value);
    }

    /// <summary>
    /// Shared by all three switches: apply writes the new value into the binding before OnChanged
    /// fires, so the parent sees the updated binding.
    /// </summary>
    private void AddSwitch(RenderTreeBuilder builder, string label, bool value, Action<bool> apply)
    {
        builder.OpenComponent<MudSwitch<bool>>(79);
        builder.AddComponentParameter(80, "Label", label);
        builder.AddComponentParameter(81, "Value", value);
        builder.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool changed) =>
        {
            apply(changed);
            await OnChanged.InvokeAsync();
        }));
        builder.AddComponentParameter(83, "Color", Color.Primary);
        builder.CloseComponent();
    }

    /// <summary>
    /// Value may be null, as the format list's None entry requires.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, string? value, string text)
    {
        builder.OpenComponent<MudSelectItem<string>>(23);
        builder.AddComponentParameter(24, "Value", value);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, text)));
        builder.CloseComponent();
    }
}
