using System.Diagnostics;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using LorraVia.Platform;

namespace LorraVia.Audio;

/// <summary>
/// Records one take at a time from the chosen microphone over WASAPI, in the device's own format,
/// and hands it back as 16 kHz mono when it stops. Levels are raised as the sound comes in so the
/// pill can move with the voice and a dead microphone can be told apart from a quiet one.
/// </summary>
public sealed class Recorder : IDisposable
{
    /// <summary>What Windows answers when its privacy switch keeps apps from the microphone.</summary>
    private const int AccessDenied = unchecked((int)0x80070005);

    /// <summary>
    /// A WAV file played in as if spoken, in real time, in place of the microphone: the self-test
    /// drives the whole dictation path with a known clip on machines with or without a microphone.
    /// </summary>
    public static string? FakeInputWav { get; set; }

    /// <summary>
    /// Guards _captured, _pendingPeak, _unreported and _clip, which the capture thread, the clip
    /// timer and Start/Stop all touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly MemoryStream _captured = new();
    private readonly Stopwatch _clock = new();
    private MMDevice? _device;
    private WasapiCapture? _capture;
    private byte[]? _clip;
    private System.Threading.Timer? _feeder;
    private WaveFormat _format = new();
    private float _pendingPeak;
    private int _unreported;

    /// <summary>The loudest sample of about every 50 ms of sound, from 0 to 1, on the capture thread.</summary>
    public event Action<float>? Level;

    /// <summary>The device stopped on its own (unplugged, disabled); what is captured so far is kept.</summary>
    public event Action<Exception>? Stopped;

    public bool IsRecording { get; private set; }

    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>The active microphones, for the settings' list.</summary>
    public static IReadOnlyList<(string id, string name)> ListDevices()
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => { using (d) return (d.ID, d.FriendlyName); })
            .ToList();
    }

    /// <summary>
    /// The chosen microphone, or Windows' default when none is chosen or the chosen one is gone
    /// (unplugged): the settings then show "Windows default" too. Null when there is no microphone.
    /// </summary>
    public static MMDevice? ResolveDevice(string? microphoneId)
    {
        using var devices = new MMDeviceEnumerator();
        if (microphoneId != null)
        {
            MMDevice? chosen = null;
            foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                if (device.ID == microphoneId) { chosen = device; break; }
                device.Dispose(); // every one passed over is a COM object of its own
            }
            if (chosen != null)
            {
                return chosen;
            }
            Log.Info("microphone: the chosen one is not connected, using Windows' default");
        }
        // With no chosen device, or when it is gone, this falls back to Windows' default console
        // capture device.
        return devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
            : null;
    }

    public void Start(string? microphoneId)
    {
        lock (_gate)
        {
            // Cleared under the lock, so no buffer from the last take can land in this one.
            _captured.SetLength(0);
            _pendingPeak = 0;
            _unreported = 0;
        }
        _clock.Restart();
        if (FakeInputWav != null)
        {
            StartClip(FakeInputWav);
        }
        else
        {
            StartDevice(microphoneId);
        }
        IsRecording = true;
    }

    /// <summary>
    /// Ends the take and returns it, null when nothing was captured. With
    /// <paramref name="emitFinalLevel"/> the level of the last sound, too short for its own
    /// event, is raised as well (a take that is kept; a cancelled one needs no meter).
    /// </summary>
    public Recording? Stop(bool emitFinalLevel)
    {
        // A second Stop, or Dispose after Stop, returns null without touching anything.
        if (!IsRecording)
        {
            return null;
        }
        IsRecording = false;
        _capture?.Dispose(); // waits for the capture thread, so every buffer is in
        _capture = null;
        _device?.Dispose();
        _device = null;
        _feeder?.Dispose();
        _feeder = null;

        byte[] pcm;
        float finalLevel;
        bool unreported;
        lock (_gate)
        {
            if (_clip != null)
            {
                Feed(); // the clip up to this moment, as a microphone would have given it
                _clip = null;
            }
            // The clock stops only after the last Feed, which reads it to know how much of the
            // clip is due.
            _clock.Stop();
            pcm = _captured.ToArray();
            _captured.SetLength(0);
            finalLevel = _pendingPeak;
            unreported = _unreported > 0;
        }
        // Raised outside the lock, as in Add, so a handler cannot block capture.
        if (emitFinalLevel && unreported)
        {
            Level?.Invoke(finalLevel);
        }
        if (pcm.Length == 0)
        {
            return null;
        }
        var (mono, format) = AudioConvert.ToMono16(pcm, _format);
        // Duration comes from the converted bytes. At 16 kHz mono 16-bit (32000 bytes/s), 64000
        // bytes is 2 s.
        return new Recording(mono, format, TimeSpan.FromSeconds((double)mono.Length / format.AverageBytesPerSecond),
            AudioConvert.PeakLevel(mono, mono.Length, format));
    }

    public void Dispose() => Stop(false);

    private void StartDevice(string? microphoneId)
    {
        try
        {
            // The MicrophoneException for no device is left out of the catch below, so it is not
            // wrapped a second time.
            _device = ResolveDevice(microphoneId) ?? throw new MicrophoneException("No microphone found", null, false);
            _capture = new WasapiCapture(_device);
            _format = _capture.WaveFormat;
            _capture.DataAvailable += (_, e) => Add(e.Buffer, e.BytesRecorded);
            _capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null)
                {
                    Stopped?.Invoke(e.Exception);
                }
            };
            _capture.StartRecording();
            Log.Info($"microphone: {_device.FriendlyName}, {_format}");
        }
        catch (Exception ex) when (ex is not MicrophoneException)
        {
            _capture?.Dispose();
            _capture = null;
            _device?.Dispose();
            _device = null;
            // Only the privacy switch's HRESULT marks the exception as blocked, so the UI can tell
            // it apart from other failures.
            bool blocked = ex.HResult == AccessDenied;
            throw new MicrophoneException(blocked ? "Microphone is off for LorraVia" : "Couldn't open the microphone", ex, blocked);
        }
    }

    private void StartClip(string path)
    {
        using (var reader = new WaveFileReader(path))
        {
            // The clip's format stands in for the device's, so conversion and levels treat it the
            // same way.
            _format = reader.WaveFormat.AsStandardWaveFormat();
            _clip = new byte[reader.Length];
            reader.ReadExactly(_clip);
        }
        Log.Info($"microphone: playing {Path.GetFileName(path)} in its place");
        // Fires at once and then every 20 ms, feeding the clip in real time under the lock.
        _feeder = new System.Threading.Timer(_ => { lock (_gate) { if (_clip != null) Feed(); } }, null, 0, 20);
    }

    /// <summary>Adds the clip's sound up to now; after its end, silence, like a quiet room.</summary>
    private void Feed()
    {
        // Bytes due by now, rounded down to whole blocks. At 0.5 s, 32000 bytes/s and BlockAlign
        // 2, that is 16000 bytes.
        long due = (long)(_clock.Elapsed.TotalSeconds * _format.AverageBytesPerSecond) / _format.BlockAlign * _format.BlockAlign;
        int count = (int)(due - _captured.Length);
        // Nothing new is due when a tick comes before another block's worth of time.
        if (count <= 0)
        {
            return;
        }
        var chunk = new byte[count];
        int start = (int)_captured.Length;
        // Past the clip's end the chunk stays all zero bytes, so capture keeps growing as if from
        // a quiet room.
        if (start < _clip!.Length)
        {
            Array.Copy(_clip, start, chunk, 0, Math.Min(count, _clip.Length - start));
        }
        Add(chunk, count);
    }

    private void Add(byte[] buffer, int count)
    {
        float? level = null;
        lock (_gate)
        {
            _captured.Write(buffer, 0, count);
            _pendingPeak = MathF.Max(_pendingPeak, AudioConvert.PeakLevel(buffer, count, _format));
            _unreported += count;
            // A twentieth of a second of bytes, about 50 ms. For 48 kHz stereo float (384000
            // bytes/s), that is 19200 bytes.
            if (_unreported >= _format.AverageBytesPerSecond / 20)
            {
                level = _pendingPeak;
                _pendingPeak = 0;
                _unreported = 0;
            }
        }
        if (level is float l)
        {
            // Raised on the capture or timer thread, outside the lock; handlers must move to the
            // UI thread themselves.
            Level?.Invoke(l);
        }
    }
}
