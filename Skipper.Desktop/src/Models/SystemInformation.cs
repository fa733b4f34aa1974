/*
 * Collects a snapshot of the host machine for display: host name, runtime identifier with a
 * bitness suffix, OS description, ready drives, network interfaces and memory. The constructor
 * fills OperatingSystem before calling Refresh, because Refresh writes to OperatingSystem.System
 * and would otherwise hit a null reference. Refresh rebuilds Disks and NetworkInterfaces, replaces
 * Memory through RefreshMemory, and on Linux adds a set of shell commands once. RefreshCommand
 * reruns Refresh, and every size is shown as a string in GB with one decimal.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Skipper.Desktop.Actions;
using Skipper.ViewModels;
using ReactiveUI;

namespace Skipper.Desktop.Models;

public class SystemInformation : ViewModelBase
{
    private OSInformation _OperatingSystem;

    private MemoryInformation _Memory = new();

    public OSInformation OperatingSystem
    {
        get => _OperatingSystem;
        // Raises a change notification only when the whole object is replaced; OSInformation
        // itself sends none, so changing its members later goes unannounced.
        set
        {
            _OperatingSystem = value;
            OnPropertyChanged(nameof(OperatingSystem));
        }
    }
    public MemoryInformation Memory
    {
        get => _Memory;
        set
        {
            _Memory = value;
            OnPropertyChanged(nameof(Memory));
        }
    }
    public ICommand RefreshCommand { get; }

    public ObservableCollection<OSCommand> Commands { get; } = [];

    public ObservableCollection<DiskInformation> Disks { get; } = [];
    public ObservableCollection<NetworkInterfaceInformation> NetworkInterfaces { get; } = [];

    public SystemInformation()
    {
        _OperatingSystem = new OSInformation
        {
            Name = Dns.GetHostName(),
            System = RuntimeInformation.RuntimeIdentifier,
            Version = RuntimeInformation.OSDescription
        };

        Refresh();

        // Created after the first refresh; each execution reruns the whole of Refresh.
        RefreshCommand = ReactiveCommand.Create(Refresh);
    }

    private void Refresh()
    {
        // Clearing first keeps repeated refreshes from piling up duplicate entries.
        Disks.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // The size of a drive that isn't ready can't be read, so such drives are left out
            // instead of being listed empty.
            if (drive.IsReady)
            {
                // Bytes are divided by 1024 three times, so 536870912000 bytes becomes "500.0 GB".
                Disks.Add(new DiskInformation()
                {
                    Name = drive.Name,
                    TotalSize = $"{drive.TotalSize / 1024.0 / 1024.0 / 1024.0:0.0} GB",
                    FreeSpace = $"{drive.TotalFreeSpace / 1024.0 / 1024.0 / 1024.0:0.0} GB"
                });
            }
        }

        NetworkInterfaces.Clear();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            var props = ni.GetIPProperties();
            // Only the first IPv4 address and the first IPv4 gateway are used, so an interface
            // with only IPv6 shows "N/A" in those fields.
            var ipv4 = props.UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork);
            var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);

            NetworkInterfaces.Add(new NetworkInterfaceInformation()
            {
                Name = ni.Name,
                IPAddress = ipv4?.Address.ToString() ?? "N/A",
                SubnetMask = ipv4?.IPv4Mask.ToString() ?? "N/A",
                DefaultGateway = gateway?.Address.ToString() ?? "N/A",
                Kind = ni.NetworkInterfaceType.ToString(),
                Status = ni.OperationalStatus.ToString()
            });
        }

        RefreshMemory();

        // Add some suffixes of bitness
        OperatingSystem.System = RuntimeInformation.RuntimeIdentifier;
        // System is reset from RuntimeIdentifier just above, so repeated refreshes don't stack
        // suffixes; any architecture not listed keeps the bare identifier.
        switch (RuntimeInformation.OSArchitecture)
        {
            case Architecture.X64:
                OperatingSystem.System += " (64-bit)";
                break;
            case Architecture.X86:
                OperatingSystem.System += " (32-bit)";
                break;
            case Architecture.Arm64:
                OperatingSystem.System += " (ARM64)";
                break;
            case Architecture.Arm:
                OperatingSystem.System += " (ARM)";
                break;
        }

        // Add some common Linux commands
        if (Commands.Count == 0 && OperatingSystem.System.Contains("linux"))
        {
            // The Count check adds these only on the first refresh, and Contains is
            // case-sensitive, so it matches lowercase "linux" as in "linux-x64".
            Commands.Add(new OSCommand()
            {
                Name = "Print boot messages",
                Icon = "fa-solid fa-terminal",
                ExecuteCommand = ReactiveCommand.Create(async () => await RunCommandWithOutput("dmesg", null))
            });
            Commands.Add(new OSCommand()
            {
                Name = "Wireless configuration",
                Icon = "fa-solid fa-wifi",
                ExecuteCommand = ReactiveCommand.Create(async () => await RunCommandWithOutput("iwconfig", null))
            });
            Commands.Add(new OSCommand()
            {
                Name = "Print journal",
                Icon = "fa-solid fa-terminal",
                ExecuteCommand = ReactiveCommand.Create(async () => await RunCommandWithOutput("journalctl", "-f -n 100"))
            });
            Commands.Add(new OSCommand()
            {
                Name = "List USB devices",
                Icon = "fa-solid fa-usb",
                ExecuteCommand = ReactiveCommand.Create(async () => await RunCommandWithOutput("lsusb", null))
            });
        }
    }

    /// <summary>
    /// Commands with no arguments pass null for arguments.
    /// </summary>
    private async Task RunCommandWithOutput(string command, string? arguments)
    {
        await ShellAction.RunShellAction(command, arguments, true);
    }

    /// <summary>
    /// On Linux it reads MemTotal, MemAvailable and MemFree from /proc/meminfo, then falls back as
    /// needed. For example, "MemTotal: 8388608 kB" gives 8589934592 bytes, shown as "8.0 GB".
    /// </summary>
    private void RefreshMemory()
    {
        long totalBytes = 0;
        long availableBytes = 0;
        long freeBytes = 0;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists("/proc/meminfo"))
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith("MemTotal:"))
                {
                    totalBytes = ParseMemInfoKbLine(line);
                }
                else if (line.StartsWith("MemAvailable:"))
                {
                    availableBytes = ParseMemInfoKbLine(line);
                }
                else if (line.StartsWith("MemFree:"))
                {
                    freeBytes = ParseMemInfoKbLine(line);
                }
            }
        }

        // With no usable total, GC figures stand in: the total is TotalAvailableMemoryBytes, and
        // available is that total minus this process's managed heap, clamped at zero. Used then
        // equals the heap size, and free is set to match available.
        if (totalBytes <= 0)
        {
            var gcInfo = GC.GetGCMemoryInfo();
            totalBytes = gcInfo.TotalAvailableMemoryBytes > 0 ? gcInfo.TotalAvailableMemoryBytes : 0;
            var usedBytes = GC.GetTotalMemory(forceFullCollection: false);
            availableBytes = totalBytes > 0 ? Math.Max(totalBytes - usedBytes, 0) : 0;
            freeBytes = availableBytes;
        }
        else if (availableBytes <= 0)
        {
            // When MemAvailable was missing or wouldn't parse, MemFree stands in for it.
            availableBytes = freeBytes;
        }

        // Used is total minus available, clamped at zero; 8589934592 total and 6442450944
        // available give 2147483648, shown as "2.0 GB".
        var usedResult = totalBytes > 0 && availableBytes >= 0
            ? Math.Max(totalBytes - availableBytes, 0)
            : 0;

        Memory = new MemoryInformation()
        {
            Total = FormatBytes(totalBytes),
            Available = FormatBytes(availableBytes),
            Free = FormatBytes(freeBytes),
            Used = FormatBytes(usedResult)
        };
    }

    /// <summary>
    /// Splits on spaces and drops empty entries, so "MemTotal:    8388608 kB" becomes ["MemTotal:",
    /// "8388608", "kB"]. The second token is taken as kB and multiplied by 1024. It returns 0 for a
    /// short or non-numeric line, and callers treat 0 as missing.
    /// </summary>
    private static long ParseMemInfoKbLine(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return 0;
        }

        if (!long.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var valueKb))
        {
            return 0;
        }

        return valueKb * 1024L;
    }

    private static string FormatBytes(long bytes)
    {
        // A zero or negative count prints "N/A", so a missing value and a real zero look the same.
        if (bytes <= 0)
        {
            return "N/A";
        }

        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.0} GB";
    }
}

public class OSInformation
{
    public required string Name { get; set; }
    public required string System { get; set; }
    public required string Version { get; set; }
}

public class MemoryInformation
{
    /// <summary>
    /// These defaults match the "N/A" placeholder that FormatBytes returns for missing values.
    /// </summary>
    public string Total { get; set; } = "N/A";
    public string Available { get; set; } = "N/A";
    public string Free { get; set; } = "N/A";
    public string Used { get; set; } = "N/A";
}

public class OSCommand
{
    public required ICommand ExecuteCommand { get; set; }
    public required string Name { get; set; }
    public required string Icon { get; set; }
}

public class DiskInformation
{
    public required string Name { get; set; }
    public required string TotalSize { get; set; }
    public required string FreeSpace { get; set; }
}

public class NetworkInterfaceInformation
{
    public required string Name { get; set; }
    public required string IPAddress { get; set; }
    public required string SubnetMask { get; set; }
    public required string DefaultGateway { get; set; }
    public required string Kind { get; set; }
    public required string Status { get; set; }
}
