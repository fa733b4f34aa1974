/*
 * Expression converter for brushes. Text is parsed into a brush, and only solid-colour brushes can
 * be turned back into text, as their colour.
 */
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using System;
using Avalonia;
using Avalonia.Media;

namespace Skipper.Core.Models
{
    public class BrushConverter : ExpressionConverter<Brush>
    {
        public override Brush Convert(string expression)
        {
            return expression.ParseBrush();
        }

        public override string ConvertBack(Brush value)
        {
            if (value is SolidColorBrush brush)
                return brush.Color.ToString();

            // Any other brush type, and null, cannot be written back to text.
            throw new NotSupportedException();
        }
    }
}
