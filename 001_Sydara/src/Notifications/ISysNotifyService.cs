namespace Sydara.Notifications;

public interface ISysNotifyService
{
    /// <summary>
    /// Returns at most take items, 20 by default; a null topic means no topic filter.
    /// </summary>
    Task<IReadOnlyList<SysNotifyItem>> ListLatestAsync(int take = 20, long? topic = null, bool excludeLoginNotifications = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends one event (ActionType 0 add, 1 edit, 2 delete; Topic 1001 a sign-in). A failed write is
    /// logged and does not undo what it records.
    /// </summary>
    Task AddAsync(long? topic, string? id1, int? actionType, string? title, string? createdUser, CancellationToken cancellationToken = default);
}
