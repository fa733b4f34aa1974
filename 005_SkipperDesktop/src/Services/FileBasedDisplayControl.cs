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

    public string DisplayName { get; protected set; } = "Generic File-Based Display";
}
