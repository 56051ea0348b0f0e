/*
 * Saves an upload stream as a file below the web root and returns its site path. UploadAsync keeps
 * only the last segment of the client file name and passes the entity key, primary key and name
 * through Safe. It then creates the folder if needed and prefixes a fresh GUID, so equal names
 * land in different files.
 */
namespace Sydara.Uploads;

/// <summary>
/// Stores uploads as files under {webRoot}/uploads/{entity}/{key}/ and returns the web path
/// "/uploads/...", which the host serves from webRoot.
/// </summary>
public sealed class LocalUploadService : IUploadService
{
    private readonly string _webRoot;

    public LocalUploadService(string webRoot) => _webRoot = webRoot;

    public async Task<UploadFileResult> UploadAsync(UploadFileRequest request, CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(request.FileName ?? "");
        if (fileName.Length == 0)
            throw new InvalidOperationException("File name is required.");

        var segments = new[] { "uploads", Safe(request.EntityKey, "misc"), Safe(request.PrimaryKeyValue, "new") };
        var folder = Path.Combine(_webRoot, Path.Combine(segments));
        Directory.CreateDirectory(folder);

        var stored = $"{Guid.NewGuid():N}_{Safe(fileName, "file")}";
        await using (var target = File.Create(Path.Combine(folder, stored)))
            await request.Content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);

        return new UploadFileResult("/" + string.Join('/', segments) + "/" + stored);
    }

    private static string Safe(string? value, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Example: " a/b c.pdf " is trimmed, then the slash and space become underscores, giving
        // a_b_c.pdf; ".." or a blank value gives the fallback.
        var s = new string((value ?? "").Trim().Select(c => invalid.Contains(c) || c is '/' or '\\' or ' ' ? '_' : c).ToArray());
        return s.Length == 0 || s is "." or ".." ? fallback : s;
    }
}
