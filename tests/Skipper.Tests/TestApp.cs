using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Skipper.Desktop;
using Skipper.Desktop.Services;

[assembly: AvaloniaTestApplication(typeof(Skipper.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Skipper.Tests;

/// <summary>
/// The program's App on the headless platform, with the program's services registered over a
/// temporary configuration folder.
/// </summary>
public static class TestApp
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("skipper-tests").FullName;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .UseReactiveUI()
        .AfterSetup(_ =>
        {
            Program.s_systemServices = new DesktopSystemServices(Folder);
            Task.Run(() => Program.RegisterServices(Program.s_systemServices)).GetAwaiter().GetResult();
        });
}
