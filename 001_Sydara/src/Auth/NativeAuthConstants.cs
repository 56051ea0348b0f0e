/*
 * Holds the OAuth redirect scheme, redirect URIs and web callback path, and checks redirect
 * schemes and URIs against the two scheme constants.
 */
using System;

namespace Sydara.Auth;
public static class NativeAuthConstants
{
    // Keep this stable after publish. Google OAuth/App registration must use it.
    public const string OAuthRedirectScheme = "vn.sydara.app";
    public const string OAuthRedirectSchemeDebug = "vn.sydara.app";
    public const string MauiRedirectUri = "vn.sydara.app://oauth/callback";
    public const string MauiRedirectUriDebug = "vn.sydara.app://oauth/callback";
    public const string WebGoogleCallbackPath = "/auth/google/callback";

    public static bool IsSupportedRedirectScheme(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme))
            return false;

        // The comparison ignores case, so an upper-case scheme also passes.
        return string.Equals(scheme, OAuthRedirectScheme, StringComparison.OrdinalIgnoreCase)
            || string.Equals(scheme, OAuthRedirectSchemeDebug, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSupportedRedirectUri(string uriText)
    {
        // Relative or unparsable text fails here. For absolute URIs only the scheme is checked,
        // and host and path are ignored.
        if (!Uri.TryCreate(uriText, UriKind.Absolute, out var uri))
            return false;

        return IsSupportedRedirectScheme(uri.Scheme);
    }
}
