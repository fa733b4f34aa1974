using System;

namespace Skipper.Core.Models
{
    /// <summary>
    /// A service a plug-in provides: the type it is registered under and the instance.
    /// </summary>
    public record ServiceDefinition(Type ServiceType, object Service);
}
