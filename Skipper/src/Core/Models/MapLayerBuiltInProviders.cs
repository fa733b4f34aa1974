/*
 * String identifiers for the built-in map layer providers. They are const, so each literal is
 * compiled into every assembly that uses it, and changing a value means rebuilding those
 * assemblies.
 */
namespace Skipper.Core.Models
{    
    public static class MapLayerBuiltInProviders
    {
        public const string SKipperMap = "skipper-map";
        public const string SKipperSattelite = "skipper-sattelite";
        public const string OpenStreetMap = "open-street-map";
        public const string OpenSeaMap = "open-sea-map";
        public const string SignalK = "signalk";
        public const string Wms = "wms";
        public const string Xyz = "xyz";
    }
}
