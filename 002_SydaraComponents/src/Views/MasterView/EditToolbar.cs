using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Services;
using Sydara.Settings;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Top bar of a document form: back to list, new (plus menu pivots), save, print preview, detail
/// import, change history, field setup and the caller's extra actions.
/// </summary>
public sealed class EditToolbar : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    [Parameter] public string MasterDetailRoutePrefix { get; set; } = "bh";
    [Parameter] public EntityEditContext? EditContext { get; set; }
    [Parameter] public EventCallback<(string ColumnName, DropdownEditorOption? Option)> TopDropdownOptionChanged { get; set; }
    [Parameter] public EventCallback<EntityEditContext> OnMasterInteractionAsync { get; set; }
    [Parameter] public bool SaveBusy { get; set; }
    [Parameter] public Func<Task<bool>>? Save { get; set; }
    [Parameter] public IReadOnlyList<EntityMenuAction>? NewMenuActions { get; set; }
    [Parameter] public IReadOnlyList<EntityMenuAction>? ExtraMenuActions { get; set; }
    [Parameter] public EventCallback<MasterExportContext> OnMasterExportAsync { get; set; }
    [Parameter] public bool IsDirty { get; set; }
    [Parameter] public EventCallback<bool> IsDirtyChanged { get; set; }
    [Parameter] public bool DetailImportOpen { get; set; }
    [Parameter] public EventCallback<bool> DetailImportOpenChanged { get; set; }
    [Parameter] public IReadOnlyDictionary<string, ColumnDisplayMetadata> MasterFormI18n { get; set; } =
        new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    [Parameter] public EventCallback<IReadOnlyDictionary<string, ColumnDisplayMetadata>> MasterFormI18nChanged { get; set; }

    private EntitySchema? Schema => EditContext?.MasterSchema;
    private string EntityKey => Schema?.EntityKey ?? "";
    /// <summary>
    /// A prefix taken from the current URI wins, so navigation stays in the menu group the page was
    /// opened under. The parameter is only a fallback.
    /// </summary>
    private string Prefix => MasterDetailNav.TryGetPrefixFromUri(Nav.Uri) ?? MasterDetailRoutePrefix;
    /// <summary>
    /// A record being created has no key, so print and history stay disabled until it has been
    /// saved.
    /// </summary>
    private string? PrimaryKeyValue => EditContext is { IsCreate: false } ctx ? ctx.Model.GetPrimaryKeyValue(ctx.MasterSchema) : null;

    private async Task SaveClickedAsync()
    {
        // SaveBusy is checked again here, so a click that arrives while a save is running is
        // ignored.
        if (Save == null || SaveBusy) return;
        // The dirty flag is cleared only when Save reports success. After a failed save the title
        // keeps its " *" marker.
        if (await Save() && IsDirty)
            await IsDirtyChanged.InvokeAsync(false);
    }

    private async Task PrintAsync()
    {
        var pk = PrimaryKeyValue;
        if (EditContext == null || string.IsNullOrWhiteSpace(pk)) return;
        // The export callback is awaited before navigating, so its work finishes while this form
        // is still active.
        await OnMasterExportAsync.InvokeAsync(new MasterExportContext { MasterRow = EditContext.Model, MasterSchema = EditContext.MasterSchema });
        // The key is escaped so that a value such as "A/1" becomes "A%2F1" and stays one route
        // segment.
        Nav.NavigateTo($"{EntityNavigation.GetListPath(Prefix, EntityKey)}/pdf-preview/{Uri.EscapeDataString(pk)}");
    }

    private Task ShowHistoryAsync() =>
        DialogService.ShowAsync<AuditDialog>(Schema?.Title ?? EntityKey, new DialogParameters
        {
            { nameof(AuditDialog.EntityKey), EntityKey },
            { nameof(AuditDialog.PrimaryKey), PrimaryKeyValue }
        }, new DialogOptions { FullWidth = true, MaxWidth = MaxWidth.Large, CloseButton = true });

    private async Task CaptionsSavedAsync(IReadOnlyDictionary<string, string> captions)
    {
        // This works on a copy that keeps the case-insensitive comparer. Existing entries keep
        // their other metadata and only HeaderCaption changes; new columns start from default
        // metadata.
        var next = new Dictionary<string, ColumnDisplayMetadata>(MasterFormI18n, StringComparer.OrdinalIgnoreCase);
        foreach (var (col, caption) in captions)
            next[col] = (next.TryGetValue(col, out var m) ? m : new ColumnDisplayMetadata()) with { HeaderCaption = caption };
        await MasterFormI18nChanged.InvokeAsync(next);
    }

    /// <summary>
    /// Sequence numbers 0–6 are reused on every call, so each caller wraps its buttons in a region.
    /// </summary>
    private static void Button(RenderTreeBuilder b, string text, string icon, EventCallback<MouseEventArgs> click, bool disabled = false, Color color = Color.Default, Variant variant = Variant.Text)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "StartIcon", icon);
        b.AddComponentParameter(2, "Color", color);
        b.AddComponentParameter(3, "Variant", variant);
        b.AddComponentParameter(4, "Disabled", disabled);
        b.AddComponentParameter(5, "OnClick", click);
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// A null list renders nothing. Each action reuses sequence numbers 0–4 within the caller's
    /// region.
    /// </summary>
    private void MenuItems(RenderTreeBuilder b, IReadOnlyList<EntityMenuAction>? actions)
    {
        foreach (var action in actions ?? [])
        {
            b.OpenComponent<MudMenuItem>(0);
            b.AddComponentParameter(1, "Icon", action.Icon);
            b.AddComponentParameter(2, "Disabled", action.Disabled);
            // Each lambda captures its own loop variable, so every item invokes its own action.
            b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => action.OnClick.InvokeAsync()));
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, action.Text)));
            b.CloseComponent();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudToolBar>(0);
        builder.AddComponentParameter(1, "Class", "px-0 gap-2 flex-wrap");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenRegion(0);
            Button(b, L["Shared_Button_BackToList"], Icons.Material.Filled.ArrowBack,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(EntityNavigation.GetListPath(Prefix, EntityKey))));
            b.CloseRegion();

            b.OpenElement(1, "h6");
            b.AddAttribute(2, "class", "mud-typography mud-typography-h6 mx-2");
            b.AddContent(3, Schema?.Title);
            // The " *" suffix marks unsaved changes.
            if (IsDirty) b.AddContent(4, " *");
            b.CloseElement();

            b.OpenComponent<MudSpacer>(5);
            b.CloseComponent();

            b.OpenRegion(6);
            // When there are pivot actions, "New" becomes a menu that lists this entity's own
            // create route first. Otherwise it is a single button.
            if (NewMenuActions is { Count: > 0 })
            {
                b.OpenComponent<MudMenu>(0);
                b.AddComponentParameter(1, "Label", (string)L["Shared_Button_AddNew"]);
                b.AddComponentParameter(2, "StartIcon", Icons.Material.Filled.Add);
                b.AddComponentParameter(3, "Variant", Variant.Outlined);
                b.AddComponentParameter(4, "ChildContent", (RenderFragment)(m =>
                {
                    MenuItems(m, [new EntityMenuAction
                    {
                        Text = Schema?.Title ?? EntityKey,
                        OnClick = EventCallback.Factory.Create(this, () => Nav.NavigateTo(EntityNavigation.GetEditPath(Prefix, EntityKey)))
                    }]);
                    MenuItems(m, NewMenuActions);
                }));
                b.CloseComponent();
            }
            else
            {
                Button(b, L["Shared_Button_AddNew"], Icons.Material.Filled.Add,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(EntityNavigation.GetEditPath(Prefix, EntityKey))),
                    disabled: EditContext == null, variant: Variant.Outlined);
            }
            b.CloseRegion();

            b.OpenRegion(7);
            Button(b, L["Shared_Button_Save"], Icons.Material.Filled.Save,
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveClickedAsync),
                disabled: SaveBusy || EditContext == null || Save == null, color: Color.Primary, variant: Variant.Filled);
            Button(b, L["Shared_Button_Print"], Icons.Material.Filled.Print,
                EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync),
                disabled: string.IsNullOrWhiteSpace(PrimaryKeyValue) || IsDirty);
            if (EditContext?.DetailSchema != null)
            {
                Button(b, L["Shared_Button_Import"], Icons.Material.Filled.UploadFile,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => DetailImportOpenChanged.InvokeAsync(!DetailImportOpen)));
            }
            b.CloseRegion();

            // The menu follows the regions at sequence 8, so its position does not depend on which
            // regions rendered content.
            b.OpenComponent<MudMenu>(8);
            b.AddComponentParameter(9, "Icon", Icons.Material.Filled.MoreVert);
            b.AddComponentParameter(10, "ChildContent", (RenderFragment)(m =>
            {
                m.OpenComponent<MudMenuItem>(0);
                m.AddComponentParameter(1, "Icon", Icons.Material.Filled.History);
                m.AddComponentParameter(2, "Disabled", string.IsNullOrWhiteSpace(PrimaryKeyValue));
                m.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistoryAsync));
                m.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, "History")));
                m.CloseComponent();
                if (Schema != null)
                {
                    m.OpenComponent<FieldSetupMenu>(5);
                    m.AddComponentParameter(6, "TriggerStyle", FieldSetupTriggerStyle.MenuItem);
                    m.AddComponentParameter(7, "Schema", Schema);
                    // LangKey is used when the schema has one; otherwise the entity key is used.
                    m.AddComponentParameter(8, "GridKey", Schema.LangKey ?? EntityKey);
                    m.AddComponentParameter(9, "OnCaptionsSaved", EventCallback.Factory.Create<IReadOnlyDictionary<string, string>>(this, CaptionsSavedAsync));
                    m.CloseComponent();
                }
                m.OpenRegion(10);
                MenuItems(m, ExtraMenuActions);
                m.CloseRegion();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
