/*
 * Wraps a DropdownEditor for picking goods items, and points its dropdown at a SQL query that
 * joins the item table to the active rows of the price list named by MaBG. The sale price is shown
 * as a badge formatted as a dot-grouped whole number. OnParametersSet rewrites Column.Dropdown on
 * every parameter pass, so the inner editor always queries with the current MaBG. On a pick,
 * OnSelectedOptionChanged forwards the key, pushes quantity, prices, item code, name and unit
 * through BindColumnsChanged, and then raises SelectedOptionChanged. The two change handlers share
 * _lastForwardedSelectionKey so that the inner editor's echo of a forwarded key is dropped once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;
namespace Sydara.Components.Shared
{
    public class HangHoaDropdownEditor : DropdownEditorWrapperBase
    {
        /// <summary>
        /// Groups digits in threes with "." and uses "," as the decimal mark; with the "#,0"
        /// pattern, 1234567 renders as "1.234.567".
        /// </summary>
        private static readonly System.Globalization.NumberFormatInfo DotThousandsNumberFormat =
            new System.Globalization.NumberFormatInfo
            {
                NumberGroupSeparator = ".",
                NumberDecimalSeparator = ",",
                NumberGroupSizes = new[] { 3 }
            };

        // Guard to prevent feedback loop:
        // When SelectedOptionChanged fires, we forward value to parent (@bind-Value -> ValueChanged).
        // DropdownEditor then re-propagates the same value via this wrapper's ValueChanged,
        // which would re-invoke SelectedOptionChanged and reset our parameters.
        private string _lastForwardedSelectionKey;
        [Parameter]
        public string MaBG { get; set; }

        [Inject] private ILogger<HangHoaDropdownEditor> Logger { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DropdownEditor>(0);
            builder.AddComponentParameter(1, "Column", Column);
            builder.AddComponentParameter(2, "Label", ResolvedLabel);
            builder.AddComponentParameter(3, "Value", Value);
            builder.AddComponentParameter(4, "SkipFindOption", true);
            builder.AddComponentParameter(5, "ShowValueWhenClosed", true);
            // Routed through OnValueChanged rather than straight to ValueChanged, so the echo that
            // follows a selection can be filtered out.
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, new Func<string, Task>(OnValueChanged)));
            builder.AddComponentParameter(7, "SelectedOptionChanged", EventCallback.Factory.Create<DropdownEditorOption>(this, new Func<DropdownEditorOption, Task>(OnSelectedOptionChanged)));
            builder.AddComponentParameter(8, "EnterPressed", EventCallback.Factory.Create(this, EnterPressed));
            // A caller-supplied ItemTemplate takes precedence; otherwise each option uses
            // DefaultItemTemplate.
            builder.AddComponentParameter(9, "ItemTemplate", ItemTemplate ?? DefaultItemTemplate);
            builder.AddComponentParameter(10, "PopoverClass", "hanghoa-dropdown-popover");
            builder.AddComponentParameter(11, "OnAddNewClicked", EventCallback.Factory.Create(this, OnAddNewClicked));
            builder.AddComponentParameter(12, "OnEditClicked", EventCallback.Factory.Create<string>(this, OnEditClicked));
            builder.AddComponentParameter(13, "Clearable", Clearable);
            builder.AddComponentParameter(14, "Disabled", Disabled);
            builder.AddComponentParameter(15, "Class", Class);
            builder.AddComponentParameter(16, "Variant", Variant);
            builder.CloseComponent();
        }

        // Renders name and code stacked on the left, with the badge on the right.
        private RenderFragment<DropdownEditorOption> DefaultItemTemplate => context => builder =>
        {
            // Sequence numbers are fixed literals so Blazor's diff matches the same frames on
            // every render.
            builder.OpenComponent<MudStack>(17);
            builder.AddComponentParameter(18, "Row", true);
            builder.AddComponentParameter(19, "AlignItems", (AlignItems?)AlignItems.Start);
            builder.AddComponentParameter(20, "Justify", (Justify?)Justify.SpaceBetween);
            builder.AddComponentParameter(21, "Spacing", 2);
            builder.AddComponentParameter(22, "Class", "flex-grow-1");
            builder.AddComponentParameter(23, "Style", "width:100%; min-width:0;");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudStack>(25);
                row.AddComponentParameter(26, "Spacing", 0);
                row.AddComponentParameter(27, "Class", "flex-grow-1");
                row.AddComponentParameter(28, "Style", "min-width:0;");
                row.AddAttribute(29, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(30);
                    stack.AddComponentParameter(31, "Typo", Typo.body2);
                    stack.AddComponentParameter(32, "Class", "text-ellipsis");
                    // Falls back to the key when Display is null, so an unlabelled option shows
                    // its code on both lines.
                    stack.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, context.Display ?? context.Key)));
                    stack.CloseComponent();

                    stack.OpenComponent<MudText>(36);
                    stack.AddComponentParameter(37, "Typo", Typo.caption);
                    stack.AddComponentParameter(38, "Color", Color.Secondary);
                    stack.AddComponentParameter(39, "Class", "text-ellipsis");
                    stack.AddAttribute(40, "ChildContent", (RenderFragment)(text => text.AddContent(41, context.Key)));
                    stack.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenElement(43, "div");
                row.AddAttribute(44, "class", "d-flex justify-end");
                row.AddAttribute(45, "style", "margin-left:auto;");
                row.OpenComponent<MudText>(46);
                row.AddComponentParameter(47, "Typo", Typo.caption);
                row.AddComponentParameter(48, "Color", Color.Secondary);
                row.AddComponentParameter(49, "Class", "text-no-wrap");
                row.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, context.Badge)));
                row.CloseComponent();
                row.CloseElement();
            }));
            builder.CloseComponent();
        };

        protected override void OnParametersSet()
        {
            // Creates a definition when the column has none, because every following line writes
            // into it.
            Column.Dropdown ??= new EntityDropdownDefinition();

            var maBG = (MaBG ?? string.Empty).Trim();

            // Code takes MaHangPrimary when a price-list row matches both item and unit (g),
            // otherwise the item code. GiaBan uses Gia2 when MoHinhGia is non-zero and Gia1
            // otherwise. It reads the matching g row first, then the primary-item row gp (joined
            // only when g found nothing), and finally 0.
            Column.Dropdown.Source = @"SELECT  Code=coalesce(g.MaHangPrimary,h.MaHang), Label = h.TenHang_V
    ,MaBienThe=coalesce(g.MaHang,h.MaHang), MaHang=h.MaHang
    ,h.DVT
    ,TenDVT=coalesce(dvt.TenDVT,h.DVT)
    ,GiaBan= CASE WHEN ISNULL(h.MoHinhGia,0) <> 0 then  coalesce(g.Gia2,gp.Gia2,0) ELSE coalesce(g.Gia1,gp.Gia1,0) END
    ,GiaDVTCW = ISNULL(g.Gia2,0)
    ,GiaDVTCB = ISNULL(g.Gia1,0)
FROM dbo.S00T_HangHoa h
    LEFT JOIN (
        SELECT MaHang,MaHangPrimary,MaDVT,Gia1,Gia2
        FROM dbo.S00T_DMGiaBan_Item
        WHERE MaBG = @maBG AND ISNULL(Huy, 0) = 0
    ) g ON (h.MaHang = g.MaHang AND h.DVT = g.MaDVT)
    LEFT JOIN (
        select MaHang,MaDVT,Gia1,Gia2
            from dbo.S00T_DMGiaBan_Item
            WHERE MaHang=MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy, 0) = 0
    ) AS gp ON (h.MaHang = gp.MaHang AND g.MaHang IS NULL)
    LEFT JOIN dbo.S00T_DonViTinh dvt WITH(NOLOCK) ON h.DVT = dvt.MaDVT";

            // Reassigned on every pass, so a change to MaBG changes the prices the next query
            // returns.
            Column.Dropdown.Parameters["maBG"] = maBG;

            // ??= keeps a badge column the caller already configured; GiaBan is only the default.
            Column.Dropdown.BadgeColumn ??= "GiaBan";

            // Format the badge display as thousands.
            Column.Dropdown.FormatBadge = badge =>
            {
                // A missing badge value shows as empty text.
                if (badge is null) return string.Empty;

                var raw = badge.ToString() ?? string.Empty;

                // Tries the current culture first, then the invariant culture, so both the
                // locale's own form and "1234.5" parse; text that parses in neither is shown as it
                // came.
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out var dInvariant) ||
                    decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out dInvariant))
                {
                    // Truncate drops the fraction without rounding: 1234.99 becomes 1234 and shows
                    // as "1.234", and -5.7 becomes -5.
                    var truncated = decimal.Truncate(dInvariant);
                    return truncated.ToString("#,0", DotThousandsNumberFormat);
                }

                // Non-numeric badge text is displayed unchanged.
                return raw;
            };

        }

        /// <summary>
        /// Compares the trimmed value against the guard key without regard to case. A match clears
        /// the guard, so only one echo is swallowed and a later identical value passes through. A
        /// value that does not match is forwarded as received, untrimmed.
        /// </summary>
        private async Task OnValueChanged(string value)
        {
            var key = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
            if (string.Equals(_lastForwardedSelectionKey, key, StringComparison.OrdinalIgnoreCase)) {
                _lastForwardedSelectionKey = null;
                return;
            }

            await ValueChanged.InvokeAsync(value);
        }

        private async Task OnSelectedOptionChanged(DropdownEditorOption option)
        {
            // A null option or a blank key forwards "", which clears the bound value.
            var key = string.IsNullOrWhiteSpace(option?.Key) ? "" : option.Key.Trim();
            // The guard is set before the invoke, because the inner editor's echo can arrive as a
            // result of it.
            _lastForwardedSelectionKey = key;
            await ValueChanged.InvokeAsync(key);

            // A null option yields 0 rather than null, so every price field below stays numeric.
            var giaBan = option?.GetDouble("GiaBan") ?? 0;
            // SoLuong is 1 for a selection and 0 for a clear. All four price fields get the same
            // GiaBan. Name and unit fields fall back through alternative column names to "", while
            // MaHang falls back only to the key and stays null when cleared.
            var bindValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["SoLuong"] = option != null ? 1 : 0,
                ["GiaBan"] = giaBan,
                ["DonGia"] = giaBan,
                ["GiaTruoc"] = giaBan,
                ["DonGiaNet"] = giaBan,
                ["MaHang"] = option?.GetField("MaHang") ?? option?.Key,
                ["TenHang2"] = option?.GetField("TenHang2") ?? option?.GetField("Label") ?? option?.Display ?? "",
                ["MaDVT"] = option?.GetField("DVT") ?? "",
                ["TenDVT"] = option?.GetField("TenDVT") ?? option?.GetField("DVT") ?? ""
            };
            
            // Without a listener the bind values are dropped, and only a warning is logged.
            if (BindColumnsChanged.HasDelegate) {
                Logger.LogDebug("bind GiaBan={GiaBan}, MaHang={MaHang}, MaBG={MaBG}", giaBan, bindValues["MaHang"], MaBG);
                await BindColumnsChanged.InvokeAsync(bindValues);
            }
            else {
                Logger.LogWarning("skipping bind GiaBan={GiaBan}", giaBan);
            }

            // Raised last, so handlers see the parent already updated with the key and the bound
            // columns.
            await SelectedOptionChanged.InvokeAsync(option);
        }
    }
}
