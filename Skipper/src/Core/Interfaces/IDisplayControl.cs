/*
 * A named display whose brightness is read and set asynchronously as a double.
 */
using System.Threading.Tasks;

namespace Skipper.Core.Interfaces;

public interface IDisplayControl
{
    string DisplayName { get; }
    Task<double> GetBrightness();
    Task SetBrightness(double brightness);
}
