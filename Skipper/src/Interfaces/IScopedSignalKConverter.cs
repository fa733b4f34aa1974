/*
 * A converter that can also build another ISignalKConverter from an argument string.
 */
namespace Skipper.Interfaces;

public interface IScopedSignalKConverter : ISignalKConverter
{
    ISignalKConverter Build(string argument);
}
