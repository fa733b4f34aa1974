/*
 * Property attribute stating whether a default value is allowed.
 */
using System;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class AllowDefaultValue(bool isDefaultAllowed) : Attribute
{
    public bool IsDefaultAllowed { get; } = isDefaultAllowed;
}
