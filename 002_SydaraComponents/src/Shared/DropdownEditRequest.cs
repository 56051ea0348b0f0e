#nullable enable

namespace Sydara.Components.Shared;

/// <summary>
/// Yêu cầu thêm mới / sửa một mục danh mục từ dropdown của cột master.
/// </summary>
public sealed record DropdownEditRequest(string MasterColumnName, string CategoryEntityKey, bool IsCreate, string? CategoryPrimaryKey);
