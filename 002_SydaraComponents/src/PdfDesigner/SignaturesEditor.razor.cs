/*
 * Renders the editor for a signature section. It shows one outlined card per signature slot with
 * title, subtitle and bound-field inputs, an add button, and a collapsed panel holding a plain
 * newline-separated label list. Every edit changes the shared Section object in place and then
 * raises OnChanged so the parent can react. The bound-field input is a dropdown of master fields
 * from DesignerExportFieldCatalog when MasterSchema is supplied, and a free-text box otherwise.
 * Slots are deleted by list index, captured per card when it is rendered, while the other edits go
 * straight to the slot instance.
 */
using Sydara.Components.Shared;
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public class SignaturesEditor: ComponentBase
{
    [Parameter]
    [EditorRequired]
    public PdfTemplateSection? Section { get; set; }

    [Parameter]
    public EntitySchema? MasterSchema { get; set; }

    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Joins Labels with newlines for the multi-line text box, and a null list shows as an empty
    /// box. For example, ["Buyer", "Seller"] becomes "Buyer\nSeller".
    /// </summary>
    private string LabelsText
    {
        get => string.Join("\n", Section!.Labels ?? new List<string>());
    }

    /// <summary>
    /// Reverses LabelsText by splitting on newlines, trimming each entry and dropping those left
    /// blank. For example, " Buyer \r\n\r\n Seller" becomes ["Buyer", "Seller"], because the trim
    /// also removes the carriage returns. The whole list is replaced on each change rather than
    /// edited.
    /// </summary>
    private async Task OnLabelsTextChanged(string value)
    {
        Section!.Labels = value
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Creates the list on the first add, then appends a slot whose subtitle is preset to the same
    /// text the subtitle box shows as its placeholder.
    /// </summary>
    private async Task AddSlot()
    {
        Section!.SignatureSlots ??= new List<PdfSignatureSlot>();
        Section!.SignatureSlots.Add(new PdfSignatureSlot { Subtitle = "(Ký, ghi rõ họ tên)" });
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// The index is the card's captured loop position. When the list is null nothing is removed,
    /// but OnChanged is still raised.
    /// </summary>
    private async Task RemoveSlot(int index)
    {
        Section!.SignatureSlots?.RemoveAt(index);
        await OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(3);
            content.AddComponentParameter(4, "Typo", Typo.subtitle2);
            content.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Signature Slots")));
            content.CloseComponent();

            // The pattern covers both a null list and an empty one, and no cards are rendered in
            // either case.
            if (Section!.SignatureSlots is { Count: > 0 })
            {
                for (var i = 0; i < Section!.SignatureSlots.Count; i++)
                {
                    // idx copies the loop variable so each card's delete lambda keeps its own
                    // index. A lambda capturing i directly would see the value i has after the
                    // loop ends, which is Count.
                    var idx = i;
                    var slot = Section!.SignatureSlots[idx];
                    // Every card reuses sequence 7 and has no key, so after a removal the diff
                    // pairs the remaining cards with slots by position.
                    content.OpenComponent<MudPaper>(7);
                    content.AddComponentParameter(8, "Outlined", true);
                    content.AddComponentParameter(9, "Class", "pa-2");
                    // slot and idx are captured here and handed to BuildSlot, so the card's inputs
                    // write to this exact slot instance.
                    content.AddComponentParameter(10, "ChildContent", (RenderFragment)(paper => BuildSlot(paper, slot, idx)));
                    content.CloseComponent();
                }
            }

            // Sequence numbers from 64 upward continue past those used inside BuildSlot.
            content.OpenComponent<MudButton>(64);
            content.AddComponentParameter(65, "Variant", Variant.Text);
            content.AddComponentParameter(66, "Size", Size.Small);
            content.AddComponentParameter(67, "StartIcon", Icons.Material.Filled.Add);
            content.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSlot));
            content.AddComponentParameter(69, "ChildContent", (RenderFragment)(text => text.AddContent(70, "Add Signature Slot")));
            content.CloseComponent();

            content.OpenComponent<MudDivider>(72);
            content.AddComponentParameter(73, "Class", "my-1");
            content.CloseComponent();

            // The labels are edited as one newline-separated string through LabelsText and
            // OnLabelsTextChanged, so each committed edit rebuilds the whole Labels list.
            content.OpenComponent<MudExpansionPanels>(75);
            content.AddComponentParameter(76, "ChildContent", (RenderFragment)(panels =>
            {
                panels.OpenComponent<MudExpansionPanel>(77);
                panels.AddComponentParameter(78, "Text", "Legacy: Simple Labels");
                panels.AddComponentParameter(79, "Dense", true);
                panels.AddAttribute(80, "isinitiallyexpanded", "false");
                panels.AddComponentParameter(81, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MudText>(82);
                    panel.AddComponentParameter(83, "Typo", Typo.caption);
                    panel.AddComponentParameter(84, "Color", Color.Secondary);
                    panel.AddComponentParameter(85, "Class", "mb-1");
                    panel.AddComponentParameter(86, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(87, "Plain label list (used only when no Signature Slots are defined)")));
                    panel.CloseComponent();

                    panel.OpenComponent<MudTextField<string>>(89);
                    panel.AddComponentParameter(90, "Value", LabelsText);
                    panel.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, OnLabelsTextChanged));
                    panel.AddComponentParameter(92, "Lines", 3);
                    panel.AddComponentParameter(93, "Variant", Variant.Outlined);
                    panel.AddComponentParameter(94, "HelperText", "One label per line");
                    panel.CloseComponent();
                }));
                panels.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one slot card: a row with the title box and a delete button, then the subtitle box,
    /// then the field binding. The title, subtitle and field edits write to the slot object itself,
    /// which is the instance stored in Section.SignatureSlots, so only the delete button needs idx.
    /// </summary>
    private void BuildSlot(RenderTreeBuilder paper, PdfSignatureSlot slot, int idx)
    {
        paper.OpenComponent<MudStack>(11);
        paper.AddComponentParameter(12, "Spacing", 1);
        paper.AddComponentParameter(13, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(14);
            stack.AddComponentParameter(15, "Row", true);
            stack.AddComponentParameter(16, "Spacing", 1);
            stack.AddComponentParameter(17, "AlignItems", (AlignItems?)AlignItems.Center);
            stack.AddComponentParameter(18, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudTextField<string>>(19);
                row.AddComponentParameter(20, "Label", "Title");
                row.AddAttribute(21, "dense", "true");
                row.AddComponentParameter(22, "Variant", Variant.Outlined);
                row.AddComponentParameter(23, "Value", slot.Title);
                row.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                {
                    slot.Title = v;
                    OnChanged.InvokeAsync();
                }));
                row.AddAttribute(25, "Style", "flex:1");
                row.CloseComponent();

                // Clicking delete calls RemoveSlot with this card's captured index, which shifts
                // every later slot down by one position.
                row.OpenComponent<MudIconButton>(27);
                row.AddComponentParameter(28, "Icon", Icons.Material.Filled.Delete);
                row.AddComponentParameter(29, "Size", Size.Small);
                row.AddComponentParameter(30, "Color", Color.Error);
                row.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSlot(idx)));
                row.CloseComponent();
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudTextField<string>>(33);
            stack.AddComponentParameter(34, "Label", "Subtitle");
            stack.AddAttribute(35, "dense", "true");
            stack.AddComponentParameter(36, "Variant", Variant.Outlined);
            // The stored subtitle is shown as it is, while the placeholder shows the same default
            // text that AddSlot assigns to new slots.
            stack.AddComponentParameter(37, "Value", slot.Subtitle);
            stack.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
            {
                slot.Subtitle = v;
                OnChanged.InvokeAsync();
            }));
            stack.AddComponentParameter(39, "Placeholder", "(Ký, ghi rõ họ tên)");
            stack.CloseComponent();

            // With a schema the signer field is chosen from a fixed list, and without one it is
            // typed by hand. Both paths store the result in slot.Field.
            if (MasterSchema != null)
            {
                stack.OpenComponent<MudSelect<string>>(40);
                stack.AddComponentParameter(41, "Label", "Bind Field (signer name)");
                stack.AddComponentParameter(42, "Dense", true);
                stack.AddComponentParameter(43, "Variant", Variant.Outlined);
                // A null Field is shown as the empty string so that it matches the "(None)" item,
                // whose value is "".
                stack.AddComponentParameter(44, "Value", slot.Field ?? "");
                stack.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                {
                    // Picking "(None)" or clearing the select gives an empty or null string, and
                    // both are stored as null, so this input never leaves "" in Field.
                    slot.Field = string.IsNullOrEmpty(v) ? null : v;
                    OnChanged.InvokeAsync();
                }));
                stack.AddComponentParameter(46, "Clearable", true);
                stack.AddComponentParameter(47, "Placeholder", "None");
                stack.AddComponentParameter(48, "ChildContent", (RenderFragment)(items =>
                {
                    items.OpenComponent<MudSelectItem<string>>(49);
                    items.AddComponentParameter(50, "Value", "");
                    items.AddComponentParameter(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, "(None)")));
                    items.CloseComponent();

                    // The options come from GetMasterSelectableFields, called with null as its
                    // second argument. Each returned name is both the stored value and the visible
                    // label.
                    foreach (var col in DesignerExportFieldCatalog.GetMasterSelectableFields(MasterSchema, null))
                    {
                        items.OpenComponent<MudSelectItem<string>>(53);
                        items.AddComponentParameter(54, "Value", col);
                        items.AddComponentParameter(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, col)));
                        items.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }
            else
            {
                stack.OpenComponent<MudTextField<string>>(57);
                stack.AddComponentParameter(58, "Label", "Bind Field (signer name)");
                stack.AddAttribute(59, "dense", "true");
                stack.AddComponentParameter(60, "Variant", Variant.Outlined);
                // Free-text fallback: the typed name is stored as it is, and empty text again
                // becomes null, the same as the dropdown's "(None)".
                stack.AddComponentParameter(61, "Value", slot.Field);
                stack.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                {
                    slot.Field = string.IsNullOrEmpty(v) ? null : v;
                    OnChanged.InvokeAsync();
                }));
                stack.AddComponentParameter(63, "Placeholder", "Field name or leave empty");
                stack.CloseComponent();
            }
        }));
        paper.CloseComponent();
    }
}
