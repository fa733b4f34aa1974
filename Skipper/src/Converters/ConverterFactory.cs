using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;

namespace Skipper.Converters;

/// <summary>
/// Registry of the named converters; a binding without a converter name gets a UnitConverter.
/// </summary>
public class ConverterFactory : IConverterFactory
{
    private readonly ConcurrentDictionary<string, (ISignalKConverter Converter, Func<ConverterArgumentEditor>? Editor)> _converters = new();

    public IEnumerable<ValueWithText<string>> Converters =>
        _converters.Values.Select(c => new ValueWithText<string>(c.Converter.Name, c.Converter.Description)).ToArray();

    public void Register<T>(Func<ConverterArgumentEditor>? argumentEditorFactory = null) where T : ISignalKConverter, new()
    {
        var converter = new T();
        _converters[converter.Name] = (converter, argumentEditorFactory);
    }

    /// <summary>
    /// A scoped converter is built for the argument; an unknown name is logged and falls back to
    /// unit conversion.
    /// </summary>
    public ISignalKConverter Build(string path, string type, string unit, string argument)
    {
        if (!string.IsNullOrEmpty(type))
        {
            if (_converters.TryGetValue(type, out var entry))
                return entry.Converter is IScopedSignalKConverter scoped ? scoped.Build(argument) : entry.Converter;
            Locator.Current.GetService<ILog>()?.LogWarning($"Converter {type} of {path} is not registered.");
        }
        return new UnitConverter(unit);
    }

    public Func<ConverterArgumentEditor>? GetConverterEditor(string name) =>
        _converters.TryGetValue(name, out var entry) ? entry.Editor : null;
}
