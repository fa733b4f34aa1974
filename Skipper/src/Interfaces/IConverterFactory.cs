/*
 * Declares a registry of ISignalKConverter types, listed as value-text pairs. It builds a
 * converter from a path, type, unit and argument, and may return a null argument editor factory.
 */
using Skipper.Core.Models;
using System;
using System.Collections.Generic;

namespace Skipper.Interfaces
{
    public interface IConverterFactory
    {
        IEnumerable<ValueWithText<string>> Converters { get; }

        ISignalKConverter Build(string path, string type, string unit, string argument);

        Func<ConverterArgumentEditor>? GetConverterEditor(string name);

        void Register<T>(Func<ConverterArgumentEditor>? argumentEditorFactory = null) where T : ISignalKConverter, new();
    }
}
