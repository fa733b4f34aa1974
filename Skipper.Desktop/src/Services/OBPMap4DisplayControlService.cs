/*
 * Reads and sets an OBP MAP4 display's backlight over a serial port, translating the device's
 * integer PWM level into a 0–1 brightness fraction and back.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Skipper.Desktop.Services;

internal class OBPMap4DisplayControlService : SerialDisplayControl
{
    private const int MinBrightness = 2;
    private const int MaxBrightness = 890;

    public OBPMap4DisplayControlService()
    {
        DisplayName = "OBP MAP4";
    }

    protected override string GetBrightnessCommand()
    {
        return "#lcd-pwm?\r";
    }

    protected override string GetPortName()
    {
        return "/dev/serial/by-id/usb-OBP_PIC16F1459-if00";
    }    

    protected override bool ParseBrightnessResponse(string response, out double value)
    {
        if (int.TryParse(response.Trim(), CultureInfo.InvariantCulture, out int brightnessValue))
        {
            // Scales the raw level by the maximum, so a reply of "445" becomes 0.5.
            value = brightnessValue / (double)MaxBrightness;
            return true;
        }

        value = 0.0;
        return false;
    }

    protected override bool ParseSetBrightnessResponse(string response)
    {
        // A null reply counts as failure.
        return response?.Contains("OK") ?? false;
    }

    protected override string SetBrightnessCommand(double brightness)
    {
        // 0.5 becomes 445, which formats as "0445"; 0 is raised to the floor of 2.
        var brightnessValue = Math.Max(MinBrightness, brightness * MaxBrightness);
        return $"#lcd-pwm={brightnessValue:0000}\r";
    }
}
