using System.Diagnostics;
using Avalonia.Threading;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Desktop.Actions;

/// <summary>
/// Runs a program of the system.
/// </summary>
public static class ShellAction
{
    /// <summary>
    /// With showOutput, stdout and stderr stream into a full-screen CommandOutput as they arrive,
    /// and closing it ends a process still running; a program that cannot start says why there.
    /// Without, it waits for the program to end.
    /// </summary>
    public static async Task RunShellAction(string command, string? arguments, bool showOutput)
    {
        var startInfo = new ProcessStartInfo(command, arguments ?? "")
        {
            UseShellExecute = false,
            RedirectStandardOutput = showOutput,
            RedirectStandardError = showOutput
        };
        if (!showOutput)
        {
            try
            {
                using var process = Process.Start(startInfo)!;
                await process.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                Locator.Current.GetService<ILog>()?.LogError($"Unable to run {command}", ex);
            }
            return;
        }

        var output = await Dispatcher.UIThread.InvokeAsync(() => new CommandOutput { Title = $"{command} {arguments}".Trim() }.ShowFullScreen());
        var closed = Dispatcher.UIThread.InvokeAsync(output.Show);
        Process? running = null;
        try
        {
            running = new Process { StartInfo = startInfo };
            DataReceivedEventHandler append = (_, e) => { if (e.Data != null) output.AppendText(e.Data + "\n"); };
            running.OutputDataReceived += append;
            running.ErrorDataReceived += append;
            running.Start();
            running.BeginOutputReadLine();
            running.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            output.AppendText($"Unable to start {command}: {ex.Message}\n");
            running = null;
        }

        await closed;
        if (running != null && !running.HasExited)
            running.Kill(true);
        running?.Dispose();
    }
}
