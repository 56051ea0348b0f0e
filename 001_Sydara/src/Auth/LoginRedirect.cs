namespace Sydara.Auth;

/// <summary>
/// Resolves where to send a user after a browser form sign-in. Never redirects back to /login.
/// </summary>
public static class LoginRedirect
{
    public static string GetPostLoginPath(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
            return "/";

        var path = returnUrl.Trim();

        // Rejects absolute and protocol-relative forms, including "/\", which browsers may treat
        // like "//".
        if (path.Contains("://", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path.StartsWith("/\\", StringComparison.Ordinal))
        {
            return "/";
        }

        if (!path.StartsWith('/'))
            return "/";

        // This is a prefix match, so "/login-help" and "/LOGIN?x" also go to "/".
        if (path.StartsWith("/login", StringComparison.OrdinalIgnoreCase))
            return "/";

        return path;
    }
}
