/*
 * Property attribute giving an integer sort position, read through Order.
 */
using System;

namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class OrderAttribute : Attribute
{
    public OrderAttribute(int order)
    {
        Order = order;
    }

    public int Order { get; }
}
