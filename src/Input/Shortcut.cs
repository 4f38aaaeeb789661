using System;
using System.Collections.Generic;
using System.Linq;

namespace LorraVia.Input;

/// <summary>
/// A set of keys that has to be down together. Pure data: no hooks, no state.
/// </summary>
public sealed class Shortcut : IEquatable<Shortcut>
{
    public IReadOnlyList<ShortcutKey> Keys { get; }

    public Shortcut(IEnumerable<ShortcutKey> keys)
    {
        // Duplicates are dropped, and keys are sorted modifiers first, then by part and code. The
        // same keys typed in any order thus give the same list and the same ToString, which
        // equality and hashing rely on.
        Keys = keys.Distinct().OrderBy(k => k.IsModifier ? 0 : 1).ThenBy(k => k.Part).ThenBy(k => k.Code).ToList();
        // Checked after Distinct. TryParse never gets here with no keys.
        if (Keys.Count == 0) throw new ArgumentException("A shortcut needs at least one key.");
    }

    /// <summary>True when every key of the shortcut is a modifier.</summary>
    public bool IsModifierOnly => Keys.All(k => k.IsModifier);

    public bool Contains(int vk) => Keys.Any(k => k.Matches(vk));

    /// <summary>True when every key has at least one pressed virtual key that stands for it.</summary>
    public bool IsSatisfiedBy(IReadOnlyCollection<int> pressed) => Keys.All(k => pressed.Any(k.Matches));

    /// <summary>Parses "Right Ctrl+Right Alt", "Ctrl+Win" and the like. Tokens are case and spacing insensitive.</summary>
    public static bool TryParse(string text, out Shortcut? shortcut)
    {
        shortcut = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var keys = new List<ShortcutKey>();
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Spaces are removed, so "Right Ctrl" and "rightctrl" are the same token.
            var token = raw.ToLowerInvariant().Replace(" ", "");
            var key = token switch
            {
                "ctrl" or "control" => new ShortcutKey(KeyPart.Ctrl),
                "leftctrl" or "lctrl" => new ShortcutKey(KeyPart.LeftCtrl),
                "rctrl" or "rightctrl" => new ShortcutKey(KeyPart.RightCtrl),
                "meta" or "windows" or "win" => new ShortcutKey(KeyPart.Win),
                "alt" => new ShortcutKey(KeyPart.Alt),
                "lalt" or "leftalt" => new ShortcutKey(KeyPart.LeftAlt),
                "ralt" or "rightalt" or "altgr" => new ShortcutKey(KeyPart.RightAlt),
                "shift" => new ShortcutKey(KeyPart.Shift),
                _ => Vk.Parse(token) is { } code ? new ShortcutKey(KeyPart.Other, code) : (ShortcutKey?)null,
            };
            if (key is null) return false;
            keys.Add(key.Value);
        }
        // The split drops empty pieces, so "+" alone has no keys.
        if (keys.Count == 0) return false;
        shortcut = new Shortcut(keys);
        return true;
    }

    public static Shortcut Parse(string text) => TryParse(text, out var shortcut)
        ? shortcut! : throw new FormatException($"Not a shortcut: {text}");

    public override string ToString() => string.Join("+", Keys);

    /// <summary>
    /// Equal when the sorted text matches.
    /// </summary>
    public bool Equals(Shortcut? other) => other is not null && ToString() == other.ToString();
    public override bool Equals(object? obj) => Equals(obj as Shortcut);
    public override int GetHashCode() => ToString().GetHashCode();
}
