/*
 * Immutable record carrying a single string property, StoredPath.
 */
namespace Sydara.Uploads;

public sealed record UploadFileResult(string StoredPath);
