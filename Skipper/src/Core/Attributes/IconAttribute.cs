/*
 * Attaches an icon string; with no AttributeUsage, any target is allowed.
 */
using System;

namespace Skipper.Core.Attributes;

public class IconAttribute(string icon) : Attribute
{
    public string Icon { get; } = icon;
}
