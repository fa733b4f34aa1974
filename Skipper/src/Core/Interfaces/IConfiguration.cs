/*
 * Access to configuration sections: the list, lookup by type, building one, and saving;
 * ConfigurationSection.Save calls Save for itself, then SaveConfiguration.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Skipper.Core.Configuration;

namespace Skipper.Core.Interfaces;

/// <summary>
/// Provides access to application configuration
/// </summary>
public interface IConfiguration
{
    IReadOnlyList<ConfigurationSection> Sections { get; }
    
    T GetSection<T>() where T : ConfigurationSection, new();

    T Build<T>() where T : ConfigurationSection, new();
    
    void Save(ConfigurationSection configuration);

    Task SaveConfiguration();
}
