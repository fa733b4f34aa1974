using System;
using System.IO;
using Skipper.Interfaces;

namespace Skipper.Core;

/// <summary>
/// Writes log lines to a file, and to the console once enabled.
/// </summary>
public class Log(string? filePath = null) : ILog
{
    private readonly object _lock = new();
    private bool _console;

    public void EnableConsole() => _console = true;

    public void LogDebug(string message) => Write("DBG", message);

    public void LogInformation(string message) => Write("INF", message);

    public void LogWarning(string message) => Write("WRN", message);

    public void LogError(string message, Exception? ex) => Write("ERR", ex == null ? message : $"{message} {ex}");

    private void Write(string level, string message)
    {
        // Only the local time of day is written, with no date, so lines from different days cannot
        // be told apart.
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
        // Lines from one instance never interleave. Two instances writing the same file are not
        // coordinated.
        lock (_lock)
        {
            if (_console)
                Console.Error.WriteLine(line);
            if (filePath != null)
                File.AppendAllText(filePath, line + Environment.NewLine);
        }
    }
}
