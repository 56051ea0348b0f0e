/*
 * Loads two recent notification lists for a menu, one with no topic filter and one for the login
 * topic, and turns each item into an icon, a subtitle, a short field preview and, where possible,
 * a link to the record it concerns. Loading runs once on initialization and fetches both lists in
 * parallel, leaving both lists empty and an error message set if either call fails. Link building
 * tries the navigation menu first, then the schema's category entities, then a fixed table of
 * route prefixes, and gives no link when all three miss. Opening a link raises the close callback
 * before navigating.
 */
using Sydara.Notifications;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using ViewResolver = Sydara.Components.Shared.ViewResolver;

namespace Sydara.Components.Layout
{
    public partial class NotificationMenuTabs
    {
        [Inject] private ILogger<NotificationMenuTabs> Log { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private INavMenuRepository NavMenuRepository { get; set; } = null!;
        [Inject] private SchemaProvider SchemaProvider { get; set; } = null!;
        [Inject] private ISysNotifyService SysNotifyService { get; set; } = null!;
        [Parameter] public EventCallback OnMenuClose { get; set; }

        /// <summary>
        /// Each of the two requests asks for at most this many items.
        /// </summary>
        private const int NotificationListTake = 20;
        private const long LoginNotificationTopic = 1001;

        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 7h-2v4H7v2h4v4h2v-4h4v-2h-4V7zm-1-5C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9zm7.5-5l-1-1h-5l-1 1H5v2h14V4z\"/>";
        private const string NotificationsIcon = "<path d=\"M12 22c1.1 0 2-.9 2-2h-4c0 1.1.89 2 2 2zm6-6v-5c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.92 6 11v5l-2 2v1h16v-1l-2-2z\"/>";
        private const string ErrorIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";
        private const string LoginIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";

        /// <summary>
        /// Both lists start empty so they can be read before loading finishes.
        /// </summary>
        private IReadOnlyList<SysNotifyItem> EntityNotifications { get; set; } = [];
        private IReadOnlyList<SysNotifyItem> LoginNotifications { get; set; } = [];
        /// <summary>
        /// Starts true because loading begins on initialization; it is cleared only in the finally
        /// block of the load.
        /// </summary>
        private bool _notificationsLoading = true;
        private string? _notificationsError;

        protected override async Task OnInitializedAsync()
        {
            await LoadNotificationsAsync();
        }

        private async Task LoadNotificationsAsync()
        {
            // Resets the state so a repeated load does not show a stale error.
            _notificationsLoading = true;
            _notificationsError = null;

            try
            {
                Log.LogInformation("Loading notifications.");

                // The first list passes no topic and a true flag, the second passes the login
                // topic and a false flag; both are started before either is awaited so they run
                // concurrently.
                Task<IReadOnlyList<SysNotifyItem>> entityTask =
                    SysNotifyService.ListLatestAsync(NotificationListTake, null, true);
                Task<IReadOnlyList<SysNotifyItem>> loginTask =
                    SysNotifyService.ListLatestAsync(NotificationListTake, LoginNotificationTopic, false);

                await Task.WhenAll(entityTask, loginTask);

                // Both tasks have already completed here, so these awaits only take their results.
                EntityNotifications = await entityTask;
                LoginNotifications = await loginTask;
            }
            catch (Exception ex)
            {
                // A failure in either request clears both lists rather than showing only one.
                EntityNotifications = [];
                LoginNotifications = [];
                _notificationsError = "Cannot load notifications.";
                Log.LogError(ex, "Failed to load notifications from sys_Notify.");
            }
            finally
            {
                _notificationsLoading = false;
            }
        }

        private static string NotificationIcon(SysNotifyItem item)
        {
            // Action type 1 gets EditIcon, 2 gets DeleteIcon, 0 gets AddIcon, and any other value
            // falls back to NotificationsIcon.
            return item.ActionType switch
            {
                1 => EditIcon,
                2 => DeleteIcon,
                int action when action == 0 => AddIcon,
                _ => NotificationsIcon
            };
        }

        private static string NotificationSubtitle(SysNotifyItem item)
        {
            // Blank parts are skipped, so no separator is doubled; with a key, no user and a time
            // the result is the key and the time joined by one " - ", and with nothing set it is
            // an empty string.
            List<string> parts = [];

            if (!string.IsNullOrWhiteSpace(item.EntityKey))
                parts.Add(item.EntityKey);
            if (!string.IsNullOrWhiteSpace(item.CreatedUser))
                parts.Add(item.CreatedUser);
            if (item.CreatedTime is not null)
                parts.Add(item.CreatedTime.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture));

            return string.Join(" - ", parts);
        }

        private static string NotificationMetadataPreview(SysNotifyItem item)
        {
            // Shows only the first three event fields, in the order the collection yields them, as
            // "key: value" pairs.
            return string.Join("; ", item.EventFields
                .Take(3)
                .Select(x => x.Key + ": " + x.Value));
        }

        private bool CanOpenNotification(SysNotifyItem item)
        {
            // Builds the full link, including menu lookups, just to answer yes or no.
            return TryBuildNotificationHref(item, out _);
        }

        private async Task OpenNotification(SysNotifyItem item)
        {
            // Items without a link do nothing, and the close callback is not raised.
            if (!TryBuildNotificationHref(item, out var href)) return;

            await OnMenuClose.InvokeAsync();
            Nav.NavigateTo(href);
        }

        private bool TryBuildNotificationHref(SysNotifyItem item, out string href)
        {
            // The entity key and id are trimmed; a missing or blank one means no link.
            href = "";

            var entityKey = item.EntityKey?.Trim();
            var id = item.Id1?.Trim();
            if (string.IsNullOrWhiteSpace(entityKey) || string.IsNullOrWhiteSpace(id))
                return false;

            if (TryFindNavItemForEntity(entityKey, out var group, out var navItem))
            {
                // A menu item's own Href is used when it is not null; otherwise the route is built
                // from the group id and entity key.
                var routePrefix = navItem!.Href ?? ResolveNavHref(group!, navItem);
                // For example a route "/bh/HoaDonBan/" and id "A/1" give
                // "/bh/HoaDonBan/edit/A%2F1", since the slash in the id is escaped.
                href = $"{routePrefix.TrimEnd('/')}/edit/{Uri.EscapeDataString(id)}";
                return true;
            }

            var categoryEntities = SchemaProvider.GetEntityKeysInFolder("categories");
            if (categoryEntities.Any(x => string.Equals(x, entityKey, StringComparison.OrdinalIgnoreCase)))
            {
                // Category entities with a resolved view open in view mode, others in edit mode.
                var action = ViewResolver.TryResolve(entityKey) is null ? "edit" : "view";
                href = $"/dm/{Uri.EscapeDataString(entityKey)}/{action}/{Uri.EscapeDataString(id)}";
                return true;
            }

            var defaultPrefix = DefaultRoutePrefixForEntityKey(entityKey);
            if (string.IsNullOrWhiteSpace(defaultPrefix))
                return false;

            // The entity key keeps its original casing here; for example " XuatKho " with id "7"
            // and no menu or category match gives "/kho/XuatKho/edit/7".
            href = $"/{defaultPrefix}/{Uri.EscapeDataString(entityKey)}/edit/{Uri.EscapeDataString(id)}";
            return true;
        }

        private bool TryFindNavItemForEntity(
            string entityKey,
            out NavMenuGroupView? group,
            out NavMenuItemView? item)
        {
            // A direct reference lookup comes first; its result is wrapped in a document-kind
            // group that holds only that item and uses the group id as its id.
            var reference = NavMenuRepository.FindNavMenuItemReference(entityKey, null);
            if (reference is not null)
            {
                group = new NavMenuGroupView(
                    reference.GroupId,
                    reference.GroupTitle,
                    reference.GroupId,
                    NavMenuKind.Document,
                    [reference.Item]);
                item = reference.Item;
                return true;
            }

            // The fallback scans every group in order, and the first case-insensitive entity key
            // match wins.
            foreach (var candidateGroup in NavMenuRepository.GetNavMenuGroups())
            {
                foreach (var candidateItem in candidateGroup.Items)
                {
                    if (string.Equals(candidateItem.EntityKey, entityKey, StringComparison.OrdinalIgnoreCase))
                    {
                        group = candidateGroup;
                        item = candidateItem;
                        return true;
                    }
                }
            }

            group = null;
            item = null;
            return false;
        }

        private static string ResolveNavHref(NavMenuGroupView g, NavMenuItemView item)
        {
            if (!string.IsNullOrEmpty(item.Href))
                return item.Href;

            // Slashes around the group id are dropped so the route has single separators; group id
            // "/bh/" and key "HoaDonBan" give "/bh/HoaDonBan".
            var last = g.Id.Trim('/');
            return "/" + last + "/" + Uri.EscapeDataString(item.EntityKey);
        }

        private static string? DefaultRoutePrefixForEntityKey(string entityKey)
        {
            // The key is compared in lower case, so any casing matches; keys not listed give null,
            // which means no link.
            return entityKey.ToLowerInvariant() switch
            {
                "hoadonban" or "hoadonle" or "donhangban" or "trahangban" => "bh",
                "hoadonmua" or "donhangmua" or "trahangmua" => "mh",
                "chuyenkho" or "xuatkho" or "nhapkho" => "kho",
                "thuchungtu" or "thutienmat" or "chichungtu" or "chitienmat" or "thukhachhang" or "chincc" => "thuchi",
                _ => null
            };
        }
    }
}
