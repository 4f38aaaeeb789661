namespace LorraVia.Input;

/// <summary>
/// One key of a talk key. Left and right modifier keys are different keys here:
/// Ctrl, Alt and Shift match either side, while the sided parts match only their own side.
/// </summary>
public readonly record struct ShortcutKey(KeyPart Part, int Code = 0)
{
    /// <summary>True for every part except an ordinary key.</summary>
    public bool IsModifier => Part != KeyPart.Other;

    /// <summary>True if the pressed virtual key is one of the keys this key stands for.</summary>
    public bool Matches(int vk) => Part switch
    {
        KeyPart.Ctrl => vk is Vk.Control or Vk.LControl or Vk.RControl,
        KeyPart.LeftCtrl => vk == Vk.LControl,
        KeyPart.RightCtrl => vk == Vk.RControl,
        KeyPart.Win => vk is Vk.LWin or Vk.RWin,
        KeyPart.Alt => vk is Vk.Menu or Vk.LMenu or Vk.RMenu,
        KeyPart.LeftAlt => vk == Vk.LMenu,
        KeyPart.RightAlt => vk == Vk.RMenu,
        KeyPart.Shift => vk is Vk.Shift or Vk.LShift or Vk.RShift,
        _ => vk == Code,
    };

    /// <summary>
    /// Modifier parts print a fixed name and never read Code, as in Matches, so two modifiers of
    /// one part print alike whatever their Code. Only an ordinary key is named from its Code
    /// through Vk.Name.
    /// </summary>
    public override string ToString() => Part switch
    {
        KeyPart.Ctrl => "Ctrl",
        KeyPart.LeftCtrl => "LeftCtrl",
        KeyPart.RightCtrl => "RightCtrl",
        KeyPart.Win => "Win",
        KeyPart.Alt => "Alt",
        KeyPart.LeftAlt => "LeftAlt",
        KeyPart.RightAlt => "RightAlt",
        KeyPart.Shift => "Shift",
        _ => Vk.Name(Code),
    };
}
