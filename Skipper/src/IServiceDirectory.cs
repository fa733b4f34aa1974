/*
 * Looks up services by type, either as an object or generically, and registers service
 * definitions.
 */
using System;
using Skipper.Core.Models;

namespace Skipper;

public interface IServiceDirectory
{
    object GetService(Type serviceType);
    T GetService<T>();
    void RegisterService(ServiceDefinition svc);
}
