using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using Newtonsoft.Json.Linq;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.InfluxDb;
using Skipper.InfluxDb.Configuration;
using Skipper.InfluxDb.Interfaces;
using Skipper.InfluxDb.ViewModel;
using Skipper.Interfaces;
using Splat;
using static Skipper.Tests.ShellTests;

namespace Skipper.Tests;

public class InfluxDbTests
{
    private const string Speed = "navigation.speedOverGround";
    private static readonly HttpClient s_http = new();
    private static string V1Address => Environment.GetEnvironmentVariable("INFLUXDB1_ADDRESS")!;
    private static string V2Address => Environment.GetEnvironmentVariable("INFLUXDB2_ADDRESS")!;
    private static string V2Token => Environment.GetEnvironmentVariable("INFLUXDB2_TOKEN")!;

    private static InfluxConfiguration Configure(InfluxDbVersion version, string address, string objectName, string? token = null)
    {
        var configuration = Locator.Current.GetService<IConfiguration>()!.GetSection<InfluxConfiguration>();
        configuration.Version = version;
        configuration.Address = address;
        configuration.ObjectName = objectName;
        configuration.Organization = "boat";
        configuration.Token = token;
        configuration.IsAuthorizationRequired = false;
        return configuration;
    }

    private static async Task WriteV1(string database, string lines)
    {
        (await s_http.PostAsync($"{V1Address}/query?q={Uri.EscapeDataString($"CREATE DATABASE \"{database}\"")}", null)).EnsureSuccessStatusCode();
        (await s_http.PostAsync($"{V1Address}/write?db={database}&precision=s", new StringContent(lines))).EnsureSuccessStatusCode();
    }

    private static string SpeedLines()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return $"{Speed} value=2 {now - 40}\n{Speed} value=2 {now - 35}\n{Speed} value=4 {now - 5}\n";
    }

    /// <summary>
    /// A data set of the path through the manager's provider, attached until its first update.
    /// </summary>
    private static async Task<HistoryData> ReadHistory(string binding)
    {
        var dataSet = new HistoryDataSet { Provider = "InfluxDB", Binding = binding, Interval = 600_000, SampleInterval = 1000, RefreshInterval = 1000 };
        var provider = Locator.Current.GetService<IHistoryDataSetsManager>()!.GetProvider(dataSet)!;
        var data = await provider.GetHistoryData();
        var updated = new TaskCompletionSource();
        data.Updated += (_, _) => updated.TrySetResult();
        provider.OnAttached();
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(20));
        provider.OnDetached();
        return data;
    }

    /// <summary>
    /// The points of SpeedLines, one per second window, converted from m/s to knots.
    /// </summary>
    private static void AssertSpeedInKnots(HistoryData data)
    {
        Assert.Equal(HistoryDataStatus.HasData, data.Status);
        Assert.Null(data.ErrorMessage);
        var knots = data.Points.Select(p => Math.Round(Convert.ToDouble(p.Value), 6));
        Assert.Equal(new[] { 2, 2, 4 }.Select(v => Math.Round(v * 1.9438444924406, 6)), knots);
    }

    [AvaloniaFact]
    public void PluginIsLoadedAndItsProviderRegistered()
    {
        Assert.Contains(Locator.Current.GetService<IPluginManager>()!.LoadedPlugins, p => p is InfluxDbPlugin);
        Assert.IsType<Skipper.InfluxDb.Services.InfluxDbService>(Locator.Current.GetService<IInfluxDbService>());
        var description = Locator.Current.GetService<IHistoryDataSetsManager>()!.GetHistoryProviders().Single(p => p.Name == "InfluxDB");
        Assert.Equal(typeof(InfluxDbHistoryProvider), description.ProviderType);
        Assert.Equal((30000, 5000, true, 120000), (description.MinimumInterval, description.DefaultSamplingInterval, description.ShowRefreshInterval, description.RefreshIntervalMaximum));
        Assert.Equal("InfluxDbHistoryProviderEditor", description.EditorFactory.Name);
        Assert.Null(Locator.Current.GetService<IHistoryDataSetsManager>()!.GetProvider(new HistoryDataSet { Provider = "InfluxDB", Binding = "no binding" }));
    }

    [AvaloniaFact]
    public async Task HistoryFromInfluxDb1()
    {
        await SignalKTests.ConnectFromSettings();
        await WriteV1("speed", SpeedLines());
        Configure(InfluxDbVersion.V1, V1Address, "speed");

        AssertSpeedInKnots(await ReadHistory($"$Binding path={Speed},unit=kn"));

        Assert.Equal(HistoryDataStatus.NoData, (await ReadHistory("$Binding path=environment.nothing")).Status);

        Configure(InfluxDbVersion.V1, "http://127.0.0.1:9", "speed");
        var refused = await ReadHistory($"$Binding path={Speed}");
        Assert.Equal(HistoryDataStatus.Error, refused.Status);
        Assert.Contains("refused", refused.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task HistoryFromTheInfluxDb2StandIn()
    {
        await SignalKTests.ConnectFromSettings();
        using (var client = new InfluxDBClient(V2Address, V2Token))
            await client.GetWriteApiAsync().WriteRecordAsync(SpeedLines().TrimEnd(), WritePrecision.S, "history", "boat");
        Configure(InfluxDbVersion.V2, V2Address, "history", V2Token);

        AssertSpeedInKnots(await ReadHistory($"$Binding path={Speed},unit=kn"));
        Assert.Equal(HistoryDataStatus.NoData, (await ReadHistory("$Binding path=environment.nothing")).Status);

        Configure(InfluxDbVersion.V2, V2Address, "history", "wrong-token");
        var refused = await ReadHistory($"$Binding path={Speed}");
        Assert.Equal(HistoryDataStatus.Error, refused.Status);
        Assert.Contains("unauthorized", refused.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task ValidationReportsAWrongAddress()
    {
        var service = Locator.Current.GetService<IInfluxDbService>()!;
        await WriteV1("validation", SpeedLines());
        Configure(InfluxDbVersion.V1, V1Address, "validation");
        Assert.True((await service.ValidateConnection()).IsSuccess);
        Configure(InfluxDbVersion.V1, V1Address, "no-such-database");
        Assert.Equal("database not found: no-such-database", (await service.ValidateConnection()).ErrorMessage);
        Configure(InfluxDbVersion.V1, "http://127.0.0.1:9", "validation");
        Assert.False((await service.ValidateConnection()).IsSuccess);
        Configure(InfluxDbVersion.V2, V2Address, "validation", V2Token);
        Assert.True((await service.ValidateConnection()).IsSuccess);
        Configure(InfluxDbVersion.V2, "http://127.0.0.1:9", "validation", V2Token);
        Assert.False((await service.ValidateConnection()).IsSuccess);
    }

    /// <summary>
    /// A Signal K service that answers GetServerData and GetServerUri only.
    /// </summary>
    public class PluginListSignalK : DispatchProxy
    {
        public JToken Plugins { get; set; } = new JArray();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            nameof(ISignalKService.GetServerData) => Task.FromResult(Plugins),
            nameof(ISignalKService.GetServerUri) => "http://192.0.2.7:3000/",
            _ => throw new NotSupportedException(targetMethod.Name)
        };
    }

    private static async Task<(Result Result, InfluxDbViewModel Model)> LoadFromSignalK(JArray? plugins)
    {
        var real = Locator.Current.GetService<ISignalKService>()!;
        if (plugins != null)
        {
            var fake = DispatchProxy.Create<ISignalKService, PluginListSignalK>();
            ((PluginListSignalK)(object)fake).Plugins = plugins;
            Locator.CurrentMutable.RegisterConstant(fake);
        }
        try
        {
            var model = new InfluxDbViewModel();
            return (await model.LoadInfluxFromSignalKAsync(), model);
        }
        finally
        {
            Locator.CurrentMutable.RegisterConstant(real);
        }
    }

    [AvaloniaFact]
    public async Task ConfigurationIsLoadedFromSignalKPlugins()
    {
        var (v1, model) = await LoadFromSignalK(JArray.Parse("""
            [{ "id": "signalk-to-influxdb2", "data": { "enabled": false, "configuration": { "influxes": [{ "url": "http://other:8086" }] } } },
             { "id": "signalk-to-influxdb", "data": { "enabled": true, "configuration": {
                 "protocol": "http", "host": "localhost", "port": 8087, "database": "boat", "username": "skipper", "password": "secret" } } }]
            """));
        Assert.True(v1.IsSuccess);
        Assert.Equal((true, false, "http://192.0.2.7:8087", "boat", "skipper", "secret", true),
            (model.ShowV1Tab, model.ShowV2Tab, model.Address, model.ObjectName, model.Login, model.Password, model.IsAuthorizationRequired));

        // A loopback address of the plug-in is the server's own.
        var (_, loopback) = await LoadFromSignalK(JArray.Parse("""[{ "id": "signalk-to-influxdb2", "data": { "enabled": true, "configuration": { "influxes": [{ "url": "http://127.0.0.1:8086" }] } } }]"""));
        Assert.Equal("http://192.0.2.7:8086/", loopback.Address);

        var (none, _) = await LoadFromSignalK(JArray.Parse("""[{ "id": "signalk-to-influxdb", "data": { "enabled": false, "configuration": { "host": "x" } } }, "odd"]"""));
        Assert.Equal("No InfluxDB configuration found in Signal K!", none.ErrorMessage);

        await SignalKTests.ConnectFromSettings();
        var (v2, fromServer) = await LoadFromSignalK(null);
        Assert.True(v2.IsSuccess, v2.ErrorMessage);
        Assert.Equal((false, true, "http://127.0.0.1:8086/", "signalk", "boat", "plugin-token"),
            (fromServer.ShowV1Tab, fromServer.ShowV2Tab, fromServer.Address, fromServer.ObjectName, fromServer.Organization, fromServer.Token));
    }

    [AvaloniaFact]
    public async Task ConfigurationModalSavesAndValidates()
    {
        var view = ShowMainView();
        await WriteV1("settings", SpeedLines());
        var section = Configure(InfluxDbVersion.V1, "http://127.0.0.1:9", "settings");
        var entry = section.GetSettingsGroups().Single().Settings.Single();
        Assert.Equal("InfluxDB configuration", entry.Description);
        entry.ClickCommand!.Execute(null);
        await Until(() => view.Modals.Children.Count == 1);
        var modal = (InfluxDbConfigurationModal)((Border)view.Modals.Children[0]).Child!;
        Assert.Equal(("http://127.0.0.1:9", "settings", true), (modal.Model.Address, modal.Model.ObjectName, modal.Model.ShowV1Tab));

        modal.Model.SaveCommand.Execute(null);
        await Until(() => view.Modals.Children.Count == 2);
        var error = ((Border)view.Modals.Children[1]).Child!;
        Assert.Contains(error.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Unable to validate InfluxDB settings.");
        Locator.Current.GetService<IUI>()!.InvokeAction(Skipper.Core.Enums.AppAction.OpenHome);
        await Until(() => view.Modals.Children.Count == 0);

        entry.ClickCommand!.Execute(null);
        await Until(() => view.Modals.Children.Count == 1);
        modal = (InfluxDbConfigurationModal)((Border)view.Modals.Children[0]).Child!;
        modal.Model.Address = V1Address;
        modal.Model.SaveCommand.Execute(null);
        await Until(() => view.Modals.Children.Count == 0);
        await Task.Delay(200);
        var stored = JObject.Parse(await System.IO.File.ReadAllTextAsync(Path.Combine(TestApp.Folder, "configuration.json")));
        Assert.Equal(V1Address, stored["InfluxDB"]!["Address"]!.Value<string>());
        Assert.Equal("V1", stored["InfluxDB"]!["Version"]!.Value<string>());
    }
}
