using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Prints;
using Sydara.Schema;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.PdfDesigner;

public partial class PdfTemplateCellDesignerView : ComponentBase
{
    private sealed record PdfCellSelection(string SectionId, string Role, int Index);

    private static class PdfCellRoles
    {
        public const string DetailRowNumberHeader = "detailRnHeader";
        public const string DetailHeader = "detailHeader";
        public const string DetailField = "detailField";
        public const string MasterLeftLabel = "masterLeftLabel";
        public const string MasterLeftField = "masterLeftField";
        public const string MasterRightLabel = "masterRightLabel";
        public const string MasterRightField = "masterRightField";
        public const string TitleBlock = "titleBlock";
        public const string TextBlock = "textBlock";
        public const string TotalLabel = "totalLabel";
        public const string TotalField = "totalField";
        public const string TotalFormat = "totalFormat";
        public const string SignatureLabel = "signatureLabel";
        public const string HeaderRightLabel = "headerRightLabel";
        public const string HeaderRightField = "headerRightField";
        public const string SeparatorProps = "separatorProps";
        public const string CurrentTimeProps = "currentTimeProps";
    }

    [Inject] private IStringLocalizer<Sydara.Resources.SharedResource> L { get; set; } = default!;

    [Parameter] public PdfTemplate? Template { get; set; }

    /// <summary>Schema master (tiêu đề phiếu)</summary>
    [Parameter] public EntitySchema? MasterSchema { get; set; }

    /// <summary>Schema chi tiết (dòng bảng)</summary>
    [Parameter] public EntitySchema? DetailSchema { get; set; }

    [Parameter] public EventCallback OnChanged { get; set; }

    private PdfCellSelection? _selection;

    private PdfTemplateSection? SelectedSection => Template?.Sections.FirstOrDefault(s => s.Id == _selection?.SectionId);

    private IReadOnlyList<string> DetailFieldNames => DetailSchema?.Columns.Select(c => c.Name).Where(n => !string.IsNullOrEmpty(n)).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
    private IReadOnlyList<string> MasterFieldNames => MasterSchema?.Columns.Select(c => c.Name).Where(n => !string.IsNullOrEmpty(n)).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

    private bool IsSelected(string sectionId, string role, int index) =>
        _selection != null && _selection.SectionId == sectionId && _selection.Role == role && _selection.Index == index;

    private string CellClass(string sectionId, string role, int index) =>
        "pdf-cell " + (IsSelected(sectionId, role, index) ? "pdf-cell-selected" : "");

    private void Select(string sectionId, string role, int index)
    {
        _selection = new PdfCellSelection(sectionId, role, index);
        StateHasChanged();
    }

    private async Task TouchAsync()
    {
        await OnChanged.InvokeAsync();
        StateHasChanged();
    }
}
