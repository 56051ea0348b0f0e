/*
 * Wraps EntityDialogDropdownEditor for the Kho entity. It passes its own parameters straight
 * through and fixes the display fields, the default-selection setting and the fallback source
 * query.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sydara.Resources;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// Dropdown for S00T_DMKho with default selection from KhoMacDinh=1 when no value is provided.
/// </summary>
public class KhoDropdownEditor : EntityDialogDropdownEditorBase
{
    /// <summary>
    /// Display uses TenKho_V, falling back to TenKho. Selection, bind-column and add/edit callbacks
    /// are forwarded unchanged, so this editor builds no autofill of its own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntityDialogDropdownEditor>(0);
        builder.AddComponentParameter(1, "Column", Column);
        builder.AddComponentParameter(2, "Label", ResolvedLabel);
        builder.AddComponentParameter(3, "EntityKey", "Kho");
        builder.AddComponentParameter(4, "IsCreateMode", IsCreateMode);
        builder.AddComponentParameter(5, "AutoSelectDefaultWhenEmpty", true);
        builder.AddComponentParameter(6, "DefaultSelectField", "KhoMacDinh");
        builder.AddComponentParameter(7, "DisplayField", "TenKho_V");
        builder.AddComponentParameter(8, "DisplayFieldFallback", "TenKho");
        builder.AddComponentParameter(9, "DefaultSourceSql", "SELECT Code=MaKho, Label=TenKho_V, KhoMacDinh FROM dbo.S00T_DMKho WHERE ISNULL(Huy, 0) = 0");
        builder.AddComponentParameter(10, "Value", Value);
        builder.AddComponentParameter(11, "ValueChanged", ValueChanged);
        builder.AddComponentParameter(12, "SelectedOptionChanged", SelectedOptionChanged);
        builder.AddComponentParameter(13, "BindColumnsChanged", BindColumnsChanged);
        builder.AddComponentParameter(14, "Clearable", Clearable);
        builder.AddComponentParameter(15, "Disabled", Disabled);
        builder.AddComponentParameter(16, "Class", Class);
        builder.AddComponentParameter(17, "Variant", Variant);
        builder.AddComponentParameter(18, "OnAddNewClicked", OnAddNewClicked);
        builder.AddComponentParameter(19, "OnEditClicked", OnEditClicked);
        builder.CloseComponent();
    }
}
