/*
 * Renders two menu items for an entity row. One opens a related DonHangBan record in a quick-edit
 * dialog; the other runs the AP_CloseOrder stored procedure after the user confirms. Both start
 * from the row's trimmed ID1 and stop silently when it is blank. The DonHangBan key comes first
 * from the row's ID1Ref list; a database query is used only when that list yields nothing.
 * OnRefreshNeeded is raised after a successful close or a dialog that was not cancelled, so the
 * owner can reload. Failures are logged and shown as snackbar messages rather than rethrown.
 */
using Sydara.Components.Shared;
using Sydara.Components.Shared.Dialogs;
using Sydara.Initialize;
using Sydara.Schema;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Sydara.Components.DonHangMua;

public class DonHangMuaRowActions : ComponentBase
{
    private const string OpenDonHangBanIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m1.1-2H3.9c-.5 0-.9.4-.9.9v16.2c0 .4.4.9.9.9h16.2c.4 0 .9-.5.9-.9V3.9c0-.5-.5-.9-.9-.9zM11 7h6v2h-6V7zm0 4h6v2h-6v-2zm0 4h6v2h-6zM7 7h2v2H7zm0 4h2v2H7zm0 4h2v2H7z\"/>";

    private const string CloseOrderIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>";

    /// <summary>
    /// Must provide ID1; ID1Ref supplies the first DonHangBan key, and ID2 is used only as the
    /// label in the close prompt.
    /// </summary>
    [Parameter, EditorRequired] public EntityRow Row { get; set; } = default!;
    /// <summary>
    /// Raised only after the close succeeds or the dialog returns a result that was not cancelled;
    /// without a bound handler, invoking it does nothing.
    /// </summary>
    [Parameter] public EventCallback OnRefreshNeeded { get; set; }
    [Inject] private ILogger<DonHangMuaRowActions> Log { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private AppDatabase AppDb { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudMenuItem>(0);
        builder.AddComponentParameter(1, nameof(MudMenuItem.Icon), OpenDonHangBanIcon);
        // The lambda reads Row when clicked, so it acts on whatever row is bound at that moment.
        builder.AddComponentParameter(2, nameof(MudMenuItem.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDonHangBanAsync(Row)));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(4, "Truy vấn đơn hàng bán")));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");
        builder.OpenComponent<MudMenuItem>(6);
        builder.AddComponentParameter(7, nameof(MudMenuItem.Icon), CloseOrderIcon);
        builder.AddComponentParameter(8, nameof(MudMenuItem.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteCloseOrderAsync(Row)));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(10, "Đóng đơn hàng")));
        builder.CloseComponent();
    }

    private async Task OpenDonHangBanAsync(EntityRow row)
    {
        var donHangMuaId = row.GetValue("ID1", "").Trim();
        if (string.IsNullOrWhiteSpace(donHangMuaId))
        {
            return;
        }

        // For example, an ID1Ref of " , B12, B13" yields "B12". The ??= runs the database lookup
        // only when the row gives no key.
        var donHangBanId = ResolveFirstReference(row.GetValue("ID1Ref", ""));
        // On a query failure the lookup shows its own error and returns null, so the "not found"
        // info message below is shown as well.
        donHangBanId ??= await FindReferencedDonHangBanAsync(donHangMuaId);

        if (string.IsNullOrWhiteSpace(donHangBanId))
        {
            Snackbar.Add("Chưa tìm thấy đơn hàng bán liên quan.", Severity.Info);
            return;
        }

        var parameters = new DialogParameters<EntityQuickEditDialog>
        {
            { x => x.EntityKey, "DonHangBan" },
            { x => x.PrimaryKey, donHangBanId }
        };
        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.Large,
            FullWidth = true
        };
        var dialog = await DialogService.ShowAsync<EntityQuickEditDialog>("Truy vấn đơn hàng bán", parameters, options);
        var result = await dialog.Result;
        // A null or cancelled result skips the refresh.
        if (result is not null && !result.Canceled)
        {
            await OnRefreshNeeded.InvokeAsync();
        }
    }

    private async Task ExecuteCloseOrderAsync(EntityRow row)
    {
        var id1 = row.GetValue("ID1", "").Trim();
        if (string.IsNullOrWhiteSpace(id1))
        {
            return;
        }

        // The call returns true only when the confirm button is pressed. The cancel button and
        // dismissing the box both end the method below.
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Đóng đơn hàng",
            $"Đóng đơn hàng {row.GetValue("ID2", id1)}?",
            "Đóng",
            null,
            "Hủy");

        if (confirmed is not true)
        {
            return;
        }

        try
        {
            // When the user has neither an employee id nor a name, an empty string is passed as
            // UserID.
            var user = await ResolveCurrentUserAsync();

            // Declared with await using, so the connection is disposed when the try block ends,
            // including when the procedure throws.
            await using var conn = AppDb.CreateConnection("donhangmua:closeOrder");
            await conn.OpenAsync();
            await conn.ExecuteAsync(
                "AP_CloseOrder",
                new { ID1 = id1, UserID = user },
                commandType: System.Data.CommandType.StoredProcedure);

            Snackbar.Add("Đã đóng đơn hàng.", Severity.Success);
            await OnRefreshNeeded.InvokeAsync();
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "AP_CloseOrder failed for {ID1}", id1);
            Snackbar.Add($"Không thể đóng đơn hàng: {ex.Message}", Severity.Error);
        }
    }

    private async Task<string?> FindReferencedDonHangBanAsync(string donHangMuaId)
    {
        try
        {
            await using var conn = AppDb.CreateConnection("donhangmua:findDonHangBan");
            await conn.OpenAsync();
            // Skips rows whose Huy is non-zero, treating NULL as 0. A row matches when its trimmed
            // ID1Ref equals the id, or when the id is one element of a comma list with its spaces
            // removed. For example, "A1, M7 ,A9" becomes ",A1,M7,A9," and matches LIKE '%,M7,%'.
            // The newest NgayLap wins, with ties broken by ID1 descending. No match returns null.
            return await conn.QueryFirstOrDefaultAsync<string>(
                """
                SELECT TOP (1) ID1
                FROM dbo.S04T_DonDatHangBan_INFO WITH (NOLOCK)
                WHERE ISNULL(Huy, 0) = 0
                  AND (
                    LTRIM(RTRIM(CONVERT(NVARCHAR(MAX), ID1Ref))) = @ID1
                    OR N',' + REPLACE(CONVERT(NVARCHAR(MAX), ISNULL(ID1Ref, N'')), N' ', N'') + N',' LIKE N'%,' + @ID1 + N',%'
                  )
                ORDER BY NgayLap DESC, ID1 DESC;
                """,
                new { ID1 = donHangMuaId });
        }
        catch (Exception ex)
        {
            Log.LogWarning(ex, "Could not find referenced DonHangBan for DonHangMua {ID1}", donHangMuaId);
            Snackbar.Add($"Không thể truy vấn đơn hàng bán: {ex.Message}", Severity.Error);
            return null;
        }
    }

    /// <summary>
    /// Prefers the id from GetEmpId, then the trimmed identity name, then an empty string. A name
    /// made only of spaces trims to "" and is returned as is.
    /// </summary>
    private async Task<string> ResolveCurrentUserAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var principal = authState.User;
        return principal.GetEmpId()
               ?? principal.Identity?.Name?.Trim()
               ?? "";
    }

    /// <summary>
    /// Returns null for blank input. Otherwise it splits on commas, trims each entry, drops the
    /// empty ones and takes the first, so " , " also gives null.
    /// </summary>
    private static string? ResolveFirstReference(string rawReference)
    {
        if (string.IsNullOrWhiteSpace(rawReference))
        {
            return null;
        }

        return rawReference
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
    }
}
