using Avalonia;
using Avalonia.ReactiveUI;
using Skipper.Configuration;
using Skipper.Converters;
using Skipper.Core;
using Skipper.Core.Interfaces;
using Skipper.DataModels;
using Skipper.Desktop.Configuration;
using Skipper.Desktop.Services;
using Skipper.Interfaces;
using Skipper.Models.Connection;
using Skipper.Views;
using Splat;

namespace Skipper.Desktop;

internal static class Program
{
    internal static DesktopSystemServices? s_systemServices;

    [STAThread]
    public static void Main(string[] args)
    {
        s_systemServices = new DesktopSystemServices(DesktopSystemServices.DefaultFolder);
        // After the setup, so that the commands the services make observe the UI thread.
        BuildAvaloniaApp()
            .AfterSetup(_ => Task.Run(() => RegisterServices(s_systemServices)).GetAwaiter().GetResult())
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();

    /// <summary>
    /// Registers the services in Splat's Locator, loads configuration.json and the plug-ins, and
    /// connects to the Signal K server when its address is configured.
    /// </summary>
    internal static async Task RegisterServices(DesktopSystemServices systemServices)
    {
        var services = Locator.CurrentMutable;
        Directory.CreateDirectory(systemServices.Folder);
        var log = new Log(systemServices.GetLogPath());
        log.EnableConsole();
        services.RegisterConstant<ILog>(log);
        services.RegisterConstant<ISystemServices>(systemServices);
        services.RegisterConstant<IDesktopSystemServices>(systemServices);

        var configuration = new JsonConfiguration(systemServices);
        await configuration.Load();
        services.RegisterConstant<IConfiguration>(configuration);
        services.RegisterConstant<IUI>(new UI());
        services.RegisterConstant<IUnitConversionService>(new UnitConversionService());
        services.RegisterConstant<IConverterFactory>(new ConverterFactory());
        services.RegisterConstant<IHistoryDataSetsManager>(new HistoryDataSetsManager());
        var signalK = new SignalKService();
        services.RegisterConstant<ISignalKService>(signalK);
        var directory = new ServiceDirectory();
        services.RegisterConstant<IServiceDirectory>(directory);

        var raspberryPi = new RaspberryPiDisplayControlService();
        var obpMap4 = new OBPMap4DisplayControlService();
        if (raspberryPi.IsPresent)
            services.RegisterConstant<IDisplayControl>(raspberryPi);
        else if (obpMap4.IsPresent)
            services.RegisterConstant<IDisplayControl>(obpMap4);

        var signalKConfiguration = configuration.GetSection<SignalKConfiguration>();
        configuration.GetSection<DesktopConfiguration>();

        var plugins = new PluginManager(directory);
        services.RegisterConstant<IPluginManager>(plugins);
        await plugins.Initialize();

        if (!string.IsNullOrWhiteSpace(signalKConfiguration.ServerAddress))
        {
            signalK.UpdateServerAddress(signalKConfiguration.ServerAddress, false, false);
            signalK.Connect();
        }
    }
}
