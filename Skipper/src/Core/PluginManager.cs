using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Skipper.Core.Attributes;
using Skipper.Core.Interfaces;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Core;

/// <summary>
/// Loads the assemblies beside the program that carry PluginTypesAttribute, creates their plug-ins,
/// initializes them and registers the services they provide.
/// </summary>
public class PluginManager(IServiceDirectory serviceDirectory, string? directory = null) : IPluginManager
{
    private readonly List<IPlugin> _plugins = new();

    public IEnumerable<IPlugin> LoadedPlugins => _plugins;

    public Task Initialize()
    {
        var log = Locator.Current.GetService<ILog>();
        // Only the top directory is searched. HasPluginTypes runs before loading, so the other
        // DLLs there are never loaded into the process.
        foreach (var file in Directory.EnumerateFiles(directory ?? AppContext.BaseDirectory, "*.dll").Where(HasPluginTypes))
        {
            try
            {
                // LoadFromAssemblyPath accepts only an absolute path.
                var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
                foreach (var type in assembly.GetCustomAttributes<PluginTypesAttribute>().SelectMany(a => a.Types))
                {
                    // Each listed type needs a public parameterless constructor and must implement
                    // IPlugin, or the cast throws.
                    var plugin = (IPlugin)Activator.CreateInstance(type)!;
                    // Initialize runs before GetServices. The plug-in is listed only after all of
                    // its services are registered.
                    plugin.Initialize(serviceDirectory);
                    foreach (var service in plugin.GetServices())
                        serviceDirectory.RegisterService(service);
                    _plugins.Add(plugin);
                    log?.LogInformation($"Loaded plug-in {plugin.Name} {plugin.Version}");
                }
            }
            catch (Exception ex)
            {
                // A failure skips the remaining types of this file, but plug-ins and services of
                // the file added before it stay. The next file is still tried.
                log?.LogError($"Unable to load plug-ins of {file}", ex);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the assembly's attributes from its metadata, without loading it.
    /// </summary>
    private static bool HasPluginTypes(string file)
    {
        try
        {
            // Disposing the reader also closes the file stream.
            using var pe = new PEReader(File.OpenRead(file));
            if (!pe.HasMetadata)
                return false;
            var reader = pe.GetMetadataReader();
            if (!reader.IsAssembly)
                return false;
            // Compares only the attribute's type name, not its namespace. Only constructors
            // referenced from another assembly count, so an attribute type defined in the file
            // itself is not matched.
            return reader.GetAssemblyDefinition().GetCustomAttributes().Select(h => reader.GetCustomAttribute(h).Constructor)
                .Where(c => c.Kind == HandleKind.MemberReference)
                .Select(c => reader.GetMemberReference((MemberReferenceHandle)c).Parent)
                .Any(p => p.Kind == HandleKind.TypeReference && reader.GetString(reader.GetTypeReference((TypeReferenceHandle)p).Name) == nameof(PluginTypesAttribute));
        }
        catch (BadImageFormatException)
        {
            // Only a bad image counts as no plug-in. Other errors, such as IO failures, reach the
            // caller of Initialize.
            return false;
        }
    }
}
