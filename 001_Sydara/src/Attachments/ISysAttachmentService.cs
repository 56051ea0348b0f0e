namespace Sydara.Attachments;

/// <summary>Lists, records and removes the files attached to a document (sys_Attachment).</summary>
public interface ISysAttachmentService
{
    Task<IReadOnlyList<SysAttachmentRow>> ListAsync(string primaryKey, AttachmentKind kind, CancellationToken cancellationToken = default);
    Task<long> InsertAsync(string primaryKey, AttachmentKind kind, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>The document key guards the delete, so an id from another document removes nothing.</summary>
    Task DeleteAsync(long id, string primaryKey, CancellationToken cancellationToken = default);
}
