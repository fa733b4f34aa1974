/*
 * Two orientations; Portrait is value 0, so it is the default.
 */
using Avalonia.Controls.Shapes;

namespace Skipper.Interfaces
{
    public enum ApplicationOrientation
    {
        Portrait,
        Landscape
    }
}
