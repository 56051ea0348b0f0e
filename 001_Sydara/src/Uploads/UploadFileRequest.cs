/*
 * Immutable record bundling the identifiers, file name, content type and content stream of one
 * upload.
 */
using System.IO;

namespace Sydara.Uploads;

public sealed record UploadFileRequest(
    string EntityKey,
    string FieldName,
    string PrimaryKeyValue,
    string FileName,
    string ContentType,
    Stream Content);
