namespace Sydara.Notifications;

public interface ISysNotifyService
{
    /// <summary>
    /// Returns at most take items, 20 by default; a null topic means no topic filter.
    /// </summary>
    Task<IReadOnlyList<SysNotifyItem>> ListLatestAsync(int take = 20, long? topic = null, bool excludeLoginNotifications = false, CancellationToken cancellationToken = default);
}
