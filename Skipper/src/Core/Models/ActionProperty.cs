/*
 * Wraps one property descriptor of an action definition for display in a settings editor. It
 * copies the descriptor's name and description when constructed and builds an editor control on
 * demand. The editor comes from the descriptor's own factory when it has one, otherwise from the
 * default factory of the IUI service.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Skipper.Core.Actions;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Core.Models
{
    public class ActionProperty
    {
        /// <summary>
        /// The descriptor and its owning definition are kept so that Content can pass both to
        /// whichever editor factory it uses.
        /// </summary>
        private PropertyDescriptor _property;
        private ActionDefinition _definition;

        public ActionProperty(PropertyDescriptor descriptor,ActionDefinition actionDefinition)
        {
            _property = descriptor;
            _definition = actionDefinition;
            Description = _property.Description;
            Name = _property.Name;

        }

        public string Description { get; set; }
        public string Name { get; set; }


        /// <summary>
        /// A new editor is built on every read, and the definition is passed as the settings object
        /// that the editor edits.
        /// </summary>
        public AvaloniaObject Content => _property.EditorFactory != null
            ? _property.EditorFactory(_property, _definition)
            : DefaultFactory(_property, _definition);

        public static Control DefaultFactory(PropertyDescriptor property,object settings)
        {
            // Splat's GetService returns null when no IUI is registered, so this line throws if
            // the service is missing.
            return Locator.Current.GetService<IUI>().DefaultSettingEditorFactory(property, settings);
        }
        
    }
}
