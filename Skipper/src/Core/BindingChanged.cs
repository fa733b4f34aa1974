/*
 * Attributes that inspect a control's data binding and propose property edits. A subclass's Check
 * gets the binding, the control's properties and an optional suggestion path. It reads path
 * metadata and unit conversions through Splat's service locator. It returns a result that lists
 * ProposedPropertyChange entries and sets IsActionAvailable. Check only proposes; nothing changes
 * until Apply is called with that result.
 */
using Avalonia.Data;
using Avalonia.Media;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Skipper.Connection;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Skipper.Models;
using Skipper.Models.Connection;
using Skipper.ViewModels;
using Splat;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reflection;
using System.Text.Json;

namespace Skipper.Core;

public record BindingChangedContext(BindingInfo Binding, IEnumerable<ControlPropertyInfo> Properties, SuggestionPath? SuggestionPath);

public abstract class BindingChangedAttribute : Attribute
{
    public abstract BindingChangedCheckResult Check(BindingChangedContext context);

    /// <summary>
    /// Writes each proposal's value into the property's expression and into its value, clears
    /// IsDefault, and sets IsBinding when the value starts with the $Binding prefix. A null
    /// isEnabledFunc applies every proposal; otherwise only the proposals it accepts are applied.
    /// The return value is true in every case.
    /// </summary>
    public virtual bool Apply(BindingInfo bindingInfo, IEnumerable<ControlPropertyInfo> controlProperties,BindingChangedCheckResult proposal,Func<ProposedPropertyChange, bool>? isEnabledFunc = null)
    {
        foreach (var change in proposal.ProposedChanges)
        {
            if (isEnabledFunc?.Invoke(change) ?? true)
            {
                change.PropertyInfo.Expression.Value = change.Value;
                change.PropertyInfo.Value = change.Value;
                change.PropertyInfo.IsDefault = false;
                change.PropertyInfo.IsBinding = change.Value.IsBinding();
                change.PropertyInfo.Value = change.Value;
            }            
        }
        return true;
    }   
}

public class CheckRequiredBindingUnitsAttribute : BindingChangedAttribute
{
    string _expressionName;
    string _bindingUnits;

    public CheckRequiredBindingUnitsAttribute(string expressionName, string bindingUnits)
    {
        _expressionName = expressionName;
        _bindingUnits = bindingUnits;
    }

    public override BindingChangedCheckResult Check(BindingChangedContext context)
    {
        BindingInfo binding = context.Binding;
        IEnumerable<ControlPropertyInfo> properties = context.Properties;
        BindingChangedCheckResult result = new BindingChangedCheckResult();
        var p = properties.FirstOrDefault(u => u.Name == _expressionName);
        // A rewrite is proposed whenever the metadata units for the bound path differ from the
        // required units. A path with no metadata or no units compares unequal to a non-null
        // requirement. For example, required "V" with metadata "V" proposes nothing.
        if(Locator.Current.GetService<ISignalKService>().GetPathInfo(binding.Path)?.Units!=_bindingUnits)
        {
            // The binding is rebuilt from its own text so that only Unit changes, and the proposal
            // carries the re-serialized binding string.
            BindingInfo.Parse(binding.ToString(), out var bindingInfo);
            bindingInfo.Unit = _bindingUnits;
            result.ProposedChanges.Add(new ProposedPropertyChange(p,bindingInfo.ToString()));
        }

        result.IsActionAvailable = result.ProposedChanges.Count > 0;

        return result;
    }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public class DisplayNameAttribute : Attribute
{
    public DisplayNameAttribute(string displayName)
    {
        DisplayName = displayName;
    }

    public string DisplayName { get; }
}

public class SetTitleUnitsFromMetaAttribute : BindingChangedAttribute
{
    string _titleName;
    string _unitsName;
    bool _preferShort;

    public SetTitleUnitsFromMetaAttribute(string titleExpressionName, string unitsExpressionName, bool preferShortName = false)
    {
        _titleName = titleExpressionName;
        _unitsName = unitsExpressionName;
        _preferShort = preferShortName;
    }

    public override BindingChangedCheckResult Check(BindingChangedContext context)
    {
        BindingInfo binding = context.Binding;
        IEnumerable<ControlPropertyInfo> properties = context.Properties;
        BindingChangedCheckResult result = new BindingChangedCheckResult();


        var titleProperty = properties.FirstOrDefault(u => u.Name == _titleName);
        var unitProperty = properties.FirstOrDefault(u => u.Name == _unitsName);


        SignalKPath? pathInfo = Locator.Current.GetService<ISignalKService>().GetPathInfo(binding.Path);
        
        string? units= context.Binding.Unit;

        // Units are resolved as follows. With no explicit unit, the preferred units for the
        // metadata units are used. "default" takes the conversion's text or base unit for the
        // metadata units. Any other unit is looked up directly and stays raw if no conversion
        // exists; "default" on a path without metadata units also takes this lookup. With no units
        // anywhere, nothing is proposed.
        if (unitProperty != null)
        {
            var svc = Locator.Current.GetService<IUnitConversionService>();
            if (units == null && pathInfo?.Units != null)
            {
                units = svc.GetPreferredUnits(pathInfo.Units)?.Text;
            }
            else if(units=="default" && pathInfo?.Units != null)
            {
                var conv=svc.GetConversion(pathInfo.Units);
                if(conv!=null)
                {
                    units = conv.Text ?? conv.BaseUnit;
                }
            }
            else if(units!=null)
            {
                var conv=svc.GetConversion(units);
                if(conv!=null)
                {
                    units = conv.Text ?? conv.Unit;
                }    
            }

            if (units != null && unitProperty.Value != units)
            {
                result.ProposedChanges.Add(new ProposedPropertyChange(unitProperty, units));
            }
        }    


        // The title comes from the suggestion's short or long name, chosen by preferShortName,
        // then falls back to the metadata display name. An empty title proposes nothing.
        var title = _preferShort ? context.SuggestionPath?.ShortName : context.SuggestionPath?.LongName;
        if (title == null) title = pathInfo?.DisplayName;
        if(!string.IsNullOrEmpty(title) && titleProperty!=null)
        {
            // Only the first character is capitalised, so "speed over ground" becomes "Speed over
            // ground". ToUpper() here uses the current culture.
            if (Char.IsLower(title[0]))
            {
                title = string.Concat(title.Substring(0, 1).ToUpper().AsSpan(), title.AsSpan(1));
            }
            // Skipping equal values leaves the result empty when the control already matches, so
            // IsActionAvailable stays false.
            if (title != titleProperty.Value)
                result.ProposedChanges.Add(new ProposedPropertyChange(titleProperty, title));

        }    

        result.IsActionAvailable = result.ProposedChanges.Count > 0;

        return result;
    }
}
