namespace LorraVia.Actions;

/// <summary>
/// Windows knows apps by their process names ("chrome", "WINWORD"); the palette, the history and the
/// playtest notes speak of them the way people do. An app not listed keeps its process name.
/// </summary>
public static class AppNames
{
    /// <summary>
    /// Keys match ignoring case; several process names may map to the same app name.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Chrome",
        ["msedge"] = "Microsoft Edge",
        ["firefox"] = "Firefox",
        ["brave"] = "Brave",
        ["Code"] = "Visual Studio Code",
        ["Code - Insiders"] = "Visual Studio Code Insiders",
        ["devenv"] = "Visual Studio",
        ["WINWORD"] = "Microsoft Word",
        ["EXCEL"] = "Microsoft Excel",
        ["POWERPNT"] = "PowerPoint",
        ["OUTLOOK"] = "Outlook",
        ["olk"] = "Outlook",
        ["ms-teams"] = "Microsoft Teams",
        ["Teams"] = "Microsoft Teams",
        ["slack"] = "Slack",
        ["Discord"] = "Discord",
        ["Notion"] = "Notion",
        ["Obsidian"] = "Obsidian",
        ["notepad"] = "Notepad",
        ["explorer"] = "File Explorer",
        ["WindowsTerminal"] = "Windows Terminal",
        ["WhatsApp"] = "WhatsApp",
    };

    /// <summary>
    /// Friendly("chrome") gives "Google Chrome"; an unlisted process name comes back as given.
    /// </summary>
    public static string Friendly(string processName) =>
        Names.TryGetValue(processName, out var name) ? name : processName;
}
