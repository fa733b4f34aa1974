/*
 * Filters a sequence of values of one enum type.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Core.Interfaces;

public interface IEnumFilter<T> where T : Enum
{
    IEnumerable<T> GetValues(IEnumerable<T> items);
}
