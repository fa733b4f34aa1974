/*
 * Declares the storage locations and the interface through which core code reaches platform
 * facilities: files, service discovery, a browser, application exit, startup arguments, device
 * details, crash data, the log path and updates. File reads and writes are keyed by an
 * ObjectStorageLocation and a name, and reads come in both async and synchronous forms.
 */
using Avalonia.Controls;
using Skipper.Connection.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Skipper.Core.Interfaces
{
    public enum ObjectStorageLocation
    {
        User,
        UserSecure,
        Cache
    }
    public interface ISystemServices
    {
        Task<IReadOnlyList<LocalServiceEntry>> SearchServices(string serviceDefinition);
        Task<string> LoadFileAsync(ObjectStorageLocation location, string name);
        Task<IEnumerable<string>> GetFilesAsync(ObjectStorageLocation location);
        /// <summary>
        /// The synchronous counterpart of LoadFileAsync with the same arguments; it blocks the
        /// caller until the string is returned.
        /// </summary>
        string LoadFile(ObjectStorageLocation location, string name);
        Task StoreFileAsync(ObjectStorageLocation location, string name, string contents);
        Task ShowBrowser(string url);

        /// <summary>
        /// A separate property, so callers can query it before calling ExitApplication.
        /// </summary>
        bool CanExitApplication { get; }

        Task ExitApplication();

        Dictionary<string, string> StartupArguments { get; }

        void ProcessEvent(EventArguments eventInfo);

        void OnUIInitialized(Control control);

        string Platform { get; }

        string DeviceName { get; }

        Task<bool> AreCrashDataAvailable();
        Task<string> GetCrashData();

        string GetLogPath();

        bool IsUpdateCheckAvailable();
        /// <summary>
        /// Check the latest update.
        /// </summary>
        /// <returns>Return version of the latest release in case there is update available.
        /// Otherwise return null.</returns>
        Task<Version?> CheckForUpdate();
        /// <summary>
        /// Update to the latest version.
        /// </summary>
        Task StartUpdate();
    }
}
