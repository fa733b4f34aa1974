/*
 * Assembly attribute listing types; one assembly may carry several, each with its own array.
 */
using System;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
public class PluginTypesAttribute(params Type[] types) : Attribute
{
    public Type[] Types { get; private set; } = types;
}
