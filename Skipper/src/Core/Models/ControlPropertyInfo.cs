/*
 * View model for a single expression-typed property of a control model, used to show and edit it
 * in a property grid. The static builders read the Expression through reflection, creating and
 * attaching one if it is missing. They also resolve a default value, first from the loader's
 * per-control defaults and then from the model, and take metadata from attributes. The child
 * builders describe settings that a parent layout defines for each child, and the binding builders
 * describe a separate Binding entry of type double. At run time, the Value setter writes through
 * to the Expression and recalculates IsDefault and IsBinding. The IsDefault setter clears or
 * restores Value in return.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Skipper.Controls;
using Skipper.Core.Attributes;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using Skipper.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Skipper.Core.Runtime;
using Splat;
using Path = System.IO.Path;

namespace Skipper.Core.Models
{
    public class ControlPropertyInfo : ViewModelBase
    {
        private bool _ShowDefaultValue = true;

        public SkipperControlModel Model { get; set; }

        public Expression Expression { get; set; }
        public GroupName Group { get; set; }
        public string Name { get; set; }
        public Type ValueType { get; private set; }

        public string Icon { get; private set; }
        public int Order { get; private set; } 


        public bool ShowDefaultValue
        {
            get => _ShowDefaultValue;
            set
            {
                _ShowDefaultValue = value;
                OnPropertyChanged(nameof(ShowDefaultValue));
            }
        }

        /// <summary>
        /// Empty by default, so code reading it never needs a null check, even for entries built
        /// without attributes.
        /// </summary>
        public BindingChangedAttribute[] BindingHelperAttributes { get; private set; } = Array.Empty<BindingChangedAttribute>();

        public bool AllowBinding { get; set; } = true;
        
        private bool _IsBinding;
        public bool IsBinding
        {
            get => _IsBinding;
            set { _IsBinding = value; OnPropertyChanged(nameof(IsBinding)); }
        }

        private bool _IsDefault;
        public bool IsDefault
        {
            get => _IsDefault;
            // Switching to default clears Value. Switching back sets Value to DefaultValue. Both
            // happen only when defaults are allowed; otherwise only the flag changes.
            set
            {
                if (_IsDefault != value && value == true && this.AllowDefaultValue)
                    this.Value = null;
                else if (_IsDefault == true && value == false && this.AllowDefaultValue)
                    this.Value = this.DefaultValue;

                _IsDefault = value;
                OnPropertyChanged(nameof(IsDefault));
            }
        }

        public bool BindingOnly { get; set; }

        private string _DefaultValue;
        public string DefaultValue
        {
            get => _DefaultValue;
            set
            {
                _DefaultValue = value;
                OnPropertyChanged(nameof(DefaultValue));
            }
        }

        private string _Value;
        public string Value
        {
            get => _Value;
            set
            {
                // The equality check stops the setter from running again when IsDefault writes
                // back the same value, for example setting null while IsDefault turns true.
                if (_Value != value)
                {
                    _Value = value;
                    this.Expression.Value = value;

                    // With LockIsDefault set, the flag stays as it is while the value changes.
                    // Without it, an empty value counts as default only when defaults are allowed,
                    // and is never default otherwise.
                    if(!this.LockIsDefault)
                        this.IsDefault = this.AllowDefaultValue ? string.IsNullOrEmpty(value) : false;

                    this.IsBinding = value.IsBinding();

                    
                    OnPropertyChanged(nameof(Value));
                }

            }
        }

        public bool LockIsDefault { get; set; }

        public ISkipperLayoutModel ParentModel { get; private set; }

        public string HelpText { get; private set; }
        public EditorFactory EditorFactory { get; private set; }
        public bool AllowDefaultValue { get; private set; }

        public string DisplayName { get; private set; }

        public string ForceBindingUnit { get; private set; }


        /// <summary>
        /// Builds a Binding entry of type double that is not backed by a model property, filled
        /// from the dataset's binding text. Model is left null.
        /// </summary>
        public static ControlPropertyInfo From(HistoryDataSet historyDataSet)
        {
            return new ControlPropertyInfo()
            {
                Expression = new Expression<double>() { Name = "Binding" },
                ValueType = typeof(double),
                Group = GroupName.Value,
                Name = "Binding",
                DisplayName = "Binding",
                IsBinding = true,
                AllowBinding = true,
                Value = historyDataSet.Binding,
            };
        }
        public static ControlPropertyInfo From(PropertyInfo property, SkipperControlModel controlModel,ControlDefaults? defaults)
        {
            // The reflected property is expected to be of an Expression type. If it is unset, an
            // instance of the declared type is created, named and stored on the model, so later
            // reads return the same object.
            var expr = (Expression)property.GetValue(controlModel);
            if (expr is null)
            {
                expr = (Expression)Activator.CreateInstance(property.PropertyType);
                expr.Name = property.Name;
                property.SetValue(controlModel, expr);
            }

            // Defaults from ControlDefaults win. The model is asked only when there is no defaults
            // object or it has no entry for this property name.
            if(defaults is null || !defaults.DefaultValues.TryGetValue(property.Name, out string defaultValue))
            {
                controlModel.GetPropertyDefaultValue(expr, out defaultValue);
            }
           

            var binding = property.GetCustomAttribute<BindingAttribute>();
            
            // The property type must be generic; its first type argument is the value type.
            // Initialisers run in order, so Expression and AllowDefaultValue are set before Value.
            var result = new ControlPropertyInfo()
            {
                Expression = expr,
                ValueType = property.PropertyType.GetGenericArguments()[0],
                Group = property.GetCustomAttribute<GroupAttribute>()?.Group ?? GroupName.Appearance,
                Model = controlModel,
                Name = property.Name,
                DisplayName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name,
                IsBinding = expr.Value.IsBinding(),
                AllowBinding = binding?.AllowBinding ?? true,
                ForceBindingUnit = binding?.ForceUnits,
                BindingOnly = binding?.BindingOnly ?? false,
                AllowDefaultValue = property.GetCustomAttribute<AllowDefaultValue>()?.IsDefaultAllowed ?? true,
                IsDefault = string.IsNullOrEmpty(expr.Value),
                DefaultValue = defaultValue,
                Icon = property.GetCustomAttribute<IconAttribute>()?.Icon ?? "fa-tag",
                Value = expr.Value,
                HelpText = property.GetCustomAttribute<HelpAttribute>()?.Help,
                EditorFactory = property.GetCustomAttribute<EditorAttribute>()?.Factory,
                BindingHelperAttributes = property.GetCustomAttributes<BindingChangedAttribute>().ToArray(),
                Order = property.GetCustomAttribute<OrderAttribute>()?.Order ?? 0
            };

            // This step is needed because the initializer sets IsDefault from empty text even when
            // defaults are not allowed. A null Value does not run the Value setter's correction,
            // since it equals the initial field value.
            if(result.AllowDefaultValue == false && result.IsDefault == true) {

                result.IsDefault = false;
            }

            return result;
        }

        /// <summary>
        /// Describes a setting that the parent layout defines for each child. Its value is read
        /// from the child control under the same property name, binding is turned off, and
        /// ParentModel is null if the parent is not a layout model.
        /// </summary>
        public static ControlPropertyInfo FromChild(PropertyInfo property, SkipperControlModel parentModel, SkipperControlModel controlModel)
        {
            ChildExpression expr = (ChildExpression)Activator.CreateInstance(property.PropertyType);
            expr.Value = controlModel.Control.GetProperty<string>(property.Name);

            return new ControlPropertyInfo()
            {
                Expression = expr,
                ValueType = property.PropertyType.GetGenericArguments()[0],
                Group = property.GetCustomAttribute<GroupAttribute>()?.Group ?? GroupName.Appearance,
                DisplayName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name,
                Model = controlModel,
                ParentModel = parentModel as ISkipperLayoutModel,
                Name = property.Name,
                IsBinding = false,
                AllowBinding = false,
                Value = expr.Value,
            };
        }


        /// <summary>
        /// Same as the child form above but with no child: the value is whatever a newly created
        /// ChildExpression holds. No Model or DisplayName is set.
        /// </summary>
        public static ControlPropertyInfo FromChild(PropertyInfo property, SkipperControlModel parentModel)
        {
            ChildExpression expr = (ChildExpression)Activator.CreateInstance(property.PropertyType);

            return new ControlPropertyInfo()
            {
                Expression = expr,
                ValueType = property.PropertyType.GetGenericArguments()[0],
                Group = property.GetCustomAttribute<GroupAttribute>()?.Group ?? GroupName.Appearance,
                ParentModel = parentModel as ISkipperLayoutModel,
                Name = property.Name,
                IsBinding = false,
                AllowBinding = false,
                Value = expr.Value,
            };
        }

        /// <summary>
        /// Loader defaults are looked up once and shared by every property. With no loader
        /// registered, the `?.` yields null and each property falls back to the model's defaults.
        /// </summary>
        public static IList<ControlPropertyInfo> GetProperties(SkipperControlModel instance)
        {
            var controlDefaults = Locator.Current.GetService<ISkipperUILoader>()?.GetControlDefaults(instance.Control);


            return instance.GetType().GetExpressionProperties().Select(p => From(p, instance, controlDefaults)).ToList();
        }

        public static IList<ControlPropertyInfo> GetChildProperties(SkipperControlModel parent, SkipperControlModel controlModel)
        {
            return parent.GetType().GetChildExpressionProperties().Select(p => FromChild(p, parent, controlModel)).ToList();
        }

        public static IList<ControlPropertyInfo> GetChildProperties(SkipperControlModel parent)
        {
            return parent.GetType().GetChildExpressionProperties().Select(p => FromChild(p, parent)).ToList();
        }

        /// <summary>
        /// Same synthetic Binding entry as the history-dataset overload, with Value taken from the
        /// argument's Path.
        /// </summary>
        internal static ControlPropertyInfo From(BindingArgumentDescriptor bindingDescription)
        {

            return new ControlPropertyInfo()
            {
                Expression = new Expression<double>() { Name = "Binding" },
                ValueType = typeof(double),
                Group = GroupName.Value,
                Name = "Binding",
                DisplayName = "Binding",
                IsBinding = true,
                AllowBinding = true,
                Value = bindingDescription.Path,
            };
        }
    }
}
