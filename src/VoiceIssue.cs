namespace LorraVia;

/// <summary>What is getting in the way of working.</summary>
public enum VoiceIssue
{
    /// <summary>
    /// SignedOut is zero, so an unset VoiceIssue reads as SignedOut.
    /// </summary>
    SignedOut,
    MicrophoneBlocked,
    NoMicrophone,
    KeyConflict,
    OutOfCredits,
    Offline,
    Paused,
    KeysOff
}
