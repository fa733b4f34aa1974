/*
 * Map layer visibility choices; Always is value 0, so it is the default.
 */
namespace Skipper.Core.Models
{
    public enum MapLayerVisibility
    {
        Always,
        Dark,
        Light
    }
}
