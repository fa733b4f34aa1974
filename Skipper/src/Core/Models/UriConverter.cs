/*
 * Expression converter for URIs that accepts only absolute ones.
 */
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Skipper.Core.Models
{
    /// <summary>
    /// Converts from a string/Uri to a Uri
    /// </summary>
    public class UriConverter : ExpressionConverter<Uri>
    {
        public override Uri Convert(string expression)
        {
            // Relative or malformed text, and null, give a null Uri instead of an exception.
            if (Uri.TryCreate(expression, UriKind.Absolute, out var result))
                return result;

            return null;
        }

        public override string ConvertBack(Uri value)
        {
            // A null Uri becomes null text.
            return value?.ToString();
        }
    }
}
