using System;
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Data;

namespace Skipper.Core.Models
{
    /// <summary>
    /// Builds the editor control of a control model property.
    /// </summary>
    public abstract class EditorFactory
    {
        private static readonly ConcurrentDictionary<Type, EditorFactory> s_factories = new();

        /// <summary>
        /// Sets the editor used for properties of type T that name none of their own.
        /// </summary>
        public static void Register<T>(EditorFactory factory) => s_factories[typeof(T)] = factory;

        public static EditorFactory? Get(Type valueType) => s_factories.TryGetValue(valueType, out var f) ? f : null;

        public abstract Control Build(ControlPropertyInfo propertyInfo);
    }

    public class EditorFactory<T> : EditorFactory
    {
        private readonly Func<ControlPropertyInfo, Control> _builder;

        public EditorFactory(Func<ControlPropertyInfo, Control> builder)
        {
            _builder = builder;
        }

        public override Control Build(ControlPropertyInfo propertyInfo) => _builder(propertyInfo);
    }

    /// <summary>
    /// A list of the enum's names, bound to the property's text value.
    /// </summary>
    public class EnumEditorFactory<T> : EditorFactory<T> where T : struct, Enum
    {
        public EnumEditorFactory() : base(p => new ComboBox
        {
            DataContext = p,
            ItemsSource = Enum.GetNames<T>(),
            [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(ControlPropertyInfo.Value)) { Mode = BindingMode.TwoWay }
        })
        {
        }
    }
}
