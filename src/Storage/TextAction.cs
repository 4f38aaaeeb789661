namespace LorraVia.Storage;

/// A named transformation applied to the clipboard or a selection: either a prompt given to
/// SummerApi.RunTextAsync as its instructions, or a mechanical operation. One
/// model call per invocation, `Apps` limits it to the frontmost executable, and a disabled
/// action neither shows nor runs.
public sealed class TextAction
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
    public List<string> Apps { get; set; } = new();
    public bool Enabled { get; set; } = true;
    /// A fixed operation rather than a model prompt: these ship with the app and the settings
    /// page does not offer to delete them.
    public bool BuiltIn { get; set; }

    /// <summary>
    /// An empty Apps list means every app. A null process name matches only then. Names compare
    /// ignoring case, so "code" matches "Code".
    /// </summary>
    public bool AppliesTo(string? processName)
    {
        return Apps.Count == 0 ||
               (processName is not null &&
                Apps.Any(a => string.Equals(a, processName, StringComparison.OrdinalIgnoreCase)));
    }
}
