/*
 * Renders the body of a quick-edit dialog as a hand-built render tree for a master row and,
 * optionally, one detail row. BuildRenderTree wraps everything in a scrollable div and shows
 * alerts for a save error and a master-only hint. It then lays out a grid of master fields,
 * filtered by MasterColumnVisible and built by BuildMasterField. When both DetailSchema and
 * DetailModel are set, a second grid places detail columns in a main area (top and other columns)
 * beside a right column, using the column lists that EntityQuickEditDialog returns. Master edits
 * are reported through OnModelEdited, detail edits go to DetailFormChanged and
 * DetailDropdownOptionChanged, and detail dropdown edit requests are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared.Forms;
using Sydara.Components.Views.MasterView;
using Sydara.Schema;
using Sydara.Resources;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Shared.Dialogs;

public class EntityQuickEditDialogBody : ComponentBase
{
    /// <summary>
    /// The default caps the body height and lets it scroll inside the viewport; a caller-supplied
    /// value replaces the whole style string rather than merging with it.
    /// </summary>
    [Parameter] public string ScrollStyle { get; set; } = "max-height:calc(100vh - 240px); overflow-y:auto; padding-right:4px;";

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Parameter] public EntitySchema? Schema { get; set; }
    [Parameter] public EntityRow? Model { get; set; }
    [Parameter] public bool IsCreate { get; set; }
    [Parameter] public string? SaveError { get; set; }
    [Parameter] public bool SuppressMasterOnlyHint { get; set; }
    [Parameter] public bool ApplyQuickCreateColumnFilter { get; set; }
    /// <summary>
    /// Null shows every visible column; otherwise a master column appears only if its name matches
    /// an entry here, ignoring case.
    /// </summary>
    [Parameter] public List<string>? DisplayColumns { get; set; }

    [Parameter] public EntitySchema? DetailSchema { get; set; }
    [Parameter] public EntityRow? DetailModel { get; set; }
    [Parameter] public string? DetailSectionTitle { get; set; }
    /// <summary>
    /// The same callback is passed unchanged to the top, extended and right detail editors.
    /// </summary>
    [Parameter] public EventCallback<(string PkValue, DropdownEditorOption Option)> DetailDropdownOptionChanged { get; set; }
    [Parameter] public EventCallback DetailFormChanged { get; set; }

    /// <summary>Extras below the main grid (e.g. delete action row in MasterDetailEdit).</summary>
    [Parameter] public RenderFragment? AdditionalContent { get; set; }

    /// <summary>
    /// Raised after any master field editor reports a change; the changed field's name is not
    /// passed on.
    /// </summary>
    [Parameter] public EventCallback OnModelEdited { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, so the column loop reuses 17 to 20 for every
    /// master field and sets no key; fields are matched by their order between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", ScrollStyle);

        // A null, empty or whitespace-only error renders no alert.
        if (!string.IsNullOrWhiteSpace(SaveError))
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Error);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddComponentParameter(5, "Class", "mb-2");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, SaveError)));
            builder.CloseComponent();
        }

        // The hint depends on the master schema declaring a detail, not on a DetailSchema
        // parameter being supplied, and SuppressMasterOnlyHint turns it off.
        if (Schema?.Detail is not null && !SuppressMasterOnlyHint)
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddComponentParameter(9, "Severity", Severity.Info);
            builder.AddComponentParameter(10, "Dense", true);
            builder.AddComponentParameter(11, "Class", "mb-2");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, L["QuickEditDialog_MasterOnlyHint"].Value)));
            builder.CloseComponent();
        }

        // Both are required; BuildMasterField dereferences Model with the null-forgiving operator
        // and relies on this guard.
        if (Schema != null && Model != null)
        {
            builder.OpenComponent<MudGrid>(14);
            builder.AddComponentParameter(15, "Spacing", 2);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(grid =>
            {
                // Each field fills the full width on small screens (xs 12) and takes the span from
                // EntityFormLayout on medium screens and up.
                foreach (var c in EntityFormColumns.EnumerateFormColumns(Schema, IsCreate).Where(MasterColumnVisible))
                {
                    grid.OpenComponent<MudItem>(17);
                    grid.AddComponentParameter(18, "xs", 12);
                    grid.AddComponentParameter(19, "md", EntityFormLayout.GetMdSpan(c));
                    grid.AddAttribute(20, "ChildContent", (RenderFragment)(item => BuildMasterField(item, c)));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // On medium screens the detail area splits 9 to 3 between the main editors and the
        // right-hand editor.
        if (DetailSchema != null && DetailModel != null)
        {
            builder.OpenComponent<MudGrid>(39);
            builder.AddComponentParameter(40, "Spacing", 2);
            builder.AddComponentParameter(41, "Class", "mt-3");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(43);
                grid.AddComponentParameter(44, "xs", 12);
                grid.AddComponentParameter(45, "md", 9);
                grid.AddAttribute(46, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudStack>(47);
                    item.AddComponentParameter(48, "Spacing", 2);
                    item.AddAttribute(49, "ChildContent", (RenderFragment)BuildDetailMain);
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(82);
                grid.AddComponentParameter(83, "xs", 12);
                grid.AddComponentParameter(84, "md", 3);
                grid.AddAttribute(85, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<EntityFieldRightEditor>(86);
                    item.AddComponentParameter(87, "RightColumns", DetailRightColumns);
                    item.AddComponentParameter(88, "BottomColumns", DetailBottomColumns);
                    item.AddComponentParameter(89, "Schema", DetailSchema);
                    item.AddComponentParameter(90, "Model", DetailModel);
                    item.AddComponentParameter(91, "IsCreateMode", IsCreate);
                    item.AddComponentParameter(92, "DropdownOptionChanged", DetailDropdownOptionChanged);
                    item.AddComponentParameter(93, "DropdownEditRequested", NoDetailDropdownEdit);
                    // Wraps the parameterless DetailFormChanged as a string callback, so the
                    // editor can report a field name that is then discarded.
                    item.AddComponentParameter(94, "FormChanged", EventCallback.Factory.Create<string>(this, DetailFormChanged));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // A null AdditionalContent adds nothing to the tree.
        builder.AddContent(95, AdditionalContent);
        builder.CloseElement();
    }

    private void BuildMasterField(RenderTreeBuilder builder, EntityColumn c)
    {
        // When editing an existing row, a primary key is shown as a disabled plain text field
        // instead of an editor, so the key cannot change. On create it goes through the normal
        // editor, and IsColumnEditable decides whether it can be typed.
        if (!IsCreate && c.Primary)
        {
            builder.OpenComponent<MudTextField<string>>(21);
            builder.AddComponentParameter(22, "Label", EntityFormColumns.LabelWithHint(c));
            builder.AddComponentParameter(23, "Value", Model!.GetValue(c.Name, ""));
            builder.AddComponentParameter(24, "Disabled", true);
            builder.AddComponentParameter(25, "Class", "mud-width-full");
            builder.AddComponentParameter(26, "Variant", Variant.Outlined);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntityFieldEditor>(27);
        builder.AddComponentParameter(28, "Column", c);
        builder.AddComponentParameter(29, "Model", Model);
        builder.AddComponentParameter(30, "Schema", Schema);
        builder.AddComponentParameter(31, "Label", EntityFormColumns.LabelWithHint(c));
        builder.AddComponentParameter(32, "IsCreateMode", IsCreate);
        // Because FieldChanged is bound to this component, each field change re-renders it and
        // re-evaluates this flag, so fields whose EditableWhen reads the changed value switch
        // between enabled and disabled.
        builder.AddComponentParameter(33, "Disabled", !IsColumnEditable(c));
        builder.AddComponentParameter(34, "Required", c.Required);
        builder.AddComponentParameter(35, "UseCheckboxForBool", true);
        builder.AddComponentParameter(36, "UseSwitchForHuy", true);
        builder.AddComponentParameter(37, "RemoveWhenEmpty", true);
        builder.AddComponentParameter(38, "FieldChanged", EventCallback.Factory.Create<string>(this, OnEditorFieldChangedAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// The title is optional and the top editor is always rendered. The extended section, with a
    /// divider, a localized heading and editors grouped by form group, appears only when columns
    /// are left over outside the top, right and bottom locations.
    /// </summary>
    private void BuildDetailMain(RenderTreeBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(DetailSectionTitle))
        {
            builder.OpenComponent<MudText>(50);
            builder.AddComponentParameter(51, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(52, "Class", "mb-1");
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(b => b.AddContent(54, DetailSectionTitle)));
            builder.CloseComponent();
        }

        builder.OpenComponent<EntityFieldTopEditor>(55);
        builder.AddComponentParameter(56, "Columns", DetailTopColumns);
        builder.AddComponentParameter(57, "Model", DetailModel);
        builder.AddComponentParameter(58, "Schema", DetailSchema);
        builder.AddComponentParameter(59, "IsCreateMode", IsCreate);
        builder.AddComponentParameter(60, "DropdownOptionChanged", DetailDropdownOptionChanged);
        builder.AddComponentParameter(61, "DropdownEditRequested", NoDetailDropdownEdit);
        builder.AddComponentParameter(62, "FormChanged", EventCallback.Factory.Create<string>(this, DetailFormChanged));
        builder.CloseComponent();

        // DetailOtherColumns is computed on every access, so this block calls GetOtherColumns
        // twice per render.
        if (DetailOtherColumns.Count > 0)
        {
            builder.OpenComponent<MudDivider>(63);
            builder.AddComponentParameter(64, "Class", "my-2");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(66);
            builder.AddComponentParameter(67, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(68, "Class", "mb-1");
            builder.AddAttribute(69, "ChildContent", (RenderFragment)(b => b.AddContent(70, L["MasterDetailEdit_Tab_Extended"].Value)));
            builder.CloseComponent();

            builder.OpenComponent<EntityFieldTopEditor>(72);
            builder.AddComponentParameter(73, "Columns", DetailOtherColumns);
            builder.AddComponentParameter(74, "Model", DetailModel);
            builder.AddComponentParameter(75, "GroupByFormGroup", true);
            builder.AddComponentParameter(76, "Schema", DetailSchema);
            builder.AddComponentParameter(77, "IsCreateMode", IsCreate);
            builder.AddComponentParameter(78, "DropdownOptionChanged", DetailDropdownOptionChanged);
            builder.AddComponentParameter(79, "DropdownEditRequested", NoDetailDropdownEdit);
            builder.AddComponentParameter(80, "FormChanged", EventCallback.Factory.Create<string>(this, DetailFormChanged));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The HasDelegate check skips the call when no parent listens; the field name argument is
    /// ignored.
    /// </summary>
    private async Task OnEditorFieldChangedAsync(string _)
    {
        if (OnModelEdited.HasDelegate)
            await OnModelEdited.InvokeAsync();
    }

    /// <summary>
    /// A no-op callback handed to every detail editor, so dropdown edit requests from the detail
    /// section do nothing.
    /// </summary>
    private EventCallback<DropdownEditRequest> NoDetailDropdownEdit =>
        EventCallback.Factory.Create<DropdownEditRequest>(this, _ => Task.CompletedTask);

    /// <summary>
    /// These lists are recomputed on each access during render and are only read inside the detail
    /// block, where DetailSchema is non-null.
    /// </summary>
    private IReadOnlyList<EntityColumn> DetailBottomColumns =>
        EntityQuickEditDialog.GetColumnsByLocation(DetailSchema, "bottom", ApplyQuickCreateColumnFilter);

    private IReadOnlyList<EntityColumn> DetailTopColumns =>
        EntityQuickEditDialog.GetColumnsByLocation(DetailSchema, "top", ApplyQuickCreateColumnFilter);

    private IReadOnlyList<EntityColumn> DetailRightColumns =>
        EntityQuickEditDialog.GetColumnsByLocation(DetailSchema, "right", ApplyQuickCreateColumnFilter);

    private IReadOnlyList<EntityColumn> DetailOtherColumns =>
        EntityQuickEditDialog.GetOtherColumns(DetailSchema, ApplyQuickCreateColumnFilter);

    /// <summary>
    /// Hidden columns are always excluded. Under the quick-create filter, a column is dropped only
    /// when QuickEdit compares equal to false. Any remaining column passes when DisplayColumns is
    /// null or contains its name.
    /// </summary>
    private bool MasterColumnVisible(EntityColumn c)
    {
        if (c.Hidden)
        {
            return false;
        }

        if (ApplyQuickCreateColumnFilter && c.QuickEdit == false)
        {
            return false;
        }

        return DisplayColumns == null ||
            DisplayColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The result is the column's Editable flag, or true for a primary key on create when the
    /// schema allows it, further gated by EditableWhen. For example, EditableWhen "!IsLocked" sets
    /// negate, reads the model's IsLocked value, and returns false when that value parses as true.
    /// </summary>
    private bool IsColumnEditable(EntityColumn column)
    {
        if (Model == null)
        {
            return false;
        }

        var editable = column.Editable;
        if (IsCreate && column.Primary)
        {
            if (Schema?.AllowPrimaryKeyEditOnCreate == true)
            {
                editable = true;
            }
        }

        if (!editable)
        {
            return false;
        }

        // Trimming first lets a leading space before the "!" still count as negation.
        var editableWhen = column.EditableWhen?.Trim();
        if (string.IsNullOrWhiteSpace(editableWhen))
        {
            return true;
        }

        var negate = editableWhen.StartsWith('!');
        var expr = negate ? editableWhen.Substring(1).Trim() : editableWhen;
        // A bare "!" leaves an empty expression and is treated as having no condition, so the
        // column stays editable.
        if (string.IsNullOrWhiteSpace(expr))
        {
            return true;
        }

        // The expression is used as a column name in the model, read with "" as the default, and
        // its parsed value decides editability.
        var value = EntityFormColumns.ParseBool(Model.GetValue(expr, ""));
        return negate ? !value : value;
    }
}
