/*
 * Reads and writes rows of dbo.sys_Notify through Dapper, on connections from AppDatabase, so the
 * database used follows the current user's claims. Listing returns the newest rows by ID and turns
 * each into a SysNotifyItem. A missing title is filled in from the action, the entity IDs and the
 * user, and the EventData JSON is flattened into a string map. Writing is best effort: failures
 * other than cancellation are logged and swallowed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Sydara.Audit;
using Sydara.Initialize;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Sydara.Notifications;

public sealed class SysNotifyService : ISysNotifyService {
  private readonly AppDatabase _appDb;
  private readonly ILogger<SysNotifyService> _log;

  public SysNotifyService(AppDatabase appDb, ILogger<SysNotifyService> log) {
    _appDb = appDb;
    _log = log;
  }

  public async Task<IReadOnlyList<SysNotifyItem>> ListLatestAsync(
    int take = 20,
    long? topic = null,
    bool excludeLoginNotifications = false,
    CancellationToken cancellationToken = default) {
    // Example: take 0 becomes 1 and take 100 becomes 50, which bounds the TOP value.
    take = Math.Clamp(take, 1, 50);
    await using var conn = _appDb.CreateConnection("sysNotify:list");
    await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
    // A null topic turns off the Topic filter. With the exclude flag, rows with Topic 1001 are
    // dropped, while NULL topics become -1 and are kept. EventData is cast to nvarchar(max) so it
    // reads as a string, and the column aliases match SysNotifyDbRow's parameter names for Dapper.
    var rows = await conn.QueryAsync<SysNotifyDbRow>(
      new CommandDefinition(
        @"SELECT TOP (@Take)
       ID AS Id,
       Topic,
       ID1 AS Id1,
       ID2 AS Id2,
       ActionType,
       Title,
       CreatedUser,
       CreatedTime,
       CAST(EventData AS nvarchar(max)) AS EventData
FROM dbo.sys_Notify
WHERE (@Topic IS NULL OR Topic = @Topic)
  AND (@ExcludeLoginNotifications = 0 OR ISNULL(Topic, -1) <> 1001)
ORDER BY ID DESC;",
        new { Take = take, Topic = topic, ExcludeLoginNotifications = excludeLoginNotifications },
        cancellationToken: cancellationToken)).ConfigureAwait(false);
    return rows.Select(Map).ToList();
  }

  public async Task AddAsync(long? topic, string? id1, int? actionType, string? title, string? createdUser, CancellationToken cancellationToken = default) {
    try {
      await using var conn = _appDb.CreateConnection("sysNotify:add");
      await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
      // ID2 and EventData are not written, and CreatedTime comes from the local clock.
      await conn.ExecuteAsync(new CommandDefinition(
        "INSERT INTO dbo.sys_Notify (Topic, ID1, ActionType, Title, CreatedUser, CreatedTime) VALUES (@Topic, @Id1, @ActionType, @Title, @CreatedUser, @CreatedTime);",
        new { Topic = topic, Id1 = id1, ActionType = actionType, Title = title, CreatedUser = createdUser, CreatedTime = DateTime.Now },
        cancellationToken: cancellationToken)).ConfigureAwait(false);
    } catch (Exception ex) when (ex is not OperationCanceledException) {
      // Errors other than cancellation are only logged, so a failed notification never fails the
      // caller's operation.
      _log.LogWarning(ex, "sys_Notify write failed for topic {Topic} {Id1}", topic, id1);
    }
  }

  private SysNotifyItem Map(SysNotifyDbRow row) {
    var fields = ParseEventFields(row.EventData);
    return new SysNotifyItem(
      row.Id,
      row.Topic,
      row.Id1,
      row.Id2,
      row.ActionType,
      BuildTitle(row),
      row.CreatedUser,
      row.CreatedTime,
      row.EventData,
      AuditEntityTypeMap.ToEntityKey(row.Topic),
      fields);
  }

  private static string BuildTitle(SysNotifyDbRow row) {
    // A stored title wins and is trimmed. Otherwise a title is composed from ActionType 0, 1 or 2,
    // and any other or null value gets the generic verb.
    if (!string.IsNullOrWhiteSpace(row.Title)) return row.Title!.Trim();

    var action = row.ActionType switch {
      0 => "tạo mới",
      1 => "sửa",
      2 => "xóa",
      _ => "cập nhật"
    };

    // Id2 is preferred over Id1. Example: ActionType 1, Id1 "42", Id2 null and CreatedUser " u1 "
    // give "u1 sửa 42". With neither an ID nor a user, the fixed fallback title is used.
    var entityId = string.IsNullOrWhiteSpace(row.Id2) ? row.Id1 : row.Id2;
    var actor = string.IsNullOrWhiteSpace(row.CreatedUser) ? null : row.CreatedUser!.Trim();
    if (string.IsNullOrWhiteSpace(entityId)) {
      return actor is null ? "Thông báo" : $"{actor} {action}";
    }

    return actor is null ? $"{action} {entityId}" : $"{actor} {action} {entityId}";
  }

  private IReadOnlyDictionary<string, string?> ParseEventFields(string? eventData) {
    if (string.IsNullOrWhiteSpace(eventData)) return new Dictionary<string, string?>();
    try {
      using var doc = JsonDocument.Parse(eventData);
      if (doc.RootElement.ValueKind != JsonValueKind.Object) return new Dictionary<string, string?>();
      var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
      foreach (var prop in doc.RootElement.EnumerateObject()) {
        // Strings keep their text, numbers and booleans go through JsonElement.ToString, and
        // nested objects and arrays keep their raw JSON. Null and blank values are then skipped.
        // Duplicate names are compared case-insensitively, and the last value is kept.
        var value = prop.Value.ValueKind switch {
          JsonValueKind.String => prop.Value.GetString(),
          JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => prop.Value.ToString(),
          JsonValueKind.Null => null,
          _ => prop.Value.GetRawText()
        };
        if (!string.IsNullOrWhiteSpace(value)) dict[prop.Name] = value;
      }
      return dict;
    } catch (JsonException ex) {
      // Only JsonException is handled. Malformed EventData yields an empty map instead of failing
      // the listing.
      _log.LogDebug(ex, "Failed to parse sys_Notify.EventData for notification metadata.");
      return new Dictionary<string, string?>();
    }
  }

  /// <summary>
  /// A positional record, so Dapper binds rows through the constructor, and its parameter names
  /// must match the SQL aliases.
  /// </summary>
  private sealed record SysNotifyDbRow(
    long Id,
    long? Topic,
    string? Id1,
    string? Id2,
    int? ActionType,
    string? Title,
    string? CreatedUser,
    DateTime? CreatedTime,
    string? EventData);
}
