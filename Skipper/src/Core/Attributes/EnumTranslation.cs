/*
 * Marker attribute for enums; it carries no data, only its presence.
 */
using System;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Enum)]
public class EnumTranslation : Attribute
{
    
}
