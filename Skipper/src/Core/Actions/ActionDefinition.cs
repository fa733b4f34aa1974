/*
 * Actions are held as string parameter maps written as key=value;key=value. FromString parses such
 * a string and passes the map to the factory registered under its type value, and ToString writes
 * the map back in the same form. Subclasses read and write entries through the indexer.
 * DescribeProperties builds a fresh descriptor map by running the subclass's OnDescribeProperties,
 * then keeps the reload callback that TryInvokePropertiesReload invokes until ClearReload drops
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Skipper.Core.Models;
using Skipper.Core.Runtime;
using Skipper.ViewModels;


namespace Skipper.Core.Actions;

public abstract class ActionDefinition : ViewModelBase
{

    private Dictionary<string, PropertyDescriptor>? _propertyDescriptions;
   
    /// <summary>
    /// Static registry keyed by type name and shared by all actions; RegisterActionType fills it
    /// and FromString reads it.
    /// </summary>
    private static readonly Dictionary<string, Func<Dictionary<string, string>, ActionDefinition>> factories = new();

    protected readonly Dictionary<string, string> _parameters = new();
    
    /// <summary>
    /// A missing key yields defaultValue, which is null unless given; setting adds or overwrites
    /// the entry.
    /// </summary>
    protected string this[string key, string defaultValue = null]
    {
        get => _parameters.TryGetValue(key, out var val) ? val : defaultValue;
        set => _parameters[key] = value;
    }

    /// <summary>
    /// Keeps the caller's dictionary itself rather than a copy, so indexer writes change that same
    /// map.
    /// </summary>
    protected ActionDefinition(Dictionary<string, string> args)
    {
        _parameters = args;
    }

    public string Type => this["type", "unknown"];
    
    public static ActionDefinition? FromString(string str)
    {
        if (!string.IsNullOrWhiteSpace(str))
        {
            // A segment without "=", such as the empty one after a trailing ';', is skipped. A
            // repeated key throws from ToDictionary. Any extra "=" part is dropped.
            var args = (from p in str.Split(';', StringSplitOptions.None)
                    .Select(s => s?.Split('=', StringSplitOptions.None) ?? ["", ""])
                where p.Length > 1
                select (p[0].Trim(), p[1].Trim())).ToDictionary(p => p.Item1, p => p.Item2);

            // For "type = beep; level=3" the map is {type: beep, level: 3} after trimming, and the
            // factory registered for "beep" builds the action; with no type key or an unregistered
            // type, null is returned, as for a blank string.
            if (args.TryGetValue("type", out var type) && factories.TryGetValue(type, out var factory))
            {
                return factory(args);
            }
        }
        
        return null;
    }
    
    public abstract string Description { get; }
    
    /// <summary>
    /// Produces the same semicolon-separated key=value form that FromString reads, in dictionary
    /// enumeration order.
    /// </summary>
    public override string ToString()
    {
        return String.Join(';', _parameters.Select(p => p.Key + "=" + p.Value));
    }
    
    private Action? _reloadAction;

    protected void TryInvokePropertiesReload()
    {
        if (_reloadAction != null) _reloadAction();
    }

    public void ClearReload() => _reloadAction = null;
    
    public IReadOnlyDictionary<string, PropertyDescriptor> DescribeProperties(Action reload)
    {
        // Each call starts a new map, so descriptors from an earlier call are not carried over.
        _propertyDescriptions = new Dictionary<string, PropertyDescriptor>();
        OnDescribeProperties();
        // Stored only after describing, so a reload raised inside OnDescribeProperties reaches the
        // previous callback, if any.
        _reloadAction = reload;
        return _propertyDescriptions;
    }

    protected abstract void OnDescribeProperties();

    protected void DescribeProperty<T>(string name,  string description, Func<PropertyDescriptor, object, Control>? editorFactory = null, bool causesReload = false)
    {
        var descriptor = new PropertyDescriptor
        {
            Name = name,
            Description = description,
            PropertyType = typeof(T),
            EditorFactory = editorFactory,
            CausesReload = causesReload
        };
        
        // Throws on a name already described in this pass, or if called before any
        // DescribeProperties call, while the map is still null.
        _propertyDescriptions!.Add(name, descriptor);
    }
    
    public static void RegisterActionType(string name, Func<Dictionary<string, string>, ActionDefinition> factory)
    {
        // Dictionary.Add throws when the name is already registered.
        factories.Add(name, factory);
    }

    internal static IEnumerable<string> GetTypes()
    {
        // Copies the keys, so later registrations don't change the returned set.
        return factories.Keys.ToArray();
    }

    internal static ExecutionContext RegisterActionInstructions(ExecutionContext context)
    {
        #region Action

        // Maps the "action" instruction to an ActionExecution built from the instruction alone.
        context.RegisterInstruction<ActionExecution>("action", (i, c) => ActionExecution.FromInstruction(i));

        #endregion

        // Returns the same context so registrations can be chained.
        return context;
    }

    public abstract Task Run();
}
