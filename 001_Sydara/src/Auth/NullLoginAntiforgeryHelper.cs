/*
 * Login antiforgery helper whose GetTokens always returns null.
 */
namespace Sydara.Auth;
public sealed class NullLoginAntiforgeryHelper : ILoginAntiforgeryHelper
{
    public LoginAntiforgeryTokens GetTokens() => null;
}
