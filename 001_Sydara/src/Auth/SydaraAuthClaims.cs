/*
 * Builds the cookie ClaimsPrincipal after login and rebuilds it when a database is chosen.
 * CreateCookiePrincipal turns a user record into five fixed claims, plus optional ones for fields
 * that are non-blank or positive. WithDatabaseSelection copies an existing identity's claims,
 * drops any database claims and appends the three new ones. The overloads without a scheme
 * argument use "Cookies", so callers signing in under another scheme need the overloads that take
 * one.
 */
using System.Security.Claims;

namespace Sydara.Auth;

/// <summary>Shared cookie principal built from a login user record.</summary>
public static class SydaraAuthClaims
{
    private const string DefaultCookieScheme = "Cookies";

    /// <summary>
    /// These are the claim types that WithDatabaseSelection replaces. They are compared ignoring
    /// case, so a stray "databaseid" claim is dropped too.
    /// </summary>
    private static readonly string[] DatabaseClaimKeys =
    [
        "DatabaseId",
        "DataSource",
        "InitialCatalog",
    ];

    public static ClaimsPrincipal CreateCookiePrincipal(AuthUserRecord user)
        => CreateCookiePrincipal(user, DefaultCookieScheme);

    public static ClaimsPrincipal CreateCookiePrincipal(
        AuthUserRecord user,
        string authenticationScheme)
    {
        // name falls back to Username when Email is blank and feeds the Email claim below. display
        // falls back the same way and becomes both the Name and DisplayName claims.
        var name = string.IsNullOrWhiteSpace(user.Email) ? user.Username : user.Email;
        var display = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName;

        // Single collection expression for the five always-on claims.
        List<Claim> claims =
        [
            new(ClaimTypes.NameIdentifier, user.UserId.ToString()),
            new(ClaimTypes.Name, display),
            new("UserId", user.UserId.ToString()),
            new("Username", user.Username),
            new("DisplayName", display),
        ];
        var claimsRef = claims;

        // Email claim only when present.
        if (!string.IsNullOrWhiteSpace(name))
            claimsRef.Add(new Claim(ClaimTypes.Email, name));

        // ---- Optional sys_User identity claims.
        if (!string.IsNullOrWhiteSpace(user.EmpId))
            claimsRef.Add(new Claim("EmpId", user.EmpId));
        if (!string.IsNullOrWhiteSpace(user.MaCNBP))
            claimsRef.Add(new Claim("MaCNBP", user.MaCNBP));
        if (!string.IsNullOrWhiteSpace(user.EmpFullName))
            claimsRef.Add(new Claim("EmpFullName", user.EmpFullName));

        // ---- sys_GroupUser claims.
        if (user.GroupId is > 0)
            claimsRef.Add(new Claim("GroupId", user.GroupId.Value.ToString()));
        if (!string.IsNullOrWhiteSpace(user.GroupName))
            claimsRef.Add(new Claim("GroupName", user.GroupName));
        if (user.GroupType is > 0)
            claimsRef.Add(new Claim("GroupType", user.GroupType.Value.ToString()));

        // ---- Multi-DB selection claims (only when present).
        if (user.DatabaseId is > 0)
            claimsRef.Add(new Claim("DatabaseId", user.DatabaseId.Value.ToString()));
        if (!string.IsNullOrWhiteSpace(user.DataSource))
            claimsRef.Add(new Claim("DataSource", user.DataSource));
        if (!string.IsNullOrWhiteSpace(user.InitialCatalog))
            claimsRef.Add(new Claim("InitialCatalog", user.InitialCatalog));

        // The identity uses the given scheme and the default name and role claim types, so
        // Identity.Name reads the ClaimTypes.Name value, which is the display name.
        var identity = new ClaimsIdentity(claims, authenticationScheme);
        return new ClaimsPrincipal(identity);
    }

    public static ClaimsPrincipal WithDatabaseSelection(
        this ClaimsPrincipal current,
        long databaseId,
        string dataSource,
        string initialCatalog)
        => WithDatabaseSelection(current, databaseId, dataSource, initialCatalog, DefaultCookieScheme);

    public static ClaimsPrincipal WithDatabaseSelection(
        ClaimsPrincipal current,
        long databaseId,
        string dataSource,
        string initialCatalog,
        string authenticationScheme)
    {
        // Only the first authenticated identity is carried over and any others are dropped. When
        // there is none, the result starts from an empty identity that holds just the three
        // database claims.
        var currentIdentity = current.Identities.FirstOrDefault(i => i.IsAuthenticated)
                              ?? new ClaimsIdentity(authenticationScheme);

        var claims = currentIdentity.Claims
            .Where(c => !DatabaseClaimKeys.Contains(c.Type, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Values are stored as given, with no blank or positive check, so a databaseId of 0 still
        // produces a DatabaseId claim.
        claims.Add(new Claim("DatabaseId", databaseId.ToString()));
        claims.Add(new Claim("DataSource", dataSource));
        claims.Add(new Claim("InitialCatalog", initialCatalog));

        var updated = new ClaimsIdentity(claims, authenticationScheme);
        return new ClaimsPrincipal(updated);
    }
}
