using System;
using Skipper.Core.Interfaces;

namespace Skipper.Core.Attributes;

/// <summary>
/// Specified that this control can be added only to provided parent type
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class ControlParentRequiredAttribute(Type requiredParentType)
    : Attribute
{
    /// <summary>
    /// The attribute may appear several times, once for each allowed parent type.
    /// </summary>
    public Type RequiredParentType { get; } = requiredParentType;
}

/// <summary>
/// Generic form of the attribute. T must implement ISkipperLayoutControl and have a parameterless
/// constructor.
/// </summary>
public class ControlParentRequiredAttribute<T> : ControlParentRequiredAttribute where T : ISkipperLayoutControl, new()
{
    public ControlParentRequiredAttribute() : base(typeof(T))
    {
    }
}
