/*
 * Declares a single read-write Theme property.
 */
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces
{
    public interface IThemeManager
    {
        Theme Theme { get; set; }

    }
}
