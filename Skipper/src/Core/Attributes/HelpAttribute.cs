using System;

namespace Skipper.Core.Attributes;

/// <summary>
/// Specify help for a property in ConfigurationSection.
/// </summary>
public class HelpAttribute(string help) : Attribute
{
    /// <summary>
    /// Help text for the property.
    /// </summary>
    public string Help { get; private set; } = help;
}
