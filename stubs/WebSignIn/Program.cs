// Stand-in for the web host's Google sign-in (no Google and no web host here). The desktop app opens
// GET /login/google?returnUrl=vn.sydara.app://oauth/callback (ExternalLogin:GoogleStartUrl) in the
// browser; this page asks for the user name that the Google account stands for, looks the user up and
// opens the session the way the web host does (the core library's sys_User reader and sys_AuthSessions
// store on the app's database), then calls the app back: returnUrl?username=..&session=.. or, for an
// unknown user, returnUrl?error=notprovisioned. The callback goes to the browser as the custom-scheme
// address; with --activate URL it goes to URL?uri=<callback>, the BlazorWebView host's stand-in for
// the operating system's protocol activation.
// Usage: Sydara.WebSignIn PORT "APP DATABASE CONNECTION STRING" [--activate http://127.0.0.1:5080/__host/activate]
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.AspNetCore.WebUtilities;
using Sydara.Auth;
using Sydara.Initialize;

var port = args.Length > 0 ? int.Parse(args[0]) : 5092;
var connectionString = args.Length > 1 ? args[1] : throw new ArgumentException("The app database's connection string is required.");
var activate = args.SkipWhile(a => a != "--activate").Skip(1).FirstOrDefault();

var appDb = new AppDatabase(
    new ConfigurationAppDbBaseConnectionProvider(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:AppDb"] = connectionString }).Build()),
    new NoUser(), NullLogger<AppDatabase>.Instance);
var users = new AppDbSysUserAuthRepository(appDb);
var sessions = new WebApiAuthSessionStore(appDb);

var app = WebApplication.Create();
app.MapGet("/login/google", (string? returnUrl) => Results.Content($"""
    <!DOCTYPE html>
    <html lang="vi"><head><meta charset="utf-8"><title>Google</title></head>
    <body style="font-family:sans-serif;max-width:24rem;margin:4rem auto">
    <h2>Đăng nhập Google</h2>
    <form method="post" action="/login/google">
      <input type="hidden" name="returnUrl" value="{WebUtility.HtmlEncode(returnUrl)}">
      <label>Tài khoản <input name="username" autofocus></label>
      <button type="submit">Tiếp tục</button>
    </form>
    </body></html>
    """, "text/html; charset=utf-8"));

app.MapPost("/login/google", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    if (!Uri.TryCreate(form["returnUrl"].ToString(), UriKind.Absolute, out var returnUrl) || !NativeAuthConstants.IsSupportedRedirectScheme(returnUrl.Scheme))
    {
        return Results.BadRequest("returnUrl must be the app's vn.sydara.app callback.");
    }

    var username = form["username"].ToString().Trim();
    var user = username.Length == 0 ? null : await users.GetByUsernameAsync(username);
    string callback;
    if (user is null)
    {
        callback = QueryHelpers.AddQueryString(returnUrl.AbsoluteUri, "error", "notprovisioned");
        Console.WriteLine($"refused unknown user '{username}'");
    }
    else
    {
        var principal = SydaraAuthClaims.CreateCookiePrincipal(user, "Google");
        var session = await sessions.CreateAsync(AuthSessionRequestBuilder.BuildCreateRequest(http, principal, AuthSessionRequestBuilder.ResolveExpiresAtUtc()));
        callback = QueryHelpers.AddQueryString(returnUrl.AbsoluteUri, new Dictionary<string, string?> { ["username"] = user.Username, ["session"] = session.SessionId });
        Console.WriteLine($"session {session.SessionId} for {user.Username}");
    }

    return Results.Redirect(activate is null ? callback : QueryHelpers.AddQueryString(activate, "uri", callback));
});

Console.WriteLine($"Web sign-in stand-in on http://127.0.0.1:{port}/login/google");
app.Run($"http://127.0.0.1:{port}");

/// <summary>The page acts before anyone is signed in: no principal selects a database.</summary>
sealed class NoUser : ICurrentUserAccessor
{
    public System.Security.Claims.ClaimsPrincipal? User => null;
}
