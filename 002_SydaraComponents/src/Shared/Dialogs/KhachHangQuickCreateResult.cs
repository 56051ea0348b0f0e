namespace Sydara.Components.Shared.Dialogs;

/// <summary>Поля для создания клиента из диалога master-detail.</summary>
public sealed class KhachHangQuickCreateResult
{
    /// <summary>
    /// Every field defaults to an empty string, never null, so the dialog can build a result
    /// without setting all of them.
    /// </summary>
    public string MaKH { get; init; } = "";
    public string TenKH_V { get; init; } = "";
    public string DiaChi { get; init; } = "";
    public string DienThoai { get; init; } = "";
}
