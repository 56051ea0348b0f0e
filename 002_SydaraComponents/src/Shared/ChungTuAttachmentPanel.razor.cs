/*
 * Blazor component logic that lists, uploads and deletes attachments of the ChungTuMatHang kind
 * for one record key. When parameters change, the list reloads only if the trimmed key differs
 * from the last loaded one, and a disabled panel or blank key clears it. An upload streams each
 * selected file to the upload service, then records the returned stored path with the attachment
 * service, and reloads the list once after the batch. Busy and loading flags wrap the service
 * calls, and failures appear as snackbar messages instead of being thrown.
 */
using System.Collections.Generic;
using Sydara.Attachments;
using Sydara.Resources;
using Sydara.Uploads;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Shared;

public partial class ChungTuAttachmentPanel : ComponentBase
{
    /// <summary>
    /// This is 10 MiB (10,485,760 bytes). It is used both to skip oversized files before reading
    /// and as the read limit passed to OpenReadStream.
    /// </summary>
    private const long MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>
    /// A fresh Guid per instance gives each panel on a page its own file input id.
    /// </summary>
    private readonly string _fileInputId = $"chungtu-attachment-{Guid.NewGuid():n}";

    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private ISysAttachmentService AttachmentService { get; set; } = null!;

    [Inject]
    private IUploadService UploadService { get; set; } = null!;

    [Parameter]
    public string? PrimaryKey { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    private IReadOnlyList<SysAttachmentRow> _rows = Array.Empty<SysAttachmentRow>();
    private bool _loading;
    private bool _busy;
    /// <summary>
    /// Holds the key whose rows are in _rows. It is reset to null on clear, so the next non-blank
    /// key always triggers a load.
    /// </summary>
    private string? _listPrimaryKey;

    protected override async Task OnParametersSetAsync()
    {
        if (Disabled || string.IsNullOrWhiteSpace(PrimaryKey))
        {
            _rows = Array.Empty<SysAttachmentRow>();
            _listPrimaryKey = null;
            return;
        }

        var pk = PrimaryKey.Trim();
        // The comparison is ordinal on the trimmed key, so " A1 " after "A1" does not reload, but
        // "a1" does.
        if (string.Equals(_listPrimaryKey, pk, StringComparison.Ordinal))
            return;

        _listPrimaryKey = pk;
        await LoadListAsync();
    }

    private async Task LoadListAsync()
    {
        if (string.IsNullOrWhiteSpace(_listPrimaryKey))
            return;

        _loading = true;
        try
        {
            _rows = await AttachmentService.ListAsync(
                _listPrimaryKey,
                AttachmentKind.ChungTuMatHang,
                default);
        }
        catch (Exception ex)
        {
            // On failure the list is emptied rather than left showing rows from the previous key.
            Snackbar.Add(L["MasterDetailEdit_Attachments_LoadFailed", ex.Message], Severity.Error);
            _rows = Array.Empty<SysAttachmentRow>();
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task OnFilesSelectedAsync(InputFileChangeEventArgs e)
    {
        if (Disabled || string.IsNullOrWhiteSpace(PrimaryKey) || e.FileCount == 0)
            return;

        _busy = true;
        try
        {
            // Passing FileCount as the maximum lets every selected file through.
            foreach (var file in e.GetMultipleFiles(e.FileCount))
            {
                if (file.Size > MaxAttachmentBytes)
                {
                    Snackbar.Add(L["MasterDetailEdit_Attachments_FileTooLarge", file.Name], Severity.Warning);
                    // An oversized file only produces a warning, and the remaining files still
                    // upload.
                    continue;
                }

                // The stream is disposed at the end of each loop pass, before the next file is
                // opened.
                await using var stream = file.OpenReadStream(MaxAttachmentBytes);
                var uploaded = await UploadService.UploadAsync(
                    new UploadFileRequest(
                        "ChungTu",
                        "ChungTuAttachment",
                        PrimaryKey.Trim(),
                        file.Name,
                        file.ContentType,
                        stream),
                    default);

                // The attachment record is inserted only after the upload returned its stored
                // path. If the upload throws, no record is created.
                await AttachmentService.InsertAsync(
                    PrimaryKey.Trim(),
                    AttachmentKind.ChungTuMatHang,
                    uploaded.StoredPath,
                    default);

                Snackbar.Add(L["MasterDetailEdit_Attachments_Uploaded", file.Name], Severity.Success);
            }

            // This is reached only if no file threw. An exception stops the remaining files and
            // skips the reload, although earlier files stay uploaded.
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteAsync(SysAttachmentRow row)
    {
        if (Disabled || string.IsNullOrWhiteSpace(PrimaryKey))
            return;

        _busy = true;
        try
        {
            // Deletion passes the trimmed key along with the row id, and on success the list is
            // reloaded.
            await AttachmentService.DeleteAsync(row.Id, PrimaryKey.Trim(), default);
            Snackbar.Add(L["Shared_Msg_DeletedSuccessfully"], Severity.Info);
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private static string DisplayName(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return "—";
        var path = relativePath.Trim();
        // Any query string is cut off, for example "docs/a.pdf?v=2" becomes "docs/a.pdf" and then
        // "a.pdf".
        var q = path.IndexOf('?', StringComparison.Ordinal);
        if (q >= 0)
            path = path[..q];

        // Trailing slashes are removed first, so "docs/" yields "docs" instead of an empty name.
        return Path.GetFileName(path.TrimEnd('/'));
    }

    private static bool IsImageAttachment(string storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return false;

        var query = storedPath.IndexOf('?', StringComparison.Ordinal);
        // The extension is taken from the part before any '?', so "x.PNG?v=1" counts as an image.
        var ext = Path.GetExtension(query >= 0 ? storedPath[..query] : storedPath);
        return ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
    }

    private string ResolveOpenHref(string storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return "#";

        // Absolute http or https paths are returned unchanged.
        if (Uri.TryCreate(storedPath, UriKind.Absolute, out var absolute)
            && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return absolute.ToString();
        }

        string relative;
        // For file URIs, only the path part, percent-encoded, is used as the relative path.
        if (Uri.TryCreate(storedPath, UriKind.Absolute, out var fileUri) && fileUri.Scheme == "file")
        {
            relative = fileUri.AbsolutePath;
        }
        else
        {
            relative = storedPath;
        }

        // A path such as "~/uploads/x.png" becomes "/uploads/x.png".
        if (relative.StartsWith("~/", StringComparison.Ordinal))
            relative = relative[1..];

        return Nav.BaseUri.TrimEnd('/') + "/" + relative.TrimStart('/');
    }
}
