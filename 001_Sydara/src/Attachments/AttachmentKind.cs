namespace Sydara.Attachments;

/// <summary>What an attachment belongs to; stored as its number in sys_Attachment.Kind.</summary>
public enum AttachmentKind
{
    ChungTuMatHang = 1
}
