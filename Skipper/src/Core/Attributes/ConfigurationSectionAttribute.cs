using System;

namespace Skipper.Core.Attributes;

/// <summary>
/// Defines section name under of which the configuration saved in configuration.json file
/// </summary>
public class ConfigurationSectionAttribute(string name) : Attribute
{
    /// <summary>
    /// The ConfigurationSection constructor throws when this attribute is absent.
    /// </summary>
    public string Name { get; } = name;
}
