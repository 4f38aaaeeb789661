namespace LorraVia.Audio;

/// <summary>
/// A recording as the gateway's /api/transcribe takes it: the file's bytes, and the media type
/// and file name its multipart "audio" part is sent with.
/// </summary>
public sealed record EncodedAudio(byte[] Bytes, string MediaType, string FileName);
