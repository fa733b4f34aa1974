/*
 * Drives the backlight through a sysfs brightness file, mapping the app's 0 to 1 brightness onto
 * the file's whole-number 0 to 255 scale. Each read or write runs the file access on a thread-pool
 * task.
 */
using System;
using System.Threading.Tasks;

namespace Skipper.Desktop.Services;

internal class RaspberryPiDisplayControlService : FileBasedDisplayControl
{
    public RaspberryPiDisplayControlService()
    {
        DisplayName = "Official Raspberry Pi Display";
    }

    public override string GetControlFilePath()
    {
        return "/sys/class/backlight/rpi_backlight/brightness";
    }

    public override Task SetBrightness(double brightness)
    {
        return Task.Run(() =>
        {
            // Scales and rounds to a whole number with no clamping; for example, 0.2 becomes "51".
            System.IO.File.WriteAllText(this.GetControlFilePath(), (brightness * 255).ToString("F0"));
        });
    }

    public override Task<double> GetBrightness()
    {
        return Task.Run(() =>
        {
            var brightnessText = System.IO.File.ReadAllText(GetControlFilePath());
            // TryParse accepts trailing whitespace such as a final newline. "51" reads back as
            // 0.2.
            if (double.TryParse(brightnessText, out var brightness))
            {
                return brightness / 255;
            }
            else
            {
                throw new InvalidOperationException("Failed to read brightness value.");
            }
        });
    }
}
