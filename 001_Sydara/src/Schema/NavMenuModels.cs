namespace Sydara.Schema;

/// <summary>A menu group as the shell shows it; Key is the route prefix of its items.</summary>
public sealed record NavMenuGroupView(string Id, string Title, string Key, NavMenuKind Kind, IReadOnlyList<NavMenuItemView> Items);

/// <summary>A menu entry: Href when set, else the route built from the group key and Path or EntityKey.</summary>
public sealed record NavMenuItemView(string EntityKey, string Title, int Order, string? Href, string? Icon, string? Path);

public sealed record NavMenuItemReferenceView(string GroupId, string GroupName, NavMenuItemView Item)
{
    public string GroupTitle => GroupName;
}

public sealed record NavMenuGroupReferenceView(string GroupId, string GroupTitle);

/// <summary>A menu link that points at an entity list with a fixed filter.</summary>
public sealed record NavMenuLinkAliasView(string EntityKey, string? FixedFilter);

/// <summary>The menus stored in the database and the group permissions, as one load.</summary>
public sealed record NavMenuRuntimeData(List<DesignerMenuGroupConfig> MenuGroups, Dictionary<int, HashSet<string>> GroupPermissionAllowSet);

/// <summary>nav-menu.json.</summary>
public sealed class NavMenuConfig
{
    public List<NavMenuGroupConfig> Groups { get; set; } = [];
}

public sealed class NavMenuGroupConfig
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<NavMenuEntityKeyConfig>? EntityKeys { get; set; }
    public List<NavMenuLinkConfig>? Links { get; set; }
}

public sealed class NavMenuEntityKeyConfig
{
    public string Key { get; set; } = "";
    public int? Order { get; set; }
    public string? Title { get; set; }
    public string? Icon { get; set; }
}

public sealed class NavMenuLinkConfig
{
    public string? EntityKey { get; set; }
    public string? Path { get; set; }
    public string? Title { get; set; }
    public string? Icon { get; set; }
    public int? Order { get; set; }
    public Dictionary<string, string>? Query { get; set; }
}

/// <summary>A menu group of the menu designer (sys_MenuGroup with its items).</summary>
public sealed class DesignerMenuGroupConfig
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public List<DesignerMenuItemConfig> Items { get; set; } = [];
}

/// <summary>A menu item of the menu designer (sys_MenuItem); Mode is "custom" or "default".</summary>
public sealed class DesignerMenuItemConfig
{
    public string? MenuItemKey { get; set; }
    public string? Mode { get; set; }
    public int Level { get; set; }
    public string? EntityKey { get; set; }
    public string? Title { get; set; }
    public string? Path { get; set; }
    public string? Href { get; set; }
    public string? Icon { get; set; }
    public int? Order { get; set; }
    public Dictionary<string, string>? Query { get; set; }
}

public sealed class MenuSchemaDesignerConfigDocument
{
    public List<DesignerMenuGroupConfig> MenuGroups { get; set; } = [];
    public List<DesignerSchemaOverrideConfig> SchemaOverrides { get; set; } = [];
}

/// <summary>An entity schema saved from the designer, replacing the embedded one.</summary>
public sealed class DesignerSchemaOverrideConfig
{
    public string EntityKey { get; set; } = "";
    public string? SchemaJson { get; set; }
}
