/*
 * A plugin with a name and version, initialized with a service directory, that lists the services
 * it defines.
 */
using System;
using System.Collections.Generic;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface IPlugin
{
    string Name { get; }
    Version Version { get; }

    void Initialize(IServiceDirectory serviceProvider);

    IEnumerable<ServiceDefinition> GetServices();
}
