/*
 * Base for displays whose brightness is read and set over a serial link. Subclasses supply the
 * port name, the command text and the reply parsers. Each call opens the port, writes one command
 * line, reads one reply line, parses it and closes the port. IsPresent treats the port name as a
 * file path, so it must name a device file.
 */
using Skipper.Core.Interfaces;
using Skipper.Interfaces;
using Splat;
using System;
using System.IO.Ports;
using System.Threading.Tasks;

namespace Skipper.Desktop.Services;

internal abstract class SerialDisplayControl : IDisplayControl
{
    public string DisplayName { get; protected set; } = "Generic display";

    protected abstract string GetPortName();

    public bool IsPresent => System.IO.File.Exists(GetPortName());

    protected abstract string GetBrightnessCommand();

    protected abstract bool ParseBrightnessResponse(string response, out double value);

    protected abstract string SetBrightnessCommand(double brightness);

    protected abstract bool ParseSetBrightnessResponse(string response);

    public Task<double> GetBrightness()
    {
        return Task.Run(() =>
        {
            // The port is opened per call and disposed at the end of the lambda, so calls share no
            // connection.
            using var port = new SerialPort(GetPortName());
            port.Open();
            port.WriteLine(GetBrightnessCommand());
            // ReadTo blocks until a newline arrives and returns the text before it, without the
            // newline. With SerialPort's default ReadTimeout this wait has no limit.
            var response = port.ReadTo("\n");
            Locator.Current.GetService<ILog>().LogDebug("Current display brightness is " + response);
            if (this.ParseBrightnessResponse(response, out var brightness))
            {
                // Task.Run unwraps the returned Task<double>, so callers get the brightness value
                // itself.
                return Task.FromResult(brightness);
            }


            throw new InvalidOperationException("Failed to parse brightness response.");
        });
    }

    public Task SetBrightness(double brightness)
    {
        return Task.Run(() =>
        {
            using var port = new SerialPort(GetPortName());
            port.Open();
            // The log entry is written after the command is sent but before the reply is read.
            port.WriteLine(SetBrightnessCommand(brightness));
            Locator.Current.GetService<ILog>().LogDebug("Setting display brightness to " + brightness.ToString());
            var response = port.ReadTo("\n");
            // A reply that the subclass parser rejects faults the returned task with this
            // exception.
            if (!ParseSetBrightnessResponse(response))
            {
                throw new InvalidOperationException("Failed to parse brightness response.");
            }
        });
    }
}
