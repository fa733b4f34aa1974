/*
 * Avalonia value converter that changes a bound value to the requested target type in either
 * direction. Nullable targets are parsed from the value's string form, and other targets go
 * through Convert.ChangeType. Any exception is returned as a data-validation notification so the
 * binding shows an error instead of throwing.
 */
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Skipper.Core.Models
{
    public class BasicTypeConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Nullable<T> has the type name "Nullable`1", so this matches every nullable value
                // type. NullableConverter gives null for null or empty text and parses any other
                // text as the underlying type.
                if (targetType.Name.StartsWith("Nullable"))
                {
                    var converter = new NullableConverter(targetType);
                    return converter.ConvertFromString(value?.ToString());
                }

                // ChangeType throws when the value cannot be converted, and also for a null value
                // with a value-type target. Both cases end up in the catch block.
                return System.Convert.ChangeType(value, targetType, culture);
            }
            catch (Exception e)
            {
                // Returning a notification lets Avalonia show the failure as a validation error on
                // the control.
                return new BindingNotification(e, BindingErrorType.DataValidationError);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // This mirrors Convert exactly, so the same rules apply when writing back to the
                // source.
                if (targetType.Name.StartsWith("Nullable"))
                {
                    var converter = new NullableConverter(targetType);
                    return converter.ConvertFromString(value?.ToString());
                }

                return System.Convert.ChangeType(value, targetType, culture);
            }
            catch (Exception e)
            {
                return new BindingNotification(e, BindingErrorType.DataValidationError);
            }
        }
    }
}
