namespace Sydara.Maui.Desktop;

/// <summary>Where a demo database is installed: attached to SQL LocalDB (Windows) or to the Docker SQL Server container.</summary>
public enum DemoInstallMode
{
    LocalDb,
    Docker,
}
