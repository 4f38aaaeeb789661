using NAudio.Wave;

namespace LorraVia.Audio;

/// <summary>
/// One take from the microphone, already 16 kHz mono 16-bit, with its length and loudest
/// sample measured once so the silence check and the reports need not read it again.
/// </summary>
public sealed record Recording(byte[] Pcm, WaveFormat Format, TimeSpan Duration, float PeakLevel);
