/*
 * Wraps DropdownEditor for formula columns. On each parameter update it points the column's
 * dropdown at a fixed query over dbo.sys_List, then renders DropdownEditor with the inherited
 * parameters. On selection it reports the chosen expression to BindColumnsChanged under the
 * column's own name, then passes the option on to SelectedOptionChanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Sydara.Schema;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sydara.Components.Shared;

public class CongThucDropdownEditor : DropdownEditorWrapperBase
{
    [Parameter] public string? EntityKey { get; set; }

    protected override void OnParametersSet()
    {
        // Runs on every parameter update and changes the Column object the parent passed in, so
        // the replaced Source is visible to anything else holding that column.
        Column.Dropdown ??= new EntityDropdownDefinition();
        // Code and Expression both take the trimmed Note, falling back to ListCode when Note is
        // null or blank. The selected key is therefore the expression itself, and Label carries
        // only the display name. TOP lets the ORDER BY stand inside the derived table the dropdown
        // search wraps the source in.
        Column.Dropdown.Source = """
SELECT TOP (500)
    Code = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max)),
    Label = CAST(ListName AS nvarchar(255)),
    Expression = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max))
FROM dbo.sys_List
WHERE ListType = 'cboPosCongThuc'
ORDER BY SapXep, RowID
""";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DropdownEditor>(0);
        builder.AddComponentParameter(1, nameof(DropdownEditor.Column), Column);
        builder.AddComponentParameter(2, nameof(DropdownEditor.Label), ResolvedLabel);
        builder.AddComponentParameter(3, nameof(DropdownEditor.Value), Value);
        // Value here is the expression text taken from the query's Code column, so
        // ShowValueWhenClosed is turned off.
        builder.AddComponentParameter(4, nameof(DropdownEditor.ShowValueWhenClosed), false);
        builder.AddComponentParameter(5, nameof(DropdownEditor.ValueChanged), EventCallback.Factory.Create<string>(this, ValueChanged));
        builder.AddComponentParameter(6, nameof(DropdownEditor.SelectedOptionChanged), EventCallback.Factory.Create<DropdownEditorOption?>(this, OnSelectedOptionChanged));
        builder.AddComponentParameter(7, nameof(DropdownEditor.Clearable), Clearable);
        builder.AddComponentParameter(8, nameof(DropdownEditor.Disabled), Disabled);
        builder.AddComponentParameter(9, nameof(DropdownEditor.Class), Class);
        builder.AddComponentParameter(10, nameof(DropdownEditor.Variant), Variant);
        builder.CloseComponent();
    }

    private async Task OnSelectedOptionChanged(DropdownEditorOption? option)
    {
        if (BindColumnsChanged.HasDelegate)
        {
            // A cleared selection (null option) sends "", and an option without an Expression
            // field falls back to its Key. For example, choosing a row whose Expression is "A*B"
            // sends the column's name mapped to "A*B".
            var congThuc = option?.GetField("Expression") ?? option?.Key ?? "";
            await BindColumnsChanged.InvokeAsync(new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [Column.Name] = congThuc
            });
        }

        // Always called after the bind callback, even when no BindColumnsChanged handler is set.
        await SelectedOptionChanged.InvokeAsync(option);
    }
}
