using Microsoft.Win32;

namespace LorraVia.Platform;

/// <summary>
/// Starting with Windows is this user's Run entry, which starts the app in the tray. Windows keeps a
/// switch of its own for it (Settings > Apps > Startup, Task Manager), so the entry being there is
/// not the whole answer: <see cref="WillStart"/> needs both.
/// </summary>
public static class StartWithWindows
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    internal const string EntryName = AppIdentity.DisplayName;

    public static bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(EntryName) is string;
        }
    }

    /// <summary>Windows' own switch is off: it stores an odd first byte for an entry turned off.</summary>
    public static bool TurnedOffInWindows
    {
        get
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return approved?.GetValue(EntryName) is byte[] { Length: > 0 } state && (state[0] & 1) == 1;
        }
    }

    public static bool WillStart => IsEnabled && !TurnedOffInWindows;

    /// <summary>
    /// An entry that is there is kept, since --enable may have pointed it at another build on purpose;
    /// only a missing one is written. Either way the person just asked for it, so Windows' switch goes
    /// back on too.
    /// </summary>
    public static void KeepOrEnable()
    {
        if (!IsEnabled) TurnOn.Register(AppPaths.ExePath);
        else TurnOn.ClearWindowsSwitch();
    }

    public static void Disable()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue(EntryName, throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Error("Start with Windows", ex); }
    }
}

/// <summary>Turns starting with Windows on for a given executable (--enable names this one).</summary>
public static class TurnOn
{
    public static void Register(string exePath)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(StartWithWindows.RunKey);
            run.SetValue(StartWithWindows.EntryName, $"\"{exePath}\" --background");
            ClearWindowsSwitch();
            Log.Info("start with Windows: " + exePath);
        }
        catch (Exception ex) { Log.Error("Start with Windows", ex); }
    }

    /// <summary>Without a value of its own, Windows' switch counts as on.</summary>
    internal static void ClearWindowsSwitch()
    {
        try
        {
            using var approved = Registry.CurrentUser.OpenSubKey(StartWithWindows.ApprovedKey, writable: true);
            approved?.DeleteValue(StartWithWindows.EntryName, throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Error("Start with Windows", ex); }
    }
}
