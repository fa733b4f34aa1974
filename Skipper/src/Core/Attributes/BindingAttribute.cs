/*
 * States whether binding is allowed, units to force if any, and whether binding alone is accepted.
 */
using System;

namespace Skipper.Core.Attributes;

public class BindingAttribute(bool allowBinding, string? forceUnits = null, bool bindingOnly = false) : Attribute
{
    public bool AllowBinding { get; } = allowBinding;
    public string? ForceUnits { get; } = forceUnits;
    public bool BindingOnly { get; } = bindingOnly;
}
