using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Skipper.Core.Configuration;
using Skipper.Core.Interfaces;

namespace Skipper.Configuration;

/// <summary>
/// The configuration.json file in the user's storage: one JSON object per section name.
/// </summary>
public class JsonConfiguration : IConfiguration
{
    public const string FileName = "configuration.json";

    /// <summary>
    /// Replace makes Populate swap in stored lists and objects rather than add to those the
    /// constructor created. Enums are stored as names.
    /// </summary>
    private static readonly JsonSerializer s_serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new StringEnumConverter() },
        ObjectCreationHandling = ObjectCreationHandling.Replace
    });

    private readonly ISystemServices _systemServices;
    private readonly List<ConfigurationSection> _sections = new();
    private JObject _root = new();

    public JsonConfiguration(ISystemServices systemServices)
    {
        _systemServices = systemServices;
    }

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate while GetSection adds.
    /// </summary>
    public IReadOnlyList<ConfigurationSection> Sections { get { lock (_sections) return _sections.ToArray(); } }

    /// <summary>
    /// Reads the file; a missing or empty file gives an empty configuration.
    /// </summary>
    public async Task Load()
    {
        var text = await _systemServices.LoadFileAsync(ObjectStorageLocation.User, FileName);
        _root = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }

    public T GetSection<T>() where T : ConfigurationSection, new()
    {
        lock (_sections)
        {
            // One cached instance per section type. It is built from the root on first request,
            // and a later Load does not refresh it.
            var section = _sections.OfType<T>().FirstOrDefault();
            if (section == null)
            {
                section = Build<T>();
                _sections.Add(section);
            }
            return section;
        }
    }

    /// <summary>
    /// A new section filled from the stored values, not kept in Sections.
    /// </summary>
    public T Build<T>() where T : ConfigurationSection, new()
    {
        var section = new T();
        if (_root[section.GetName()] is JObject stored)
        {
            using var reader = stored.CreateReader();
            s_serializer.Populate(reader, section);
        }
        return section;
    }

    public void Save(ConfigurationSection configuration)
    {
        // Replaces the whole stored section in memory only; nothing reaches the file until
        // SaveConfiguration.
        _root[configuration.GetName()] = JObject.FromObject(configuration, s_serializer);
    }

    public Task SaveConfiguration()
    {
        return _systemServices.StoreFileAsync(ObjectStorageLocation.User, FileName, _root.ToString());
    }
}
