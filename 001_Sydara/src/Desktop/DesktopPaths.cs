/*
 * Resolves per-user storage paths inside one application folder. That folder sits under the local
 * app-data root, or under a home-based or temp-based fallback when that root is blank. Every
 * public getter goes through GetAppDataRootFolder, which creates the folder on each call, so
 * callers always get a path whose parent directory exists.
 */
using System;
using System.IO;

namespace Sydara.Desktop
{
    public static class DesktopPaths
    {
        public const string AppFolderName = "Sydara";

        /// <summary>
        /// Only the path is built here; the settings file itself is neither created nor checked.
        /// </summary>
        public static string GetDesktopSettingsPath()
        {
            return Path.Combine(GetAppDataRootFolder(), "appsettings.desktop.json");
        }

        public static string GetDesktopEncryptedSettingsPath()
        {
            return Path.Combine(GetAppDataRootFolder(), "appsettings.desktop.sec");
        }

        public static string GetDeviceIdPath()
        {
            return Path.Combine(GetAppDataRootFolder(), "sydara-device.json");
        }
        public static string GetDatabasesFolder()
        {
            string databasesPath = Path.Combine(GetAppDataRootFolder(), "Databases");

            // CreateDirectory does nothing when the folder already exists, so calling this
            // repeatedly is harmless.
            Directory.CreateDirectory(databasesPath);

            return databasesPath;
        }
        private static string GetAppDataRootFolder()
        {
            // macOS/Linux support: prefer the user's local app-data root.
            string? root = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);

            // On macOS/Linux, LocalApplicationData may be empty.
            // Fall back to ~/.local/share.
            if (string.IsNullOrWhiteSpace(root))
            {
                // HOME is tried before UserProfile; when both are blank the data lands under the
                // system temp path, e.g. /tmp/sydara-data/Sydara.
                string? home = Environment.GetEnvironmentVariable("HOME");

                if (string.IsNullOrWhiteSpace(home))
                    home = Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile,
                        Environment.SpecialFolderOption.DoNotVerify);

                root = !string.IsNullOrWhiteSpace(home)
                    ? Path.Combine(home, ".local", "share")
                    : Path.Combine(Path.GetTempPath(), "sydara-data");
            }

            string appRoot = Path.Combine(root, AppFolderName);

            Directory.CreateDirectory(appRoot);

            return appRoot;
        }
    }
}
