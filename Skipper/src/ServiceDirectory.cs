using System;
using Skipper.Core.Models;
using Splat;

namespace Skipper;

/// <summary>
/// The service registry handed to plug-ins, over Splat's Locator.
/// </summary>
public class ServiceDirectory : IServiceDirectory
{
    public object GetService(Type serviceType) => Locator.Current.GetService(serviceType);

    public T GetService<T>() => Locator.Current.GetService<T>();

    public void RegisterService(ServiceDefinition svc) => Locator.CurrentMutable.RegisterConstant(svc.Service, svc.ServiceType);
}
