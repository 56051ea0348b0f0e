/*
 * Holds one antiforgery request token string for the login form.
 */
namespace Sydara.Auth;

public sealed record LoginAntiforgeryTokens(string RequestToken);
