/*
 * Renders the master part of an entity edit screen from a single EntityEditContext. While that
 * context is null, only an indeterminate progress bar is shown. Once it is set, the schema, model
 * and create flag go either to a configured inline form component through DynamicComponent or into
 * a MudTabs layout. The tabs are an info tab, an extended tab, one tab per dynamic column group,
 * and an optional attachments tab. Every derived value (columns, schema, model, key, inline type)
 * is re-read from EditContext on each access, and the parent's three callbacks are re-wrapped for
 * every field editor instance.
 */
using Sydara.Components.Shared;
using Sydara.Schema;
using Sydara.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;
using System;
using System.Collections.Generic;
using Sydara.Resources;

namespace Sydara.Components.Views.MasterView;

/// <summary>
/// Visual layer for the master tab of the entity edit page: an optional inline master form
/// (see <see cref="InlineMasterFormType"/>) OR a tabbed layout of an info tab (form top
/// columns), an extended tab (form other columns), each schema form tab (form groups) and an
/// attachments tab when the schema permits.
///
/// The inline master-form type is resolved synchronously during render
/// (<see cref="InlineMasterFormType"/>) so the inline branch is part of this component's normal
/// render pass.
/// </summary>
public class EntityEditMasterPanel : ComponentBase
{
    /// <summary>
    /// Null until the parent supplies it; every member below reads through it, and IsMasterReady is
    /// the only guard the render path checks before using it.
    /// </summary>
    [Parameter] public EntityEditContext EditContext { get; set; } = null!;

    /// <summary>
    /// Discount-rate flag of the master form, passed through to every field editor.
    /// </summary>
    [Parameter] public bool? ApTheoTyLeCkMaster { get; set; }

    /// <summary>
    /// Payload is the field code plus the chosen option. It is forwarded from every
    /// EntityFieldTopEditor in the tabs, not only the info tab, so the parent sees changes from all
    /// of them.
    /// </summary>
    [Parameter]
    public EventCallback<(string MaTruong, DropdownEditorOption Option)> TopDropdownOptionChanged { get; set; }

    /// <summary>
    /// Forwarded unchanged to every field editor in the tabbed layout; the inline form branch does
    /// not receive it.
    /// </summary>
    [Parameter] public EventCallback<DropdownEditRequest> DropdownEditRequested { get; set; }

    /// <summary>Forwarded from the field editors.</summary>
    [Parameter] public EventCallback<string> FormChanged { get; set; }

    /// <summary>
    /// Supplies the captions of the info, extended and attachments tabs; dynamic tab captions come
    /// from the schema instead.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    /// <summary>
    /// The default is an empty case-insensitive map so editors always get a non-null value. A
    /// dictionary supplied by the parent keeps its own comparer.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, ColumnDisplayMetadata> MasterFormI18n { get; set; } = new Dictionary<string, ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Not cached: each read asks FormColumnSlices again. The extended tab reads OtherColumns twice
    /// per render, once for the count and once as the parameter.
    /// </summary>
    private IReadOnlyList<EntityColumn> TopColumns => FormColumnSlices.GetTopColumns(MasterSchema);
    private IReadOnlyList<EntityColumn> OtherColumns => FormColumnSlices.GetOtherColumns(MasterSchema);

    /// <summary>
    /// The inline master-form component type configured for the schema, or null to fall back to
    /// the tabbed form. Resolved every render.
    /// </summary>
    private Type? InlineMasterFormType => MasterFormTypeResolver.TryResolveInlineMasterFormType(MasterSchema);

    /// <summary>
    /// Checks only EditContext itself. The tabbed branch passes Model! and MasterSchema!, so it
    /// assumes a context never arrives without them.
    /// </summary>
    private bool IsMasterReady => EditContext is not null;
    private EntityRow? Model => EditContext?.Model;
    private EntitySchema? MasterSchema => EditContext?.MasterSchema;
    private bool IsCreate => EditContext?.IsCreate == true;

    /// <summary>
    /// Null when the model is missing. The schema is passed with the null-forgiving operator, so a
    /// model without a schema reaches GetPrimaryKeyValue with null.
    /// </summary>
    private string? ResolvedPrimaryKey => Model?.GetPrimaryKeyValue(MasterSchema!);

    /// <summary>
    /// Render-time <see cref="DynamicComponent.Parameters"/> handed to the resolved inline master form
    /// - keys match the inline component's [Parameter] names.
    /// </summary>
    private IDictionary<string, object?>? CustomInlineParameters
    {
        get
        {
            // The inline form needs both schema and model, so a missing one yields null parameters
            // rather than a partly filled map.
            if (MasterSchema is null || Model is null)
            {
                return null;
            }

            // A new dictionary is built on every read. Renaming a parameter on the inline
            // component breaks this binding silently, because the keys are plain strings.
            return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Schema"] = MasterSchema,
                ["Model"] = Model,
                ["IsCreate"] = IsCreate
            };
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals, and each branch uses its own range, so Blazor's diff
    /// can match frames across renders. New frames need unused numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // There is no return here, but both later branches also require IsMasterReady, so nothing
        // else renders in this state.
        if (!IsMasterReady)
        {
            __builder.OpenComponent<MudProgressLinear>(0);
            __builder.AddComponentParameter(1, nameof(MudProgressLinear.Indeterminate), true);
            __builder.AddComponentParameter(2, nameof(MudProgressLinear.Class), "mb-2");
            __builder.CloseComponent();
        }

        // The resolver runs once in this check and again for the Type parameter below. When the
        // context is null, it is still called, with a null schema.
        if (InlineMasterFormType is not null && IsMasterReady)
        {
            // Render the configured inline master form via DynamicComponent.
            __builder.OpenComponent<DynamicComponent>(3);
            __builder.AddComponentParameter(4, nameof(DynamicComponent.Type), InlineMasterFormType);
            __builder.AddComponentParameter(5, nameof(DynamicComponent.Parameters), CustomInlineParameters);
            __builder.CloseComponent();

            // Returning here means the inline form replaces the whole tabbed layout rather than
            // sitting beside it.
            return;
        }

        if (IsMasterReady)
        {
            __builder.OpenComponent<MudTabs>(6);
            __builder.AddComponentParameter(7, nameof(MudTabs.Rounded), true);
            // The tab content is a deferred RenderFragment. The lambdas read properties such as
            // Model and TopColumns when MudTabs renders its content, not when this line runs.
            __builder.AddAttribute(8, nameof(MudTabs.ChildContent), (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<MudTabPanel>(9);
                __builder2.AddComponentParameter(10, nameof(MudTabPanel.Text), L["MasterDetailEdit_Tab_Info"].Value);
                __builder2.AddAttribute(11, nameof(MudTabPanel.ChildContent), (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<EntityFieldTopEditor>(12);
                    __builder3.AddComponentParameter(13, nameof(EntityFieldTopEditor.Columns), TopColumns);
                    __builder3.AddComponentParameter(14, nameof(EntityFieldTopEditor.Model), Model!);
                    __builder3.AddComponentParameter(15, nameof(EntityFieldTopEditor.Schema), MasterSchema!);
                    __builder3.AddComponentParameter(16, nameof(EntityFieldTopEditor.ApTheoTyLeCkMaster), ApTheoTyLeCkMaster);
                    __builder3.AddComponentParameter(17, nameof(EntityFieldTopEditor.FormI18n), MasterFormI18n);
                    __builder3.AddComponentParameter(18, nameof(EntityFieldTopEditor.IsCreateMode), IsCreate);
                    // Wrapping the parent's callback with this as receiver lets an editor event
                    // reach the parent through this component.
                    __builder3.AddComponentParameter(19, nameof(EntityFieldTopEditor.DropdownOptionChanged), EventCallback.Factory.Create<(string MaTruong, DropdownEditorOption Option)>(this, TopDropdownOptionChanged));
                    __builder3.AddComponentParameter(20, nameof(EntityFieldTopEditor.DropdownEditRequested), EventCallback.Factory.Create<DropdownEditRequest>(this, DropdownEditRequested));
                    __builder3.AddComponentParameter(21, nameof(EntityFieldTopEditor.FormChanged), EventCallback.Factory.Create<string>(this, FormChanged));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                // Whitespace markup between the first two panels only; the loop and attachment
                // panels add none.
                __builder2.AddMarkupContent(22, "\r\n        ");
                __builder2.OpenComponent<MudTabPanel>(23);
                __builder2.AddComponentParameter(24, nameof(MudTabPanel.Text), L["MasterDetailEdit_Tab_Extended"].Value);
                __builder2.AddAttribute(25, nameof(MudTabPanel.ChildContent), (RenderFragment)(__builder3 =>
                {
                    // With no extended columns, an empty secondary-colour MudText is rendered and
                    // the editor is skipped. The tab itself still appears.
                    if (OtherColumns.Count == 0)
                    {
                        __builder3.OpenComponent<MudText>(26);
                        __builder3.AddComponentParameter(27, nameof(MudText.Typo), Typo.body2);
                        __builder3.AddComponentParameter(28, nameof(MudText.Color), Color.Secondary);
                        __builder3.CloseComponent();
                        return;
                    }

                    __builder3.OpenComponent<EntityFieldTopEditor>(29);
                    __builder3.AddComponentParameter(30, nameof(EntityFieldTopEditor.Columns), OtherColumns);
                    __builder3.AddComponentParameter(31, nameof(EntityFieldTopEditor.Model), Model!);
                    // The extended and dynamic tabs group their fields by form group; the info tab
                    // does not set this flag.
                    __builder3.AddComponentParameter(32, nameof(EntityFieldTopEditor.GroupByFormGroup), true);
                    __builder3.AddComponentParameter(33, nameof(EntityFieldTopEditor.Schema), MasterSchema!);
                    __builder3.AddComponentParameter(34, nameof(EntityFieldTopEditor.ApTheoTyLeCkMaster), ApTheoTyLeCkMaster);
                    __builder3.AddComponentParameter(35, nameof(EntityFieldTopEditor.FormI18n), MasterFormI18n);
                    __builder3.AddComponentParameter(36, nameof(EntityFieldTopEditor.IsCreateMode), IsCreate);
                    __builder3.AddComponentParameter(37, nameof(EntityFieldTopEditor.DropdownOptionChanged), EventCallback.Factory.Create<(string MaTruong, DropdownEditorOption Option)>(this, TopDropdownOptionChanged));
                    __builder3.AddComponentParameter(38, nameof(EntityFieldTopEditor.DropdownEditRequested), EventCallback.Factory.Create<DropdownEditRequest>(this, DropdownEditRequested));
                    __builder3.AddComponentParameter(39, nameof(EntityFieldTopEditor.FormChanged), EventCallback.Factory.Create<string>(this, FormChanged));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();

                // Each iteration reuses sequence numbers 40 to 53, so panels are matched by
                // position between renders. Because foreach gives each iteration a fresh variable,
                // each lambda keeps its own group's name and columns.
                foreach ((string GroupKey, string GroupName, IReadOnlyList<EntityColumn> GroupColumns) tab in FormColumnSlices.GetDynamicTabs(MasterSchema))
                {
                    __builder2.OpenComponent<MudTabPanel>(40);
                    __builder2.AddComponentParameter(41, nameof(MudTabPanel.Text), tab.GroupName);
                    __builder2.AddAttribute(42, nameof(MudTabPanel.ChildContent), (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<EntityFieldTopEditor>(43);
                        __builder3.AddComponentParameter(44, nameof(EntityFieldTopEditor.Columns), tab.GroupColumns);
                        __builder3.AddComponentParameter(45, nameof(EntityFieldTopEditor.Model), Model!);
                        __builder3.AddComponentParameter(46, nameof(EntityFieldTopEditor.GroupByFormGroup), true);
                        __builder3.AddComponentParameter(47, nameof(EntityFieldTopEditor.Schema), MasterSchema!);
                        __builder3.AddComponentParameter(48, nameof(EntityFieldTopEditor.ApTheoTyLeCkMaster), ApTheoTyLeCkMaster);
                        __builder3.AddComponentParameter(49, nameof(EntityFieldTopEditor.FormI18n), MasterFormI18n);
                        __builder3.AddComponentParameter(50, nameof(EntityFieldTopEditor.IsCreateMode), IsCreate);
                        __builder3.AddComponentParameter(51, nameof(EntityFieldTopEditor.DropdownOptionChanged), EventCallback.Factory.Create<(string MaTruong, DropdownEditorOption Option)>(this, TopDropdownOptionChanged));
                        __builder3.AddComponentParameter(52, nameof(EntityFieldTopEditor.DropdownEditRequested), EventCallback.Factory.Create<DropdownEditRequest>(this, DropdownEditRequested));
                        __builder3.AddComponentParameter(53, nameof(EntityFieldTopEditor.FormChanged), EventCallback.Factory.Create<string>(this, FormChanged));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }

                // A null result defaults to showing the tab, so only an explicit false hides it.
                if (MasterSchema?.ShowAttachment ?? true)
                {
                    __builder2.OpenComponent<MudTabPanel>(54);
                    __builder2.AddComponentParameter(55, nameof(MudTabPanel.Text), L["MasterDetailEdit_Tab_Attachments"].Value);
                    __builder2.AddAttribute(56, nameof(MudTabPanel.ChildContent), (RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<ChungTuAttachmentPanel>(57);
                        // In create mode this is usually null or blank, since no row has a key
                        // yet.
                        __builder3.AddComponentParameter(58, nameof(ChungTuAttachmentPanel.PrimaryKey), ResolvedPrimaryKey);
                        // IsCreate disables attachments until the row exists; an empty PK also disables
                        // the panel so it never uploads against a row that hasn't been persisted yet.
                        __builder3.AddComponentParameter(59, nameof(ChungTuAttachmentPanel.Disabled), IsCreate || string.IsNullOrWhiteSpace(ResolvedPrimaryKey));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }
    }
}
