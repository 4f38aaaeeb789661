using System.Diagnostics;
using System.IO;

namespace LorraVia.Platform;

/// <summary>
/// Wispr Flow holds Ctrl+Win by default, LorraVia's own talk key: with both listening, one press starts
/// two dictations. Knowing it is there lets the app pick another key and say why.
/// </summary>
public static class OtherVoiceTools
{
    /// <summary>Installed per user (its own setup) or for the machine (its MSI).</summary>
    public static bool WisprFlowPresent() =>
        Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WisprFlow"))
        || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Wispr Flow"));

    public static bool WisprFlowRunning()
    {
        var running = Process.GetProcessesByName("Wispr Flow");
        foreach (var process in running) process.Dispose();
        return running.Length > 0;
    }
}
