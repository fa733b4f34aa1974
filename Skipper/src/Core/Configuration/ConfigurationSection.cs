/*
 * Base for configuration sections, each tied to the name read from its
 * ConfigurationSectionAttribute at construction; a subclass without it fails with
 * InvalidDataException. Subclasses call DescribeProperty for their properties, which records a
 * descriptor by name and, when a settings group is given, adds a setting bound to this section to
 * that group. Save hands the section to the registered IConfiguration, then has the whole
 * configuration saved, and reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Skipper.Core.Attributes;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Skipper.ViewModels;
using Splat;

namespace Skipper.Core.Configuration;

public abstract class ConfigurationSection : ViewModelBase
{
    private readonly string _sectionName;

    private readonly Dictionary<string, PropertyDescriptor> _propertyDescriptions = new Dictionary<string, PropertyDescriptor>();

    public ConfigurationSection()
    {
        var name = GetType().GetCustomAttribute<ConfigurationSectionAttribute>()?.Name;
       
        if (name == null)
        {
            throw new InvalidDataException($"Class {GetType().Name} must declare ConfigurationSection attribute!");
        }

        _sectionName = name;
    }

    public abstract string GetDescription();

    public string GetName() => _sectionName;
    
    public PropertyDescriptor GetPropertyDescriptor(string name)
    {

        // An unknown name leaves p at its default, so null is returned.
        _propertyDescriptions.TryGetValue(name, out var p);
        return p;
    }

    protected void DescribeProperty(string name, string icon, string description, Func<PropertyDescriptor, object, Avalonia.Controls.Control>? editorFactory = null, System.Windows.Input.ICommand? clickCommand = null, SettingsGroup? group = null)
    {
        // The name must match a public property of the concrete type; otherwise ArgumentException
        // carrying the name is thrown.
        var propertyInfo = GetType().GetProperty(name) ?? throw new ArgumentException(name);
        
        var descriptor = new PropertyDescriptor
        {
            Name = name,
            Description = description,
            PropertyType = propertyInfo.PropertyType,
            EditorFactory = editorFactory,
            ClickCommand = clickCommand,
            Icon = icon,
            Group = group
        };
        
        // Describing the same name twice throws here, before the group is touched.
        _propertyDescriptions.Add(name, descriptor);

        if (group != null)
            group.Settings.Add(new SettingFromProperty(descriptor, this));
    }

    /// <summary>
    /// Returns a new collection, so callers don't see later descriptions.
    /// </summary>
    internal IEnumerable<PropertyDescriptor> GetPropertyDescriptors() => [.. _propertyDescriptions.Values];

    public virtual IEnumerable<SettingsGroup> GetSettingsGroups()
    {
        return SettingsGroup.Load(this);
    }
    
    public async Task<bool> Save()
    {
        try
        {
            var config = Locator.Current.GetService<IConfiguration>();
            
            // Order matters: this section is handed over before the whole configuration is saved.
            config.Save(this);
            
            await config.SaveConfiguration();

            return true;
        }
        catch (Exception e)
        {
            // Any exception from either step is logged with the class name and turns into a false
            // result.
            Locator.Current.GetService<ILog>().LogError($"Failed to store configuration section {GetType().Name}!", e);
        }

        return false;
    }
}
