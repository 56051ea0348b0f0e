using System.Globalization;
using Sydara.BanHang;
using Sydara.Resources;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.HoaDonBan;

/// <summary>Opens <see cref="HoaDonBanChuongTrinhKmDialog"/> and returns the picked program.</summary>
internal static class HoaDonBanChuongTrinhKmPickUi
{
    /// <summary>
    /// Invoice date from the draft's NgayLap text (current, then invariant culture); blank or
    /// unreadable gives null, which the dialog treats as today.
    /// </summary>
    public static DateTime? ResolveNgayLapDocument(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0)
            return null;
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var d)
            || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
            return d;
        return null;
    }

    /// <summary>Null when the user cancels or closes the dialog.</summary>
    public static async Task<ChuongTrinhKhuyenMaiPick?> PickProgramAsync(
        IDialogService dialogService,
        IStringLocalizer<SharedResource> localizer,
        string? maKh,
        DateTime? ngayLap)
    {
        var parameters = new DialogParameters<HoaDonBanChuongTrinhKmDialog>
        {
            { x => x.MaKh, maKh },
            { x => x.NgayLap, ngayLap }
        };
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await dialogService.ShowAsync<HoaDonBanChuongTrinhKmDialog>(
            localizer["HoaDonBan_Edit_Button_CTKM"], parameters, options);
        var result = await dialog.Result;
        return result is { Canceled: false } ? result.Data as ChuongTrinhKhuyenMaiPick : null;
    }
}
