/*
 * Immutable record for one notification entry: ids, optional topic and action type, creator, time,
 * event payload and fields.
 */
namespace Sydara.Notifications;

public sealed record SysNotifyItem(
    long Id,
    long? Topic,
    string? Id1,
    string? Id2,
    int? ActionType,
    string? Title,
    string? CreatedUser,
    DateTime? CreatedTime,
    string? EventData,
    string? EntityKey,
    IReadOnlyDictionary<string, string>? EventFields);
