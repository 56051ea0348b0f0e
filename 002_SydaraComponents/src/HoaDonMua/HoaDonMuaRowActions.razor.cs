/*
 * Supplies two menu items for an entity row. One finds a related DonHangMua record and opens it in
 * EntityQuickEditDialog. The other opens the same dialog in create mode for XuatKho, prefilled
 * from the row's columns. The first item tries the row's own references before falling back to a
 * repository query, and shows a snackbar when nothing is found. Both dialogs invoke
 * OnRefreshNeeded only when closed without cancelling, so the parent can reload its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydara.Components.Shared.Dialogs;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.HoaDonMua
{
    public class HoaDonMuaRowActions : ComponentBase
    {
        /// <summary>
        /// Required because both click handlers dereference it with the null-forgiving operator. It
        /// is read when the item is clicked, not when it is rendered.
        /// </summary>
        [Parameter, EditorRequired] public EntityRow? Row { get; set; }
        [Parameter] public EventCallback OnRefreshNeeded { get; set; }

        [Inject] private ILogger<HoaDonMuaRowActions> Log { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private ISchemaMenuRepository SchemaMenuRepository { get; set; } = default!;
        [Inject] private IEntityRepository Repository { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;

        private const string DonHangMuaIcon =
            "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m1.1-2H3.9c-.5 0-.9.4-.9.9v16.2c0 .4.4.9.9.9h16.2c.4 0 .9-.5.9-.9V3.9c0-.5-.5-.9-.9-.9zM11 7h6v2h-6V7zm0 4h6v2h-6v-2zm0 4h6v2h-6zM7 7h2v2H7zm0 4h2v2H7zm0 4h2v2H7z\"/>";

        private const string XuatKhoIcon =
            "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M15,14H9v-2h6V14z M20,7H4V4h16V7z\"/></g>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddComponentParameter(1, "Icon", DonHangMuaIcon);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDonHangMuaAsync(Row!)));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(4, "Truy vấn đơn hàng")));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n");

            builder.OpenComponent<MudMenuItem>(6);
            builder.AddComponentParameter(7, "Icon", XuatKhoIcon);
            builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenXuatKhoQuickCreateAsync(Row!)));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(10, "Tạo phiếu xuất kho")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Tries three sources in order: the first entry of the comma-separated ID1Ref, then the
        /// DonDatHang column, then a lookup of a DonHangMua whose ID1Ref equals this row's ID1. The
        /// lookup runs only when the row has an ID1.
        /// </summary>
        private async Task OpenDonHangMuaAsync(EntityRow row)
        {
            var hoaDonMuaId = row.GetValue("ID1", "")?.Trim() ?? "";
            var donHangMuaId = ResolveFirstReference(row.GetValue("ID1Ref", ""));
            // DonDatHang is consulted only when ID1Ref yields no entry. A non-empty first
            // reference is used as it stands.
            if (donHangMuaId == null)
                donHangMuaId = row.GetValue("DonDatHang", "")?.Trim();
            if (string.IsNullOrWhiteSpace(donHangMuaId) && !string.IsNullOrWhiteSpace(hoaDonMuaId))
                donHangMuaId = await FindReferencedDonHangMuaAsync(hoaDonMuaId);
            // Also reached after a failed lookup, in which case the user sees the error snackbar
            // from FindReferencedDonHangMuaAsync followed by this info message.
            if (string.IsNullOrWhiteSpace(donHangMuaId))
            {
                Snackbar.Add("Chưa tìm thấy đơn hàng mua liên quan.", Severity.Info);
                return;
            }

            var parameters = new DialogParameters<EntityQuickEditDialog>
            {
                { x => x.EntityKey, "DonHangMua" },
                { x => x.PrimaryKey, donHangMuaId }
            };
            var options = new DialogOptions
            {
                CloseButton = true,
                MaxWidth = MaxWidth.ExtraExtraLarge,
                FullWidth = true
            };

            var dialog = await DialogService.ShowAsync<EntityQuickEditDialog>("Truy vấn đơn hàng", parameters, options);
            // Awaits the dialog closing. A null or cancelled result skips the refresh.
            var result = await dialog.Result;
            if (result is not null && !result.Canceled)
                await OnRefreshNeeded.InvokeAsync();
        }

        private async Task OpenXuatKhoQuickCreateAsync(EntityRow row)
        {
            var prefill = BuildXuatKhoCreatePrefill(row);
            var parameters = new DialogParameters<EntityQuickEditDialog>
            {
                { x => x.EntityKey, "XuatKho" },
                { x => x.IsCreate, true },
                { x => x.CreatePrefill, prefill },
                { x => x.ApplyQuickCreateColumnFilter, true }
            };
            var options = new DialogOptions
            {
                CloseButton = true,
                MaxWidth = MaxWidth.ExtraExtraLarge,
                FullWidth = true
            };

            var dialog = await DialogService.ShowAsync<EntityQuickEditDialog>("Tạo phiếu xuất kho", parameters, options);
            var result = await dialog.Result;
            if (result is not null && !result.Canceled)
                await OnRefreshNeeded.InvokeAsync();
        }

        /// <summary>
        /// Keys are case-insensitive and blank source values are left out, so the dialog keeps its
        /// own defaults for them. MaKho is mapped to KhoXuat, and ID1/ID2 are mapped to
        /// ID1Ref/ID2Ref to link the new record back to this row.
        /// </summary>
        private static Dictionary<string, string> BuildXuatKhoCreatePrefill(EntityRow row)
        {
            var prefill = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            AddIfNotBlank(prefill, "MaKH", row.GetValue("MaKH", ""));
            AddIfNotBlank(prefill, "KhoXuat", row.GetValue("MaKho", ""));
            AddIfNotBlank(prefill, "MaBG", row.GetValue("MaBG", ""));
            AddIfNotBlank(prefill, "MaTien", row.GetValue("MaTien", ""));
            AddIfNotBlank(prefill, "TyGia", row.GetValue("TyGia", ""));
            AddIfNotBlank(prefill, "MaCNBP", row.GetValue("MaCNBP", ""));
            AddIfNotBlank(prefill, "MaDA", row.GetValue("MaDA", ""));
            AddIfNotBlank(prefill, "MaHopDong", row.GetValue("MaHopDong", ""));
            AddIfNotBlank(prefill, "NguoiLienHe", row.GetValue("NguoiLienHe", ""));

            AddIfNotBlank(prefill, "ID1Ref", row.GetValue("ID1", ""));
            AddIfNotBlank(prefill, "ID2Ref", row.GetValue("ID2", ""));
            AddIfNotBlank(prefill, "GhiChu", BuildXuatKhoNote(row));

            // Set unconditionally after the optional fields, so it is present even when every
            // other column is blank.
            prefill["LoaiNX"] = "1";
            return prefill;
        }

        /// <summary>
        /// Filters DonHangMua by ID1Ref equal to the given id and returns the trimmed ID1 of the
        /// first item, or null for an empty page. Any failure, including schema resolution, is
        /// logged, shown as an error snackbar and turned into null.
        /// </summary>
        private async Task<string?> FindReferencedDonHangMuaAsync(string hoaDonMuaId)
        {
            try
            {
                var request = new EntityListRequest(await SchemaMenuRepository.ResolveEntitySchemaAsync("DonHangMua"), 1, 1)
                {
                    FixedListFilters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["ID1Ref"] = hoaDonMuaId
                    }
                };
                var page = await Repository.ListPagedAsync(request);
                return page.Items.FirstOrDefault()?.GetValue("ID1", "")?.Trim();
            }
            catch (Exception ex)
            {
                Log.LogWarning(ex, "Could not find referenced DonHangMua for HoaDonMua {ID1}", hoaDonMuaId);
                Snackbar.Add($"Không thể truy vấn đơn hàng mua: {ex.Message}", Severity.Error);
                return null;
            }
        }

        /// <summary>
        /// Stores the trimmed value. A later call with the same key, matched case-insensitively,
        /// overwrites the earlier one.
        /// </summary>
        private static void AddIfNotBlank(IDictionary<string, string> target, string columnName, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                target[columnName] = value.Trim();
        }

        /// <summary>
        /// Includes the row's trimmed ID2 when present, otherwise a fixed note without a number.
        /// </summary>
        private static string BuildXuatKhoNote(EntityRow row)
        {
            var hoaDon = row.GetValue("ID2", "")?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(hoaDon) ? "Tạo từ hóa đơn mua" : $"Tạo từ hóa đơn mua {hoaDon}";
        }

        /// <summary>
        /// Returns the first non-empty trimmed entry, so " A12 , B7" gives "A12". A blank input
        /// gives null, and so does a string of only commas, because all its entries are removed.
        /// </summary>
        private static string? ResolveFirstReference(string? rawReference)
        {
            if (string.IsNullOrWhiteSpace(rawReference))
                return null;

            return rawReference
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
        }
    }
}
