/*
 * Picks one dropdown editor for an EntityColumn and passes the caller's value, label, callbacks
 * and styling on to it. BuildRenderTree tests four cases in a fixed order. First comes a custom
 * editor type resolved from the column's dropdown name, then the column's Editor text being
 * "selection", then UseGridDropdown, and otherwise the plain DropdownEditor. Only the custom path
 * uses CustomEditorParameters, which builds a dictionary keyed by parameter name for
 * DynamicComponent and adds optional keys only when the resolved type can take them.
 * ResolvedLabel, CustomEditorType and IsSelectionEditor are recomputed from the current parameters
 * on every read, so nothing is cached between renders.
 */
using System.Collections.Generic;
using System;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
namespace Sydara.Components.Shared;

/// <summary>
/// Holds no state beyond its parameters. Every value and callback it receives is handed straight to
/// whichever child editor is rendered, so edits come back through ValueChanged,
/// SelectedOptionChanged and the other callbacks, not through this component.
/// </summary>
public class ColumnDropdownEditor : ComponentBase
{
    /// <summary>
    /// The branches are exclusive and checked in order, so a column with a resolvable custom editor
    /// never reaches the selection, grid or default editors, even when Editor is "selection" or
    /// UseGridDropdown is true. Each branch uses its own range of sequence numbers. Blazor's diff
    /// relies on these staying fixed per source position, so switching branches between renders
    /// replaces the child rather than patching it with another branch's parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // CustomEditorType calls the resolver again on each read, here and in every check inside
        // CustomEditorParameters; a null result falls through to the other cases.
        if (CustomEditorType is not null)
        {
            // The TypeCheck calls only make the compiler confirm that each value fits the child's
            // parameter type; they do nothing at runtime.
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Type>(CustomEditorType);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IDictionary<string, object>>(CustomEditorParameters);
            // DynamicComponent creates whatever Type holds and applies the dictionary entries as
            // its parameters. Every key must name a parameter on that type, which is why
            // CustomEditorParameters probes for properties before adding optional keys.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.DynamicComponent>(0);
            __builder.AddComponentParameter(1, "Type", CustomEditorType);
            __builder.AddComponentParameter(2, "Parameters", CustomEditorParameters);
            __builder.CloseComponent();
        }
        else if (IsSelectionEditor)
        {
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityColumn>(Column);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ResolvedLabel);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Value);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DropdownEditorOption>>(AllOptions);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DropdownEditorOption>>(EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Clearable);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class);
            // SelectionEditor gets a smaller set than the dropdown branches. IsCreateMode,
            // AutoSelectDefaultOnCreate, EnterPressed, ItemTemplate, Variant and the add/edit
            // callbacks are not passed, so whatever the caller sets for them has no effect on this
            // path.
            __builder.OpenComponent<global::Sydara.Components.Shared.SelectionEditor>(3);
            __builder.AddComponentParameter(4, "Column", Column);
            __builder.AddComponentParameter(5, "Label", ResolvedLabel);
            __builder.AddComponentParameter(6, "Value", Value);
            __builder.AddComponentParameter(7, "AllOptions", AllOptions);
            __builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            __builder.AddComponentParameter(9, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            __builder.AddComponentParameter(10, "Clearable", Clearable);
            __builder.AddComponentParameter(11, "Disabled", Disabled);
            __builder.AddComponentParameter(12, "Class", Class);
            __builder.CloseComponent();
        }
        else if (UseGridDropdown)
        {
            // ItemTemplate is passed only when non-null, so a missing template leaves the child's
            // own default in place instead of overwriting it with null.
            if (ItemTemplate is null)
            {
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityColumn>(Column);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ResolvedLabel);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Value);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsCreateMode);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DropdownEditorOption>?>(AllOptions);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, ValueChanged));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DropdownEditorOption>>(EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, EnterPressed));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Clearable);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant);
                // The grid variant gets no OnAddNewClicked or OnEditClicked, so those caller
                // callbacks are ignored whenever UseGridDropdown is true.
                __builder.OpenComponent<global::Sydara.Components.Shared.GridDropdownEditor>(13);
                __builder.AddComponentParameter(14, "Column", Column);
                __builder.AddComponentParameter(15, "Label", ResolvedLabel);
                __builder.AddComponentParameter(16, "Value", Value);
                __builder.AddComponentParameter(17, "IsCreateMode", IsCreateMode);
                // AutoSelectDefaultOnCreate is fixed to true on every GridDropdownEditor and
                // DropdownEditor path; callers influence it only through IsCreateMode.
                __builder.AddComponentParameter(18, "AutoSelectDefaultOnCreate", true);
                __builder.AddComponentParameter(19, "AllOptions", AllOptions);
                __builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>((object?)this, ValueChanged));
                __builder.AddComponentParameter(21, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
                __builder.AddComponentParameter(22, "EnterPressed", EventCallback.Factory.Create((object?)this, EnterPressed));
                __builder.AddComponentParameter(23, "Clearable", Clearable);
                __builder.AddComponentParameter(24, "Disabled", Disabled);
                __builder.AddComponentParameter(25, "Class", Class);
                __builder.AddComponentParameter(26, "Variant", Variant);
                __builder.CloseComponent();
            }
            else
            {
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityColumn>(Column);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ResolvedLabel);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Value);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsCreateMode);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DropdownEditorOption>?>(AllOptions);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, ValueChanged));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DropdownEditorOption>>(EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, EnterPressed));
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Clearable);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class);
                global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant);
                // Identical to the branch above except that ItemTemplate is added; its distinct
                // sequence numbers keep the two shapes apart in the diff.
                __builder.OpenComponent<global::Sydara.Components.Shared.GridDropdownEditor>(27);
                __builder.AddComponentParameter(28, "Column", Column);
                __builder.AddComponentParameter(29, "Label", ResolvedLabel);
                __builder.AddComponentParameter(30, "Value", Value);
                __builder.AddComponentParameter(31, "IsCreateMode", IsCreateMode);
                __builder.AddComponentParameter(32, "AutoSelectDefaultOnCreate", true);
                __builder.AddComponentParameter(33, "AllOptions", AllOptions);
                __builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>((object?)this, ValueChanged));
                __builder.AddComponentParameter(35, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
                __builder.AddComponentParameter(36, "EnterPressed", EventCallback.Factory.Create((object?)this, EnterPressed));
                __builder.AddComponentParameter(37, "ItemTemplate", ItemTemplate);
                __builder.AddComponentParameter(38, "Clearable", Clearable);
                __builder.AddComponentParameter(39, "Disabled", Disabled);
                __builder.AddComponentParameter(40, "Class", Class);
                __builder.AddComponentParameter(41, "Variant", Variant);
                __builder.CloseComponent();
            }
        }
        else if (ItemTemplate is null)
        {
            // Default path: a plain DropdownEditor, the only built-in branch that forwards
            // OnAddNewClicked and OnEditClicked.
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityColumn>(Column);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ResolvedLabel);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Value);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsCreateMode);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DropdownEditorOption>?>(AllOptions);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DropdownEditorOption>>(EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, EnterPressed));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, OnAddNewClicked));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, OnEditClicked));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Clearable);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant);
            __builder.OpenComponent<global::Sydara.Components.Shared.DropdownEditor>(42);
            __builder.AddComponentParameter(43, "Column", Column);
            __builder.AddComponentParameter(44, "Label", ResolvedLabel);
            __builder.AddComponentParameter(45, "Value", Value);
            __builder.AddComponentParameter(46, "IsCreateMode", IsCreateMode);
            __builder.AddComponentParameter(47, "AutoSelectDefaultOnCreate", true);
            __builder.AddComponentParameter(48, "AllOptions", AllOptions);
            __builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            __builder.AddComponentParameter(50, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            __builder.AddComponentParameter(51, "EnterPressed", EventCallback.Factory.Create((object?)this, EnterPressed));
            __builder.AddComponentParameter(52, "OnAddNewClicked", EventCallback.Factory.Create((object?)this, OnAddNewClicked));
            __builder.AddComponentParameter(53, "OnEditClicked", EventCallback.Factory.Create<string>((object?)this, OnEditClicked));
            __builder.AddComponentParameter(54, "Clearable", Clearable);
            __builder.AddComponentParameter(55, "Disabled", Disabled);
            __builder.AddComponentParameter(56, "Class", Class);
            __builder.AddComponentParameter(57, "Variant", Variant);
            __builder.CloseComponent();
        }
        else
        {
            // Same as the default path plus ItemTemplate; keep this branch and the one above in
            // step when adding a parameter to either.
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EntityColumn>(Column);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ResolvedLabel);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Value);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsCreateMode);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DropdownEditorOption>?>(AllOptions);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DropdownEditorOption>>(EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, EnterPressed));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create((object?)this, OnAddNewClicked));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object?)this, OnEditClicked));
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Clearable);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Disabled);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class);
            global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Variant>(Variant);
            __builder.OpenComponent<global::Sydara.Components.Shared.DropdownEditor>(58);
            __builder.AddComponentParameter(59, "Column", Column);
            __builder.AddComponentParameter(60, "Label", ResolvedLabel);
            __builder.AddComponentParameter(61, "Value", Value);
            __builder.AddComponentParameter(62, "IsCreateMode", IsCreateMode);
            __builder.AddComponentParameter(63, "AutoSelectDefaultOnCreate", true);
            __builder.AddComponentParameter(64, "AllOptions", AllOptions);
            __builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>((object?)this, ValueChanged));
            __builder.AddComponentParameter(66, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>((object?)this, SelectedOptionChanged));
            __builder.AddComponentParameter(67, "EnterPressed", EventCallback.Factory.Create((object?)this, EnterPressed));
            __builder.AddComponentParameter(68, "ItemTemplate", ItemTemplate);
            __builder.AddComponentParameter(69, "OnAddNewClicked", EventCallback.Factory.Create((object?)this, OnAddNewClicked));
            __builder.AddComponentParameter(70, "OnEditClicked", EventCallback.Factory.Create<string>((object?)this, OnEditClicked));
            __builder.AddComponentParameter(71, "Clearable", Clearable);
            __builder.AddComponentParameter(72, "Disabled", Disabled);
            __builder.AddComponentParameter(73, "Class", Class);
            __builder.AddComponentParameter(74, "Variant", Variant);
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Column must be non-null. ResolvedLabel, CustomEditorType and IsSelectionEditor all
    /// dereference it, and EditorRequired only raises a warning when it is omitted.
    /// </summary>
    [Parameter, EditorRequired] public EntityColumn Column { get; set; }
    [Parameter] public string? Label { get; set; }
    /// <summary>
    /// Consulted only when no custom editor resolves and Editor is not "selection".
    /// </summary>
    [Parameter] public bool UseGridDropdown { get; set; }
    /// <summary>
    /// Read only when building custom editor parameters, where a null Model is replaced by a new
    /// empty EntityRow.
    /// </summary>
    [Parameter] public EntityRow? Model { get; set; }
    [Parameter] public bool IsCreateMode { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback<DropdownEditorOption> SelectedOptionChanged { get; set; }
    [Parameter] public EventCallback EnterPressed { get; set; }
    /// <summary>
    /// Reaches a child only through the custom editor dictionary, where it is always included; the
    /// built-in branches never receive it.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyDictionary<string, object>> BindColumnsChanged { get; set; }
    /// <summary>
    /// MaBG, MaKH, MaBienThe and CalculatedRuleEntityKey feed only specific custom editor types,
    /// matched by exact type at the end of CustomEditorParameters.
    /// </summary>
    [Parameter] public string? MaBG { get; set; }
    [Parameter] public string? MaKH { get; set; }
    [Parameter] public string? MaBienThe { get; set; }
    [Parameter] public string? CalculatedRuleEntityKey { get; set; }
    /// <summary>
    /// May be null. The dropdown branches pass it as is, while the custom path adds it only for
    /// DvtDropdownEditor and only when non-null.
    /// </summary>
    [Parameter] public IReadOnlyList<DropdownEditorOption>? AllOptions { get; set; }
    [Parameter] public RenderFragment<DropdownEditorOption>? ItemTemplate { get; set; }
    [Parameter] public bool Clearable { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback OnAddNewClicked { get; set; }
    [Parameter] public EventCallback<string> OnEditClicked { get; set; }
    /// <summary>
    /// Value and Class default to empty strings, so children see "" rather than null when the
    /// caller omits them.
    /// </summary>
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public string Class { get; set; } = "";
    /// <summary>
    /// Defaults to Outlined and reaches every branch except SelectionEditor.
    /// </summary>
    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;

    /// <summary>
    /// Falls back only on null. A null Label with Column.Name "Qty" gives "Qty", and both null
    /// gives "". An explicit Label of "" stays "" and hides the column name.
    /// </summary>
    private string ResolvedLabel => Label ?? Column.Name ?? string.Empty;

    /// <summary>
    /// Column.Dropdown?.Name hands null to the resolver when the column has no dropdown definition.
    /// </summary>
    private Type? CustomEditorType => NamedDropdownEditorResolver.Resolve(Column.Dropdown?.Name);

    /// <summary>
    /// Editor is trimmed and compared case-insensitively, so " Selection " matches. A null Editor
    /// makes the trimmed value null and the comparison false.
    /// </summary>
    private bool IsSelectionEditor => string.Equals(Column.Editor?.Trim(), "selection", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a new dictionary on every read. The custom branch reads it twice per render, once in
    /// the type check and once for the Parameters value.
    /// </summary>
    private IDictionary<string, object> CustomEditorParameters
    {
        get
        {
            // These ten keys are always added, so any type the resolver can return must accept all
            // of them as parameters, or DynamicComponent fails when applying them.
            var parameters = new Dictionary<string, object>
            {
                ["Column"] = Column,
                ["Label"] = ResolvedLabel,
                ["Value"] = Value,
                ["ValueChanged"] = ValueChanged,
                ["SelectedOptionChanged"] = SelectedOptionChanged,
                ["BindColumnsChanged"] = BindColumnsChanged,
                ["Clearable"] = Clearable,
                ["Disabled"] = Disabled,
                ["Class"] = Class,
                ["Variant"] = Variant
            };

            // The probed keys from here on are added only when the resolved type has a public
            // property with exactly that name. GetProperty checks the name only, not whether the
            // property carries [Parameter].
            if (CustomEditorType?.GetProperty("IsCreateMode") is not null)
                parameters["IsCreateMode"] = IsCreateMode;

            // A custom editor with a Model property never gets null. When the caller passes none,
            // it receives a fresh EntityRow that the caller does not hold.
            if (CustomEditorType?.GetProperty("Model") is not null)
                parameters["Model"] = Model ?? new EntityRow();

            // An unset caller callback is still added here; it simply has no delegate.
            if (CustomEditorType?.GetProperty("OnAddNewClicked") is not null)
                parameters["OnAddNewClicked"] = OnAddNewClicked;

            if (CustomEditorType?.GetProperty("OnEditClicked") is not null)
                parameters["OnEditClicked"] = OnEditClicked;

            // Like the keys above, ItemTemplate is added only when the caller supplies one and the
            // resolved type has a property with that name.
            if (ItemTemplate is not null && CustomEditorType?.GetProperty("ItemTemplate") is not null)
                parameters["ItemTemplate"] = ItemTemplate;

            if (CustomEditorType?.GetProperty("EnterPressed") is not null)
                parameters["EnterPressed"] = EnterPressed;

            // The remaining keys are matched by exact type instead of by property probe, so a
            // subclass of these editors would not receive them. MaBG is added only when it is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(MaBG) && CustomEditorType == typeof(HangHoaDropdownEditor))
                parameters["MaBG"] = MaBG;

            // MaKH is always set for this type, with "" when the caller passes null.
            if (CustomEditorType == typeof(HoaDonBanDropdownEditor))
                parameters["MaKH"] = MaKH ?? "";

            // The two DvtDropdownEditor keys are independent: AllOptions is added when non-null,
            // and MaBienThe when non-blank.
            if (AllOptions is not null && CustomEditorType == typeof(DvtDropdownEditor))
                parameters["AllOptions"] = AllOptions;

            if (!string.IsNullOrWhiteSpace(MaBienThe) && CustomEditorType == typeof(DvtDropdownEditor))
                parameters["MaBienThe"] = MaBienThe;

            // The key is renamed here, so CalculatedRuleEntityKey arrives at
            // CongThucDropdownEditor as its EntityKey parameter, and only when non-blank.
            if (!string.IsNullOrWhiteSpace(CalculatedRuleEntityKey) && CustomEditorType == typeof(CongThucDropdownEditor))
                parameters["EntityKey"] = CalculatedRuleEntityKey;

            return parameters;
        }
    }
}
