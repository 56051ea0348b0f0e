/*
 * Lists a template's sections as draggable, reorderable cards, or shows an info alert when there
 * are none. Dropping a card rewrites Template.Sections in place, and the enabled toggle flips the
 * flag on the section itself. Selection and removal are only passed up to the parent as section
 * ids. A captured reference to the drop container is refreshed after each change the container
 * would not notice on its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Prints;
using Sydara.Resources;

namespace Sydara.Components.PdfDesigner;

public class PdfDesignerCanvas : ComponentBase
{
    [Parameter]
    public PdfTemplate? Template { get; set; }

    [Parameter]
    public string? SelectedSectionId { get; set; }

    [Parameter]
    public EventCallback<string> OnSectionSelected { get; set; }

    [Parameter]
    public EventCallback<string> OnSectionRemoved { get; set; }

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// Set by the reference capture once the container renders, and null while there are no
    /// sections, so each Refresh call is guarded.
    /// </summary>
    private MudDropContainer<PdfTemplateSection>? _dropContainer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "pa-3");
        builder.AddComponentParameter(3, "Style", "min-height:400px;background:var(--mud-palette-background)");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(7, "Class", "mb-2");
        builder.AddComponentParameter(8, "Color", Color.Default);
        builder.AddComponentParameter(9, "ChildContent",
            (RenderFragment)(title => title.AddContent(10, L["PdfDesigner_Canvas_DocumentSections"].Value)));
        builder.CloseComponent();

        // A null Template, a null list and an empty list all fall through to the alert below.
        if (Template?.Sections is { Count: > 0 } sections)
        {
            builder.OpenComponent<MudDropContainer<PdfTemplateSection>>(11);
            builder.AddComponentParameter(12, "Items", (IEnumerable<PdfTemplateSection>)sections);
            // There is a single zone, so every item is placed in it.
            builder.AddComponentParameter(13, "ItemsSelector", new Func<PdfTemplateSection, string, bool>((item, zone) => true));
            builder.AddComponentParameter(14, "ItemDropped",
                EventCallback.Factory.Create<MudItemDropInfo<PdfTemplateSection>>(this, OnItemDropped));
            builder.AddComponentParameter(15, "Class", "d-flex flex-column");
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(zone =>
            {
                zone.OpenComponent<MudDropZone<PdfTemplateSection>>(17);
                zone.AddComponentParameter(18, "AllowReorder", true);
                zone.AddComponentParameter(19, "Class", "d-flex flex-column gap-1");
                zone.AddComponentParameter(20, "Style", "min-height:60px");
                zone.CloseComponent();
            }));
            builder.AddComponentParameter(21, "ItemRenderer", (RenderFragment<PdfTemplateSection>)(section => card =>
            {
                card.OpenComponent<PdfSectionCard>(22);
                card.AddComponentParameter(23, "Section", section);
                card.AddComponentParameter(24, "IsSelected", section.Id == SelectedSectionId);
                card.AddComponentParameter(25, "OnClick",
                    EventCallback.Factory.Create(this, () => OnSectionSelected.InvokeAsync(section.Id)));
                card.AddComponentParameter(26, "OnRemove",
                    EventCallback.Factory.Create(this, () => HandleRemove(section.Id)));
                card.AddComponentParameter(27, "OnToggleEnabled",
                    EventCallback.Factory.Create(this, () => ToggleEnabled(section)));
                card.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(28, value => _dropContainer = (MudDropContainer<PdfTemplateSection>)value);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudAlert>(29);
        builder.AddComponentParameter(30, "Severity", Severity.Info);
        builder.AddComponentParameter(31, "Dense", true);
        builder.AddComponentParameter(32, "ChildContent",
            (RenderFragment)(alert => alert.AddContent(33, L["PdfDesigner_Canvas_NoSections"].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Awaits the parent's removal first, so the refresh redraws from the list after the section is
    /// gone.
    /// </summary>
    private async Task HandleRemove(string sectionId)
    {
        await OnSectionRemoved.InvokeAsync(sectionId);
        _dropContainer?.Refresh();
    }

    /// <summary>
    /// Moves the dropped section to its new position. For example, with [A, B, C], dragging A to
    /// index 2 first removes it to give [B, C], then clamps 2 into 0..2 and inserts it, giving [B,
    /// C, A]. An index past the end, such as 5, clamps to Count and appends the section. A negative
    /// index clamps to 0.
    /// </summary>
    private void OnItemDropped(MudItemDropInfo<PdfTemplateSection> info)
    {
        if (Template is null || info.Item is null)
            return;

        Template.Sections.Remove(info.Item);
        // Clamped against the count after removal, since Insert throws for an index above Count.
        var index = Math.Clamp(info.IndexInZone, 0, Template.Sections.Count);
        Template.Sections.Insert(index, info.Item);
    }

    private void ToggleEnabled(PdfTemplateSection section)
    {
        section.Enabled = !section.Enabled;
        _dropContainer?.Refresh();
    }

    /// <summary>
    /// Redraws after each parameter update, so the cards pick up a new SelectedSectionId or
    /// sections the parent added. Before the first render the reference is null and nothing
    /// happens.
    /// </summary>
    protected override void OnParametersSet()
    {
        _dropContainer?.Refresh();
    }
}
