/*
 * Checks core rules that need no database: password hashing for desktop logins, how AppDatabase
 * picks its server and catalog from configuration and from the user's claims, schema validation of
 * identifiers and posting settings, matching and rendering of email rules against a saved row, and
 * encryption of the SMTP password. Each test builds its own objects from in-memory configuration,
 * so the tests share no state and can run in any order.
 */
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Sydara.Auth;
using Sydara.Email;
using Sydara.Hosting;
using Sydara.Initialize;
using Sydara.Schema;

namespace Sydara.Tests;

public class CoreRulesTests
{
    [Fact]
    public void DesktopHasherAcceptsOnlyTheRightPassword()
    {
        var hasher = new DesktopSha256PasswordHasher();
        var hash = hasher.ComputeHash("s3cret", "c2FsdA==");
        // The same password and salt verify, while a change of letter case, a different salt or an
        // empty password must each fail against the stored hash.
        Assert.True(hasher.Verify("s3cret", hash, "c2FsdA=="));
        Assert.False(hasher.Verify("S3cret", hash, "c2FsdA=="));
        Assert.False(hasher.Verify("s3cret", hash, "b3RoZXI="));
        Assert.False(hasher.Verify("", hash, "c2FsdA=="));
    }

    /// <summary>
    /// Hands AppDatabase a fixed principal, or null for no signed-in user, so that claim handling
    /// can be tested without a web request.
    /// </summary>
    private sealed class FixedUser(ClaimsPrincipal? principal) : ICurrentUserAccessor
    {
        public ClaimsPrincipal? User => principal;
    }

    /// <summary>
    /// Builds an AppDatabase over two in-memory connection strings: AppDb is the default target,
    /// and the test below shows that a claim-chosen connection takes its login from MasterDb.
    /// </summary>
    private static AppDatabase Db(ClaimsPrincipal? principal) =>
        new(new ConfigurationAppDbBaseConnectionProvider(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:AppDb"] = "Data Source=appHost;Initial Catalog=Main;User ID=u;Password=p",
            ["ConnectionStrings:MasterDb"] = "Data Source=masterHost;User ID=mu;Password=mp",
        }).Build()), new FixedUser(principal), NullLogger<AppDatabase>.Instance);

    [Fact]
    public void AppDatabaseTakesTheCatalogFromTheUsersClaims()
    {
        // With no principal, the AppDb server and catalog pass through unchanged.
        var plain = new SqlConnectionStringBuilder(Db(null).CreateConnection().ConnectionString);
        Assert.Equal(("appHost", "Main"), (plain.DataSource, plain.InitialCatalog));

        var claims = new ClaimsPrincipal(new ClaimsIdentity([new Claim("DataSource", "other"), new Claim("InitialCatalog", "Shop2")], "test"));
        // The DataSource and InitialCatalog claims replace the server and catalog, and the user ID
        // becomes "mu", the MasterDb login rather than the AppDb one.
        var chosen = new SqlConnectionStringBuilder(Db(claims).CreateConnection().ConnectionString);
        Assert.Equal(("other", "Shop2", "mu"), (chosen.DataSource, chosen.InitialCatalog, chosen.UserID));

        // The second argument replaces only the catalog; the server stays appHost.
        var overridden = new SqlConnectionStringBuilder(Db(null).CreateConnection("x", "Kho").ConnectionString);
        Assert.Equal(("appHost", "Kho"), (overridden.DataSource, overridden.InitialCatalog));
    }

    [Fact]
    public void SchemaValidationRejectsUnsafeIdentifiersAndIncompletePosting()
    {
        // A table name holding a semicolon and spaces must fail validation; ThrowsAny leaves the
        // exception type open.
        Assert.ThrowsAny<Exception>(() => new EntitySchema { EntityKey = "X", TableName = "T; DROP TABLE x" }.Validate());
        // Posting is allowed with a LoaiCt but no MaNVu, so validation throws; the next case sets
        // both fields and must pass.
        Assert.Throws<InvalidOperationException>(() =>
            new EntitySchema { EntityKey = "X", TableName = "T", GhiSo = new EntityGhiSoDefinition { Allow = true, LoaiCt = "HDBH" } }.Validate());
        new EntitySchema { EntityKey = "X", TableName = "T", GhiSo = new EntityGhiSoDefinition { Allow = true, MaNVu = "BH", LoaiCt = "HDBH" } }.Validate();
    }

    [Fact]
    public void EmailRuleConditionAndTemplatesUseTheSavedRow()
    {
        var map = EmailTemplateEngine.BuildMap(new EntityRow { ["MaKH"] = "KH01", ["TongTien"] = 1500.5m, ["TrangThai"] = "Duyet" });
        // Condition keys and values match regardless of letter case, and an array lists accepted
        // alternatives: "duyet" matches the stored "Duyet".
        Assert.True(EmailTemplateEngine.MatchesCondition("""{"trangthai":["Moi","duyet"]}""", map));
        Assert.False(EmailTemplateEngine.MatchesCondition("""{"TrangThai":"Moi"}""", map));
        // A null condition matches any row.
        Assert.True(EmailTemplateEngine.MatchesCondition(null, map));
        // Spaces inside the braces are ignored, the decimal renders invariantly as 1500.5, and an
        // unknown placeholder becomes empty, which leaves the trailing space.
        Assert.Equal("HD KH01: 1500.5 ", EmailTemplateEngine.RenderTemplate("HD {{MaKH}}: {{ TongTien }} {{Missing}}", map));
        // Addresses split on ';' and ',', are trimmed, drop empty entries and a repeat that
        // differs only in case, and are joined with ", ".
        Assert.Equal("a@x.vn, b@x.vn", EmailTemplateEngine.NormalizeAddresses(" a@x.vn; b@x.vn,,A@x.vn "));
    }

    [Fact]
    public void SmtpPasswordEncryptedByTheSettingsPageDecryptsWithTheSameKeyOnly()
    {
        // Each service reads only its Encryption:Key setting, so two services built with the same
        // key can decrypt each other's output.
        EncryptionService Service(string key) => new(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Encryption:Key"] = key }).Build());
        var cipher = Service("k1").Encrypt("mật khẩu");
        Assert.NotEqual("mật khẩu", cipher);
        Assert.Equal("mật khẩu", Service("k1").Decrypt(cipher));
        // A wrong key yields an empty string rather than an exception.
        Assert.Equal("", Service("k2").Decrypt(cipher));
    }
}
