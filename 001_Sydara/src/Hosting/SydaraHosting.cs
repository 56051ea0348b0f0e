namespace Sydara.Hosting;

/// <summary>
/// Which host runs the components: the desktop (MAUI) app sets IsDesktop at startup; a web host
/// leaves it false.
/// </summary>
public static class SydaraHosting
{
	public static bool IsDesktop { get; set; }
}
