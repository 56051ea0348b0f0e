/*
 * Defines the ChungTu entity key constant and an async upload contract from request to result.
 */
namespace Sydara.Uploads;

public static class ChungTuDocumentUpload
{
    public const string EntityKey = "ChungTu";
}

public interface IUploadService
{
    Task<UploadFileResult> UploadAsync(UploadFileRequest request, CancellationToken cancellationToken = default);
}
