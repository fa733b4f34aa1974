/*
 * Theme choices; Default is value 0, so an unset Theme field holds Default.
 */
namespace Skipper.Core.Models
{
    public enum Theme
    {
        Default,
        Light,
        Dark
    };
}
