using System.IO;

namespace LorraVia.Platform;

/// <summary>
/// Where the app keeps its files: all of it in one per-user folder, so a bug report can point at
/// one place and removing the app's data is removing one folder.
/// </summary>
public static class AppPaths
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorraVia");

    /// <summary>Created when asked for, so every file below it can simply be written.</summary>
    public static string DataDir => Directory.CreateDirectory(Folder).FullName;

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string HistoryFile => Path.Combine(DataDir, "history.db");

    /// <summary>What Summer's pages and app read to find the bridge: the discovery file and status.json.</summary>
    public static string BridgeDir => Path.Combine(DataDir, "bridge");

    public static string BridgeFile => Path.Combine(BridgeDir, "bridge.json");

    /// <summary>This executable, which the Start menu entry and the startup entry point at.</summary>
    public static string ExePath => Environment.ProcessPath!;
}
