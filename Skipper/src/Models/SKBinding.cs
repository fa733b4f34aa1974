using Skipper.Interfaces;
using Skipper.Core.Models;
using Avalonia.Media;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Skipper.Models
{
    /*
     * Thread safety: 
     * A SKBinding instance may be accessed from multiple threads:
     * The server client calls the ValueChanged function.
     * Users may subscribe and unsubscribe to the binding from different threads.
     * There may be multiple IObservals (e.g. controls) subscribed to the same binding simultaneously.
     */

    public class SKBinding : ValueProducer<object>
    {
        /// <summary>
        /// Null until the first matching update. It is then fixed to whether Converter is an
        /// IUIThreadSignalKConverter, so a Converter assigned later does not change the thread
        /// choice.
        /// </summary>
        private bool? _converterNeedsUIThread;

        /// <summary>
        /// Registers a transform for all bindings, keyed by exact source and target type.
        /// TryConvert uses it for exact runtime-type matches only. Dictionary.Add throws if the
        /// same pair is registered twice.
        /// </summary>
        public static void AddBindingTransform<TFrom, TTo>(Func<object, object> transform)
        {
            BindingTransforms.Add(Tuple.Create(typeof(TFrom), typeof(TTo)), o => transform(o));
        }

        public bool AnyObservers => ObserverCount > 0;

        public string Units { get; private set; }
        public string ConverterArgument { get; private set; }
        /// <summary>
        /// Source is always stored. Path, Units, FormatOptions and ConverterArgument are set, and
        /// the binding registers for updates, only when an ISignalKService is available.
        /// </summary>
        public SKBinding(Type targetType,
                         string path,
                         string source,
                         string converterType,
                         string unit,
                         string converterArgument,
                         FormatOptions options)
        {
            TargetType = targetType;
            Source = source; // it is useful to allow this for testing (testing/SkipperDataSource.CS)
            var signalKService = Locator.Current.GetService<ISignalKService>();

            if (signalKService != null)
            {
                Path = path;
                Units = unit;
                // Null options become an empty instance, so later reads get an object rather than
                // null.
                FormatOptions = options ?? new FormatOptions();
                ConverterArgument = converterArgument;
                signalKService.Add(path, this, new SKConverterDescriptor { Unit = unit, Type = converterType, Argument = converterArgument });
            }
            else if (!string.IsNullOrEmpty(options?.NumberFormat))
            {
                // Evaluation of the converter and number format is done when calling Add (see above), as far as 
                // the client is available. Client does not exit for test purposes, so we simply try the number format here.
                Value = 0.0.ToString(options.NumberFormat, System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        public SKBinding(string path, string source, string converterType, string unit, string converterArgument, FormatOptions options) :
            this(typeof(object), path, source, converterType, unit, converterArgument, options)
        {
        }

        public FormatOptions FormatOptions {  get; set; }
        public Action<object> ValueChangedHandler {  get; set; }

        /// <summary>
        /// reserved for UI
        /// </summary>
        public SKBinding()
        {
        }

        /// <summary>
        /// A binding that only names its path, with no subscription.
        /// </summary>
        public SKBinding(string path)
        {
            Path = path;
        }

        public ISignalKConverter Converter { get; set; }

        public string Path { get; }

        public string Source { get; }

        public Type TargetType { get; protected set; }

        /// <summary>
        /// Hook applied to the converter output before the target-type adaptation in ValueChanged.
        /// The base passes the value through unchanged.
        /// </summary>
        protected virtual object OnCheckValue(object input, ConvertContext context)
        {
            return input;
        }

        protected static Dictionary<Tuple<Type, Type>, Func<object, object>> BindingTransforms { get; } = new();

        /// <summary>
        /// Returns null for null input. For ValueWithUnits the unit text is resolved. Other targets
        /// try a registered transform, then plain assignment, then Convert.ChangeType, which throws
        /// for unsupported pairs.
        /// </summary>
        protected object TryConvert(Type targetType, object value, ConvertContext context)
        {
            if (value == null)
                return default;

            var valueType = value.GetType();
            var key = Tuple.Create(valueType, targetType);

            if (targetType == typeof(ValueWithUnits))
            {
                string units = Units;
                // Units of null or "default" fall back to the units of the incoming path.
                if (units == "default" || units == null)
                    units = context.Path.Units;
                var conversionInfo = Locator.Current.GetService<IUnitConversionService>().GetConversion(units);
                // A known unit is replaced by the display text of its conversion.
                if (conversionInfo != null)
                    units = conversionInfo.Text;

                if (value is string str)
                {
                    return ValueWithUnits.New(str, units);
                }

                if (value is double dblVal)
                {
                    return ValueWithUnits.New(dblVal, units);
                }
                // Values that are neither string nor double give an empty result instead of
                // throwing.
                return ValueWithUnits.Empty;
            }

            if (BindingTransforms.TryGetValue(key, out var fn))
            {
                return fn(value);
            }

            if (TargetType.IsAssignableFrom(valueType))
                return value;
            // Invariant culture, so "1.5" parses the same on every device locale.
            return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Called for every incoming update. It ignores updates from another source when Source is
        /// set, and keys other than Path. Errors are logged, not rethrown.
        /// </summary>
        public void ValueChanged(ConvertContext context)
        {
            if(Source != null && Source != context.Source)
                return;

            // The binding's own options, argument and units overwrite the context before the
            // converter reads it.
            context.Options = FormatOptions;
            context.Argument = ConverterArgument;
            context.Units = Units;

            try
            {
                if (context.Key == Path)
                {
                    // on first callback, check wether the converter wants to decide where to run
                    if (_converterNeedsUIThread == null)
                        _converterNeedsUIThread = (Converter is IUIThreadSignalKConverter);
                    // The whole call is re-posted to the UI thread at idle priority and returns.
                    // The converter then runs on the UI thread.
                    if (_converterNeedsUIThread == true && !Dispatcher.UIThread.CheckAccess())
                    {
                        Dispatcher.UIThread.Post(() => ValueChanged(context), DispatcherPriority.ContextIdle);
                        return;
                    }

                    // Null input skips both the converter and OnCheckValue.
                    object newValue = context.Input == null ? null : OnCheckValue(Converter != null ? Converter.Convert(context) : context.Input, context);

                    bool convertUITimeValue = false;
                    if (TargetType == typeof(string))
                    {
                        // if converter is set, we sometimes need to convert the output value to string ...
                        newValue = newValue?.ToString();
                    }
                    else if (TargetType == typeof(IBrush) && newValue is Avalonia.Media.Color)
                    {
                        /*
                         * avalonia uses own Color and SolidColorBrush types - though we need this color later in other
                         * places, we need to convert it to the platform native color - this must be done in the UI thread:
                         * Insert additional step after the value was set.
                         */
                        convertUITimeValue = true;
                    }
                    else if (newValue?.GetType() != TargetType)
                    {
                        // not all possible conversions are evaluated yet, if required, add more here 
                        newValue = TryConvert(TargetType, newValue, context);
                    }

                    // Equal values are dropped. Value itself is only updated later, inside the
                    // posted UI callback.
                    if (!Equals(Value, newValue))
                    {
                        // The handler runs on the calling thread, before observers are notified on
                        // the UI thread.
                        ValueChangedHandler?.Invoke(newValue);
                        Dispatcher.UIThread.Post(() =>
                        {
                            // conversion between avalonia color and software color can only be done in the UI thread!
                            if (convertUITimeValue)
                            {
                                newValue = ConvertToUiValue(newValue, TargetType);
                            }

                            OnValueChanged(newValue);
                        }, DispatcherPriority.Normal);
                    }
                }
            }
            catch(Exception ex)
            {
                var log = Locator.Current.GetService<ILog>();
                log.LogError($"Unable to convert binding {context.Key} value {context.Input} result to {TargetType.Name}!", ex);
            }
        }

        /// <summary>
        /// Only Avalonia colors become brushes; anything else yields null.
        /// </summary>
        private static object ConvertToUiValue(object newValue, Type targetType)
        {
            if (newValue is Avalonia.Media.Color clr)
            {
                // e.g. targetType should then be SolidColorBrush
                return new SolidColorBrush(clr);
            }
            return null;
        }

        /// <summary>
        /// Re-notifies every observer with the current Value on the calling thread. Always returns
        /// true.
        /// </summary>
        public bool TrySendLastValue()
        {
            OnValueChanged(Value);
            return true;
        }
    }

    /// <summary>
    /// Typed binding whose OnCheckValue coerces incoming values to T.
    /// </summary>
    public class SKBinding<T> : SKBinding
    {
        /// <summary>
        /// Makes an instance of SKBinding&lt;type&gt;.
        /// </summary>
        /// <param name="type">Value type of the binding</param>
        /// <param name="source"> can be null </param>
        /// <param name="path"></param>
        /// <param name="options"></param>
        public static SKBinding Make(Type type, string source, string path, string converterType, string unit, string converterArgument, FormatOptions options)
        {
            var generic = typeof(SKBinding<>);
            var targetType = generic.MakeGenericType(type);

            return Activator.CreateInstance(targetType, path, source, converterType, unit, converterArgument, options) as SKBinding;
        }

        /// <param name="path"></param>
        /// <param name="source"> can be null </param>
        public SKBinding(string path, string source, string converterType, string unit, string converterArgument, FormatOptions options) : 
            base(typeof(T), path, source, converterType, unit, converterArgument, options)
        {
        }

        /// <summary>
        /// JSON tokens are read directly as T. String targets keep any input as text, and colors
        /// pass through unchanged for brush conversion. Other mismatched types go through
        /// TryConvert.
        /// </summary>
        protected override object OnCheckValue(object input, ConvertContext context)
        {
            if (input is JToken token)
                return token.Value<T>();

            if (typeof(T) == typeof(string))
            {
                // we do not want to swallow string representations - except for delta / double values
                if (input == null)
                    return null;
                return input.ToString();
            }

            if(input is Avalonia.Media.Color)
            {
                return input;
            }

            if (input != null)
            {
                if (input.GetType() != typeof(T))
                    return TryConvert(typeof(T), input, context);
                return (T)input;
            }

            return default;
        }
    }
}
