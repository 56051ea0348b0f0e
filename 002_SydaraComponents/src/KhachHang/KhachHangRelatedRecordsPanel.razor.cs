/*
 * Shows a customer's related records as a MudBlazor table. When the tab state is absent, lacks a
 * filter value, is loading, has an error or has no rows, it shows a single alert or progress bar
 * instead. Headers and cells come from the state's column list, skipping four key columns, with
 * labels from GetColHeader and alignment from GetColStyle. ID2 and MaThe cells become links that
 * call NavigateToRecord, which picks the entity, record id and menu and opens a page through
 * EntityNavigation.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sydara.Services;
using Sydara.Schema;
using Microsoft.Extensions.Localization;
using Sydara.Resources;
using Sydara.Drilldown;
using Sydara.Components.Shared;
using MudBlazor;

namespace Sydara.Components.KhachHang;

public class KhachHangRelatedRecordsPanel : ComponentBase
{
    /// <summary>
    /// Put on the hand-built link element so that stylesheet rules keyed to this attribute also
    /// match it.
    /// </summary>
    private const string ScopeAttribute = "b-ms4izrij7x";

    [Parameter] public KhachHangRelatedTabState? State { get; set; }

    [Inject] private EntityNavigation Navigation { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Uses five sequence numbers, sequence through sequence + 4, so callers space their start
        // values at least five apart (0, 5, 13, 18).
        void RenderAlert(int sequence, Severity severity, string text)
        {
            builder.OpenComponent<MudAlert>(sequence);
            builder.AddComponentParameter(sequence + 1, "Severity", severity);
            builder.AddComponentParameter(sequence + 2, "Dense", true);
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 4, text)));
            builder.CloseComponent();
        }

        // Case-insensitive, and called by both the header loop and the row loop so header and cell
        // counts stay equal. Hidden values stay in each row, and NavigateToRecord still reads ID1
        // and LoaiPhieu.
        static bool IsHiddenColumn(string name) =>
            string.Equals(name, "ID1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "MaKH", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "TenKH", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "LoaiPhieu", StringComparison.OrdinalIgnoreCase);

        // Each check returns after one element, so only the first true condition shows; a loading
        // state that still holds an old error shows the progress bar.
        if (State == null)
        {
            RenderAlert(0, Severity.Warning, L["KhachHang_View_TabNotReady"]);
            return;
        }

        if (State.HasMissingFilterValue)
        {
            RenderAlert(5, Severity.Info, L["KhachHang_View_MissingFilter"]);
            return;
        }

        if (State.Loading)
        {
            builder.OpenComponent<MudProgressLinear>(10);
            builder.AddComponentParameter(11, "Indeterminate", true);
            builder.AddComponentParameter(12, "Color", Color.Primary);
            builder.CloseComponent();
            return;
        }

        // Whitespace-only error text counts as no error.
        if (!string.IsNullOrWhiteSpace(State.Error))
        {
            RenderAlert(13, Severity.Error, State.Error);
            return;
        }

        if (State.Rows.Count == 0)
        {
            RenderAlert(18, Severity.Info, L["KhachHang_View_NoData"]);
            return;
        }

        // Holds the instance already checked for null for the header and row lambdas, which run
        // later when MudTable renders.
        var state = State;

        builder.OpenComponent<MudTable<EntityRow>>(23);
        builder.AddComponentParameter(24, "Dense", true);
        builder.AddComponentParameter(25, "Hover", true);
        builder.AddComponentParameter(26, "Elevation", 0);
        builder.AddComponentParameter(27, "Items", state.Rows);
        builder.AddComponentParameter(28, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(29, "Class", "mt-2");
        builder.AddComponentParameter(30, "HeaderContent", (RenderFragment)(header =>
        {
            foreach (var c in state.Columns)
            {
                if (IsHiddenColumn(c.Name)) continue;

                header.OpenComponent<MudTh>(31);
                header.AddComponentParameter(32, "Style", GetColStyle(c));
                header.AddAttribute(33, "ChildContent", (RenderFragment)(th => th.AddContent(34, GetColHeader(c.Name))));
                header.CloseComponent();
            }
        }));
        builder.AddComponentParameter(35, "RowTemplate", (RenderFragment<EntityRow>)(row => cells =>
        {
            foreach (var c in state.Columns)
            {
                if (IsHiddenColumn(c.Name)) continue;

                cells.OpenComponent<MudTd>(36);
                cells.AddComponentParameter(37, "DataLabel", c.Name);
                cells.AddComponentParameter(38, "Style", GetColStyle(c));
                cells.AddAttribute(39, "ChildContent", (RenderFragment)(td =>
                {
                    // Exact, case-sensitive match, unlike IsHiddenColumn. The click passes this
                    // row to NavigateToRecord, and the javascript:void(0) href keeps the browser
                    // from following the link.
                    if (c.Name == "ID2" || c.Name == "MaThe")
                    {
                        td.OpenElement(40, "a");
                        td.AddAttribute(41, "href", "javascript:void(0)");
                        td.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToRecord(row)));
                        td.AddAttribute(43, "class", "khachhang-drilldown-link font-weight-bold");
                        td.AddAttribute(44, ScopeAttribute);
                        td.AddContent(45, row.FormatDisplay(c, null, null));
                        td.CloseElement();
                        return;
                    }

                    td.AddContent(46, row.FormatDisplay(c, null, null));
                }));
                cells.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void NavigateToRecord(EntityRow row)
    {
        // Without a definition there is no schema to fall back on, so the click does nothing.
        if (State?.Definition == null) return;

        // Starts from the tab's schema; a non-blank LoaiPhieu that LoaiCtEntityResolver recognizes
        // replaces it.
        var entityKey = State.Definition.Schema.Trim();
        
        // Try to resolve LoaiPhieu doc type if available in row
        var docType = row.GetValue("LoaiPhieu", "")?.Trim();
        if (!string.IsNullOrWhiteSpace(docType))
        {
            var resolved = LoaiCtEntityResolver.TryResolveEntityKey(docType);
            if (resolved != null) entityKey = resolved;
        }

        // Uses the first non-blank of ID1, ID2 and MaThe; if all are blank, no navigation happens.
        var id = row.GetValue("ID1", "");
        if (string.IsNullOrWhiteSpace(id))
            id = row.GetValue("ID2", ""); // fallback
        if (string.IsNullOrWhiteSpace(id))
            id = row.GetValue("MaThe", ""); // fallback for VIP Cards

        if (string.IsNullOrWhiteSpace(id)) return;

        var menuId = LoaiCtEntityResolver.TryResolveMenuId(entityKey) ?? "bh";
        
        // Use View navigation if supported, otherwise Edit
        var def = ViewResolver.TryResolve(entityKey);
        // Entities known to ViewResolver open in the view page, others in the edit page.
        if (def != null)
        {
            Navigation.NavigateToView(menuId, entityKey, id, false);
        }
        else
        {
            Navigation.NavigateToEdit(menuId, entityKey, id, false);
        }
    }

    /// <summary>
    /// Tries TheVip_ + name, then KhachHang_ + name, then the built-in labels, then the raw name.
    /// For example, TongTien with neither key gives "Tổng tiền", and XYZ gives "XYZ".
    /// </summary>
    private string GetColHeader(string name)
    {
        var l1 = L[$"TheVip_{name}"];
        if (!l1.ResourceNotFound) return l1.Value;

        var l2 = L[$"KhachHang_{name}"];
        if (!l2.ResourceNotFound) return l2.Value;

        return name switch
        {
            "ID2" => "Số chứng từ",
            "NgayLap" => "Ngày lập",
            "MaKH" => "Mã KH",
            "TenKH" => "Tên khách hàng",
            "TongTien" => "Tổng tiền",
            "TienHang" => "Tiền hàng",
            "MaThe" => "Mã thẻ",
            "TenThe_V" => "Tên thẻ",
            "DienThoai" => "Điện thoại",
            "LoaiThe" => "Loại thẻ",
            "DiemTichLuy" => "Điểm tích lũy",
            "DiemConLai" => "Điểm còn lại",
            _ => name
        };
    }

    /// <summary>
    /// Checks run in order: numeric types and the four amount and point columns go right, date and
    /// bool types and the link columns go centre, and everything else goes left. DataType is
    /// lowercased and null becomes empty, so "Decimal" aligns right and an untyped column matches
    /// only by name.
    /// </summary>
    private string GetColStyle(EntityColumn c)
    {
        var dt = c.DataType?.ToLowerInvariant() ?? "";
        if (dt is "float" or "int32" or "int64" or "decimal" or "double" or "int" or "long" || 
            c.Name is "TongTien" or "TienHang" or "DiemTichLuy" or "DiemConLai")
        {
            return "text-align: right;";
        }
        if (dt is "datetime" or "date" or "bool" || c.Name is "ID2" or "MaThe")
        {
            return "text-align: center;";
        }
        return "text-align: left;";
    }
}
