using System.Runtime.Serialization;
using System.Windows.Input;
using ReactiveUI;
using Skipper.Core.Attributes;
using Skipper.Core.Configuration;

namespace Skipper.InfluxDb.Configuration;

/// <summary>
/// Chooses between the InfluxQL HTTP requests and the client library with Flux in InfluxDbService.
/// </summary>
public enum InfluxDbVersion
{
    V1,
    V2
}

/// <summary>
/// The InfluxDB server the history is read from: v1 (database, user, password) or v2
/// (organization, bucket, token). ObjectName is the database or the bucket.
/// </summary>
[ConfigurationSection("InfluxDB")]
public class InfluxConfiguration : ConfigurationSection
{
    public InfluxConfiguration()
    {
        // The section is saved after the modal closes, whatever was done in the modal.
        OpenConfiguration = ReactiveCommand.CreateFromTask(async () =>
        {
            var modal = new InfluxDbConfigurationModal();
            modal.Load(this);
            await modal.Show();
            await Save();
        });
        DescribeProperty(nameof(OpenConfiguration), "fa-solid fa-database", "InfluxDB configuration", clickCommand: OpenConfiguration,
            group: new SettingsGroup("InfluxDB", "fa-solid fa-database"));
    }

    /// <summary>
    /// New sections start as V2.
    /// </summary>
    [DataMember] public InfluxDbVersion Version { get; set; } = InfluxDbVersion.V2;
    [DataMember] public string Address { get; set; }
    [DataMember] public string ObjectName { get; set; }
    [DataMember] public string Login { get; set; }
    [DataMember] public string Password { get; set; }
    [DataMember] public string Token { get; set; }
    [DataMember] public bool IsAuthorizationRequired { get; set; }
    [DataMember] public string Organization { get; set; }

    public ICommand OpenConfiguration { get; }

    public override string GetDescription() => "InfluxDB history";
}
