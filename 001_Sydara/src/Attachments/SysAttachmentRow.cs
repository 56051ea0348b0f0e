namespace Sydara.Attachments;

/// <summary>One sys_Attachment row: a stored file of a document.</summary>
public sealed class SysAttachmentRow
{
    public long Id { get; init; }
    public string ID1 { get; init; } = "";
    public int Kind { get; init; }
    public string RelativePath { get; init; } = "";
    public DateTime? CreatedDate { get; init; }
    public string? CreatedBy { get; init; }
}
