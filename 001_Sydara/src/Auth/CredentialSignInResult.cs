/*
 * Sign-in outcome: Ok sets Success with failure None, and Fail sets Success false with the given
 * kind.
 */
namespace Sydara.Auth;

public readonly record struct CredentialSignInResult(
    bool Success,
    CredentialSignInFailureKind Failure = CredentialSignInFailureKind.None)
{
    public static CredentialSignInResult Ok() => new(true, CredentialSignInFailureKind.None);

    public static CredentialSignInResult Fail(CredentialSignInFailureKind failure) =>
        new(false, failure);
}
