using System.Windows.Input;
using System.Runtime.Serialization;
using ReactiveUI;
using Skipper.Core.Attributes;
using Skipper.Core.Configuration;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Configuration;

/// <summary>
/// The Signal K server address; "Save and connect" stores it and connects to it.
/// </summary>
[ConfigurationSection("SignalK")]
public class SignalKConfiguration : ConfigurationSection
{
    public SignalKConfiguration()
    {
        // Save runs first. When it reports failure, the address is neither passed on nor connected
        // to.
        SaveAndConnect = ReactiveCommand.CreateFromTask(async () =>
        {
            if (await Save())
            {
                var signalK = Locator.Current.GetService<ISignalKService>()!;
                signalK.UpdateServerAddress(ServerAddress, false, false);
                signalK.Connect();
            }
        });
        // Both entries share one group so the address and its button are shown together.
        var group = new SettingsGroup("Signal K", "fa-solid fa-server");
        DescribeProperty(nameof(ServerAddress), "fa-solid fa-server", "Server address (host:port)", group: group);
        DescribeProperty(nameof(SaveAndConnect), "fa-solid fa-plug", "Save and connect", clickCommand: SaveAndConnect, group: group);
    }

    [DataMember]
    public string? ServerAddress { get; set; }

    public ICommand SaveAndConnect { get; }

    public override string GetDescription() => "Signal K server";
}
