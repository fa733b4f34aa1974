/*
 * Describes a configured control as a type name, child controls and a JSON property bag, and
 * applies a view model's Expression-typed properties to an Avalonia control. LoadProperties fills
 * each Expression from the bag and caches per-model-type defaults taken from
 * DefaultValueAttribute. SetPropertyOrBind then resolves a value from the expression, the supplied
 * ControlDefaults or that cache, and applies it as a data binding, a dynamic resource or a
 * converted literal. Every binding made is recorded per control and per Avalonia property, so a
 * new value for a property ends the old binding and ClearBindings can end all of them.
 * SetExpression writes a changed value back into both the Expression and the bag.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Skipper.Configuration;
using Skipper.Converters;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using Skipper.DataModels;
using Skipper.Interfaces;
using Skipper.Models;
using Skipper.ViewModels;

namespace Skipper.Core.Content;

public static class SkipperControlExts
{
    /// <summary>
    /// Returns the Avalonia control's DataContext as T. A non-Control argument, or a DataContext of
    /// another type, yields null.
    /// </summary>
    public static T GetModel<T>(this ISkipperControl skipperControl)
        where T : SkipperControlModel
    {
        return skipperControl is Control control ? control.DataContext as T : default(T);
    }
}

public class SkipperControl
{
    public string Type { get; set; }

    /// <summary>
    /// Returns defaultValue when the bag is null or has no entry for the name; otherwise the stored
    /// JToken is converted to T by Newtonsoft's ToObject.
    /// </summary>
    public T GetProperty<T>(string propertyName, T defaultValue = default)
    {
        if (Properties?.TryGetValue(propertyName, out var value) ?? false)
        {
            return value.ToObject<T>();
        }

        return defaultValue;
    }

    public List<SkipperControl> Controls { get; set; }

    /// <summary>
    /// Adds or overwrites the entry: TryAdd fails only when the name already exists, and the
    /// indexer then replaces it. Unlike GetProperty, this expects Properties to be non-null.
    /// </summary>
    internal void SetProperty(string name, JToken value)
    {
        if(!this.Properties.TryAdd(name, value))
            this.Properties[name] = value;
    }

    public Dictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
}

public abstract class SkipperControlModel : ViewModelBase
{
    /// <summary>
    /// Record of the live bindings on one Avalonia control, keyed by the bound property. Each value
    /// ends its binding when disposed.
    /// </summary>
    private class ControlBindings
    {
        /// <summary>
        /// Keeps the SKBinding next to the disposable returned by Control.Bind, so the entry can
        /// sit in Bindings and still end the binding on Dispose.
        /// </summary>
        public sealed class BindingSource : IDisposable
        {
            private IDisposable _bindingTerminator;

            public SKBinding Binding { get; set; }

            public BindingSource(SKBinding binding, IDisposable bindingTerminator)
            {
                Binding = binding;
                _bindingTerminator = bindingTerminator;
            }

            public void Dispose()
            {
                Binding = null;
                _bindingTerminator.Dispose();
            }
        }

        public Control Control { get; set; }

        /// <summary>
        /// Ending and removing the old entry lets callers Add a new one for the same property
        /// without Dictionary.Add throwing on a duplicate key.
        /// </summary>
        internal void ClearPropertyBindings(AvaloniaProperty property)
        {
            if (Bindings.TryGetValue(property, out var terminator))
            {
                terminator.Dispose();
                Bindings.Remove(property);
            }
        }

        public Dictionary<AvaloniaProperty, IDisposable> Bindings { get; set; } = new Dictionary<AvaloniaProperty, IDisposable>();
    }

    /// <summary>
    /// Shared by all instances. For each concrete model type it maps property name to the
    /// DefaultValueAttribute value as a string, and LoadProperties fills it once per type.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, string>> s_defaultValues = new Dictionary<Type, Dictionary<string, string>>();

    /// <summary>
    /// Weak, so the model does not keep the described control alive. Control returns null before
    /// LoadProperties has run and after the target is collected.
    /// </summary>
    private WeakReference<SkipperControl> _control;
    /// <summary>
    /// Avalonia controls this model has bound, each with its per-property binding terminators.
    /// </summary>
    private Dictionary<Control, ControlBindings> _bindings = new Dictionary<Control, ControlBindings>();

    public Type ControlType { get; protected set; }

    public SkipperControl Control
    {
        get
        {
            if (_control != null && _control.TryGetTarget(out var control))
            {
                return control;
            }

            return null;
        }
    }

    /// <summary>
    /// Null once the described control is gone, or before LoadProperties has run.
    /// </summary>
    public virtual string DisplayName => Control?.Type;

    public abstract Control BuildControl(ControlDefaults defaults);

    public abstract void BindProperties(Control obj, ControlDefaults defaults);

    protected SkipperControlModel()
    { }

    internal SkipperControlModel(Type controlType)
    {
        ControlType = controlType;
    }

    /// <summary>
    /// Values are resolved in this order: the expression's own text, then defaults.DefaultValues
    /// under the expression name, then the type's DefaultValueAttribute cache. That cache is empty
    /// for a type until LoadProperties has run for it.
    /// </summary>
    public void SetPropertyOrBind<T>(Expression<T> expr, Control control, AvaloniaProperty property, ControlDefaults defaults, bool alwaysClearValue = false)
    {
        var value = expr?.Value;

        if (string.IsNullOrEmpty(value))
        {
            if (defaults?.DefaultValues.TryGetValue(expr.Name, out string defaultValue) == true)
            {
                value = defaultValue;
            }
            else
            {
                if (s_defaultValues.TryGetValue(this.GetType(), out var dv))
                {
                    if (dv.TryGetValue(expr.Name, out var typeDefaultValue))
                    {
                        value = typeDefaultValue;
                    }
                }
            }
        }

        // A converter registered in Expression.SpecialConverters for T handles literals of that
        // type. Otherwise the literal path falls back to string, Nullable or Convert.ChangeType
        // handling.
        if (!string.IsNullOrEmpty(value))
        {
            if (Expression.SpecialConverters.TryGetValue(typeof(T), out var converter))
            {
                if (converter is ExpressionConverter<T> tConverter)
                {
                    SetPropertyOrBind(control, property, value, tConverter);
                    return;
                }
            }
            SetPropertyOrBind<T>(control, property, value, null);
        }
        else
        {
            // When nothing resolves, a styled property gets its metadata default stored as a local
            // value. With alwaysClearValue set, ClearValue removes the local value instead, so
            // styles or inheritance can supply one.
            var md = property.GetMetadata(control.GetType());
            if (alwaysClearValue == false)
            {
                if (md is IStyledPropertyMetadata spMd)
                {
                    control.SetValue(property, spMd.DefaultValue);
                    return;
                }
            }
            control.ClearValue(property);
        }
    }

    /// <summary>
    /// Ends every tracked binding on the control and forgets the control; an untracked control is
    /// left alone.
    /// </summary>
    public void ClearBindings(Control control)
    {
        if (_bindings.TryGetValue(control, out var controlBindings))
        {
            foreach (var binding in controlBindings.Bindings)
            {
                binding.Value.Dispose();
            }

            controlBindings.Bindings.Clear();

            _bindings.Remove(control);
        }
    }

    /// <summary>
    /// The string decides the kind of assignment. A binding expression is parsed for the property's
    /// type, a resource reference becomes a DynamicResource lookup, and anything else is converted
    /// to the property type. Each branch first ends a binding already tracked for that property, so
    /// one property never holds two tracked bindings.
    /// </summary>
    public void SetPropertyOrBind<T>(Control control, AvaloniaProperty property, string value, ExpressionConverter<T> converter = null)
    {
        if (value.IsBinding())
        {
            var binding = ControlModelExts.ParseBinding(value, property.PropertyType);
            ControlBindings controlBindings;
            if (!_bindings.TryGetValue(control, out controlBindings))
            {
                controlBindings = new ControlBindings();
                _bindings.Add(control, controlBindings);
            }
            else
            {
                // Without this, the Add below would throw for a property already bound through
                // this model.
                controlBindings.ClearPropertyBindings(property);
            }
            var dispose = control.Bind(property, binding);
            controlBindings.Bindings.Add(property, new ControlBindings.BindingSource(binding, dispose));
        }
        else if(value.IsResourceBinding())
        {
            ControlBindings controlBindings;
            if (!_bindings.TryGetValue(control, out controlBindings))
            {
                controlBindings = new ControlBindings();
                _bindings.Add(control, controlBindings);
            }
            else
            {
                controlBindings.ClearPropertyBindings(property);
            }
            var dispose = control.Bind(property, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(value.ParseResourceBinding()));
            
            // Resource bindings are stored as the bare disposable, so they carry no SKBinding.
            controlBindings.Bindings.Add(property, dispose);
        }
        else
        {
            // A literal replaces a binding the property had.
            if (_bindings.TryGetValue(control, out var previousBindings))
                previousBindings.ClearPropertyBindings(property);
            var propertyType = property.PropertyType;
            // Any conversion failure is swallowed. The property keeps whatever value it had, and
            // any earlier tracked binding has already been ended.
            try
            {
                if (propertyType == typeof(string))
                {
                    control.SetValue(property, value?.ToString());
                }
                else if (converter == null)
                {
                    if (value == null)
                        control.SetValue(property, null);
                    else if (propertyType.Name == "Nullable`1")
                    {
                        var nc = new NullableConverter(propertyType);
                        var converted = nc.ConvertFrom(null, CultureInfo.InvariantCulture, value);
                        control.SetValue(property, converted);
                    }
                    else
                    {
                        // Invariant culture makes "1.5" parse as one and a half under any UI
                        // culture. Target types that Convert.ChangeType cannot produce from a
                        // string end in the swallowed exception.
                        var converted = Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
                        control.SetValue(property, converted);
                    }
                }
                else
                {
                    control.SetValue(property, converter.Convert(value));
                }
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Binds the property one way to the Zones member of the object the SignalK service returns for
    /// the path, passing the binding's unit as the converter parameter. The binding is tracked
    /// under an SKBinding for the same path, so ClearBindings and later assignments end it like any
    /// other.
    /// </summary>
    public void SetZonesBinding(Control control, AvaloniaProperty property, BindingInfo binding, IValueConverter converter)
    {
        ControlBindings controlBindings;
        if (!_bindings.TryGetValue(control, out controlBindings))
        {
            controlBindings = new ControlBindings();
            _bindings.Add(control, controlBindings);
        }
        else
        {
            controlBindings.ClearPropertyBindings(property);
        }

        var zonesSource = Locator.Current.GetService<ISignalKService>().GetZonesBindable(binding.Path);

        var dispose = control.Bind(property, new Binding("Zones")
        {
            Mode = BindingMode.OneWay,
            Source = zonesSource,
            Converter = converter,
            ConverterParameter = binding.Unit
        });
        controlBindings.Bindings.Add(property, new ControlBindings.BindingSource(new SKBinding(binding.Path), dispose));
    }

    /// <summary>
    /// Defaults to the runtime control; a derived model can return a different preview.
    /// </summary>
    public virtual Control BuildPreviewControl(ControlDefaults defaults)
    {
        return BuildControl(defaults);
    }

    /// <summary>
    /// Call this before other members rely on per-type defaults or on Control. For each property
    /// returned by GetExpressionProperties, it makes sure an Expression instance exists, named
    /// after the property, and copies in the bag's value when one is present. Properties absent
    /// from the bag keep their current Value.
    /// </summary>
    public void LoadProperties(SkipperControl control)
    {
        var properties = this.GetType().GetExpressionProperties();
        if (!s_defaultValues.ContainsKey(this.GetType()))
            LoadDefaultValuesForType(this.GetType(), properties);

        foreach (var property in properties)
        {
            var expression = property.GetValue(this) as Expression;
            if (expression == null)
            {
                // Needs a public parameterless constructor on the property's Expression type.
                expression = Activator.CreateInstance(property.PropertyType) as Expression;
                expression.Name = property.Name;
                property.SetValue(this, expression);
            }

            // A null bag counts as no value; Value<string> turns the token into its string form.
            if (control.Properties?.TryGetValue(property.Name, out var value) ?? false)
            {
                expression.Value = value.Value<string>();
            }
        }

        _control = new WeakReference<SkipperControl>(control);
    }

    /// <summary>
    /// Attribute values are stored as strings, so [DefaultValue(12)] becomes "12". Add would throw
    /// for a type already cached, which the ContainsKey check in LoadProperties prevents.
    /// </summary>
    private static void LoadDefaultValuesForType(Type type, IEnumerable<PropertyInfo> properties)
    {
        Dictionary<string, string> defaultValues = new Dictionary<string, string>();
        foreach (var prop in properties)
        {
            var defaultValueAttribute = prop.GetCustomAttribute<DefaultValueAttribute>();
            if(defaultValueAttribute != null)
                defaultValues.Add(prop.Name, defaultValueAttribute.Value.ToString());
        }
        s_defaultValues.Add(type, defaultValues);
    }

    /// <summary>
    /// Looks only at attribute defaults, not ControlDefaults. Returns false with null for a type
    /// not yet loaded or a property without the attribute.
    /// </summary>
    public bool GetPropertyDefaultValue(Expression expression, out string defaultValue)
    {
        if (s_defaultValues.TryGetValue(this.GetType(), out var dv))
        {
            if (dv.TryGetValue(expression.Name, out defaultValue))
            {
                return true;
            }
        }
        defaultValue = null;
        return false;
    }

    /// <summary>
    /// A name that matches no public property is ignored. The new value goes into the Expression
    /// and, while the described control is still alive, into its bag, so a later LoadProperties on
    /// that control sees it.
    /// </summary>
    public void SetExpression(string name, string value)
    {
        var prop = this.GetType().GetProperty(name);
        if (prop != null)
        {
            var exp = prop.GetValue(this) as Expression;
            if (exp == null)
            {
                exp = Activator.CreateInstance(prop.PropertyType) as Expression;
                exp.Name = name;
                prop.SetValue(this, exp);
            }
            exp.Value = value;

            if (this.Control != null)
            {
                if (Control.Properties.ContainsKey(name))
                    Control.Properties[name] = JToken.FromObject(value);
                else
                    Control.Properties.Add(name, JToken.FromObject(value));
            }
        }
    }
}
