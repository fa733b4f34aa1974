/*
 * Declares a nullable, settable SignalKZone array for controls to carry.
 */
using Skipper.Connection.Model;

namespace Skipper.Core.Interfaces
{
    public interface IZonesAwareControl
    {
        SignalKZone[]? Zones { get; set; }
    }
}
