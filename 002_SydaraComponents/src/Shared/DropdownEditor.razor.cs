/*
 * Renders a searchable dropdown field that binds a string key (`Value`) to a full option object.
 * The component turns the key into an option on each parameter change, and records which column,
 * key and lookup mode that option belongs to so that repeated renders skip the lookup. Options
 * come either from the caller's `AllOptions` list, filtered in memory, or from the injected
 * repository, which is used for both searching and single-key lookup. Single-key repository
 * lookups are kept in a static cache shared by every instance. Picking or clearing an item raises
 * `SelectedOptionChanged` first and then `ValueChanged` with the trimmed key. When the value is
 * empty, create-mode setups can also pick a default option once.
 */
using System.Collections.Concurrent;
using Sydara.Resources;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared;

public class DropdownEditor : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter, EditorRequired] public EntityColumn Column { get; set; } = default!;
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback<DropdownEditorOption?> SelectedOptionChanged { get; set; }
    [Parameter] public EventCallback EnterPressed { get; set; }
    [Parameter] public string Class { get; set; } = "";
    [Parameter] public string PopoverClass { get; set; } = "dropdown-popover";
    [Parameter] public IReadOnlyList<DropdownEditorOption>? AllOptions { get; set; }
    [Parameter] public RenderFragment<DropdownEditorOption>? ItemTemplate { get; set; }

    [Parameter] public bool Clearable { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ShowValueWhenClosed { get; set; }
    [Parameter] public bool AppendBadgeToClosedDisplay { get; set; }
    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;
    [Parameter] public bool IsCreateMode { get; set; }
    [Parameter] public bool AutoSelectDefaultOnCreate { get; set; }
    [Parameter] public bool AutoSelectDefaultWhenEmpty { get; set; }
    [Parameter] public string? DefaultSelectField { get; set; }
    [Parameter] public bool SkipFindOption { get; set; }
    [Parameter] public bool FallbackToRawValueWhenNotFound { get; set; }
    [Parameter] public EventCallback OnAddNewClicked { get; set; }
    [Parameter] public EventCallback<string> OnEditClicked { get; set; }

    [Inject] private IDropdownDataRepository DropdownDataRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Static, so every instance in the process shares it. Keys are compared ordinally
    /// (case-sensitive), even though key matching elsewhere in this class ignores case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DropdownEditorOption?> FindOptionCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// `_resolvedValue`, `_resolvedColumnName` and `_appliedSkipFindOption` record the inputs
    /// `_selectedOption` was resolved from. `OnParametersSetAsync` compares them with the incoming
    /// parameters to decide whether a new lookup is needed.
    /// </summary>
    private DropdownEditorOption? _selectedOption;
    /// <summary>
    /// Text currently shown in the input. It is passed back to the autocomplete as `Text` and is
    /// read by `OnSelectedChanged` to tell a real clear from an empty selection that arrives while
    /// text remains.
    /// </summary>
    private string _text = string.Empty;
    private string _resolvedValue = "";
    private string _resolvedColumnName = "";
    private bool _appliedSkipFindOption;
    /// <summary>
    /// Makes the default pick in `OnParametersSetAsync` run at most once per dropdown source, so a
    /// re-render with an empty value does not pick again. `_lastDropdownSource` is the source that
    /// flag belongs to.
    /// </summary>
    private bool _attemptedCreateDefault;
    private string? _lastDropdownSource;

    /// <summary>
    /// For example, `Class` "mb-2" gives "mb-2 dropdown-editor-row", and a blank `Class` gives only
    /// "dropdown-editor-row".
    /// </summary>
    private string RootStackClass =>
        string.IsNullOrWhiteSpace(Class) ? "dropdown-editor-row" : Class + " dropdown-editor-row";

    /// <summary>
    /// The tree is built by hand with fixed sequence numbers, so each number must stay unique and
    /// stable across renders for diffing to work. The layout is a row holding the autocomplete and,
    /// optionally, an actions menu.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Spacing", 1);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "Class", RootStackClass);
        builder.AddComponentParameter(5, "Style", "width:100%;");
        builder.AddAttribute(6, "ChildContent", new RenderFragment(rowBuilder =>
        {
            rowBuilder.OpenComponent<MudAutocomplete<DropdownEditorOption>>(7);
            rowBuilder.AddComponentParameter(8, "Label", Label);
            rowBuilder.AddComponentParameter(9, "Value", _selectedOption);
            rowBuilder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, OnSelectedChanged));
            rowBuilder.AddComponentParameter(11, "Text", _text);
            rowBuilder.AddComponentParameter(12, "TextChanged", EventCallback.Factory.Create<string>(this, OnTextChanged));
            rowBuilder.AddComponentParameter(13, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<DropdownEditorOption>>>(SearchAsync));
            rowBuilder.AddComponentParameter(14, "ToStringFunc", new Func<DropdownEditorOption, string>(FormatOption));
            rowBuilder.AddComponentParameter(15, "PopoverClass", PopoverClass);
            rowBuilder.AddComponentParameter(16, "Class", "flex-grow-1");
            rowBuilder.AddComponentParameter(17, "Style", "min-width:0;");
            rowBuilder.AddComponentParameter(18, "Variant", Variant);
            rowBuilder.AddComponentParameter(19, "Margin", Margin.Dense);
            // Matches the `Take(50)` limit that `SearchDropdownOptionsAsync` applies to
            // `AllOptions`.
            rowBuilder.AddComponentParameter(20, "MaxItems", 50);
            // The clear button is hidden while the field is disabled, even when `Clearable` is
            // set.
            rowBuilder.AddComponentParameter(21, "Clearable", Clearable && !Disabled);
            rowBuilder.AddComponentParameter(22, "Disabled", Disabled);
            // Text is not coerced or reset, and `Strict` is off, so the typed text stays as typed.
            // Keeping `_text` in sync through `OnTextChanged` preserves it across renders.
            rowBuilder.AddComponentParameter(23, "CoerceText", false);
            rowBuilder.AddComponentParameter(24, "ResetValueOnEmptyText", false);
            rowBuilder.AddComponentParameter(25, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
            rowBuilder.AddComponentParameter(26, "Strict", false);
            rowBuilder.AddAttribute(27, "ItemTemplate", new RenderFragment<DropdownEditorOption>(context => itemBuilder =>
            {
                // A caller-supplied `ItemTemplate` replaces the whole default layout. The default
                // layout stacks display text over an optional description and puts an optional
                // badge chip on the right.
                if (ItemTemplate != null)
                {
                    itemBuilder.AddContent(28, ItemTemplate(context));
                    return;
                }

                itemBuilder.OpenComponent<MudStack>(29);
                itemBuilder.AddComponentParameter(30, "Row", true);
                itemBuilder.AddComponentParameter(31, "AlignItems", AlignItems.Start);
                itemBuilder.AddComponentParameter(32, "Justify", Justify.SpaceBetween);
                itemBuilder.AddComponentParameter(33, "Spacing", 2);
                itemBuilder.AddComponentParameter(34, "Class", "flex-grow-1");
                itemBuilder.AddComponentParameter(35, "Style", "width:100%; min-width:0;");
                itemBuilder.AddAttribute(36, "ChildContent", new RenderFragment(itemRowBuilder =>
                {
                    itemRowBuilder.OpenComponent<MudStack>(37);
                    itemRowBuilder.AddComponentParameter(38, "Spacing", 0);
                    itemRowBuilder.AddComponentParameter(39, "Class", "flex-grow-1");
                    itemRowBuilder.AddComponentParameter(40, "Style", "min-width:0;");
                    itemRowBuilder.AddAttribute(41, "ChildContent", new RenderFragment(textBuilder =>
                    {
                        textBuilder.OpenComponent<MudText>(42);
                        textBuilder.AddComponentParameter(43, "Typo", Typo.body2);
                        textBuilder.AddComponentParameter(44, "Class", "text-ellipsis");
                        textBuilder.AddAttribute(45, "ChildContent", new RenderFragment(b => b.AddContent(46, context.Display)));
                        textBuilder.CloseComponent();

                        if (!string.IsNullOrWhiteSpace(context.Description))
                        {
                            textBuilder.OpenComponent<MudText>(47);
                            textBuilder.AddComponentParameter(48, "Typo", Typo.button);
                            textBuilder.AddComponentParameter(49, "Color", Color.Secondary);
                            textBuilder.AddComponentParameter(50, "Class", "text-ellipsis");
                            textBuilder.AddAttribute(51, "ChildContent", new RenderFragment(b => b.AddContent(52, context.Description)));
                            textBuilder.CloseComponent();
                        }
                    }));
                    itemRowBuilder.CloseComponent();

                    if (!string.IsNullOrWhiteSpace(context.Badge))
                    {
                        itemRowBuilder.OpenComponent<MudChip<string>>(53);
                        itemRowBuilder.AddComponentParameter(54, "Size", Size.Small);
                        itemRowBuilder.AddComponentParameter(55, "Variant", Variant.Filled);
                        itemRowBuilder.AddComponentParameter(56, "Color", Color.Default);
                        itemRowBuilder.AddComponentParameter(57, "Class", "flex-shrink-0");
                        itemRowBuilder.AddAttribute(58, "ChildContent", new RenderFragment(b => b.AddContent(59, context.Badge)));
                        itemRowBuilder.CloseComponent();
                    }
                }));
                itemBuilder.CloseComponent();
            }));
            rowBuilder.CloseComponent();

            // The menu is rendered only when at least one of the two callbacks is bound, and each
            // item appears only if its own callback is bound.
            if (OnAddNewClicked.HasDelegate || OnEditClicked.HasDelegate)
            {
                rowBuilder.OpenComponent<MudMenu>(60);
                rowBuilder.AddComponentParameter(61, "Icon", Icons.Material.Filled.MoreVert);
                rowBuilder.AddComponentParameter(62, "Variant", Variant.Text);
                rowBuilder.AddComponentParameter(63, "Size", Size.Small);
                rowBuilder.AddComponentParameter(64, "Dense", true);
                rowBuilder.AddComponentParameter(65, "AnchorOrigin", Origin.BottomRight);
                rowBuilder.AddComponentParameter(66, "TransformOrigin", Origin.TopRight);
                rowBuilder.AddComponentParameter(67, "Disabled", Disabled);
                rowBuilder.AddComponentParameter(68, "Class", "flex-shrink-0");
                rowBuilder.AddComponentParameter(69, "title", "Thao tác");
                rowBuilder.AddAttribute(70, "ChildContent", new RenderFragment(menuBuilder =>
                {
                    if (OnAddNewClicked.HasDelegate)
                    {
                        menuBuilder.OpenComponent<MudMenuItem>(71);
                        menuBuilder.AddComponentParameter(72, "Icon", Icons.Material.Filled.AddCircleOutline);
                        menuBuilder.AddComponentParameter(73, "IconColor", Color.Primary);
                        menuBuilder.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAddNewClicked.InvokeAsync()));
                        menuBuilder.AddAttribute(75, "ChildContent", new RenderFragment(b => b.AddContent(76, L["Shared_Button_AddNew"].Value)));
                        menuBuilder.CloseComponent();
                    }

                    if (OnEditClicked.HasDelegate)
                    {
                        menuBuilder.OpenComponent<MudMenuItem>(77);
                        menuBuilder.AddComponentParameter(78, "Icon", Icons.Material.Filled.Edit);
                        // Edit is disabled while the bound `Value` parameter is blank. The click
                        // passes that parameter, not `_resolvedValue`.
                        menuBuilder.AddComponentParameter(79, "Disabled", string.IsNullOrWhiteSpace(Value));
                        menuBuilder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditClicked.InvokeAsync(Value)));
                        menuBuilder.AddAttribute(81, "ChildContent", new RenderFragment(b => b.AddContent(82, L["Shared_Button_Edit"].Value)));
                        menuBuilder.CloseComponent();
                    }
                }));
                rowBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// With `AllOptions` supplied, the search trims the text and matches it case-insensitively
    /// against key, display or description. It keeps the first option for each key, compared
    /// case-insensitively, sorts by display and takes 50. For example, "A1" followed by "a1" keeps
    /// only "A1". Without `AllOptions`, the repository does the search.
    /// </summary>
    private async Task<IReadOnlyList<DropdownEditorOption>> SearchDropdownOptionsAsync(EntityColumn column, string? search, CancellationToken cancellationToken)
    {
        if (AllOptions != null)
        {
            var all = AllOptions;
            IEnumerable<DropdownEditorOption> filtered;
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                filtered = all.Where(o =>
                    o.Key.Contains(s, StringComparison.OrdinalIgnoreCase)
                    || o.Display.Contains(s, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(o.Description) && o.Description.Contains(s, StringComparison.OrdinalIgnoreCase)));
            }
            else
                filtered = all;

            return
            [
                .. filtered
                    .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(x => x.Display, StringComparer.OrdinalIgnoreCase)
                    .Take(50)
            ];
        }

        return await DropdownDataRepository.SearchAsync(column, search, cancellationToken);
    }

    /// <summary>
    /// Returns null for blank input. With `AllOptions`, a key with no match still yields a
    /// synthetic option whose key and display both equal the trimmed value.
    /// </summary>
    private async Task<DropdownEditorOption?> FindDropdownOptionAsync(EntityColumn column, string value, CancellationToken cancellationToken)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (AllOptions != null)
        {
            var found = AllOptions.FirstOrDefault(o => string.Equals(o.Key, value, StringComparison.OrdinalIgnoreCase));
            if (found != null)
                return found;

            return new DropdownEditorOption(value, value, null, null, null);
        }

        var dropdown = column.Dropdown;
        // This pattern also rejects a null dropdown or a null or empty source before the cache or
        // repository is touched.
        if (dropdown is not { Source.Length: > 0 } || string.IsNullOrWhiteSpace(dropdown.Source))
            return null;

        var cacheKey = BuildFindCacheKey(column, dropdown, value);
        if (FindOptionCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var optionFromRepository = await DropdownDataRepository.FindAsync(column, value, cancellationToken);
        // A miss is not cached, so a key that is not found is queried again on every call.
        if (optionFromRepository == null)
            return null;

        FindOptionCache[cacheKey] = optionFromRepository;
        // Once the cache passes 2000 entries, 400 keys are removed in whatever order the
        // dictionary enumerates them. Other instances may add entries at the same time, because
        // the cache is shared.
        if (FindOptionCache.Count > 2000)
        {
            foreach (var removeKey in FindOptionCache.Keys.Take(400))
                FindOptionCache.TryRemove(removeKey, out _);
        }
        return optionFromRepository;
    }

    /// <summary>
    /// The key combines column name, trimmed source, parameters sorted by name and the value. For
    /// example, parameters b=2 and a=1 give "a=1;b=2", so parameter order does not create separate
    /// entries.
    /// </summary>
    private static string BuildFindCacheKey(EntityColumn column, EntityDropdownDefinition dropdown, string value)
    {
        var source = dropdown.Source?.Trim() ?? string.Empty;
        var paramsSig = dropdown.Parameters is { Count: > 0 }
            ? string.Join(";", dropdown.Parameters.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key + "=" + kv.Value))
            : string.Empty;
        return $"{column.Name}|{source}|{paramsSig}|{value}";
    }

    /// <summary>
    /// Resolves `Value` into `_selectedOption` and `_text` on every parameter update. An empty
    /// value clears the selection or triggers the one-time default pick. An unchanged key reuses
    /// the current option. Any other key is looked up in `AllOptions` or the repository.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var source = Column.Dropdown?.Source?.Trim();
        if (!string.Equals(source, _lastDropdownSource, StringComparison.Ordinal))
        {
            _lastDropdownSource = source;
            // A change to a blank source does not reset the flag. Only a new non-empty source
            // allows another default pick.
            if (!string.IsNullOrWhiteSpace(source))
                _attemptedCreateDefault = false;
        }

        var rawValue = (Value ?? "").Trim();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            // All conditions must hold: the feature is on, no earlier attempt for this source, the
            // field is enabled, the form is in create mode or empty-value defaults are allowed,
            // and a source exists.
            if (AutoSelectDefaultOnCreate
                && !_attemptedCreateDefault
                && !Disabled
                && (IsCreateMode || AutoSelectDefaultWhenEmpty)
                && !string.IsNullOrWhiteSpace(Column.Dropdown?.Source))
            {
                // The flag is set before the awaits, so a re-render that happens while the search
                // runs does not start a second default pick.
                _attemptedCreateDefault = true;
                var loaded = await SearchDropdownOptionsAsync(Column, null, CancellationToken.None);
                var options = loaded.ToList();
                var selected = DropdownDefaultSelection.PickDefaultOption(options, DefaultSelectField);

                if (selected != null && !string.IsNullOrWhiteSpace(selected.Key))
                {
                    _selectedOption = selected;
                    _text = FormatOption(selected);
                    _resolvedValue = selected.Key.Trim();
                    _resolvedColumnName = Column.Name;
                    _appliedSkipFindOption = SkipFindOption;

                    // Returns right after raising the callbacks. The parent then sends the new key
                    // back as `Value`, and because `_resolvedValue` and `_selectedOption.Key`
                    // already match it, that pass takes the early branch below instead of doing a
                    // lookup.
                    await SelectedOptionChanged.InvokeAsync(selected);
                    await ValueChanged.InvokeAsync(selected.Key.Trim());
                    return;
                }
            }

            // No default was chosen or allowed, so the state is reset to an empty selection for
            // the current column.
            _selectedOption = null;
            _text = string.Empty;
            _resolvedValue = "";
            _resolvedColumnName = Column.Name;
            _appliedSkipFindOption = SkipFindOption;
            return;
        }

        // Skips the lookup only when column, key, selected option key and lookup mode all match
        // the last resolution. Column and key comparisons ignore case, so "abc" and "ABC" count as
        // the same.
        if (string.Equals(_resolvedColumnName, Column.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_resolvedValue, rawValue, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_selectedOption?.Key, rawValue, StringComparison.OrdinalIgnoreCase)
            && _appliedSkipFindOption == SkipFindOption)
        {
            // With `SkipFindOption`, a reloaded `AllOptions` can change an option's display text
            // for the same key. The display text is refreshed here without a full re-resolution.
            if (SkipFindOption)
            {
                var fromAll = ResolveOptionFromAllOptions(rawValue);
                if (fromAll != null && !string.Equals(_selectedOption?.Display, fromAll.Display, StringComparison.Ordinal))
                {
                    _selectedOption = fromAll;
                    _text = FormatOption(fromAll);
                }
            }
            return;
        }

        // `SkipFindOption` uses only the in-memory list and falls back to a synthetic option built
        // from the key. The other path uses `FindDropdownOptionAsync`, which can leave the
        // selection null unless `FallbackToRawValueWhenNotFound` is set.
        if (SkipFindOption)
        {
            _selectedOption = ResolveOptionFromAllOptions(rawValue)
                ?? new DropdownEditorOption(rawValue, rawValue, null, null, null);
            _appliedSkipFindOption = true;
        }
        else
        {
            _selectedOption = await FindDropdownOptionAsync(Column, rawValue, CancellationToken.None);
            if (_selectedOption == null && FallbackToRawValueWhenNotFound)
                _selectedOption = new DropdownEditorOption(rawValue, rawValue, null, null, null);

            _appliedSkipFindOption = false;
        }

        _resolvedValue = rawValue;
        _resolvedColumnName = Column.Name;
        _text = FormatOption(_selectedOption);
    }

    /// <summary>
    /// Key matching ignores case. Returns null when `AllOptions` is null or empty.
    /// </summary>
    private DropdownEditorOption? ResolveOptionFromAllOptions(string rawValue)
    {
        if (AllOptions == null || AllOptions.Count == 0)
            return null;

        return AllOptions.FirstOrDefault(o => string.Equals(o.Key, rawValue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the closed-field text. `ShowValueWhenClosed` shows the raw key. Otherwise it shows
    /// display text, with an optional badge, for example display "Warehouse" and badge "W1" become
    /// "Warehouse - W1".
    /// </summary>
    private string FormatOption(DropdownEditorOption? option)
    {
        if (option == null)
            return string.Empty;

        if (ShowValueWhenClosed)
            return option.Key;

        var display = option.Display ?? string.Empty;
        if (AppendBadgeToClosedDisplay && !string.IsNullOrWhiteSpace(option.Badge))
            return display + " - " + option.Badge;

        return display;
    }

    /// <summary>
    /// If the current selection is missing from the results (for example after a search for "xyz"
    /// that does not match it), it is put first in the list so the autocomplete can still show it
    /// as selected.
    /// </summary>
    private async Task<IEnumerable<DropdownEditorOption>> SearchAsync(string? text, CancellationToken cancellationToken)
    {
        var loaded = await SearchDropdownOptionsAsync(Column, text, cancellationToken);
        var options = loaded.ToList();
        var selected = _selectedOption;
        if (selected != null && !options.Any(x => string.Equals(x.Key, selected.Key, StringComparison.OrdinalIgnoreCase)))
            options.Insert(0, selected);

        return options;
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        // Key presses do nothing while disabled or when no `EnterPressed` handler is bound.
        if (Disabled || !EnterPressed.HasDelegate)
            return;

        if (string.Equals(args.Key, "Enter", StringComparison.Ordinal))
            await EnterPressed.InvokeAsync();
    }

    private Task OnTextChanged(string? text)
    {
        _text = text ?? string.Empty;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles picks from the autocomplete. It updates local state first and then raises
    /// `SelectedOptionChanged` before `ValueChanged`, so the parent has the option object by the
    /// time the key arrives.
    /// </summary>
    private async Task OnSelectedChanged(DropdownEditorOption? option)
    {
        if (Disabled)
            return;

        if (option == null)
        {
            // A null selection while text is still in the input is ignored. The selection is
            // cleared only when the text is empty too, such as after the clear button.
            if (!string.IsNullOrWhiteSpace(_text))
                return;

            _selectedOption = null;
            _resolvedValue = "";
            _resolvedColumnName = Column.Name;

            await SelectedOptionChanged.InvokeAsync(null);
            await ValueChanged.InvokeAsync("");
            return;
        }

        _selectedOption = option;
        _text = FormatOption(option);
        _resolvedValue = (option?.Key ?? "").Trim();
        _resolvedColumnName = Column.Name;

        await SelectedOptionChanged.InvokeAsync(option);
        // The value sent out is the trimmed key, or an empty string for a blank key, matching what
        // `_resolvedValue` holds.
        await ValueChanged.InvokeAsync(string.IsNullOrWhiteSpace(option?.Key) ? "" : option.Key.Trim());
    }
}
