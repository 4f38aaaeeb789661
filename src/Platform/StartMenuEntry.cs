using System.IO;

namespace LorraVia.Platform;

/// A Start menu entry that starts the app on its settings window. The shortcut takes the
/// installed executable's own icon.
public static class StartMenuEntry
{
    /// The Start menu entry, in this user's Programs folder.
    public static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppIdentity.DisplayName + ".lnk");

    /// Writes the shortcut, one that starts the app straight on the settings window. Goes through
    /// COM late binding, so no COM assembly reference is needed.
    public static void Create(string exePath, string? shortcutPath = null)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            // Without a registered WScript.Shell there is no entry and nothing is logged.
            if (type is null) return;
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath ?? ShortcutPath);
            shortcut.TargetPath = exePath;
            // This argument is what makes the app open on its settings window.
            shortcut.Arguments = "--settings";
            shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
            // Index 0 selects the first icon resource in the executable.
            shortcut.IconLocation = exePath + ",0";
            shortcut.Description = "LorraVia: talk to your computer";
            shortcut.Save();
        }
        catch (Exception ex) { Log.Error("Start menu entry", ex); }
    }

    /// Creates the entry only when it is missing.
    public static void EnsureExists(string exePath, string? shortcutPath = null)
    {
        // An existing entry is left as it is, even when it points at another executable.
        if (!File.Exists(shortcutPath ?? ShortcutPath)) Create(exePath, shortcutPath);
    }

    /// What the entry points at, null when there is none or it cannot be read.
    /// Read through COM late binding, as Create writes it.
    public static string? Target(string? shortcutPath = null)
    {
        var path = shortcutPath ?? ShortcutPath;
        // A missing file gives null without starting COM.
        if (!File.Exists(path)) return null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            dynamic shell = Activator.CreateInstance(type)!;
            return (string)shell.CreateShortcut(path).TargetPath;
        }
        catch (Exception ex)
        {
            Log.Error("Start menu entry", ex);
            return null;
        }
    }

    /// Deletes the entry, if there is one.
    public static void Remove()
    {
        // Only the default path is deleted; an entry written to another shortcutPath stays.
        try { if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath); }
        catch (Exception ex) { Log.Error("Start menu entry", ex); }
    }
}
