/*
 * JSON shapes for saving group permissions: a document of rules, each pairing a group id with its
 * allowed keys, plus the in-memory set of allowed keys per group id.
 */
using System.Text.Json.Serialization;

namespace Sydara.Permissions;

public sealed class GroupAclPermissionDocument
{
    [JsonPropertyName("groupRules")]
    public List<GroupAclPermissionRule> GroupRules { get; set; } = [];
}

public sealed class GroupAclPermissionRule
{
    [JsonPropertyName("groupId")]
    public int GroupId { get; set; }

    [JsonPropertyName("allow")]
    public List<string> Allow { get; set; } = [];
}

public sealed record GroupAclRuntimeData(IReadOnlyDictionary<int, HashSet<string>> GroupPermissionAllowSet);
