/*
 * Reasons CredentialSignInHandler returns when it refuses a credential sign-in.
 */
namespace Sydara.Auth;

public enum CredentialSignInFailureKind
{
    None,
    MissingCredentials,
    InvalidCredentials
}
