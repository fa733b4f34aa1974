/*
 * Three theme variants; Light is value 0, so it is the default.
 */
namespace Skipper.Core.Models
{
    public enum ThemeVariants
    {
        Light,
        Dark,
        DarkRed
    }
}
