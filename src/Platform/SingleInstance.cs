using System.IO;
using System.IO.Pipes;

namespace LorraVia.Platform;

/// <summary>
/// One LorraVia per user: two copies would both hook the talk key and paste every dictation twice.
/// The first copy claims a named mutex and listens on a pipe; a later copy sees the claim taken and
/// hands its command (quit, enable, settings, ...) through the pipe to the first, which raises
/// <see cref="CommandReceived"/>. Both carry the user's name, and the pipe admits only this user.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private readonly Mutex _claim;
    private readonly CancellationTokenSource _stop = new();

    public bool IsFirst { get; }

    /// <summary>Raised on a pool thread for every command a later copy sends.</summary>
    public event Action<string>? CommandReceived;

    public SingleInstance() : this("LorraVia-" + Environment.UserName) { }

    /// <summary>Another name keeps a test apart from a LorraVia that is really running.</summary>
    internal SingleInstance(string name)
    {
        _name = name;
        _claim = new Mutex(false, name, out bool created);
        IsFirst = created;
        if (IsFirst) _ = ListenAsync();
    }

    /// <summary>Hands a command to the first copy. A first copy that does not answer is logged, not
    /// thrown: the later copy exits either way.</summary>
    public void Send(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(command);
        }
        catch (Exception ex) { Log.Error($"single instance: '{command}' did not reach the running copy", ex); }
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe);
                if (await reader.ReadLineAsync(_stop.Token) is { Length: > 0 } command)
                    CommandReceived?.Invoke(command);
            }
            catch (Exception ex)
            {
                if (_stop.IsCancellationRequested) return;
                Log.Error("single instance: a command was lost", ex);
                await Task.Delay(500); // a pipe that keeps failing is not tried again in a tight loop
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _claim.Dispose();
    }
}
