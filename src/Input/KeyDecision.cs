namespace LorraVia.Input;

/// <summary>
/// One keyboard event, reduced to what the rest of the app acts on:
/// the command, whether to swallow the key, and whether to block menu activation.
/// </summary>
public readonly record struct KeyDecision(TalkCommand Command, bool Swallow = false, bool BlockMenuActivation = false)
{
    /// <summary>
    /// Runs no command, lets the key through and leaves menu activation alone.
    /// </summary>
    public static readonly KeyDecision Pass = new(TalkCommand.None);
}
