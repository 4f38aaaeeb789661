using System.Collections.Generic;
using System.Linq;

namespace LorraVia.Input;

/// <summary>
/// Keeps the user off bindings that would stop them using the machine. Pure:
/// takes the keys, says what is wrong, touches nothing.
/// </summary>
public static class TalkKeyRules
{
    public static string? Check(IReadOnlyCollection<ShortcutKey> keys)
    {
        if (keys.Count == 0) return "Press at least one key.";
        if (keys.Count > 3) return "Use at most three keys.";
        // Checked for any count, so Esc is refused even inside a combination.
        if (keys.Any(k => k.Part == KeyPart.Other && k.Code == Vk.Escape))
            return "Esc cancels listening, so it cannot be the talk key.";

        if (keys.Count == 1)
        {
            var key = keys.First();
            if (key.Part == KeyPart.Win)
                return "Win alone opens Start. Combine it with Ctrl or Alt.";
            // Right Ctrl and Right Alt on their own pass.
            if (key.Part is KeyPart.Ctrl or KeyPart.LeftCtrl or KeyPart.Alt or KeyPart.LeftAlt or KeyPart.Shift)
                return "That key is in too many shortcuts. Use Right Ctrl, Right Alt, a function key, or a combination such as Ctrl + Win.";
            // A plain key on its own types that letter everywhere, so it cannot be the way to talk.
            if (key.Part == KeyPart.Other && !(key.Code is >= Vk.F1 and <= Vk.F24)
                && key.Code is not (Vk.Pause or Vk.Capital or Vk.Apps or Vk.Scroll))
                return "A single typing key would stop that key from typing. Use a function key or a combination.";
        }
        else
        {
            // With two or three keys, at least one has to be a modifier.
            if (keys.All(k => k.Part == KeyPart.Other))
                return "Include a modifier such as Ctrl, Alt or Win.";
            // Shift is refused only as the sole modifier, so Ctrl+Shift+K passes.
            if (keys.Count(k => k.IsModifier) == 1 && keys.First(k => k.IsModifier).Part == KeyPart.Shift)
                return "Shift with a typing key types a capital letter. Use Ctrl, Alt or Win.";
        }

        return null;
    }
}

/// <summary>
/// The named talk key presets, and the matching of a stored key string to one of them.
/// </summary>
public static class TalkKeyPresets
{
    public static readonly IReadOnlyList<(string Id, string Keys)> All = new[]
    {
        ("ctrl+win", "Ctrl+Win"),
        ("alt+win", "Alt+Win"),
    };

    public static IEnumerable<string> Ids => All.Select(p => p.Id);

    /// <summary>
    /// An unknown id gives the default tuple, whose Keys is null.
    /// </summary>
    public static string Keys(string id) => All.FirstOrDefault(p => p.Id == id).Keys;

    /// <summary>Matches a stored key string to a preset, or <c>custom</c> when no preset applies.</summary>
    public static string Current(string talkKey) =>
        Shortcut.TryParse(talkKey, out var keys)
        ? All.FirstOrDefault(p => Shortcut.Parse(p.Keys).Equals(keys)).Id ?? "custom"
        : "custom";
}
