using System.Diagnostics;
using System.IO;

namespace LorraVia.Platform;

/// <summary>
/// One line per event in lorravia.log in the data folder, and the debugger: a tray app has no console,
/// so the file is what makes a bug report useful. Logging never throws.
/// </summary>
public static class Log
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Gate = new();
    private static bool _trimmed;

    public static void Info(string message) => Write("INFO  " + message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR " + message + (ex is null ? "" : Environment.NewLine + ex));

    private static void Write(string line)
    {
        line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        Debug.WriteLine(line);
        lock (Gate)
        {
            try
            {
                var file = Path.Combine(AppPaths.DataDir, "lorravia.log");
                // Once a run, a log past its size moves aside, so it never grows without end.
                if (!_trimmed && File.Exists(file) && new FileInfo(file).Length > MaxBytes)
                    File.Move(file, file + ".old", overwrite: true);
                _trimmed = true;
                // Shared, because a second copy handing its command over logs into the same file.
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.WriteLine(line);
            }
            catch { }
        }
    }
}
