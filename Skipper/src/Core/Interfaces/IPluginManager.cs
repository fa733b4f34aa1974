/*
 * Exposes the loaded plugins and an asynchronous Initialize.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Skipper.Core.Interfaces;

public interface IPluginManager
{
    IEnumerable<IPlugin> LoadedPlugins { get; }

    Task Initialize();
}
