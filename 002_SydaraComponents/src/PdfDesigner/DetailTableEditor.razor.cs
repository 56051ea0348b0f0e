/*
 * Backs a Blazor component that edits a PDF template section's table columns and tracks the
 * selected column by index. Adding, removing or setting a value applies the change to Section and
 * then raises OnChanged. OnParametersSet and the add and remove handlers keep the index within the
 * list, or at -1 when it is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Prints;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public partial class DetailTableEditor
{
    [Parameter, EditorRequired] public PdfTemplateSection Section { get; set; } = null!;
    [Parameter] public EntitySchema? DetailSchema { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    private int _selectedColumnIndex = -1;

    /// <summary>
    /// Creates the list on Section when it is null, so edits go straight into the template.
    /// </summary>
    private List<PdfTableColumn> Columns => Section.Columns ??= new List<PdfTableColumn>();

    private PdfTableColumn? SelectedColumn =>
        _selectedColumnIndex >= 0 && _selectedColumnIndex < Columns.Count
            ? Columns[_selectedColumnIndex]
            : null;

    private IReadOnlyList<string> FieldChoices
    {
        get
        {
            var names = DetailSchema is null
                ? new List<string>()
                : DetailSchema.Columns.Select(c => c.Name).ToList();

            // Example: schema columns MaHang and SoLuong give MaHang, SoLuong, HangHoa_ItemImage,
            // and the image name is never added twice.
            var hasMaHang = names.Any(n =>
                string.Equals(n, "MaHang", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(n, "MaBienThe", System.StringComparison.OrdinalIgnoreCase));
            if (hasMaHang && !names.Any(n => string.Equals(n, "HangHoa_ItemImage", System.StringComparison.OrdinalIgnoreCase)))
                names.Add("HangHoa_ItemImage");

            return names;
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        if (Columns.Count == 0)
        {
            _selectedColumnIndex = -1;
            return;
        }
        // A valid selection survives parameter updates, while an out-of-range index, such as -1,
        // falls back to the first column.
        if (_selectedColumnIndex < 0 || _selectedColumnIndex >= Columns.Count)
            _selectedColumnIndex = 0;
    }

    private async Task AddColumn()
    {
        Columns.Add(new PdfTableColumn { WidthType = "Relative", Width = 1f });
        _selectedColumnIndex = Columns.Count - 1;
        await OnChanged.InvokeAsync();
    }

    private void SelectColumn(int index)
    {
        if (index < 0 || index >= Columns.Count) return;
        _selectedColumnIndex = index;
    }

    private async Task RemoveSelectedColumn()
    {
        if (_selectedColumnIndex >= 0 && _selectedColumnIndex < Columns.Count)
        {
            Columns.RemoveAt(_selectedColumnIndex);
            // Removing the last entry selects the new last one: index 2 of 3 becomes 1, and
            // removing the only column leaves -1.
            if (_selectedColumnIndex >= Columns.Count)
                _selectedColumnIndex = Columns.Count - 1;
            await OnChanged.InvokeAsync();
        }
    }

    private Task SetSectionAsync(System.Action setter)
    {
        // The setter runs before notifying, so the parent sees the new value.
        setter();
        return OnChanged.InvokeAsync();
    }

    private Task SetColumnAsync(PdfTableColumn _, System.Action setter)
    {
        setter();
        return OnChanged.InvokeAsync();
    }
}
