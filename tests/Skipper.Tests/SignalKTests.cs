using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using Skipper.Configuration;
using Skipper.Connection.Model;
using Skipper.Connection.Services;
using Skipper.Converters;
using Skipper.Core;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Skipper.Models;
using Skipper.Models.Connection;
using Splat;
using static Skipper.Tests.ShellTests;

namespace Skipper.Tests;

public class SignalKTests
{
    /// <summary>
    /// The Signal K server tests/run.sh starts.
    /// </summary>
    internal static string ServerAddress => Environment.GetEnvironmentVariable("SIGNALK_ADDRESS")
        ?? throw new InvalidOperationException("SIGNALK_ADDRESS is not set: run the tests with tests/run.sh");

    /// <summary>
    /// Reuses a live connection; otherwise connects the way the settings page does, by setting the
    /// address and running SaveAndConnect.
    /// </summary>
    internal static async Task<SignalKService> ConnectFromSettings()
    {
        var service = (SignalKService)Locator.Current.GetService<ISignalKService>()!;
        if (!service.IsConnected)
        {
            var section = Locator.Current.GetService<IConfiguration>()!.GetSection<SignalKConfiguration>();
            section.ServerAddress = ServerAddress;
            section.SaveAndConnect.Execute(null);
            Assert.True(await service.WaitForConnectedState());
        }
        return service;
    }

    /// <summary>
    /// Minimal model binding one expression to TextBlock.Text.
    /// </summary>
    public class TextModel : SkipperControlModel<TextBlock>
    {
        public Expression<string> Text { get; set; }

        protected override void BindProperties(TextBlock obj, ControlDefaults defaults) =>
            SetPropertyOrBind(Text, obj, TextBlock.TextProperty, defaults);
    }

    [AvaloniaFact]
    public async Task BoundControlShowsTheServerValueInKnots()
    {
        var service = await ConnectFromSettings();
        var model = new TextModel();
        var control = new SkipperControl { Type = "text" };
        control.Properties["Text"] = "$Binding path=navigation.speedOverGround,unit=kn,format=0.00";
        model.LoadProperties(control);
        var text = (TextBlock)model.BuildControl(new ControlDefaults());
        // Building the control subscribes its path on the shared service.
        Assert.Contains("navigation.speedOverGround", service.SubscribedPaths);

        await Until(() => text.Text != null);
        // The value was formatted with the current culture, so it is parsed with the same one.
        var shown = double.Parse(text.Text!, CultureInfo.CurrentCulture);
        var sent = (await service.GetServerData("/signalk/v1/api/vessels/self/navigation/speedOverGround"))["value"]!.Value<double>();
        // 1 m/s is 1.943844 kn. The value can change between display and fetch, so 1 kn either way
        // is allowed; 5 m/s gives 9.72 kn, accepted from 8.72 to 10.72.
        Assert.InRange(shown, sent * 1.943844 - 1, sent * 1.943844 + 1);

        // Replacing the binding with a literal must stop updates. The 2.5 s wait gives a delta
        // from the old binding time to arrive, and the literal is also written back to the
        // control's properties.
        model.SetExpression("Text", "Anchored");
        model.BindProperties(text, new ControlDefaults());
        await Task.Delay(2500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Anchored", text.Text);
        Assert.Equal("Anchored", control.Properties["Text"].Value<string>());

        // Cleanup drops the path subscription, so later tests start with it unsubscribed.
        service.CleanupBindings();
        Assert.DoesNotContain("navigation.speedOverGround", service.SubscribedPaths);
    }

    public class NumberModel : SkipperControlModel<NumericUpDown>
    {
        public Expression<decimal?> Value { get; set; }
        public Expression<bool> Focusable { get; set; }

        protected override void BindProperties(NumericUpDown obj, ControlDefaults defaults)
        {
            SetPropertyOrBind(Value, obj, NumericUpDown.ValueProperty, defaults);
            SetPropertyOrBind(Focusable, obj, NumericUpDown.FocusableProperty, defaults);
        }
    }

    [AvaloniaFact]
    public void ControlModelSetsNullableLiteralsAndTheControlsOwnDefaults()
    {
        var model = new NumberModel();
        var control = new SkipperControl { Type = "number" };
        // The literal text is converted to the property's nullable decimal type.
        control.Properties["Value"] = "2.5";
        model.LoadProperties(control);
        var box = (NumericUpDown)model.BuildControl(new ControlDefaults());
        Assert.Equal(2.5m, box.Value);
        // No value: the default NumericUpDown gives Focusable, not the property's own.
        Assert.True(box.Focusable);

        // A required unit is proposed for a path the server has no meta data for.
        var check = new CheckRequiredBindingUnitsAttribute("Value", "kn").Check(
            new BindingChangedContext(new BindingInfo { Path = "navigation.no.such.path" }, [], null));
        Assert.True(check.IsActionAvailable);
        Assert.Contains("unit=kn", check.ProposedChanges.Single().Value);
    }

    [AvaloniaFact]
    public async Task PathInfoAndServerDataComeFromTheRestApi()
    {
        var service = await ConnectFromSettings();
        var info = service.GetPathInfo("navigation.speedOverGround");
        Assert.Equal("m/s", info.Units);
        Assert.StartsWith("Vessel speed over ground", info.Description);
        Assert.Contains("nmea0183-sample-data.II", info.Sources);
        // An unknown path gives null rather than throwing.
        Assert.Null(service.GetPathInfo("navigation.no.such.path"));
        // The zones bindable is cached per path.
        Assert.Same(service.GetZonesBindable("navigation.speedOverGround"), service.GetZonesBindable("navigation.speedOverGround"));
        // The URI adds a trailing slash after the address.
        Assert.Equal(new Uri("http://" + ServerAddress + "/").ToString(), service.GetServerUri());
        Assert.IsType<JArray>(await service.GetServerData("/skServer/plugins"));
        Assert.Equal(SignalKConnectionStatus.Connected, service.ConnectionStatus.Value);
    }

    /// <summary>
    /// Plain Fact: this talks to the server through the client only, without the UI dispatcher.
    /// </summary>
    [Fact]
    public async Task UnsubscribingEndsTheDeltasOfAPath()
    {
        using var client = new SignalKClient();
        int deltas = 0;
        // The handler may run off the test thread, so the count is updated with Interlocked.
        client.MessageReceived += m =>
        {
            if (m["updates"]?.Any(u => u["values"]?.Any(v => v["path"]?.Value<string>() == "navigation.courseOverGroundTrue") == true) == true)
                Interlocked.Increment(ref deltas);
        };
        await client.ConnectAsync(new Uri("http://" + ServerAddress));
        await client.SubscribeAsync(["navigation.courseOverGroundTrue"]);
        // Waits up to 10 s for the first delta.
        for (int i = 0; i < 100 && deltas == 0; i++)
            await Task.Delay(100);
        Assert.True(deltas > 0);

        // 500 ms lets deltas already in flight arrive; after that the count must not change for
        // 2.5 s.
        await client.UnsubscribeAllAsync();
        await Task.Delay(500);
        var after = deltas;
        await Task.Delay(2500);
        Assert.Equal(after, deltas);
    }

    private static object Convert(string unit, string? pathUnits, double input, FormatOptions? options = null) =>
        new UnitConverter().Convert(new ConvertContext { Input = input, Units = unit, Path = new SignalKPathInfo("p") { Units = pathUnits }, Options = options });

    [AvaloniaFact]
    public void UnitConversionRules()
    {
        // 1 m/s is 1.9438444924406 kn; compared to 9 decimal places.
        Assert.Equal(10 * 1.9438444924406, (double)Convert("kn", "m/s", 10), 9);
        // 293.15 K is 20 °C and 68 °F.
        Assert.Equal(20, (double)Convert("C", "K", 293.15), 9);
        Assert.Equal(68, (double)Convert("F", "K", 293.15), 9);
        Assert.Equal(180, (double)Convert("deg", "rad", Math.PI), 9);
        // No unit on the binding: the preferred one (knots); "default": none.
        Assert.Equal(1.9438444924406, (double)Convert(null!, "m/s", 1), 9);
        Assert.Equal(1.0, Convert("default", "m/s", 1));
        // Offset is added before multiplying, after the unit conversion.
        Assert.Equal((20 + 1) * 2.0, (double)Convert("C", "K", 293.15, new FormatOptions { Offset = 1, Multiply = 2 }), 9);
        // DontConvert returns the input unchanged.
        Assert.Equal(293.15, Convert("C", "K", 293.15, new FormatOptions { DontConvert = true }));
        // NumberFormat yields a string in the current culture: 293.65 K gives 20.5 °C.
        Assert.Equal(20.5.ToString("0.0", CultureInfo.CurrentCulture), Convert("C", "K", 293.65, new FormatOptions { NumberFormat = "0.0" }));
        // An unknown unit converts nothing; text passes unchanged.
        Assert.Equal(5.0, Convert("furlong", "m/s", 5));
        // A text input with no units comes back as a JValue holding the same string.
        Assert.Equal("abc", ((JValue)new UnitConverter().Convert(new ConvertContext { Input = "abc" })).Value);

        var units = Locator.Current.GetService<IUnitConversionService>()!;
        Assert.True(units.IsSignalKDefaultUnits("K"));
        Assert.False(units.IsSignalKDefaultUnits("C"));
        Assert.Equal("°C", units.GetPreferredUnits("K")!.Text);
        // There is no conversion between unrelated quantities, so the result is null.
        Assert.Null(units.GetConversion("m/s", "C"));
    }

    [AvaloniaFact]
    public void ConverterFactoryBuildsRegisteredAndUnitConverters()
    {
        var factory = new ConverterFactory();
        factory.Register<UpperConverter>();
        Assert.Equal("upper", factory.Converters.Single().Value);
        // Converters are looked up by their Name.
        Assert.IsType<UpperConverter>(factory.Build("a", "upper", null!, null!));
        // A null or unregistered converter name falls back to the unit converter.
        Assert.IsType<UnitConverter>(factory.Build("a", null!, "kn", null!));
        Assert.IsType<UnitConverter>(factory.Build("a", "missing", "kn", null!));
        Assert.Null(factory.GetConverterEditor("upper"));
    }

    private class UpperConverter : ISignalKConverter
    {
        public string Name => "upper";
        public string Description => "Upper case";
        public object Convert(ConvertContext context) => context.Input.ToString().ToUpperInvariant();
    }

    [AvaloniaFact]
    public void BindingTakesValuesOfItsPathAndSource()
    {
        var binding = new SKBinding<double>("environment.water.temperature", "gps", null!, "C", null!, new FormatOptions());
        var values = new List<object>();
        using var subscription = binding.Subscribe(new AnonymousObserver(values.Add));
        var meta = new SignalKPathInfo("environment.water.temperature") { Units = "K" };

        // A value from another source or for another key is ignored.
        binding.ValueChanged(new ConvertContext { Input = 290.15, Key = "environment.water.temperature", Source = "other", Path = meta });
        binding.ValueChanged(new ConvertContext { Input = 291.15, Key = "environment.depth", Source = "gps", Path = meta });
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(values);

        // 292.15 K in °C is 19.
        binding.ValueChanged(new ConvertContext { Input = 292.15, Key = "environment.water.temperature", Source = "gps", Path = meta });
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(19.0, (double)Assert.Single(values), 9);
        // Removes the binding from the shared service the other tests use.
        Locator.Current.GetService<ISignalKService>()!.Remove("environment.water.temperature", binding);
    }

    private class AnonymousObserver(Action<object> onNext) : IObserver<object>
    {
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(object value) => onNext(value);
    }
}
