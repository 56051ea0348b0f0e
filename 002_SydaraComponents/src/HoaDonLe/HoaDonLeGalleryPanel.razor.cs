/*
 * Renders a paged, searchable product picker: a toolbar with sort, layout and pager buttons, a
 * search box, and the current page of products as list rows or grid cards. Every reload goes
 * through RefreshAsync. The triggers are a new MaBg value, new search text, a sort toggle and a
 * page change, and each one first adjusts the shared _page, _searchText or _sortNameAscending
 * state. RefreshAsync asks HoaDonLeRepository for a total count to size the pager, clamps _page,
 * then loads one page at that offset. Clicking a product raises OnProductSelected with it, while
 * switching layout only re-renders the items already loaded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sydara.Initialize;
using Sydara.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Microsoft.Extensions.Localization;

namespace Sydara.Components.HoaDonLe
{
    public class HoaDonLeGalleryPanel : ComponentBase
    {
        /// <summary>
        /// Number of products per page, used both to compute _pageTotal and as the row limit and
        /// offset step for each page query.
        /// </summary>
        private const int PageSize = 16;
        /// <summary>
        /// Stored image value that RefreshAsync passes through, but ResolveProductImageUrl treats
        /// it, compared case-insensitively, as meaning no image.
        /// </summary>
        private const string ItemImagePlaceholder = "ImagePath";

        [Inject]
        private AppDatabase AppDb { get; set; } = default!;

        [Inject]
        private IStringLocalizer<SharedResource> L { get; set; } = default!;

        /// <summary>
        /// Price-list key. A blank or whitespace value clears the gallery instead of querying, and
        /// any change of its trimmed value (ignoring case) resets search and paging.
        /// </summary>
        [Parameter]
        public string MaBg { get; set; } = "";

        [Parameter]
        public EventCallback<HoaDonLeGalleryProduct> OnProductSelected { get; set; }

        private enum GalleryLayout
        {
            Grid,
            Compact,
            List
        }

        /// <summary>
        /// Culture used by FormatMoney so amounts use Vietnamese digit grouping.
        /// </summary>
        private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// Chooses between the list branch and the grid branch of BuildRenderTree; Grid and Compact
        /// share the grid branch with different sizes.
        /// </summary>
        private GalleryLayout _layout = GalleryLayout.Grid;
        private bool _sortNameAscending = true;
        /// <summary>
        /// One-based current page; kept within 1.._pageTotal by the clamp in RefreshAsync and the
        /// guards in PrevPageAsync and NextPageAsync.
        /// </summary>
        private int _page = 1;
        private int _pageTotal = 1;
        private List<HoaDonLeGalleryProduct> _items = new();
        /// <summary>
        /// True while RefreshAsync runs; shows the progress bar and disables both pager buttons.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Trimmed MaBg of the last successful load, or of a blank clear. It starts as null, so the
        /// first OnParametersSetAsync never matches it and always loads. A failed load leaves it
        /// unchanged, so the next parameter set with the same MaBg tries again.
        /// </summary>
        private string _loadedMaBg;
        private string _searchText = "";
        /// <summary>
        /// Admits one search reload at a time; paired with _searchVersion so queued searches that
        /// are no longer the latest skip their load.
        /// </summary>
        private readonly SemaphoreSlim _searchGate = new(1, 1);
        /// <summary>
        /// Incremented on each search change; a waiting search compares its captured value with
        /// this to tell whether newer text has arrived.
        /// </summary>
        private int _searchVersion;

        /// <summary>
        /// Reloads the current page for the current MaBg, search text and sort order, then always
        /// clears _loading and requests a render. Because event callbacks render once their handler
        /// first awaits, the progress bar and disabled pager can show while the queries run.
        /// </summary>
        public async Task RefreshAsync()
        {
            _loading = true;
            try
            {
                // The trimmed value is what gets stored in _loadedMaBg, so OnParametersSetAsync
                // compares like with like.
                var maBg = (MaBg ?? "").Trim();
                if (string.IsNullOrWhiteSpace(maBg))
                {
                    // A blank price list means nothing to show; recording it as loaded stops
                    // OnParametersSetAsync from reloading for the same blank value.
                    _items = new List<HoaDonLeGalleryProduct>();
                    _loadedMaBg = maBg;
                    return;
                }

                // The count is filtered only by the search text, and it decides how many pages the
                // pager offers.
                var total = await HoaDonLeRepository.GetGalleryCountAsync(AppDb, _searchText);
                // Ceiling division with a floor of one page, e.g. 33 products give (33 + 15) / 16
                // = 3 pages and 0 products still give 1.
                _pageTotal = System.Math.Max(1, (total + PageSize - 1) / PageSize);
                // A narrower search can shrink the page count below the current page; e.g. on page
                // 3 a count of 10 gives one page, so the load starts from page 1.
                if (_page > _pageTotal)
                    _page = _pageTotal;

                // Page 3 starts at row (3 − 1) × 16 = 32.
                var offset = (_page - 1) * PageSize;
                var rows = await HoaDonLeRepository.LoadGalleryPageAsync(AppDb, maBg, _sortNameAscending, offset, PageSize, _searchText);
                // Copies each repository row into the product type that the render code and
                // OnProductSelected use, keeping the page order returned by the query.
                _items = rows.Select(r => new HoaDonLeGalleryProduct(
                        r.MaBienThe,
                        r.TenHang,
                        r.Gia1,
                        r.MaHang,
                        r.MaDVT,
                        r.TenDVT,
                        r.ItemImage))
                    .ToList();
                _loadedMaBg = maBg;
            }
            catch
            {
                // On any load failure the gallery shows no items, while _page and _pageTotal keep
                // their last values.
                _items = new List<HoaDonLeGalleryProduct>();
            }
            finally
            {
                _loading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs after every parameter update from the parent, but reloads only when the trimmed
        /// MaBg differs, ignoring case, from the last loaded one. A new price list starts again
        /// from page 1 with an empty search.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var mb = (MaBg ?? "").Trim();
            if (string.Equals(_loadedMaBg, mb, System.StringComparison.OrdinalIgnoreCase))
                return;
            _searchText = "";
            _page = 1;
            await RefreshAsync();
        }

        /// <summary>
        /// Bound to the search field's ValueChanged. Because the field is Immediate, this can fire
        /// on each keystroke, and every call restarts paging at page 1.
        /// </summary>
        private async Task OnSearchChangedAsync(string value)
        {
            _searchText = value?.Trim() ?? "";
            _page = 1;
            // State is updated before waiting, so when the load runs it reads the newest text. For
            // example, typing "a", "ab", "abc" while a load runs yields versions 1, 2 and 3.
            // Version 1 loads, version 2 then finds 3 current and skips, and version 3 loads
            // "abc".
            var version = ++_searchVersion;
            // Search loads run one at a time, and only the latest text is loaded.
            await _searchGate.WaitAsync();
            try
            {
                if (version == _searchVersion)
                    await RefreshAsync();
            }
            finally
            {
                // Released in finally so a failed load cannot leave later searches waiting
                // forever.
                _searchGate.Release();
            }
        }

        /// <summary>
        /// Highlights the toolbar button whose layout is active; the others inherit the toolbar's
        /// color.
        /// </summary>
        private Color ToolbarButtonColor(GalleryLayout layout) =>
            _layout == layout ? (Color.Surface) : (Color.Inherit);

        /// <summary>
        /// Only changes which branch BuildRenderTree takes; the render after the click callback
        /// shows the same _items in the new layout without a query.
        /// </summary>
        private void SetLayout(GalleryLayout layout)
        {
            if (_layout == layout) return;
            _layout = layout;
        }

        /// <summary>
        /// Flipping the order keeps the current page number, so the same offset is reloaded under
        /// the opposite order.
        /// </summary>
        private async Task ToggleSortAsync()
        {
            _sortNameAscending = !_sortNameAscending;
            await RefreshAsync();
        }

        /// <summary>
        /// Also guarded here, besides the disabled button, so a call on page 1 never makes the page
        /// zero.
        /// </summary>
        private async Task PrevPageAsync()
        {
            if (_page <= 1) return;
            _page--;
            await RefreshAsync();
        }

        /// <summary>
        /// Stops at _pageTotal as last computed by RefreshAsync.
        /// </summary>
        private async Task NextPageAsync()
        {
            if (_page >= _pageTotal) return;
            _page++;
            await RefreshAsync();
        }

        private Task SelectProductAsync(HoaDonLeGalleryProduct product) =>
            OnProductSelected.InvokeAsync(product);

        /// <summary>
        /// Formats with no decimals and grouped thousands, e.g. 125000 becomes "125.000 đ".
        /// </summary>
        private static string FormatMoney(decimal v) => $"{v.ToString("N0", Vi)} đ";

        /// <summary>Từ món ăn.ItemImage hoặc đường dẫn upload/... → URL tuyệt đối.</summary>
        private static string ResolveProductImageUrl(string? itemImage)
        {
            // Returns null for a missing image so callers render the fallback icon; any non-null
            // result is non-blank because the relative path is checked for emptiness below.
            if (string.IsNullOrWhiteSpace(itemImage)) return null;
            var t = itemImage.Trim();
            if (string.Equals(t, ItemImagePlaceholder, System.StringComparison.OrdinalIgnoreCase))
                return null;

            // Absolute http or https addresses are used as given; any other value, including other
            // schemes, is handled as a relative upload path.
            if (System.Uri.TryCreate(t, System.UriKind.Absolute, out var abs)
                && (abs.Scheme == System.Uri.UriSchemeHttp || abs.Scheme == System.Uri.UriSchemeHttps))
                return t;

            // Backslashes become slashes and leading slashes are dropped, so a stored
            // Windows-style path can be joined to the base URL.
            var rel = t.Replace('\\', '/').TrimStart('/');
            const string uploadPrefix = "upload/";
            while (rel.StartsWith(uploadPrefix, System.StringComparison.OrdinalIgnoreCase))
                rel = rel[uploadPrefix.Length..].TrimStart('/');

            // A path made only of prefixes and slashes leaves nothing to load, so it is treated
            // like no image.
            if (rel.Length == 0) return null;
            return "https://shop-images.example/upload/" + rel;
        }

        /// <summary>
        /// Builds the markup by hand. The fixed sequence number at each code position lets the
        /// renderer diff repeated items by position. Each item closure captures its own loop
        /// variable p, so a click passes that item's product.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDivider>(0);
            builder.CloseComponent();

            // Toolbar row: sort and layout buttons on the left, the page indicator in the middle
            // and the pager on the right.
            builder.OpenComponent<MudStack>(2);
            builder.AddComponentParameter(3, "Row", true);
            builder.AddComponentParameter(4, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(5, "Justify", (Justify?)Justify.SpaceBetween);
            builder.AddComponentParameter(6, "Class", "px-2 py-1 mud-theme-primary");
            builder.AddComponentParameter(7, "Style", "min-height:40px;");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<MudStack>(9);
                toolbar.AddComponentParameter(10, "Row", true);
                toolbar.AddComponentParameter(11, "Spacing", 1);
                toolbar.AddAttribute(12, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<MudIconButton>(13);
                    // The sort button's icon and localized title switch with _sortNameAscending.
                    buttons.AddComponentParameter(14, "Icon", _sortNameAscending
                        ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>"
                        : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 12l-1.41-1.41L13 16.17V4h-2v12.17l-5.58-5.59L4 12l8 8 8-8z\"/>");
                    buttons.AddComponentParameter(15, "title", _sortNameAscending ? L["HoaDonLe_Edit_Title_SortAz"] : L["HoaDonLe_Edit_Title_SortZa"]);
                    buttons.AddComponentParameter(16, "Size", Size.Small);
                    buttons.AddComponentParameter(17, "Color", Color.Inherit);
                    buttons.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSortAsync));
                    buttons.CloseComponent();

                    buttons.OpenComponent<MudIconButton>(20);
                    buttons.AddComponentParameter(21, "Icon", "<g fill-rule=\"evenodd\"><path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 3v8h8V3H3zm6 6H5V5h4v4zm-6 4v8h8v-8H3zm6 6H5v-4h4v4zm4-16v8h8V3h-8zm6 6h-4V5h4v4zm-6 4v8h8v-8h-8zm6 6h-4v-4h4v4z\"/></g>");
                    buttons.AddComponentParameter(22, "title", L["HoaDonLe_Edit_Title_GridView"]);
                    buttons.AddComponentParameter(23, "Size", Size.Small);
                    buttons.AddComponentParameter(24, "Color", ToolbarButtonColor(GalleryLayout.Grid));
                    buttons.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(GalleryLayout.Grid)));
                    buttons.CloseComponent();

                    buttons.OpenComponent<MudIconButton>(27);
                    buttons.AddComponentParameter(28, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 18h4v-2h-4v2zM3 6v2h18V6H3zm3 7h12v-2H6v2z\"/>");
                    buttons.AddComponentParameter(29, "title", L["HoaDonLe_Edit_Title_CompactGrid"]);
                    buttons.AddComponentParameter(30, "Size", Size.Small);
                    buttons.AddComponentParameter(31, "Color", ToolbarButtonColor(GalleryLayout.Compact));
                    buttons.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(GalleryLayout.Compact)));
                    buttons.CloseComponent();

                    buttons.OpenComponent<MudIconButton>(34);
                    buttons.AddComponentParameter(35, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M3,14h4v-4H3V14z M3,19h4v-4H3V19z M3,9h4V5H3V9z M8,14h13v-4H8V14z M8,19h13v-4H8V19z M8,5v4h13V5H8z\"/>");
                    buttons.AddComponentParameter(36, "title", L["HoaDonLe_Edit_Title_ListView"]);
                    buttons.AddComponentParameter(37, "Size", Size.Small);
                    buttons.AddComponentParameter(38, "Color", ToolbarButtonColor(GalleryLayout.List));
                    buttons.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayout(GalleryLayout.List)));
                    buttons.CloseComponent();
                }));
                toolbar.CloseComponent();

                toolbar.OpenComponent<MudText>(41);
                toolbar.AddComponentParameter(42, "Typo", Typo.caption);
                toolbar.AddAttribute(43, "ChildContent", (RenderFragment)(pageText =>
                {
                    // Shows the page position as "current / total", e.g. "2 / 3".
                    pageText.AddContent(44, _page);
                    pageText.AddContent(45, " / ");
                    pageText.AddContent(46, System.Math.Max(1, _pageTotal));
                }));
                toolbar.CloseComponent();

                toolbar.OpenComponent<MudStack>(48);
                toolbar.AddComponentParameter(49, "Row", true);
                toolbar.AddComponentParameter(50, "Spacing", 0);
                toolbar.AddAttribute(51, "ChildContent", (RenderFragment)(pager =>
                {
                    pager.OpenComponent<MudIconButton>(52);
                    pager.AddComponentParameter(53, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z\"/>");
                    pager.AddComponentParameter(54, "Size", Size.Small);
                    pager.AddComponentParameter(55, "title", L["Shared_Button_PreviousPage"]);
                    pager.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPageAsync));
                    // Disabled while loading as well as on the first page, so no second page load
                    // can start until the current one finishes.
                    pager.AddComponentParameter(57, "Disabled", _page <= 1 || _loading);
                    pager.CloseComponent();

                    pager.OpenComponent<MudIconButton>(59);
                    pager.AddComponentParameter(60, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>");
                    pager.AddComponentParameter(61, "Size", Size.Small);
                    pager.AddComponentParameter(62, "title", L["Shared_Button_NextPage"]);
                    pager.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
                    // Disabled on the last page as computed from the most recent count.
                    pager.AddComponentParameter(64, "Disabled", _page >= _pageTotal || _loading);
                    pager.CloseComponent();
                }));
                toolbar.CloseComponent();
            }));
            builder.CloseComponent();

            // Scrolling container for the search box, status line and items, capped at a share of
            // the viewport height.
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "pa-1 overflow-auto");
            builder.AddAttribute(68, "style", "max-height:38vh;");

            builder.OpenComponent<MudTextField<string>>(69);
            // Shows _searchText, which OnParametersSetAsync empties when MaBg changes.
            builder.AddComponentParameter(70, "Value", _searchText);
            builder.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChangedAsync));
            builder.AddComponentParameter(72, "Placeholder", (string)L["Shared_Placeholder_Search"]);
            builder.AddComponentParameter(73, "Margin", Margin.Dense);
            builder.AddComponentParameter(74, "Variant", Variant.Outlined);
            builder.AddComponentParameter(75, "Adornment", Adornment.End);
            builder.AddComponentParameter(76, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.990 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>".Replace("11.990", "11.99"));
            builder.AddComponentParameter(77, "Clearable", true);
            builder.AddComponentParameter(78, "Immediate", true);
            builder.AddComponentParameter(79, "Class", "mb-1");
            builder.CloseComponent();

            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(80);
                builder.AddComponentParameter(81, "Indeterminate", true);
                builder.AddComponentParameter(82, "Class", "mb-1");
                builder.CloseComponent();
            }

            builder.OpenComponent<MudText>(83);
            builder.AddComponentParameter(84, "Typo", Typo.caption);
            builder.AddComponentParameter(85, "Color", Color.Secondary);
            builder.AddComponentParameter(86, "Class", "mb-1");
            builder.AddComponentParameter(87, "Style", "font-size:0.7rem;line-height:1.2;");
            builder.AddAttribute(88, "ChildContent", (RenderFragment)(info =>
            {
                // The localized price note receives MaBg as its format argument, showing which
                // price list the prices come from.
                info.AddContent(89, (string)L["HoaDonLe_Edit_GalleryPriceInfo", MaBg]);
            }));
            builder.CloseComponent();

            // The list layout shows one full-width row per product: a 32 px thumbnail, then name
            // and code, then the price kept from wrapping.
            if (_layout == GalleryLayout.List)
            {
                builder.OpenComponent<MudStack>(90);
                builder.AddComponentParameter(91, "Spacing", 0);
                builder.AddAttribute(92, "ChildContent", (RenderFragment)(list =>
                {
                    foreach (var p in _items)
                    {
                        var imageUrl = ResolveProductImageUrl(p.ItemImage);
                        list.OpenComponent<MudPaper>(93);
                        list.AddComponentParameter(94, "Class", "cursor-pointer mud-hover d-flex align-center gap-1 pa-1");
                        list.AddComponentParameter(95, "Outlined", true);
                        list.AddComponentParameter(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectProductAsync(p)));
                        list.AddAttribute(97, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenElement(98, "div");
                            row.AddAttribute(99, "class", "flex-shrink-0 d-flex align-center justify-center rounded");
                            row.AddAttribute(100, "style", "width:32px;height:32px;background:var(--mud-palette-background-grey);");
                            // Falls back to a generic icon when ResolveProductImageUrl returned
                            // null.
                            if (!string.IsNullOrWhiteSpace(imageUrl))
                            {
                                row.OpenComponent<MudImage>(101);
                                row.AddComponentParameter(102, "Src", imageUrl);
                                row.AddComponentParameter(103, "Alt", "");
                                row.AddComponentParameter(104, "Style", "width:32px;height:32px;object-fit:contain;border-radius:4px;");
                                row.CloseComponent();
                            }
                            else
                            {
                                row.OpenComponent<MudIcon>(105);
                                row.AddComponentParameter(106, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z\"/>");
                                row.AddComponentParameter(107, "Size", Size.Small);
                                row.AddComponentParameter(108, "Color", Color.Default);
                                row.CloseComponent();
                            }
                            row.CloseElement();

                            row.OpenComponent<MudStack>(110);
                            row.AddComponentParameter(111, "Spacing", 0);
                            row.AddComponentParameter(112, "Class", "flex-grow-1");
                            // min-width:0 lets the middle column shrink inside the flex row so
                            // long names are cut with an ellipsis instead of pushing the price
                            // out.
                            row.AddComponentParameter(113, "Style", "min-width:0;line-height:1.15;");
                            row.AddAttribute(114, "ChildContent", (RenderFragment)(texts =>
                            {
                                texts.OpenComponent<MudText>(115);
                                texts.AddComponentParameter(116, "Typo", Typo.caption);
                                texts.AddComponentParameter(117, "Class", "text-ellipsis mud-font-weight-medium");
                                texts.AddComponentParameter(118, "Style", "line-height:1.2;");
                                texts.AddAttribute(119, "ChildContent", (RenderFragment)(name => name.AddContent(120, p.Name)));
                                texts.CloseComponent();

                                texts.OpenComponent<MudText>(122);
                                texts.AddComponentParameter(123, "Typo", Typo.caption);
                                texts.AddComponentParameter(124, "Color", Color.Secondary);
                                texts.AddComponentParameter(125, "Class", "text-ellipsis");
                                texts.AddComponentParameter(126, "Style", "font-size:0.7rem;line-height:1.1;");
                                texts.AddAttribute(127, "ChildContent", (RenderFragment)(code =>
                                {
                                    code.AddContent(128, p.Code);
                                    // Separates the product code from the unit name.
                                    code.AddMarkupContent(129, " · ");
                                    code.AddContent(130, p.TenDVT);
                                }));
                                texts.CloseComponent();
                            }));
                            row.CloseComponent();

                            row.OpenComponent<MudText>(132);
                            row.AddComponentParameter(133, "Typo", Typo.caption);
                            row.AddComponentParameter(134, "Color", Color.Primary);
                            row.AddComponentParameter(135, "Class", "mud-font-weight-bold flex-shrink-0");
                            row.AddComponentParameter(136, "Style", "white-space:nowrap;");
                            row.AddAttribute(137, "ChildContent", (RenderFragment)(price => price.AddContent(138, FormatMoney(p.Price))));
                            row.CloseComponent();
                        }));
                        list.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
            else
            {
                // Grid and Compact share this branch; Compact uses smaller images and narrower
                // cells.
                builder.OpenComponent<MudGrid>(139);
                builder.AddComponentParameter(140, "Spacing", 1);
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(grid =>
                {
                    foreach (var p in _items)
                    {
                        var imageUrl = ResolveProductImageUrl(p.ItemImage);
                        var compact = _layout == GalleryLayout.Compact;
                        // Image box height and image size in pixels: 32 in Compact, 48 in Grid.
                        var imageSize = compact ? 32 : 48;
                        grid.OpenComponent<MudItem>(142);
                        // Columns span a 12-column grid. Grid gives 2, 3 and 4 cards per row at
                        // xs, sm and md. Compact gives 3, 4 and 6 cards per row.
                        grid.AddComponentParameter(143, "xs", compact ? 4 : 6);
                        grid.AddComponentParameter(144, "sm", compact ? 3 : 4);
                        grid.AddComponentParameter(145, "md", compact ? 2 : 3);
                        grid.AddAttribute(146, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudCard>(147);
                            item.AddComponentParameter(148, "Class", "cursor-pointer mud-hover");
                            item.AddComponentParameter(149, "Outlined", true);
                            item.AddComponentParameter(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectProductAsync(p)));
                            item.AddAttribute(151, "ChildContent", (RenderFragment)(card =>
                            {
                                card.OpenComponent<MudCardContent>(152);
                                card.AddComponentParameter(153, "Class", "pa-1");
                                card.AddComponentParameter(154, "Style", "line-height:1.15;");
                                card.AddAttribute(155, "ChildContent", (RenderFragment)(content =>
                                {
                                    content.OpenElement(156, "div");
                                    content.AddAttribute(157, "class", "d-flex align-center justify-center rounded");
                                    content.AddAttribute(158, "style", $"height:{imageSize}px;background:var(--mud-palette-background-grey);border-radius:4px;margin-bottom:2px;");
                                    if (!string.IsNullOrWhiteSpace(imageUrl))
                                    {
                                        content.OpenComponent<MudImage>(159);
                                        content.AddComponentParameter(160, "Src", imageUrl);
                                        content.AddComponentParameter(161, "Alt", "");
                                        content.AddComponentParameter(162, "Style", $"width:{imageSize}px;height:{imageSize}px;object-fit:contain;border-radius:4px;");
                                        content.CloseComponent();
                                    }
                                    else
                                    {
                                        content.OpenComponent<MudIcon>(163);
                                        content.AddComponentParameter(164, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z\"/>");
                                        content.AddComponentParameter(165, "Size", Size.Small);
                                        content.AddComponentParameter(166, "Color", Color.Default);
                                        content.CloseComponent();
                                    }
                                    content.CloseElement();

                                    content.OpenComponent<MudText>(168);
                                    content.AddComponentParameter(169, "Typo", Typo.caption);
                                    content.AddComponentParameter(170, "Class", "text-ellipsis mud-font-weight-medium");
                                    // Clamps the name to two lines and reserves a minimum height
                                    // so cards with short names line up with their neighbours.
                                    content.AddComponentParameter(171, "Style", "min-height:1.5rem;-webkit-line-clamp:2;display:-webkit-box;-webkit-box-orient:vertical;overflow:hidden;line-height:1.15;margin-bottom:1px;");
                                    content.AddAttribute(172, "ChildContent", (RenderFragment)(name => name.AddContent(173, p.Name)));
                                    content.CloseComponent();

                                    content.OpenComponent<MudText>(175);
                                    content.AddComponentParameter(176, "Typo", Typo.caption);
                                    content.AddComponentParameter(177, "Color", Color.Secondary);
                                    content.AddComponentParameter(178, "Class", "text-ellipsis");
                                    content.AddComponentParameter(179, "Style", "font-size:0.7rem;line-height:1.1;");
                                    content.AddAttribute(180, "ChildContent", (RenderFragment)(code =>
                                    {
                                        code.AddContent(181, p.Code);
                                        code.AddMarkupContent(182, " · ");
                                        code.AddContent(183, p.TenDVT);
                                    }));
                                    content.CloseComponent();

                                    content.OpenComponent<MudText>(185);
                                    content.AddComponentParameter(186, "Typo", Typo.caption);
                                    content.AddComponentParameter(187, "Color", Color.Primary);
                                    content.AddComponentParameter(188, "Class", "mud-font-weight-bold");
                                    content.AddComponentParameter(189, "Style", "line-height:1.2;");
                                    content.AddAttribute(190, "ChildContent", (RenderFragment)(price => price.AddContent(191, FormatMoney(p.Price))));
                                    content.CloseComponent();
                                }));
                                card.CloseComponent();
                            }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }

            // Closes the scrolling container opened before the search field.
            builder.CloseElement();
        }
    }
}
