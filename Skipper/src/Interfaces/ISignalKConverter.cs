/*
 * A converter with a name, a description and Convert, which maps a ConvertContext to an object.
 */
using Newtonsoft.Json.Linq;

namespace Skipper.Interfaces;

public interface ISignalKConverter
{
    string Name { get; }
    string Description { get; }
    object Convert(ConvertContext context);
}
