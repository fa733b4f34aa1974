using Skipper.Connection.Model;
using Skipper.ViewModels;

namespace Skipper.Models
{
    /// <summary>
    /// Holds the zones of one path, so that controls can bind to "Zones" and follow meta updates.
    /// </summary>
    public class ZonesBindableObject : ViewModelBase
    {
        private SignalKZone[]? _zones;

        public SignalKZone[]? Zones { get => _zones; set { _zones = value; OnPropertyChanged(); } }
    }
}
