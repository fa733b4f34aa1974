/*
 * Property attribute that creates an editor factory instance from a given type as soon as the
 * attribute is constructed.
 */
using System;
using Skipper.Core.Models;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class EditorAttribute : Attribute
{
    public EditorFactory Factory { get; private set; }

    public EditorAttribute(Type factoryType)
    {
        // Throws InvalidCastException if the type isn't an EditorFactory; the generic form rules
        // that out at compile time.
        Factory = (EditorFactory)Activator.CreateInstance(factoryType)!;
    }
}

[AttributeUsage(AttributeTargets.Property)]
public class EditorAttribute<T> : EditorAttribute where T : EditorFactory, new()
{
    public EditorAttribute() : base(typeof(T))
    { }
}
