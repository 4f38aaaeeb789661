namespace LorraVia.Input;

/// <summary>
/// Win32 virtual key codes, named by what they are and kept in one place.
/// Values match winuser.h.
/// </summary>
public static class Vk
{
    public const int Back = 0x08;
    public const int Tab = 0x09;
    public const int Return = 0x0D;
    public const int Shift = 0x10;
    public const int Control = 0x11;
    public const int Menu = 0x12; // Alt
    public const int Pause = 0x13;
    public const int Capital = 0x14;
    public const int Escape = 0x1B;
    public const int Space = 0x20;
    public const int Left = 0x25;
    public const int Up = 0x26;
    public const int Right = 0x27;
    public const int Down = 0x28;
    public const int LWin = 0x5B;
    public const int RWin = 0x5C;
    public const int Apps = 0x5D; // the menu key
    public const int F1 = 0x70;
    /// <summary>
    /// F1 to F24 are consecutive codes, which Parse and Name count on.
    /// </summary>
    public const int F24 = 0x87;
    public const int Scroll = 0x91;
    public const int LShift = 0xA0;
    public const int RShift = 0xA1;
    public const int LControl = 0xA2;
    public const int RControl = 0xA3;
    public const int LMenu = 0xA4;
    public const int RMenu = 0xA5;

    // Letters and digits are their ASCII codes.
    public const int A = 'A';
    public const int C = 'C';
    public const int E = 'E';
    public const int K = 'K';
    public const int N = 'N';
    public const int S = 'S';
    public const int V = 'V';
    public const int W = 'W';

    public const int Oem102 = 0xE2; // the extra key next to Left Shift, <> on most European layouts
    public const int Blocker = 0xE8; // an unassigned code

    /// <summary>True for the generic and the left and right Shift, Ctrl, Alt and Win keys.</summary>
    public static bool IsModifier(int vk) => vk is Shift or Control or Menu or LWin or RWin
        or LShift or RShift or LControl or RControl or LMenu or RMenu;

    /// <summary>Parses "a".."z", "0".."9", "f1".."f24" and the named keys. Returns null for anything else.</summary>
    public static int? Parse(string token)
    {
        // Lowercased first. The single-character branch turns it back to upper case to get the
        // code.
        token = token.ToLowerInvariant();
        if (token.Length == 1)
        {
            var c = char.ToUpperInvariant(token[0]);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') return c;
        }
        // A lone "f" leaves nothing to parse and falls through. "f13" gives 0x70 + 12 = 0x7C.
        if (token.StartsWith('f') && int.TryParse(token[1..], out var n) && n is >= 1 and <= 24) return F1 + n - 1;
        // A "0x" prefix takes any hex code as written, so "0x1b" gives 0x1B, Escape.
        if (token.StartsWith("0x") && int.TryParse(token[2..], System.Globalization.NumberStyles.HexNumber, null, out var hex)) return hex;
        return token switch
        {
            "space" => Space,
            "esc" or "escape" => Escape,
            "enter" or "return" => Return,
            "tab" => Tab,
            "capslock" => Capital,
            "pause" => Pause,
            "scrolllock" => Scroll,
            "menu" or "apps" => Apps,
            "oem102" or "lessthan" or "<" => Oem102, // the key next to Left Shift
            _ => null,
        };
    }

    /// <summary>The friendly name for a single virtual key; codes without a name are shown in hex.</summary>
    public static string Name(int vk)
    {
        // Letters and digits show as the character itself, so 0x41 shows as "A".
        if (vk is >= A and <= 'Z' or >= '0' and <= '9') return ((char)vk).ToString();
        // 0x7C shows as F13.
        if (vk is >= F1 and <= F24) return $"F{vk - F1 + 1}";
        return vk switch
        {
            Space => "Space",
            Escape => "Esc",
            Return => "Enter",
            Tab => "Tab",
            Capital => "CapsLock",
            Pause => "Pause",
            Scroll => "ScrollLock",
            Apps => "Menu",
            Oem102 => "<",
            _ => $"0x{vk:X2}",
        };
    }
}
