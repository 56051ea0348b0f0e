using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Linq;
using System.Collections.Generic;
using Sydara.Schema;

namespace Sydara.Components.Shared;

/// <summary>
/// EnumDropdownEditor: Dropdown cố định, options lấy từ <c>OptionLabels</c> hoặc <c>Column.Dropdown.Options</c>.
/// Phù hợp với danh sách tĩnh như Loai, KieuRow.
/// </summary>
public class EnumDropdownEditor : DropdownEditorWrapperBase
{
    [Parameter]
    public IReadOnlyDictionary<string, string>? OptionLabels { get; set; }

    /// <summary>
    /// Khi closed: <c>true</c> — chip/text hiển thị <strong>Value</strong> (mã DB, vd NORMAL…).<br/>
    /// Mặc định <c>false</c> — chip/text hiển thị <strong>Label</strong> (nhãn UI theo <c>OptionLabels</c> / dropdown.options).<br/>
    /// Dropdown danh sách luôn hiển thị <c>OptionLabels</c>.
    /// </summary>
    [Parameter]
    public bool ShowValueWhenClosed { get; set; }

    /// <summary>
    /// Rebuilt on every render. Non-empty OptionLabels take priority, then Column.Dropdown.Options;
    /// an empty OptionLabels with no column options still produces an empty list.
    /// </summary>
    private IReadOnlyList<DropdownEditorOption> ResolvedOptions
    {
        get
        {
            var labels = OptionLabels;
            if (labels is null || labels.Count == 0)
            {
                var dropdownOptions = Column.Dropdown?.Options;
                if (dropdownOptions is not null && dropdownOptions.Count > 0)
                {
                    labels = dropdownOptions;
                }
            }

            // The order of options follows the dictionary's enumeration order. Keys are stored
            // codes, values are the labels shown.
            if (labels is not null)
            {
                // EnumDropdownEditor OptionLabels map : Key (DB Code) -> Display Text (Label UI)
                return labels.Select(kv => new DropdownEditorOption(kv.Key, kv.Value, null, null, null)).ToList();
            }

            return new List<DropdownEditorOption>();
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DropdownEditor>(0);
        __builder.AddComponentParameter(1, "Column", Column);
        __builder.AddComponentParameter(2, "Label", ResolvedLabel);
        __builder.AddComponentParameter(3, "Value", Value);
        __builder.AddComponentParameter(4, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, ValueChanged));
        __builder.AddComponentParameter(5, "SelectedOptionChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DropdownEditorOption>(this, SelectedOptionChanged));
        __builder.AddComponentParameter(6, "ItemTemplate", ItemTemplate);
        __builder.AddComponentParameter(7, "AllOptions", ResolvedOptions);
        __builder.AddComponentParameter(8, "OnAddNewClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnAddNewClicked));
        __builder.AddComponentParameter(9, "OnEditClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnEditClicked));
        __builder.AddComponentParameter(10, "Clearable", Clearable);
        __builder.AddComponentParameter(11, "Disabled", Disabled);
        __builder.AddComponentParameter(12, "Class", Class);
        __builder.AddComponentParameter(13, "Variant", Variant);
        __builder.AddComponentParameter(14, "ShowValueWhenClosed", ShowValueWhenClosed);
        // Options are passed in directly, so DropdownEditor is told to skip its own option lookup.
        __builder.AddComponentParameter(15, "SkipFindOption", true);
        __builder.CloseComponent();
    }
}
