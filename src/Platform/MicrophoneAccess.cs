using Microsoft.Win32;

namespace LorraVia.Platform;

/// <summary>
/// Windows has three microphone switches, and any one of them off leaves LorraVia recording silence
/// with no error. Reading them lets the app say which one to turn on instead of "no sound".
/// </summary>
public static class MicrophoneAccess
{
    /// <summary>In the order Settings > Privacy > Microphone shows them.</summary>
    public enum Switch { Device, Apps, DesktopApps }

    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>Screenshots set the answer; null reads Windows.</summary>
    public static Switch[]? ForcedOff { get; set; }

    public static bool IsBlocked() => SwitchesOff().Count > 0;

    public static IReadOnlyList<Switch> SwitchesOff()
    {
        if (ForcedOff is not null) return ForcedOff.ToList();
        var off = new List<Switch>();
        if (Denied(Registry.LocalMachine, Store)) off.Add(Switch.Device);
        if (Denied(Registry.CurrentUser, Store)) off.Add(Switch.Apps);
        if (Denied(Registry.CurrentUser, Store + @"\NonPackaged")) off.Add(Switch.DesktopApps);
        return off;
    }

    /// <summary>The switch's words as Windows 11 shows them, so people can find it on the page.</summary>
    public static string Label(Switch s) => s switch
    {
        Switch.Device => "Microphone access",
        Switch.Apps => "Let apps access your microphone",
        _ => "Let desktop apps access your microphone",
    };

    private static bool Denied(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
    }
}
