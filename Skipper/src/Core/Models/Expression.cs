using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia.Media;

namespace Skipper.Core.Models
{
    /// <summary>
    /// The text of one control model property: a literal, a "@Resource" reference or a "$Binding".
    /// </summary>
    public abstract class Expression
    {
        /// <summary>
        /// Converters for value types that Convert.ChangeType cannot read from text. Each value is
        /// an ExpressionConverter of the key type.
        /// </summary>
        public static ConcurrentDictionary<Type, object> SpecialConverters { get; } = new(new Dictionary<Type, object>
        {
            { typeof(Brush), new BrushConverter() },
            { typeof(Uri), new UriConverter() }
        });

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Expression<T> : Expression
    {
        static Expression()
        {
            // Enum values are written by name, so each enum type gets its converter.
            if (typeof(T).IsEnum)
                SpecialConverters.TryAdd(typeof(T), Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(typeof(T))));
        }
    }

    /// <summary>
    /// A property that a parent layout defines for each child; the value is stored on the child.
    /// </summary>
    public abstract class ChildExpression : Expression
    {
    }

    public class ChildExpression<T> : ChildExpression
    {
    }

    public abstract class ExpressionConverter<T>
    {
        public abstract T Convert(string expression);
        public abstract string ConvertBack(T value);
    }

    public static class ExpressionTypeExtensions
    {
        public static IEnumerable<PropertyInfo> GetExpressionProperties(this Type type) =>
            type.GetProperties().Where(p => typeof(Expression).IsAssignableFrom(p.PropertyType) && !typeof(ChildExpression).IsAssignableFrom(p.PropertyType));

        public static IEnumerable<PropertyInfo> GetChildExpressionProperties(this Type type) =>
            type.GetProperties().Where(p => typeof(ChildExpression).IsAssignableFrom(p.PropertyType));
    }
}
