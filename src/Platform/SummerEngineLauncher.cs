using System.Diagnostics;
using System.IO;

namespace LorraVia.Platform;

/// <summary>
/// Finds and starts the Summer app, for "Open Summer" and for Ask Summer when the app is not on the
/// bridge. Its installer puts it in the user's Programs folder, or Program Files for every user.
/// </summary>
public static class SummerEngineLauncher
{
    /// <summary>The Summer app's executable, or null when it is not installed.</summary>
    public static string? FindEngine()
    {
        string[] places =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ];
        return places.Select(p => Path.Combine(p, "Summer", "Summer.exe")).FirstOrDefault(File.Exists);
    }

    public static void Open()
    {
        var engine = FindEngine();
        if (engine is null) { Log.Info("summer: the Summer app is not installed"); return; }
        try { using var _ = Process.Start(new ProcessStartInfo(engine) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("summer: could not start " + engine, ex); }
    }
}
