/*
 * External sign-in outcome: Ok may carry a redirect URL and no error, while Fail carries an error
 * message and never a redirect.
 */
namespace Sydara.Auth;

public readonly record struct ExternalLoginResult(
    bool Success,
    string? Error = null,
    string? RedirectUrl = null)
{
    public static ExternalLoginResult Ok(string? redirectUrl = null) =>
        new(Success: true, Error: null, RedirectUrl: redirectUrl);

    public static ExternalLoginResult Fail(string error) =>
        new(Success: false, Error: error, RedirectUrl: null);
}
