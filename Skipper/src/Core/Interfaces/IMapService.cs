/*
 * Exposes the map's configuration section.
 */
using Skipper.Core.Configuration;

namespace Skipper.Core.Interfaces;

public interface IMapService
{
    ConfigurationSection Configuration { get; }
}
