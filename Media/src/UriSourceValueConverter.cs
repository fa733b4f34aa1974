/*
 * Lets bindings show a UriSource as its URI text and turn edited text back into a new UriSource.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

internal class UriSourceValueConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is UriSource uriSource)
        {
            return uriSource.Source.ToString();
        }
        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or empty text gives null, so no Uri is built; text that new Uri cannot parse throws
        // UriFormatException.
        if (value is string str && !string.IsNullOrEmpty(str))
        {
            return new UriSource(new Uri(str));
        }
        return null;
    }
}
