using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Core.Configuration;

/// <summary>
/// A titled group of settings on the settings screen.
/// </summary>
public class SettingsGroup(string title, string? icon = null)
{
    public string Title { get; } = title;
    public string? Icon { get; } = icon;
    public ObservableCollection<SettingFromProperty> Settings { get; } = new();

    /// <summary>
    /// The groups of the section's described properties, in the order they were first described.
    /// </summary>
    public static IEnumerable<SettingsGroup> Load(ConfigurationSection section) =>
        section.GetPropertyDescriptors().Where(d => d.Group != null).Select(d => d.Group!).Distinct().ToList();
}

/// <summary>
/// One setting: a described property of a section with its editor, or an entry with a command.
/// </summary>
public class SettingFromProperty(PropertyDescriptor descriptor, ConfigurationSection section)
{
    public PropertyDescriptor Descriptor { get; } = descriptor;
    public ConfigurationSection Section { get; } = section;
    public string Description => Descriptor.Description;
    public string Icon => Descriptor.Icon;
    public ICommand? ClickCommand => Descriptor.ClickCommand;

    /// <summary>
    /// Builds a new editor bound to the section's property on every read; null for an entry with a
    /// command.
    /// </summary>
    public Control? Editor => ClickCommand != null ? null : Descriptor.EditorFactory != null
        ? Descriptor.EditorFactory(Descriptor, Section)
        : Locator.Current.GetService<IUI>()!.DefaultSettingEditorFactory(Descriptor, Section);
}
