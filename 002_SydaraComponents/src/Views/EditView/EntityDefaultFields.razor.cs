/*
 * Renders an entity's edit form as a two-column MudBlazor grid, 9 and 3 wide on medium screens,
 * and places the action buttons below it. It uses a structured layout when the schema defines top,
 * right, bottom or dynamic-tab column slices, and otherwise a legacy layout that splits columns by
 * each column's Location. Captions are loaded once per schema in OnParametersSetAsync and are read
 * by FieldLabel. Every visible field goes through RenderField, which shows either a read-only key
 * box or an EntityFieldEditor wired to the parent's change callbacks.
 */
using Sydara.Components.Shared;
using Sydara.Components.Shared.Forms;
using Sydara.Resources;
using Sydara.Schema;
using Sydara.Settings;
using Sydara.Components.Views.MasterView;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using static Sydara.Components.Views.MasterView.FormColumnSlices;

namespace Sydara.Components.Views.EditView;

public class EntityDefaultFields : ComponentBase
{
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private IFormProvider FormProvider { get; set; } = null!;

    /// <summary>The form's captions (sys_I18n by LangKey, as the invoice form reads them), loaded once per schema.</summary>
    private IReadOnlyDictionary<string, ColumnDisplayMetadata> _captions = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the schema instance the captions were loaded for. The check against it is by
    /// reference, so a different EntitySchema object with the same content still triggers a reload.
    /// </summary>
    private EntitySchema? _captionsSchema;

    protected override async Task OnParametersSetAsync()
    {
        if (ReferenceEquals(_captionsSchema, Schema))
            return;
        // This is recorded before the await, so a later parameter set with the same schema doesn't
        // start a second load, and a load that throws is not retried for that schema.
        _captionsSchema = Schema;
        _captions = await FormI18nLoader.LoadAsync(FormProvider, Schema, Schema.EntityKey);
    }

    /// <summary>The column's caption when one is set, else its name; a required field is marked " *".</summary>
    private string FieldLabel(EntityColumn column) =>
        _captions.TryGetValue(column.Name, out var m) && !string.IsNullOrWhiteSpace(m.HeaderCaption)
            ? m.HeaderCaption + (column.Required ? " *" : "")
            : EntityFormColumns.LabelWithHint(column);

    [Parameter, EditorRequired]
    public EntitySchema Schema { get; set; } = null!;

    [Parameter, EditorRequired]
    public EntityRow Model { get; set; } = null!;

    [Parameter]
    public bool IsCreate { get; set; }

    [Parameter]
    public EventCallback<string> OnFieldChanged { get; set; }

    [Parameter]
    public EventCallback<(string ColumnName, DropdownEditorOption Option)> OnDropdownOptionChanged { get; set; }

    [Parameter]
    public RenderFragment? RightHeaderContent { get; set; }

    [Parameter]
    public RenderFragment? ActionsContent { get; set; }

    /// <summary>
    /// This is true only when EditDetail equals "page" ignoring case, such as "Page". It gives
    /// unsized columns half width in the legacy left column and in GetStructuredMdSpan.
    /// </summary>
    private bool IsPageEditDetail =>
        !string.IsNullOrWhiteSpace(Schema.EditDetail)
        && Schema.EditDetail.Equals("page", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each slice property calls its FormColumnSlices helper again on every access, so one render
    /// computes the slices several times.
    /// </summary>
    private IReadOnlyList<EntityColumn> TopColumns =>
        GetTopColumns(Schema);

    private IReadOnlyList<EntityColumn> RightColumns =>
        GetRightColumns(Schema);

    private IReadOnlyList<EntityColumn> BottomColumns =>
        GetBottomColumns(Schema);

    private IReadOnlyList<EntityColumn> OtherColumns =>
        GetOtherColumns(Schema);

    private IReadOnlyList<(string TabName, string? Label, IReadOnlyList<EntityColumn> Columns)> DynamicTabs =>
        GetDynamicTabs(Schema);

    /// <summary>
    /// Other columns alone don't select the structured layout. A schema with only "other" columns,
    /// and no top, right, bottom or tab columns, renders through the legacy path.
    /// </summary>
    private bool UseStructuredLayout =>
        TopColumns.Count > 0
        || RightColumns.Count > 0
        || BottomColumns.Count > 0
        || DynamicTabs.Count > 0;

    /// <summary>
    /// Sequence numbers are literals fixed per call site, which Blazor's diffing relies on. Inside
    /// loops the same numbers repeat per iteration, for example 10 and 11 for each dynamic tab.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (UseStructuredLayout)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddComponentParameter(1, "Spacing", 2);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(3);
                grid.AddComponentParameter(4, "xs", 12);
                grid.AddComponentParameter(5, "md", 9);
                grid.AddComponentParameter(6, "ChildContent", (RenderFragment)(left =>
                {
                    // Every section in the structured left column passes preferHalfWidth true, so
                    // columns without a Width take 6 of 12 on medium screens.
                    left.AddContent(7, RenderColumnGroups(GetTopColumnGroups(), true, false));
                    if (OtherColumns.Count > 0)
                    {
                        left.AddContent(8, RenderSectionTitle(L["MasterDetailEdit_Tab_Extended"]));
                        left.AddContent(9, RenderColumnGroups(GetOtherColumnGroups(), true, false));
                    }

                    // Each dynamic tab is rendered as a titled section stacked under the others
                    // rather than as a tab strip.
                    foreach (var tab in DynamicTabs)
                    {
                        left.AddContent(10, RenderSectionTitle(tab.Label!));
                        left.AddContent(11, RenderColumnGroups(EntityFormLayout.GroupFormColumns(tab.Columns), true, false));
                    }
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(13);
                grid.AddComponentParameter(14, "xs", 12);
                grid.AddComponentParameter(15, "md", 3);
                grid.AddComponentParameter(16, "ChildContent", (RenderFragment)(right =>
                {
                    // The parent's header content sits above the sidebar fields in an end-aligned,
                    // full-width stack. The legacy branch repeats this block.
                    if (RightHeaderContent != null)
                    {
                        right.OpenComponent<MudStack>(17);
                        right.AddComponentParameter(18, "AlignItems", AlignItems.End);
                        right.AddComponentParameter(19, "Class", "mb-2 mud-width-full");
                        right.AddComponentParameter(20, "ChildContent", (RenderFragment)(header =>
                        {
                            header.AddContent(21, RightHeaderContent);
                        }));
                        right.CloseComponent();
                    }

                    right.AddContent(22, RenderRightSidebar());
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudGrid>(23);
            builder.AddComponentParameter(24, "Spacing", 2);
            builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(26);
                grid.AddComponentParameter(27, "xs", 12);
                grid.AddComponentParameter(28, "md", 9);
                grid.AddComponentParameter(29, "ChildContent", (RenderFragment)(left =>
                {
                    // In the legacy layout, half width for unsized left columns applies only when
                    // IsPageEditDetail is true.
                    left.AddContent(30, RenderColumnGroups(GetLegacyLeftColumnGroups(), IsPageEditDetail, false));
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(32);
                grid.AddComponentParameter(33, "xs", 12);
                grid.AddComponentParameter(34, "md", 3);
                grid.AddComponentParameter(35, "ChildContent", (RenderFragment)(right =>
                {
                    if (RightHeaderContent != null)
                    {
                        right.OpenComponent<MudStack>(36);
                        right.AddComponentParameter(37, "AlignItems", AlignItems.End);
                        right.AddComponentParameter(38, "Class", "mb-2 mud-width-full");
                        right.AddComponentParameter(39, "ChildContent", (RenderFragment)(header =>
                        {
                            header.AddContent(40, RightHeaderContent);
                        }));
                        right.CloseComponent();
                    }

                    // Sidebar fields are always forced to full width of the narrow 3-wide column.
                    right.AddContent(41, RenderColumnGroups(GetLegacyRightColumnGroups(), false, true));
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The actions row is rendered after the grid in both layouts, right-aligned, and only when
        // the parent supplies ActionsContent.
        if (ActionsContent != null)
        {
            builder.OpenComponent<MudStack>(42);
            builder.AddComponentParameter(43, "Row", true);
            builder.AddComponentParameter(44, "Justify", Justify.FlexEnd);
            builder.AddComponentParameter(45, "Spacing", 2);
            builder.AddComponentParameter(46, "Class", "mt-2");
            builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(actions =>
            {
                actions.AddContent(48, ActionsContent);
            }));
            builder.CloseComponent();
        }
    }

    private IReadOnlyList<(string GroupName, List<EntityColumn> Columns)> GetTopColumnGroups() =>
        EntityFormLayout.GroupFormColumns(TopColumns);

    private IReadOnlyList<(string GroupName, List<EntityColumn> Columns)> GetOtherColumnGroups() =>
        EntityFormLayout.GroupFormColumns(OtherColumns);

    /// <summary>
    /// Columns come from EnumerateFormColumns(IsCreate), so create and edit may show different
    /// sets. Columns located "right" go to the sidebar instead.
    /// </summary>
    private IReadOnlyList<(string GroupName, List<EntityColumn> Columns)> GetLegacyLeftColumnGroups() =>
        EntityFormLayout.GroupFormColumns(Schema.EnumerateFormColumns(IsCreate).Where(c => !IsRightLocation(c)).ToList());

    private IReadOnlyList<(string GroupName, List<EntityColumn> Columns)> GetLegacyRightColumnGroups() =>
        EntityFormLayout.GroupFormColumns(
            Schema.EnumerateFormColumns(IsCreate)
                .Where(IsRightLocation)
                .Where(c => !c.Hidden)
                .ToList());

    /// <summary>
    /// Location is trimmed and compared ignoring case, so " Right " matches. A null Location counts
    /// as left.
    /// </summary>
    private static bool IsRightLocation(EntityColumn column) =>
        string.Equals(column.Location?.Trim(), "right", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The structured sidebar shows right-slice columns first, then bottom-slice columns inside an
    /// outlined paper. Both use full width, and each part is omitted when its slice is empty.
    /// </summary>
    private RenderFragment RenderRightSidebar() => builder =>
    {
        builder.OpenComponent<MudStack>(49);
        builder.AddComponentParameter(50, "Spacing", 2);
        builder.AddComponentParameter(51, "ChildContent", (RenderFragment)(stack =>
        {
            if (RightColumns.Count > 0)
            {
                stack.AddContent(52, RenderColumnGroups(EntityFormLayout.GroupFormColumns(RightColumns), false, true));
            }

            if (BottomColumns.Count > 0)
            {
                stack.OpenComponent<MudPaper>(53);
                stack.AddComponentParameter(54, "Outlined", true);
                stack.AddComponentParameter(55, "Class", "pa-3");
                stack.AddComponentParameter(56, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.AddContent(57, RenderColumnGroups(EntityFormLayout.GroupFormColumns(BottomColumns), false, true));
                }));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderSectionTitle(string title) => builder =>
    {
        builder.OpenComponent<MudText>(58);
        builder.AddComponentParameter(59, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(60, "Class", "mt-4 mb-2");
        builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(62, title);
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// For each group it writes the group name as a subtitle when the name is non-empty, then a
    /// grid of that group's non-hidden columns.
    /// </summary>
    private RenderFragment RenderColumnGroups(
        IReadOnlyList<(string GroupName, List<EntityColumn> Columns)> groups,
        bool preferHalfWidth = false,
        bool forceFullWidth = false) => builder =>
        {
            foreach (var block in groups)
            {
                if (!string.IsNullOrEmpty(block.GroupName))
                {
                    builder.OpenComponent<MudText>(63);
                    builder.AddComponentParameter(64, "Typo", Typo.subtitle2);
                    builder.AddComponentParameter(65, "Class", "mb-2 mt-2 mud-text-secondary");
                    builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(67, block.GroupName);
                    }));
                    builder.CloseComponent();
                }

                builder.OpenComponent<MudGrid>(68);
                builder.AddComponentParameter(69, "Spacing", 2);
                builder.AddComponentParameter(70, "Class", "mb-2");
                builder.AddComponentParameter(71, "ChildContent", (RenderFragment)(grid =>
                {
                    foreach (var c in block.Columns)
                    {
                        if (c.Hidden)
                        {
                            continue;
                        }

                        grid.OpenComponent<MudItem>(72);
                        grid.AddComponentParameter(73, "xs", 12);
                        // xs is always 12, so fields stack on small screens. Only the
                        // medium-screen span varies.
                        grid.AddComponentParameter(74, "md", GetStructuredMdSpan(c, preferHalfWidth, forceFullWidth));
                        grid.AddComponentParameter(75, "ChildContent", (RenderFragment)(item =>
                        {
                            item.AddContent(76, RenderField(c));
                        }));
                        grid.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        };

    private RenderFragment RenderField(EntityColumn column) => builder =>
    {
        // When editing an existing row, a primary-key column is shown as a disabled text field
        // with its current value instead of an editor, so the key cannot be changed after
        // creation.
        if (!IsCreate && column.Primary)
        {
            builder.OpenComponent<MudTextField<string>>(77);
            builder.AddComponentParameter(78, "Label", FieldLabel(column));
            builder.AddComponentParameter(79, "Value", EditorValue(column.Name));
            builder.AddComponentParameter(80, "Disabled", true);
            builder.AddComponentParameter(81, "Class", "mud-width-full");
            builder.AddComponentParameter(82, "Variant", Variant.Outlined);
            builder.CloseComponent();
            return;
        }

        // Every other column gets the full editor. Disabled comes from IsColumnEditable, and the
        // parent's FieldChanged and DropdownOptionChanged callbacks are passed through unchanged.
        builder.OpenComponent<EntityFieldEditor>(83);
        builder.AddComponentParameter(84, "Column", column);
        builder.AddComponentParameter(85, "Model", Model);
        builder.AddComponentParameter(86, "Schema", Schema);
        builder.AddComponentParameter(87, "Label", FieldLabel(column));
        builder.AddComponentParameter(88, "IsCreateMode", IsCreate);
        builder.AddComponentParameter(89, "Disabled", !IsColumnEditable(column));
        builder.AddComponentParameter(90, "Required", column.Required);
        builder.AddComponentParameter(91, "UseCheckboxForBool", true);
        builder.AddComponentParameter(92, "UseSwitchForHuy", true);
        builder.AddComponentParameter(93, "RemoveWhenEmpty", true);
        builder.AddComponentParameter(94, "FieldChanged", OnFieldChanged);
        builder.AddComponentParameter(95, "DropdownOptionChanged", OnDropdownOptionChanged);
        builder.CloseComponent();
    };

    /// <summary>
    /// The rules are checked in order: forceFullWidth gives 12, then an unsized column with
    /// preferHalfWidth gives 6, then an unsized column on a page-style form gives 6, and anything
    /// else uses EntityFormLayout.GetMdSpan. For example, a column with Width "4" and
    /// preferHalfWidth true falls through to GetMdSpan.
    /// </summary>
    private int GetStructuredMdSpan(EntityColumn column, bool preferHalfWidth, bool forceFullWidth)
    {
        if (forceFullWidth)
        {
            return 12;
        }

        if (preferHalfWidth && string.IsNullOrWhiteSpace(column.Width))
        {
            return 6;
        }

        if (IsPageEditDetail && string.IsNullOrWhiteSpace(column.Width))
        {
            return 6;
        }

        return EntityFormLayout.GetMdSpan(column);
    }

    private string? EditorValue(string name) => Model.GetValue(name, "");

    /// <summary>
    /// A column with Editable false is never editable. A blank EditableWhen means always editable.
    /// Otherwise EditableWhen names a peer column, optionally prefixed with '!' to invert the test.
    /// </summary>
    private bool IsColumnEditable(EntityColumn c)
    {
        if (!c.Editable)
        {
            return false;
        }

        var when = c.EditableWhen?.Trim();
        if (string.IsNullOrWhiteSpace(when))
        {
            return true;
        }

        // For " ! Locked ", negate is true and the peer is "Locked", so the field is disabled when
        // Locked parses as true. A bare "!" names no peer and leaves the field editable.
        var negate = when.StartsWith('!');
        var peerName = negate ? when[1..].Trim() : when;
        if (string.IsNullOrWhiteSpace(peerName))
        {
            return true;
        }

        // The peer's current value in Model is read at render time, so editability follows that
        // value as of each render.
        var pass = EntityFormColumns.ParseBool(EditorValue(peerName));
        return negate ? !pass : pass;
    }
}
