namespace Sydara.Hosting;

/// <summary>
/// The system SMTP account (settings section "Email"), used when a rule has no SMTP of its own.
/// </summary>
public sealed class EmailSystemOptions
{
	public string? Host { get; set; }
	public int Port { get; set; }
	public bool Ssl { get; set; }
	public string? User { get; set; }
	public string? Password { get; set; }
	public string? FromAddress { get; set; }
	public string? FromName { get; set; }
}
