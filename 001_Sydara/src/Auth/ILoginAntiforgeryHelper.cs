/*
 * Returns the login antiforgery tokens, or null when none are available.
 */
namespace Sydara.Auth;

public interface ILoginAntiforgeryHelper
{
    LoginAntiforgeryTokens? GetTokens();
}
