/*
 * Expression converter for enum types. Text is parsed by name, and the value is written back as
 * its ToString form.
 */
using Avalonia.Media;
using Skipper.Core.Content;
using Skipper.Core.Interfaces;
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using Avalonia;

namespace Skipper.Core.Models
{
    public class EnumConverter<E> : ExpressionConverter<E> where E : struct
    {

        public override E Convert(string expression)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric text. Null or unknown
            // text returns default(E), the zero value.
            if (Enum.TryParse<E>(expression, out E result))
                return result;
            return default;
            
        }

        public override string ConvertBack(E value)
        {
            return value.ToString();
        }
    }

    
}
