/*
 * Lets the user pick an image in the browser and copies it into memory. It uploads the image
 * through IUploadService with the entity key, column name and row primary key, then stores the
 * returned path in the bound row column. Clearing either removes the column from the row or sets
 * it to an empty string, depending on RemoveWhenEmpty. Both paths then raise FieldChanged with the
 * column name. Empty files and upload exceptions become snackbar errors instead of propagating.
 * ImageSrc turns whatever the column holds into an image source.
 */
namespace Sydara.Components.Shared.Forms;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;

using Sydara.Schema;
using Sydara.Uploads;

/// <summary>
/// Image editor: upload file via <see cref="IUploadService"/>; persist returned relative
/// <see cref="UploadFileResult.StoredPath"/> into the row.
/// </summary>
public partial class ImageUploadEditor : ComponentBase
{
    [Parameter][EditorRequired] public EntityColumn Column { get; set; } = default!;
    [Parameter][EditorRequired] public EntityRow Model { get; set; } = default!;
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool RemoveWhenEmpty { get; set; }
    [Parameter] public EntitySchema? Schema { get; set; }

    /// <summary>After upload or clear, so <see cref="EntityFormEditor"/> can refresh visibility/read-only.</summary>
    [Parameter] public EventCallback<string> FieldChanged { get; set; }

    [Parameter] public bool AvatarUpload { get; set; }

    [Parameter] public string? AvatarTooltip { get; set; }

    /// <summary>Ключ сущности для загрузки; если пуст — берётся из <see cref="Schema"/>.</summary>
    [Parameter] public string? EntityKey { get; set; }

    /// <summary>
    /// A new id is generated per component instance, so several editors on one page get distinct
    /// element ids.
    /// </summary>
    private readonly string _imageUploadInputId = "entity-image-upload-" + Guid.NewGuid().ToString("n");

    /// <summary>
    /// 10 MiB, which is 10,485,760 bytes. OpenReadStream throws for a larger file, and the catch
    /// below reports that exception.
    /// </summary>
    private const long MaxImageUploadBytes = 1024L * 1024 * 10;

    /// <summary>Заголовок кнопки очистки (tooltip с иконкой корзины).</summary>
    [Parameter] public string? ClearImageTitle { get; set; } = "Clear";

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IUploadService UploadService { get; set; } = default!;

    /// <summary>
    /// Stays true while an upload runs. The finally block clears it on success, error and early
    /// return alike.
    /// </summary>
    private bool _imageUploading;

    private string ResolvedLabel => !string.IsNullOrWhiteSpace(Label) ? Label! : Column.Name;

    /// <summary>
    /// Absolute http or https URLs, root-relative paths and data URIs are returned unchanged. Any
    /// other non-blank value is returned as-is unless it names an existing file.
    /// </summary>
    private string ImageSrc
    {
        get
        {
            string value = Model.GetValue(Column.Name, "");
            if (string.IsNullOrWhiteSpace(value)) return "";
            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("/", StringComparison.Ordinal)
                || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return value;
            if (File.Exists(value)) return new Uri(value).AbsoluteUri;
            return value;
        }
    }

    /// <summary>
    /// Does nothing when no handler is bound, so the editor also works standalone.
    /// </summary>
    private Task NotifyChangedAsync() =>
        FieldChanged.HasDelegate ? FieldChanged.InvokeAsync(Column.Name) : Task.CompletedTask;

    private async Task OnImageSelectedAsync(InputFileChangeEventArgs e)
    {
        IBrowserFile? file = e.File;
        if (file is null) return;

        _imageUploading = true;

        try
        {
            await using Stream readStream = file.OpenReadStream(maxAllowedSize: MaxImageUploadBytes);

            // The whole browser stream is read into memory first so that an empty file can be
            // detected before calling the upload service.
            await using var buffer = new MemoryStream();
            await readStream.CopyToAsync(buffer);

            if (buffer.Length == 0)
            {
                Snackbar.Add("Empty image file.", Severity.Error);
                return;
            }

            // CopyToAsync leaves the position at the end. Without this rewind the upload would
            // read zero bytes.
            buffer.Position = 0;

            // A non-blank EntityKey parameter wins. Otherwise the schema key is used, and an empty
            // string if there is no schema.
            string entityKey = string.IsNullOrWhiteSpace(EntityKey) ? (Schema?.EntityKey ?? "") : EntityKey;

            var result = await UploadService.UploadAsync(new UploadFileRequest(
                entityKey,
                Column.Name,
                GetPrimaryKeyValue(),
                file.Name,
                file.ContentType,
                buffer
            ));

            // The row changes only after a successful upload. On any exception the previous value
            // stays.
            Model[Column.Name] = result.StoredPath;
            await NotifyChangedAsync();
            return;
        }
        catch (Exception ex)
        {
            Snackbar.Add(UploadErrors.ToUserMessage(ex), Severity.Error);
            return;
        }
        finally
        {
            _imageUploading = false;
        }
    }

    private async Task ClearImageAsync()
    {
        // Removing the key and storing an empty string are different row states, so
        // RemoveWhenEmpty chooses between them.
        if (RemoveWhenEmpty) Model.Remove(Column.Name);
        else Model[Column.Name] = "";
        await NotifyChangedAsync();
    }

    /// <summary>Значение PK из строки для ключа загрузки.</summary>
    private string? GetPrimaryKeyValue()
    {
        string value = Model.GetPrimaryKeyValue(Schema);
        // A blank key, such as a row not yet saved, becomes null. Otherwise the key is trimmed, so
        // " 42 " becomes "42".
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
