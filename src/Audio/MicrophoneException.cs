namespace LorraVia.Audio;

/// <summary>
/// The microphone could not be opened. <see cref="Blocked"/> says Windows' privacy switch is
/// what stopped it, so the message can offer the switch instead of a dead end.
/// </summary>
public sealed class MicrophoneException(string message, Exception? inner, bool blocked) : Exception(message, inner)
{
    public bool Blocked { get; } = blocked;
}
