using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Sydara.Schema;
using Sydara.Settings;

namespace Sydara.Components.Shared.Dialogs;

/// <summary>
/// Per-grid column setup: visibility, display order and captions, stored through
/// <see cref="IGridColumnProvider"/> under <see cref="GridKey"/> (sys_ModuleGrid / sys_I18n).
/// </summary>
public sealed class FieldSetupDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private IGridColumnProvider GridColumns { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Parameter] public EntitySchema? Schema { get; set; }
    [Parameter] public string? GridKey { get; set; }
    /// <summary>Columns that only the rows carry (e.g. report results), added after the schema's.</summary>
    [Parameter] public IReadOnlyList<string>? ExtraColumnNames { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }
    [Parameter] public EventCallback<IReadOnlyDictionary<string, string>> OnCaptionsSaved { get; set; }

    /// <summary>
    /// One row of the dialog. OriginalCaption keeps the caption as loaded, so SaveAsync writes only
    /// captions that differ from it.
    /// </summary>
    private sealed class Item
    {
        public string Name = "";
        public string Caption = "";
        public string OriginalCaption = "";
        public bool Visible = true;
    }

    private List<Item> _items = [];
    private bool _loading = true;
    private bool _saving;

    /// <summary>
    /// A non-blank GridKey wins, trimmed (" orders " becomes "orders"). Otherwise the schema's
    /// LangKey is used, then its EntityKey. An empty result means nothing is loaded or saved.
    /// </summary>
    private string EffectiveKey => !string.IsNullOrWhiteSpace(GridKey) ? GridKey.Trim() : Schema?.LangKey ?? Schema?.EntityKey ?? "";

    protected override async Task OnInitializedAsync()
    {
        // Schema columns come first, then extras. Blank names are dropped and case-insensitive
        // duplicates keep only the first spelling, so "Code" and "code" make one row.
        var names = (Schema?.Columns ?? []).Select(c => c.Name)
            .Concat(ExtraColumnNames ?? [])
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no key, every column uses its own name as caption and keeps the order of the name
        // list.
        var meta = EffectiveKey.Length == 0
            ? new Dictionary<string, ColumnDisplayMetadata>()
            : await GridColumns.GetAsync(EffectiveKey, names);
        // The ticks start from what the grid shows: its columns resolved the way the grid resolves
        // them (the list columns, or the saved visible ones).
        var shown = Schema is null || EffectiveKey.Length == 0
            ? null
            : (await GridColumns.LoadEntityColumnsAsync(Schema, EffectiveKey, Schema.GetListColumns())).Columns
                .Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A saved DisplayIndex sets the order; columns without one go last (int.MaxValue) in
        // name-list order. Visibility comes from the grid's shown set when there is one, else the
        // saved IsVisible, else the schema's Hidden flag. So an extra column the grid does not
        // show starts unticked. The schema lookup compares names case-sensitively.
        _items = names
            .Select((n, i) => (n, i, m: meta.TryGetValue(n, out var m) ? m : null))
            .OrderBy(x => x.m?.DisplayIndex ?? int.MaxValue).ThenBy(x => x.i)
            .Select(x => new Item
            {
                Name = x.n,
                Caption = x.m?.HeaderCaption ?? x.n,
                OriginalCaption = x.m?.HeaderCaption ?? x.n,
                Visible = shown?.Contains(x.n) ?? x.m?.IsVisible ?? !(Schema?.Columns.FirstOrDefault(c => c.Name == x.n)?.Hidden ?? false)
            })
            .ToList();
        _loading = false;
    }

    /// <summary>
    /// Swaps the row with its neighbour. A move past either end is ignored.
    /// </summary>
    private void Move(int index, int delta)
    {
        var target = index + delta;
        if (target < 0 || target >= _items.Count) return;
        (_items[index], _items[target]) = (_items[target], _items[index]);
    }

    private async Task SaveAsync()
    {
        // With no key there is nowhere to store, so nothing is sent and the dialog stays open.
        if (EffectiveKey.Length == 0) return;
        _saving = true;
        try
        {
            // These are three separate calls, run in this order. If a later one throws, the
            // earlier writes stay stored, the error shows in a snackbar and the dialog stays open.
            await GridColumns.SaveColumnsVisibilityAsync(EffectiveKey, _items.ToDictionary(x => x.Name, x => x.Visible, StringComparer.OrdinalIgnoreCase));
            await GridColumns.SaveColumnDisplayOrderAsync(EffectiveKey, _items.Select(x => x.Name).ToList());
            var captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A caption counts as changed when its trimmed text differs ordinally from the loaded
            // one. A cleared field saves an empty caption.
            foreach (var item in _items.Where(x => !string.Equals(x.Caption?.Trim(), x.OriginalCaption, StringComparison.Ordinal)))
            {
                var caption = item.Caption?.Trim() ?? "";
                await GridColumns.SaveColumnCaptionAsync(EffectiveKey, item.Name, caption);
                captions[item.Name] = caption;
            }

            // OnCaptionsSaved fires only when some caption changed. OnSaved always fires before
            // the dialog closes.
            if (captions.Count > 0)
                await OnCaptionsSaved.InvokeAsync(captions);
            await OnSaved.InvokeAsync();
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(b =>
        {
            if (_loading)
            {
                b.OpenComponent<MudProgressLinear>(0);
                b.AddComponentParameter(1, "Indeterminate", true);
                b.CloseComponent();
                return;
            }

            b.OpenComponent<MudSimpleTable>(2);
            b.AddComponentParameter(3, "Dense", true);
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenElement(0, "tbody");
                for (var i = 0; i < _items.Count; i++)
                {
                    // All passes share the for variable, so the closures below need this per-row
                    // copy.
                    var index = i;
                    var item = _items[i];
                    t.OpenElement(1, "tr");
                    // Rows are keyed by column name, so after a move each row keeps its own
                    // checkbox and text field instead of being rebound by position. Names are
                    // already unique ignoring case, so the keys are unique too.
                    t.SetKey(item.Name);
                    t.OpenElement(2, "td");
                    t.OpenComponent<MudCheckBox<bool>>(3);
                    t.AddComponentParameter(4, "Value", item.Visible);
                    t.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => item.Visible = v));
                    t.AddComponentParameter(6, "Dense", true);
                    t.CloseComponent();
                    t.CloseElement();
                    t.OpenElement(7, "td");
                    t.AddContent(8, item.Name);
                    t.CloseElement();
                    t.OpenElement(9, "td");
                    t.OpenComponent<MudTextField<string>>(10);
                    t.AddComponentParameter(11, "Value", item.Caption);
                    t.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, v => item.Caption = v));
                    t.AddComponentParameter(13, "Margin", Margin.Dense);
                    t.CloseComponent();
                    t.CloseElement();
                    t.OpenElement(14, "td");
                    t.OpenComponent<MudIconButton>(15);
                    t.AddComponentParameter(16, "Icon", Icons.Material.Filled.ArrowUpward);
                    t.AddComponentParameter(17, "Size", Size.Small);
                    t.AddComponentParameter(18, "Disabled", index == 0);
                    t.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, -1)));
                    t.CloseComponent();
                    t.OpenComponent<MudIconButton>(20);
                    t.AddComponentParameter(21, "Icon", Icons.Material.Filled.ArrowDownward);
                    t.AddComponentParameter(22, "Size", Size.Small);
                    t.AddComponentParameter(23, "Disabled", index == _items.Count - 1);
                    t.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(index, 1)));
                    t.CloseComponent();
                    t.CloseElement();
                    t.CloseElement();
                }
                t.CloseElement();
            }));
            b.CloseComponent();
        }));
        builder.AddComponentParameter(5, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancel")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(3);
            b.AddComponentParameter(4, "Color", Color.Primary);
            b.AddComponentParameter(5, "Variant", Variant.Filled);
            // Blocks a second save while one is running, and any save before loading ends.
            b.AddComponentParameter(6, "Disabled", _loading || _saving);
            b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Save")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
