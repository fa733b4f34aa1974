using System;
using System.Windows.Input;
using Avalonia.Controls;
using Skipper.Core.Configuration;

namespace Skipper.Core.Models
{
    /// <summary>
    /// Describes one editable property of a settings section or an action definition.
    /// </summary>
    public class PropertyDescriptor
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public Type PropertyType { get; set; }
        /// <summary>
        /// Builds the editor from the descriptor and the object holding the property; null means
        /// IUI.DefaultSettingEditorFactory.
        /// </summary>
        public Func<PropertyDescriptor, object, Control>? EditorFactory { get; set; }
        /// <summary>
        /// When set, the setting is an entry that runs this command instead of an editor.
        /// </summary>
        public ICommand? ClickCommand { get; set; }
        public SettingsGroup? Group { get; set; }
        public bool CausesReload { get; set; }
    }
}
