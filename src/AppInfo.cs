/*
 * Holds the version string that Install writes into the uninstall registry entry.
 */
namespace GaltaLia
{
    public static class AppInfo
    {
        public const string Version = "0.1.8";
    }
}
