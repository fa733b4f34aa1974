using System.Threading.Tasks;
using Skipper.Core.Interfaces;

namespace Skipper.Desktop.Services;

internal abstract class FileBasedDisplayControl : IDisplayControl
{
    public abstract string GetControlFilePath();

    public virtual Task<double> GetBrightness()
    {
        // Reports full brightness as an already completed task without reading the file.
        return Task.FromResult(1.0);
    }

    public abstract Task SetBrightness(double brightness);

    public bool IsPresent => System.IO.File.Exists(GetControlFilePath());

    public string DisplayName { get; protected set; } = "Generic File-Based Display";
}
