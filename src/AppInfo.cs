/*
 * Holds the launcher's name, version, user-agent and the per-user local folder that settings and
 * logs live under.
 */
using System.IO;

namespace RPLauncher;

public static class AppInfo
{
    public const string Name = "IxdeNia";
    public const string Version = "2.1.0";
    public const string UserAgent = "DradaBex/" + Version;

    public static string LocalDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DradaBex");
}
