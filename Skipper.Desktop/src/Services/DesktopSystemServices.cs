using Avalonia.Controls;
using Skipper.Core.Interfaces;
using Skipper.Desktop.Configuration;
using Splat;

namespace Skipper.Desktop.Services;

/// <summary>
/// The desktop's system services: files in the user's configuration folder.
/// </summary>
internal class DesktopSystemServices(string folder) : IDesktopSystemServices
{
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Skipper");

    public string Folder => folder;

    public string Platform => "Desktop";

    public string DeviceName => Environment.MachineName;

    public DesktopConfiguration GetConfiguration() => Locator.Current.GetService<IConfiguration>()!.GetSection<DesktopConfiguration>();

    public string GetLogPath() => Path.Combine(folder, "skipper.log");

    private string PathOf(ObjectStorageLocation location, string name) => location switch
    {
        ObjectStorageLocation.UserSecure => Path.Combine(folder, "secure", name),
        ObjectStorageLocation.Cache => Path.Combine(folder, "cache", name),
        _ => Path.Combine(folder, name)
    };

    /// <summary>
    /// Null when the file does not exist.
    /// </summary>
    public async Task<string> LoadFileAsync(ObjectStorageLocation location, string name)
    {
        var path = PathOf(location, name);
        return File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
    }

    public async Task StoreFileAsync(ObjectStorageLocation location, string name, string contents)
    {
        var path = PathOf(location, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, contents ?? "");
    }

    public Task<IReadOnlyList<LocalServiceEntry>> SearchServices(string serviceDefinition) => throw new NotSupportedException(nameof(SearchServices));
    public Task<IEnumerable<string>> GetFilesAsync(ObjectStorageLocation location) => throw new NotSupportedException(nameof(GetFilesAsync));
    public string LoadFile(ObjectStorageLocation location, string name) => throw new NotSupportedException(nameof(LoadFile));
    public Task ShowBrowser(string url) => throw new NotSupportedException(nameof(ShowBrowser));
    public bool CanExitApplication => throw new NotSupportedException(nameof(CanExitApplication));
    public Task ExitApplication() => throw new NotSupportedException(nameof(ExitApplication));
    public Dictionary<string, string> StartupArguments => throw new NotSupportedException(nameof(StartupArguments));
    public void ProcessEvent(EventArguments eventInfo) => throw new NotSupportedException(nameof(ProcessEvent));
    public void OnUIInitialized(Control control) => throw new NotSupportedException(nameof(OnUIInitialized));
    public Task<bool> AreCrashDataAvailable() => throw new NotSupportedException(nameof(AreCrashDataAvailable));
    public Task<string> GetCrashData() => throw new NotSupportedException(nameof(GetCrashData));
    public bool IsUpdateCheckAvailable() => throw new NotSupportedException(nameof(IsUpdateCheckAvailable));
    public Task<Version?> CheckForUpdate() => throw new NotSupportedException(nameof(CheckForUpdate));
    public Task StartUpdate() => throw new NotSupportedException(nameof(StartUpdate));
    public bool UpdateWindowLocation(Window mainWindow) => throw new NotSupportedException(nameof(UpdateWindowLocation));
}
