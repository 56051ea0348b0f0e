namespace Sydara.Components.Views.ListView;

/// <summary>One node of the list's side tree (a code with its name and parent code).</summary>
public sealed class EntityListTreeNode
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string ParentCode { get; init; } = "";
    public List<EntityListTreeNode> Children { get; init; } = [];
}
