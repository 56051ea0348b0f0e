/*
 * Maps an upload exception to short text: IO errors mentioning "exceeds" mean size, access denials
 * mean the folder, and others show their own message.
 */
namespace Sydara.Uploads;

/// <summary>Short user-facing text for a failed upload.</summary>
public static class UploadErrors
{
    public static string ToUserMessage(Exception ex) => ex switch
    {
        IOException io when io.Message.Contains("exceeds", StringComparison.OrdinalIgnoreCase) => "File is too large.",
        UnauthorizedAccessException => "Upload folder is not writable.",
        _ => "Upload failed: " + ex.Message
    };
}
