/*
 * Flat user row built from the auth database login query, then extended with employee and group
 * fields from the application database. Those extra fields stay null when no profile is found.
 */
namespace Sydara.Auth;

public sealed class AuthUserRecord
{
    public int UserId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public long? DatabaseId { get; set; }
    public string? DataSource { get; set; }
    public string? InitialCatalog { get; set; }
    public string? EmpId { get; set; }
    public string? EmpFullName { get; set; }
    public string? MaCNBP { get; set; }
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public int? GroupType { get; set; }
}
