/*
 * External handoff that always fails Google sign-in with a fixed message, returning an already
 * completed task.
 */
using System.Threading.Tasks;

namespace Sydara.Auth;

public sealed class NullExternalLoginHandoffService : IExternalLoginHandoffService
{
    public Task<ExternalLoginResult> SignInWithGoogleAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(ExternalLoginResult.Fail("External Google sign-in is not available on this host."));
}
