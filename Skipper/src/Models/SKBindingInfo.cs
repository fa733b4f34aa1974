/*
 * Init-only description of a binding, holding the same path, source, converter, unit, argument and
 * format values the SKBinding constructor takes.
 */
using System;

namespace Skipper.Models
{
    public class SKBindingInfo
    {
        public string ConverterArgument { get; init; }
        public FormatOptions FormatOptions { get; init; }
        public string Path { get; init; }
        public string Source { get; init; }
        public string Converter { get; init; }
        public string Unit { get; init; }
    }
}
