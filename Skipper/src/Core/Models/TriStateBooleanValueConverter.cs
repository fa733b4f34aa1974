/*
 * Avalonia converter and editor factories for boolean properties stored as text. The converter
 * turns text into bool, or into null when allowed, for a toggle's IsChecked, and turns it back
 * into "True" or "False". Each factory builds a ToggleSwitch whose DataContext is the
 * ControlPropertyInfo and binds IsChecked to Value in both directions through this converter.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using Skipper.Core.Interfaces;
using Skipper.ViewModels;

namespace Skipper.Core.Models
{
    public class BooleanConverter : IValueConverter
    {
        /// <summary>
        /// When set, null passes through in both directions, which leaves the toggle in its third,
        /// indeterminate state. When not set, null is treated as false.
        /// </summary>
        public bool AllowNull { get; set; }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
            {
                if(AllowNull) 
                    return null;
                else 
                    return false;
            }

            if(value is bool)
                return value;
            
            // bool.TryParse ignores case and surrounding whitespace, so " TRUE " gives true. Any
            // text it cannot parse gives false.
            if(bool.TryParse(value.ToString(), out var result))
                return result;
            
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                if (AllowNull) 
                    return null;
                else
                    return false.ToString();
            }

            // Value is a string, so this branch gives "True" or "False" from the toggle's state.
            if (targetType == typeof(string))
                return value.ToString();

            if(value is bool || value is string)
                return value;

            // Values that are neither bool nor string are written back as "False".
            return false.ToString();
            
        }
    }

    /// <summary>
    /// Passes false to the protected constructor so the editor never produces null.
    /// </summary>
    public class BooleanNonNullEditorFactory : BooleanEditorFactory
    {
        public BooleanNonNullEditorFactory() : base(false)
        {
        }
    }

    public class BooleanEditorFactory : EditorFactory<bool>
    {
        /// <summary>
        /// The public constructor uses the toggle that allows null, so the property can go back to
        /// having no value.
        /// </summary>
        public BooleanEditorFactory() : base(BuildToggle)
        {
        }

        protected BooleanEditorFactory(bool allowNull) : base(allowNull ? BuildToggle : BuildNonNullToggle)
        {
        }

        static Avalonia.Controls.Control BuildToggle(ControlPropertyInfo propertyInfo)
        {
            var toggleSwitch = new Avalonia.Controls.ToggleSwitch() { DataContext = propertyInfo };


            // The `!` indexer on the property makes a binding target. Two-way mode sends toggle
            // changes through ConvertBack into Value.
            toggleSwitch[!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("Value")
            {
                Mode = Avalonia.Data.BindingMode.TwoWay,
                Converter = new BooleanConverter() { AllowNull = true }
            };

            return toggleSwitch;
        }


        static Avalonia.Controls.Control BuildNonNullToggle(ControlPropertyInfo propertyInfo)
        {
            var toggleSwitch = new Avalonia.Controls.ToggleSwitch() { DataContext = propertyInfo };


            toggleSwitch[!Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("Value")
            {
                Mode = Avalonia.Data.BindingMode.TwoWay,
                Converter = new BooleanConverter() { AllowNull =false }
            };

            return toggleSwitch;
        }
    }
}
