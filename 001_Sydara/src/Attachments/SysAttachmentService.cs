/*
 * Records the files attached to a document in dbo.sys_Attachment through Dapper. Each of the three
 * methods opens its own connection from AppDatabase, tagged with a scope name, runs one
 * parameterized statement and disposes the connection on return. Rows are keyed by the document
 * key (ID1) together with the kind's number, and the inserting user's name is taken from the
 * current principal.
 */
using Dapper;
using Sydara.Initialize;

namespace Sydara.Attachments;

public sealed class SysAttachmentService : ISysAttachmentService
{
    private readonly AppDatabase _appDb;
    private readonly ICurrentUserAccessor _currentUser;

    public SysAttachmentService(AppDatabase appDb, ICurrentUserAccessor currentUser)
    {
        _appDb = appDb;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<SysAttachmentRow>> ListAsync(string primaryKey, AttachmentKind kind, CancellationToken cancellationToken = default)
    {
        await using var conn = _appDb.CreateConnection("attachments:list");
        // Newest first; Id DESC breaks ties between rows with the same CreatedDate, so the order
        // stays stable.
        var rows = await conn.QueryAsync<SysAttachmentRow>(new CommandDefinition(
            "SELECT [Id], [ID1], [Kind], [RelativePath], [CreatedDate], [CreatedBy] FROM dbo.[sys_Attachment] " +
            "WHERE [ID1] = @ID1 AND [Kind] = @Kind ORDER BY [CreatedDate] DESC, [Id] DESC;",
            new { ID1 = primaryKey, Kind = (int)kind }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Copied into a list to satisfy the IReadOnlyList return type.
        return rows.ToList();
    }

    public async Task<long> InsertAsync(string primaryKey, AttachmentKind kind, string relativePath, CancellationToken cancellationToken = default)
    {
        await using var conn = _appDb.CreateConnection("attachments:insert");
        // OUTPUT INSERTED.[Id] returns the identity the database assigned as the scalar result.
        // CreatedDate comes from the server clock (GETDATE), not the caller, and CreatedBy is
        // empty when no user is signed in.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "INSERT INTO dbo.[sys_Attachment] ([ID1], [Kind], [RelativePath], [CreatedDate], [CreatedBy]) " +
            "OUTPUT INSERTED.[Id] VALUES (@ID1, @Kind, @RelativePath, GETDATE(), @CreatedBy);",
            new { ID1 = primaryKey, Kind = (int)kind, RelativePath = relativePath, CreatedBy = _currentUser.User?.Identity?.Name ?? "" },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteAsync(long id, string primaryKey, CancellationToken cancellationToken = default)
    {
        await using var conn = _appDb.CreateConnection("attachments:delete");
        // A missing or mismatched id affects zero rows and raises no error; the affected count is
        // not read.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM dbo.[sys_Attachment] WHERE [Id] = @Id AND [ID1] = @ID1;",
            new { Id = id, ID1 = primaryKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
