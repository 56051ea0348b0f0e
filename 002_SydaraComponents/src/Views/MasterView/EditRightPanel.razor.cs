/*
 * Blazor component that shows the master record's right-hand and bottom field editor, or a
 * progress bar while no edit context is set. On each parameter update it checks whether the master
 * schema resolves to an inline master form type, and caches that answer per schema instance. When
 * such a type exists, the default editor is not rendered, leaving layout to that form. Otherwise
 * the schema, model, mode, labels and the three callbacks are forwarded to EntityFieldRightEditor.
 */
using Sydara.Components.Shared;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Sydara.Components.Views.MasterView;

public class EditRightPanel : ComponentBase
{
    /// <summary>
    /// Schema instance the cached flag belongs to; compared by reference, so resolution runs again
    /// only when a different schema object arrives.
    /// </summary>
    private EntitySchema? _schemaForInlineResolution;
    private bool _inlineMasterFormOwnsLayout;

    private bool IsMasterReady => EditContext is not null;

    private EntitySchema? MasterSchema => EditContext?.MasterSchema;

    private EntityRow? Model => EditContext?.Model;

    private bool IsCreate => EditContext?.IsCreate ?? false;

    /// <summary>
    /// A null schema never suppresses the editor, even if the flag were still true.
    /// </summary>
    private bool SuppressDefaultRightAndBottomEditors =>
        MasterSchema is not null && _inlineMasterFormOwnsLayout;

    protected override void OnParametersSet()
    {
        // On the first call with no edit context, both sides are null, so nothing is resolved and
        // the flag keeps its default false.
        if (!ReferenceEquals(MasterSchema, _schemaForInlineResolution))
        {
            _schemaForInlineResolution = MasterSchema;
            _inlineMasterFormOwnsLayout = MasterFormTypeResolver.TryResolveInlineMasterFormType(MasterSchema) is not null;
        }
    }

    [Parameter]
    public EntityEditContext? EditContext { get; set; }

    [Parameter]
    public bool? ApTheoTyLeCkMaster { get; set; }

    [Parameter]
    public IReadOnlyDictionary<string, Settings.ColumnDisplayMetadata> MasterFormI18n { get; set; } = new Dictionary<string, Settings.ColumnDisplayMetadata>(StringComparer.OrdinalIgnoreCase);

    [Parameter]
    public EventCallback<(string FieldName, DropdownEditorOption Option)> RightDropdownOptionChanged { get; set; }

    [Parameter]
    public EventCallback<DropdownEditRequest> DropdownEditRequested { get; set; }

    [Parameter]
    public EventCallback<string?> FormChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the schema owns its layout and the context is ready, neither branch renders, so the
        // panel is empty.
        if (!SuppressDefaultRightAndBottomEditors && IsMasterReady)
        {
            builder.OpenComponent<EntityFieldRightEditor>(0);
            builder.AddComponentParameter(1, "RightColumns", FormColumnSlices.GetRightColumns(MasterSchema, null));
            builder.AddComponentParameter(2, "BottomColumns", FormColumnSlices.GetBottomColumns(MasterSchema, null));
            builder.AddComponentParameter(3, "Schema", MasterSchema);
            builder.AddComponentParameter(4, "Model", Model);
            builder.AddComponentParameter(5, "ApTheoTyLeCkMaster", ApTheoTyLeCkMaster);
            builder.AddComponentParameter(6, "FormI18n", MasterFormI18n);
            builder.AddComponentParameter(7, "IsCreateMode", IsCreate);
            // Each parent callback is wrapped with this component as receiver before being handed
            // to the child editor.
            builder.AddComponentParameter(8, "DropdownOptionChanged",
                EventCallback.Factory.Create<(string FieldName, DropdownEditorOption Option)>(this, RightDropdownOptionChanged));
            builder.AddComponentParameter(9, "DropdownEditRequested",
                EventCallback.Factory.Create<DropdownEditRequest>(this, DropdownEditRequested));
            builder.AddComponentParameter(10, "FormChanged",
                EventCallback.Factory.Create<string?>(this, FormChanged));
            builder.CloseComponent();
            return;
        }

        if (!IsMasterReady)
        {
            // Sequence numbers 11 to 13 stay distinct from the editor branch's 0 to 10, so the
            // diff never confuses the two frames.
            builder.OpenComponent<MudProgressLinear>(11);
            builder.AddComponentParameter(12, "Indeterminate", true);
            builder.AddComponentParameter(13, "Class", "mt-1");
            builder.CloseComponent();
        }
    }
}
